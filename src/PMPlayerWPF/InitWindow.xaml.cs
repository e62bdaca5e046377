/*
 * Runs the diagnostic tool's main window. It allows only one copy of itself and refuses to start
 * while the product it diagnoses is running. The constructor first claims a named mutex, then
 * wires its handlers and hides the window. It then reads the product name from Info.ini beside the
 * executable and looks for a process of that name before showing the window. Two tabs borrow the
 * root grids of a GmailSetting window and a NetworkDiag window created with this one. Both exit
 * paths use those same instances to send the iperf command with launch false and kill the
 * GmailSetting server process before ending the process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Windows;
using System.Net.Sockets;
using PeerMedia;
using Microsoft.Win32;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Controls;

namespace PMPlayerWPF
{
    public partial class InitWindow : Window
    {
        
        /// <summary>
        /// Kept in a field for the life of the window, so the named mutex and this copy's ownership
        /// of it last as long as the tool runs.
        /// </summary>
        System.Threading.Mutex m;
        public static string RegKey = @"Software\Renmelio\ScreenShare";
        public static string SettingFolder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData).ToString() + @"\Hivision\ScreenShare\";
        string strProduct;
        /// <summary>
        /// Created together with this window. Their grBase grids are moved into the tab
        /// ScrollViewers, and the exit handlers read their state.
        /// </summary>
        GmailSetting GmailSettingSF = new GmailSetting();
        NetworkDiag NetworkDiagSF = new NetworkDiag();
        public InitWindow()
        {
            InitializeComponent();
            
            #region Mutual exclusion
            bool createdNew = false;
            // Opening succeeds only when another copy has already made the mutex, and this copy
            // then exits in the else branch. Only the not-found exception leads on to creating the
            // mutex; any other failure exits at once.
            try
            {
                m = Mutex.OpenExisting("QuaveRiaStreamerClient_REC");
            }
            catch (System.Threading.WaitHandleCannotBeOpenedException)
            {
                createdNew = true;
            }
            catch
            {
                System.Environment.Exit(0);
            }

            if (createdNew == true)
            {
                // initiallyOwned true makes this thread the owner; if another instance created it
                // between OpenExisting failing and this call, createdNew comes back false and this
                // copy exits.
                m = new Mutex(true, "QuaveRiaStreamerClient_REC", out createdNew);
                if (!createdNew)
                    Environment.Exit(0);
            }
            else
            {
                Environment.Exit(0);
            }
            #endregion
            LoadImage();
            tcSetup.SelectionChanged += new SelectionChangedEventHandler(tcSetup_SelectionChanged);
            this.brBase.MouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(brBase_MouseLeftButtonDown);
            btExit.Click += new RoutedEventHandler(btExit_Click);
            imClose.MouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(imClose_MouseLeftButtonDown);
            imClose.MouseEnter += new System.Windows.Input.MouseEventHandler(imClose_MouseEnter);
            imClose.MouseLeave += new System.Windows.Input.MouseEventHandler(imClose_MouseLeave);

            // The window stays hidden while the product check runs, so a copy that is about to
            // exit never appears on screen.
            Hide();
            // Without Info.ini, strProduct keeps its default of null, and no product name is known
            // for the check below.
            if (File.Exists(System.Windows.Forms.Application.StartupPath + "\\Info.ini"))
            {
                TalviVel.GetIniFile infoIniFile = new TalviVel.GetIniFile(System.Windows.Forms.Application.StartupPath + "\\Info.ini");
                strProduct = infoIniFile.GetStrValue("Information", "Product", "");
                infoIniFile.Dispose();
            }
            bool bIsRunning = CheckProcessExist();
            if (bIsRunning)
            {
                // The lookup uses the process name without an extension, so the message adds .exe
                // to that same name.
                string strMsg = "Please close " + strProduct + ".exe before using Diagnostic tool!";
                MessageBox.Show(strMsg);
                Environment.Exit(0);
                return;
            }
            Show();
        }
        void LoadImage()
        {
            Uri uri = new Uri(System.AppDomain.CurrentDomain.BaseDirectory + @"\UI\Default\Buttons\Diag_Exit.png", UriKind.Absolute);
            ImageSource imgSource = new BitmapImage(uri);
            imClose.Source = imgSource;
        }
        /// <summary>
        /// GetProcessesByName matches names without the .exe extension, so Product must be written
        /// that way in Info.ini. Any number of matches above zero counts as running.
        /// </summary>
        bool CheckProcessExist()
        {
            System.Diagnostics.Process[] ExistProcess = System.Diagnostics.Process.GetProcessesByName(strProduct);
            if (ExistProcess.Length == 0)
                return false;
            else
                return true;
        }
        /// <summary>
        /// The pressed image is shown first; the shutdown steps that follow are the same as in
        /// btExit_Click.
        /// </summary>
        void imClose_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            Uri uri = new Uri(System.AppDomain.CurrentDomain.BaseDirectory + @"\UI\Default\Buttons\Diag_Exit_P.png", UriKind.Absolute);
            ImageSource imgSource = new BitmapImage(uri);
            imClose.Source = imgSource;
            // NetworkDiag sets bIsConnected after a telnet connect as well as after enabling the
            // server by command, so the launch-false command is sent in either case.
            if (NetworkDiagSF.bIsConnected)
            {
                NetworkDiagSF.SendCommand(false);
            }
            // A server that has already exited is not killed, since Kill would throw and Exit
            // below would not be reached.
            if (GmailSettingSF.serverProcess != null && !GmailSettingSF.serverProcess.HasExited)
            {
                GmailSettingSF.serverProcess.Kill();
            }
            Environment.Exit(0);
        }
        void imClose_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            Uri uri = new Uri(System.AppDomain.CurrentDomain.BaseDirectory + @"\UI\Default\Buttons\Diag_Exit.png", UriKind.Absolute);
            ImageSource imgSource = new BitmapImage(uri);
            imClose.Source = imgSource;
        }
        void imClose_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            Uri uri = new Uri(System.AppDomain.CurrentDomain.BaseDirectory + @"\UI\Default\Buttons\Diag_Exit_O.png", UriKind.Absolute);
            ImageSource imgSource = new BitmapImage(uri);
            imClose.Source = imgSource;
        }
        void btExit_Click(object sender, RoutedEventArgs e)
        {
            if (NetworkDiagSF.bIsConnected)
            {
                NetworkDiagSF.SendCommand(false);
            }
            if (GmailSettingSF.serverProcess != null && !GmailSettingSF.serverProcess.HasExited)
            {
                GmailSettingSF.serverProcess.Kill();
            }
            Environment.Exit(0);
        }
        void brBase_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            this.DragMove();
        }
        /// <summary>
        /// The tab pages are hosted by moving each page's grBase out of its own window into the
        /// ScrollViewer on selection; errors from reparenting are swallowed so a tab switch never
        /// ends the tool.
        /// </summary>
        void tcSetup_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {

            if (tcSetup != null)
            {
                // Both headers return to black, and only the header of the selected tab turns
                // blue.
                this.tbSystemEvaluation.Foreground = Brushes.Black;
                this.tbNetworkDiag.Foreground = Brushes.Black;
                try
                {
                switch (tcSetup.SelectedIndex)
                {
                    
                    case 0:
                        this.tbSystemEvaluation.Foreground = Brushes.Blue;
                        // Setting the page window's Content to null detaches grBase first. A WPF
                        // element can have only one logical parent, so giving it to the
                        // ScrollViewer while the window still holds it would throw.
                        GmailSettingSF.Content = null;
                        svSystemEvaluation.Content = GmailSettingSF.grBase;
                        break;
                    case 1:
                        this.tbNetworkDiag.Foreground = Brushes.Blue;
                        NetworkDiagSF.Content = null;
                        svNetworkDiag.Content = NetworkDiagSF.grBase;
                        break;
                }
                }
                catch { }
            }
        }
    }
}
