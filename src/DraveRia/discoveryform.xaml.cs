/*
 * Runs the server-discovery window. Scan notifications arrive in OnBelongingsScanReport, which
 * builds a record from each payload and passes it to addBelongingRecord or delBelongingRecord;
 * these keep ServerRecord and the cbSelectServer list in step. The refresh button starts or stops
 * LAN probing, and the probe begin and end notifications re-enable it and set m_bDomainProbing.
 * Connect checks the login code for the selected record, waits for the login reply, sends the USB
 * back-channel and remote-cursor settings, then shows the main panel and stops scanning. A
 * one-shot timer warns if no record has been found, and Close saves or clears display settings in
 * the registry before the process exits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Threading;
using System.Diagnostics;
using System.Windows.Threading;
using System.IO;
using Microsoft.Win32;
using System.Timers;

using DraveRia;
using PeerMedia;
using TalviVel;
namespace DraveRia
{
    /// <summary>
    /// Interaction logic for discoveryform.xaml
    /// </summary>
    public partial class DiscoveryForm : Window
    {

        /// <summary>
        /// ConnectShowVideo uses this delegate to marshal NewVideoAction onto the window's
        /// dispatcher thread.
        /// </summary>
        private delegate void NewVideoDelegate();
        /// <summary>
        /// NewVideoAction calls Show on this field, so it must be assigned before ConnectShowVideo
        /// runs; if it is null, the call throws a NullReferenceException.
        /// </summary>
        public ShowVideo m_pShowVideo;
        public static String RegKey = InitWindow.RegKey;
        /// <summary>
        /// Set to true only in OnBelongingsScanReport, when a record in the discovering state
        /// arrives. The ten-second timer check reads it. Nothing in this class resets it to false.
        /// </summary>
        private bool m_bRecordFound = false;

        /// <summary>
        /// The field is static, so every DiscoveryForm built replaces the timer that the previous
        /// instance stored here.
        /// </summary>
        private static System.Timers.Timer aTimer;
        public static DiscoveryForm m_pThis;
        /// <summary>
        /// The constructor subscribes only to the belongings scan status name; it uses none of the
        /// other notification names.
        /// </summary>
        public String PM_NOTIFICATION_DOMAIN_STATUS_CHANGE = "PM_Notification_Domain_Status_Changed";
        public String LIVEDOMAIN_LAN = "LiveDomain_Lan";
        public String PM_NOTIFICATION_JINGLEDOMAIN_STATUS_CHANGE = "PM_Notification_JingleDomain_Status_Changed";
        public String PM_NOTIFICATION_BELONGINGS_SCAN_STATUS = "PM_Notification_Belongings_Scan_Status";
        public String LIVEDOMAIN_JINGLE = "LiveDomain_Jingle";
        private String strCompany, strProduct;

        public String TestUserName = "testuser@example.com";
        public String TestUserPassword = "<TEST_PASSWORD>";
        /// <summary>
        /// True while a LAN probe is running. StartSpinAction and StopSpinAction set it from the
        /// probe notifications, and btnRefresh_Click reads it to decide whether a click starts or
        /// stops a probe.
        /// </summary>
        private bool m_bDomainProbing = false;

        /// <summary>
        /// Index i of this list holds the record shown at index i of cbSelectServer. Every add,
        /// remove and clear must change both collections so that SelectedIndex keeps pointing at
        /// the right record.
        /// </summary>
        public ArrayList ServerRecord = new ArrayList();
        /// <summary>
        /// The code casts these values to PeerMedia.DiscoveryWay and compares them by number:
        /// DC_MANUAL is 0, DC_Lan is 1 and DC_Jingle is 2.
        /// </summary>
        private enum DiscoveryWay
        {
            DC_MANUAL = 0,           // nothing, reserved for no discovery way needed. Just regiester it manual
            DC_Lan,
            DC_Jingle,
        };

        public static bool isLogined = false;

        /// <summary>
        /// btConnect_Click creates this event for each accepted login. OnReturnSetUSBBackChannel
        /// sets it, and that releases each five-second wait between the two settings commands.
        /// </summary>
        private System.Threading.AutoResetEvent auto;

        public DiscoveryForm()
        {
            InitializeComponent();
            cbSelectServer.SelectionChanged += new SelectionChangedEventHandler(cbSelectServer_SelectionChanged);
            grServerDetial.Visibility = System.Windows.Visibility.Hidden;
            
			// The scan-status subscription is made after InitializeComponent, because the handler
			// touches cbSelectServer and other controls. Reports may start arriving as soon as
			// this subscription exists.
			NotificationManagerManaged nmManaged = NotificationManagerManaged.defaultNotificationManager();
            nmManaged.AddNotification(PM_NOTIFICATION_BELONGINGS_SCAN_STATUS, this.OnBelongingsScanReport);

            btConnect.Click += new System.Windows.RoutedEventHandler(btConnect_Click);
            btSetting.Click += new System.Windows.RoutedEventHandler(btSetting_Click);
            btClose.Click += new System.Windows.RoutedEventHandler(btClose_Click);
            
            ResetLanguage();
            ChangeFontSize();
            ChangeFontColor();

            // The timer fires once, 10000 ms after construction, because AutoReset is false. Its
            // Elapsed event runs off the UI thread, which is why OnTimedEvent goes through the
            // Dispatcher.
            aTimer = new System.Timers.Timer(10000);
            // Hook up the Elapsed event for the timer.
            aTimer.Elapsed += OnTimedEvent;
            aTimer.AutoReset = false;
            aTimer.Enabled = true;

            btnRefresh.Type = 1;
            // The image paths are built from the application base directory. The pressed image
            // refresh_p.png is used for both the down state and the disabled state.
            btnRefresh.ImageUp = new BitmapImage(new Uri(AppDomain.CurrentDomain.BaseDirectory + "\\UI\\Default\\Buttons\\refresh.png", UriKind.Absolute));
            btnRefresh.ImageLoad = new BitmapImage(new Uri(AppDomain.CurrentDomain.BaseDirectory + "\\UI\\Default\\Buttons\\refresh.png", UriKind.Absolute));
            btnRefresh.ImageHover = new BitmapImage(new Uri(AppDomain.CurrentDomain.BaseDirectory + "\\UI\\Default\\Buttons\\refresh_o.png", UriKind.Absolute));
            btnRefresh.ImageDown = new BitmapImage(new Uri(AppDomain.CurrentDomain.BaseDirectory + "\\UI\\Default\\Buttons\\refresh_p.png", UriKind.Absolute));
            btnRefresh.ImageDisable = new BitmapImage(new Uri(AppDomain.CurrentDomain.BaseDirectory + "\\UI\\Default\\Buttons\\refresh_p.png", UriKind.Absolute));
            btnRefresh.Click +=new RoutedEventHandler(btnRefresh_Click);                      
        }

        private void btnRefresh_Click(object sender, RoutedEventArgs e)
        {
            // The button is disabled on either branch. Only StartSpinAction or StopSpinAction
            // re-enables it, once the matching probe notification arrives, and that action also
            // flips m_bDomainProbing for the next click.
            if (m_bDomainProbing == false)
            {
                GmailSetting.StartProbeLanDomain();
                btnRefresh.IsEnabled = false;
            }
            else
            {
                GmailSetting.StopProbeLanDomain();
                btnRefresh.IsEnabled = false;
            }           
        }

        private delegate void CheckRecords();

        /// <summary>
        /// Runs on the UI thread once, after the timer fires. It warns only when no record has been
        /// found and no process with the name below is running.
        /// </summary>
        private void CheckRecordsAction()
        {
            if (m_bRecordFound == false)
            {
                Process[] processes = Process.GetProcessesByName("ScreenShare Diagnostics");
                if (processes.Length == 0)
                {
                    // strCompany and strProduct are refreshed only when Info.ini exists; otherwise
                    // they keep the values they held before.
                    if (File.Exists(System.Windows.Forms.Application.StartupPath + "\\Info.ini"))
                    {
                        GetIniFile FileInfo = new GetIniFile(System.Windows.Forms.Application.StartupPath + "\\Info.ini");
                        strCompany = FileInfo.GetStrValue("Information", "Company", "");
                        strProduct = FileInfo.GetStrValue("Information", "Product", "");
                        FileInfo.Dispose();
                    }

                    string MessageNoDevice = "Please connect Wi-Fi to " + strProduct;
                    System.Windows.MessageBox.Show(MessageNoDevice, "Device scan fail", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
        }

        /// <summary>
        /// Dispatcher.Invoke blocks the timer's thread until CheckRecordsAction finishes, including
        /// while its message box is open.
        /// </summary>
        private void OnTimedEvent(Object sender, EventArgs e)
        {
            Dispatcher.Invoke(new CheckRecords(CheckRecordsAction), new object[] { });
        }

        private void btClose_Click(object sender, RoutedEventArgs e)
        {
            // OpenSubKey is asked for write access. If the key does not exist it returns null, and
            // then nothing is saved or deleted, but the process still exits.
            RegistryKey regkey = Registry.CurrentUser.OpenSubKey(RegKey, true);
            if (regkey != null)
            {
                // With auto-save on, the current MainPanel settings are written. With it off, each
                // stored value is deleted, but only if it is present, because DeleteValue with one
                // argument throws when the name is missing.
                if (InitWindow.MainPanel.m_bAutoSave)
                {
                    regkey.SetValue("ExtendMode", InitWindow.MainPanel.m_bExtendedMode);
                    regkey.SetValue("MirrorMain", InitWindow.MainPanel.m_bMirrorMainDisplay);
                    regkey.SetValue("AutoAdj", InitWindow.MainPanel.m_bAutoAdj);
                    regkey.SetValue("DisableAero", InitWindow.MainPanel.bDisableAero);
                    regkey.SetValue("EnableHWEncoder", InitWindow.MainPanel.bEnableHWEncoder);
                    regkey.SetValue("HWEncIdx", InitWindow.MainPanel.iHWEncIdx);
                    regkey.SetValue("FPSConstraint", InitWindow.MainPanel.iFPSConstraint);
                    regkey.SetValue("EO_BitRate", InitWindow.MainPanel.iEO_BitRate);
                    regkey.SetValue("EO_Profile", InitWindow.MainPanel.iEO_ProfileIdx);
                    regkey.SetValue("DisableOverlayBlending", InitWindow.MainPanel.bDisableOverlayBlending);
                    regkey.SetValue("AspectRatio", InitWindow.MainPanel.CurnRatio);
                    regkey.SetValue("AutoRatio", InitWindow.MainPanel.m_bAutoRatio);
                }
                else
                {
                    if (regkey.GetValueNames().Contains("ExtendMode"))
                        regkey.DeleteValue("ExtendMode");
                    if (regkey.GetValueNames().Contains("MirrorMain"))
                        regkey.DeleteValue("MirrorMain");
                    if (regkey.GetValueNames().Contains("AutoAdj"))
                        regkey.DeleteValue("AutoAdj");
                    if (regkey.GetValueNames().Contains("DisableAero"))
                        regkey.DeleteValue("DisableAero");
                    if (regkey.GetValueNames().Contains("EnableHWEncoder"))
                        regkey.DeleteValue("EnableHWEncoder");
                    if (regkey.GetValueNames().Contains("HWEncIdx"))
                        regkey.DeleteValue("HWEncIdx");
                    if (regkey.GetValueNames().Contains("FPSConstraint"))
                        regkey.DeleteValue("FPSConstraint");
                    if (regkey.GetValueNames().Contains("EO_BitRate"))
                        regkey.DeleteValue("EO_BitRate");
                    if (regkey.GetValueNames().Contains("EO_Profile"))
                        regkey.DeleteValue("EO_Profile");
                    if (regkey.GetValueNames().Contains("DisableOverlayBlending"))
                        regkey.DeleteValue("DisableOverlayBlending");
                    if (regkey.GetValueNames().Contains("AspectRatio"))
                        regkey.DeleteValue("AspectRatio");
                    if (regkey.GetValueNames().Contains("AutoRatio"))
                        regkey.DeleteValue("AutoRatio");
                }
                // AutoSave is written on both branches, so the next start can see which choice was
                // made.
                regkey.SetValue("AutoSave", InitWindow.MainPanel.m_bAutoSave);                
            }
            // Environment.Exit ends the whole process with code 0, not just this window.
            System.Environment.Exit(0);
        }

        /// <summary>
        /// Toggles the feature choice of the selected server: the server list is locked while the
        /// choice is open, and OK stores it in the record that Connect later uses.
        /// </summary>
        private void btSetting_Click(object sender, RoutedEventArgs e)
        {
            if (cbSelectServer.SelectedIndex == -1)
                return;
            BelongingsRecordManaged Record = (BelongingsRecordManaged)ServerRecord[cbSelectServer.SelectedIndex];
            if (cbSelectServer.IsEnabled)
            {
                // Wanted feature 1 is RemoteDesktop and 2 is WebCam, as addBelongingRecord maps them.
                cbWantedFeature.SelectedIndex = Record.m_WantedFeature == 2 ? 1 : 0;
                lbWantedFeature.Visibility = System.Windows.Visibility.Visible;
                cbWantedFeature.Visibility = System.Windows.Visibility.Visible;
                cbSelectServer.IsEnabled = false;
                btSetting.Content = InitWindow.MainPanel.GetLanuageString("OK", "OK");
            }
            else
            {
                Record.m_WantedFeature = (UInt32)(cbWantedFeature.SelectedIndex == 1 ? 2 : 1);
                lbWantedFeature.Visibility = System.Windows.Visibility.Hidden;
                cbWantedFeature.Visibility = System.Windows.Visibility.Hidden;
                cbSelectServer.IsEnabled = true;
                btSetting.Content = InitWindow.MainPanel.GetLanuageString("Setting", "Setting");
            }
        }

        private void NewVideoAction()
        {
            m_pShowVideo.Show();
        }

        private void ConnectShowVideo()
        {
            Dispatcher.Invoke(new NewVideoDelegate(NewVideoAction), new object[] { });
        }

        private void btConnect_Click(object sender, RoutedEventArgs e)
        {            
            // SelectedIndex is used directly below to index ServerRecord, so the code relies on a
            // selection existing whenever the list is not empty. addBelongingRecord sets the
            // selection to 0 after each add.
            if (cbSelectServer.Items.Count > 0)
            {
                InitWindow.MainPanel.Record = (BelongingsRecordManaged)ServerRecord[cbSelectServer.SelectedIndex];

                // The typed login code is stored in the selected record's password before
                // CheckLoginCode runs, so the check uses it.
                InitWindow.MainPanel.Record.m_Password = tbLoginCode.Text;                
                bool result = InitWindow.MainPanel.CheckLoginCode();
                if (result == false)
                {
                    System.Windows.MessageBox.Show(InitWindow.MainPanel.GetLanuageString("LoginError", "Can not connect to Server"),
                                                   "", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                // A true result from CheckLoginCode only means the request went out. The reply is
                // awaited on m_cmdFinished for up to 5000 ms, and after that isAccept holds the
                // outcome.
                if (InitWindow.MainPanel.m_cmdFinished.WaitOne(5000) == false)
                {
                    System.Windows.MessageBox.Show(InitWindow.MainPanel.GetLanuageString("LoginError", "Connect to Server time out!"),
                                                   "", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                if (InitWindow.MainPanel.isAccept)
                {
                    auto = new AutoResetEvent(false);
                    Dictionary<string, object> theDataIn = new Dictionary<string, object>();

                    // set USB back channel.
                    theDataIn["Enable"] = InitWindow.MainPanel.m_bUSBBackChannelEnable;
                    GmailSetting.m_pCommandManager.IssueAuthorizedCommand(InitWindow.MainPanel.Record, "USBBackChannelEnable", theDataIn, new PeerMedia.CommandHandler(OnReturnSetUSBBackChannel));
                    // WaitOne blocks the UI thread until the command's reply arrives, for five
                    // seconds at most. The remote cursor command is issued only after the USB
                    // reply or that wait.
                    auto.WaitOne(5000);
                    // set Remote cursor.
                    theDataIn = new Dictionary<string, object>();
                    theDataIn["Enable"] = InitWindow.MainPanel.m_bRemoteCursorEnable;
                    // This command reuses the USB back-channel handler; it only sets the auto
                    // event, and that is all the wait below needs.
                    GmailSetting.m_pCommandManager.IssueAuthorizedCommand(InitWindow.MainPanel.Record, "RemoteCursorEnable", theDataIn, new PeerMedia.CommandHandler(OnReturnSetUSBBackChannel));
                    auto.WaitOne(5000);
                    
                    InitWindow.MainPanel.m_loginCode = tbLoginCode.Text;
                    InitWindow.MainPanel.Show();
                    InitWindow.MainPanel.ShowInTaskbar = true;
                    InitWindow.MainPanel.WindowState = WindowState.Normal;
                    // Centers the main panel on the primary screen. For example, a 1920-pixel-wide
                    // screen and an 800-pixel-wide panel give Left = 960 - 400 = 560.
                    InitWindow.MainPanel.Left = System.Windows.SystemParameters.PrimaryScreenWidth / 2 - InitWindow.MainPanel.Width / 2;
                    InitWindow.MainPanel.Top = System.Windows.SystemParameters.PrimaryScreenHeight / 2 - InitWindow.MainPanel.Height / 2;

                    InitWindow.SetupWindowSF.WindowState = WindowState.Minimized;
                    InitWindow.SetupWindowSF.ShowInTaskbar = false;
                    InitWindow.SetupWindowSF.Hide();

                    // After a successful login, scanning stops and any running LAN probe is
                    // stopped, so no more discovery reports add records behind the main panel.
                    BelongingsManagerManaged belongingsManager = GmailSetting.m_pPMPlayer.GetBelongingsManager();

                    // ask belongingsManager to stop discovering
                    belongingsManager.StopScanBelongings();

                    if (m_bDomainProbing == true)
                    {
                        GmailSetting.StopProbeLanDomain();
                        m_bDomainProbing = false;
                    }

                    // The combo items and ServerRecord are both emptied, so the two stay
                    // index-aligned.
                    cbSelectServer.Items.Clear();
                    ServerRecord = new ArrayList();


                }
                else
                {
                    System.Windows.MessageBox.Show(InitWindow.MainPanel.GetLanuageString("LoginError", "Login Fail! Please check login code again."),
                                                   "", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }          
        }

        /// <summary>
        /// Ignores both dictionaries and only releases the wait in btConnect_Click. Each reply,
        /// whether for the USB or the remote-cursor command, sets the event once.
        /// </summary>
        private void OnReturnSetUSBBackChannel(Dictionary<string, object> InData, Dictionary<string, object> OutData)
        {
            auto.Set();
        }

        /// <summary>
        /// Keeps MainPanel.Record and its name and address labels in line with the selection. A
        /// SelectedIndex of -1, as when items are cleared, leaves them unchanged.
        /// </summary>
        private void cbSelectServer_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (cbSelectServer.SelectedIndex != -1)
            {
                BelongingsRecordManaged Record = (BelongingsRecordManaged)ServerRecord[cbSelectServer.SelectedIndex];

                InitWindow.MainPanel.Record = Record;

                InitWindow.MainPanel.lbServerName.Content = Record.m_Name;
                InitWindow.MainPanel.lbAddress.Content = Record.m_Address;
            }
        }

        private delegate void ToggleSpinButton();

        /// <summary>
        /// Called through the Dispatcher when the probe begins. The button is re-enabled so that
        /// the next click goes to the stop branch of btnRefresh_Click.
        /// </summary>
        private void StartSpinAction()
        {
            btnRefresh.IsEnabled = true;
            m_bDomainProbing = true;
            btnRefresh.StartSpin();
        }

        /// <summary>
        /// Called through the Dispatcher when the probe ends. It resets the flag so that the next
        /// refresh click starts a new probe.
        /// </summary>
        private void StopSpinAction()
        {
            btnRefresh.IsEnabled = true;
            m_bDomainProbing = false;
            btnRefresh.StopSpin();
        }

        private void OnBelongingsScanReport(Dictionary<String, Object> theData)
        {
            // An unboxing cast: "Status" must hold a boxed Int32, or an InvalidCastException is
            // thrown.
            Int32 domainStatus = (Int32)theData["Status"];

            switch (domainStatus)
            {
                case PMDomainNotification.DomainStatus.DM_DOMAIN_STATUS_STARTING:
                    Console.WriteLine("Domain Scan Start");
                    break;
                case PMDomainNotification.DomainStatus.DM_DOMAIN_STATUS_STOPPED:
                    Console.WriteLine("Domain Scan stopped");
                    break;

                case PMDomainNotification.DomainStatus.DM_DOMAIN_STATUS_PROBELANBEGIN:
                    Console.WriteLine("Domain probing Start, change UI");
                    Dispatcher.Invoke(new ToggleSpinButton(StartSpinAction), new object[] { });
                    break;
                case PMDomainNotification.DomainStatus.DM_DOMAIN_STATUS_PROBELANING:
                    Console.WriteLine("Domain probing Inprogress");
                    // goto case sends a probe-in-progress report through the same record handling
                    // as the RUNNING status, so records found during probing are added or removed
                    // at once.
                    goto case PMDomainNotification.DomainStatus.DM_DOMAIN_STATUS_RUNNING;
                case PMDomainNotification.DomainStatus.DM_DOMAIN_STATUS_PROBELANEND:
                    //we need to let user stop spin button.
                    Console.WriteLine("Domain probing Stopped, change UI");
                    Dispatcher.Invoke(new ToggleSpinButton(StopSpinAction), new object[] { });
                    break;
                // Each field is copied out of the notification dictionary by an unboxing cast, so
                // every key must be present with exactly the stated type. Otherwise a
                // KeyNotFoundException or InvalidCastException ends the handler.
                case PMDomainNotification.DomainStatus.DM_DOMAIN_STATUS_RUNNING:
                    {
                        // probing is done, we can not clean the belongings or 
                        // records belong to the domain on the save queue, so we just do the job
                        // to cleanup all records, and then new record will be added in the belongings
                        // in the future.
                        //
                        BelongingsRecordManaged record;

                        // regenerate the record by copying the name, password and address, etc.
                        record = new BelongingsRecordManaged();
                        record.m_bValid = true;
                        record.m_SupportedFeatures = (UInt32)theData["m_SupportedFeatures"];
                        record.m_WantedFeature = (UInt32)theData["m_WantedFeature"];
                        record.m_Name = (String)theData["m_Name"];
                        record.m_Password = (String)theData["m_Password"];
                        record.m_Address = (String)theData["m_Address"];
                        record.m_Options = (String)theData["m_Options"];
                        record.m_Port = (Int32)theData["m_Port"];
                        record.m_DeviceType = (Int32)theData["m_DeviceType"];
                        record.m_DiscoveringState = (BelongingsState)theData["m_DiscoveringState"];
                        record.m_CommWay = (PeerMedia.DiscoveryWay)theData["m_CommWay"];
                        record.m_UIDLength = (Int32)theData["m_UIDLength"];
                        record.m_UID = (IntPtr)theData["m_UID"];
                        record.m_MACLength = (Int32)theData["m_MACLength"];
                        record.m_MAC = (IntPtr)theData["m_MAC"];
                        record.jid = (String)theData["jid"];
                        record.serverType = (String)theData["serverType"];
                        record.xmppSupport = (Boolean)theData["xmppSupport"];
                        record.xfOptions = (Int32)theData["xfOptions"];
                        record.wanIP = (UInt32)theData["wanIP"];
                        // The three port values use Convert.ToUInt16 instead of an unboxing cast.
                        // It accepts any numeric type whose value fits in 0 to 65535 and throws an
                        // OverflowException outside that range.
                        record.wanAuthPort = Convert.ToUInt16(theData["wanAuthPort"]);
                        record.wanAudioPort = Convert.ToUInt16(theData["wanAudioPort"]);
                        record.wanVideoPort = Convert.ToUInt16(theData["wanVideoPort"]);
                        record.DomainHandle = (IntPtr)theData["DomainHandle"];

                        // Only two states change the list: discovering adds the record and dead
                        // removes it. Any other state is ignored.
                        if (record.m_DiscoveringState == BelongingsState.DM_BELONGINGS_STATUS_DISCOVERING)
                        {
                            m_bRecordFound = true;
                            addBelongingRecord(record);
                        }
                        else if (record.m_DiscoveringState == BelongingsState.DM_BELONGINGS_STATUS_DEAD)
                        {
                            delBelongingRecord(record);
                        }
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Adds a record to both ServerRecord and cbSelectServer. Discovered records (any CommWay
        /// other than 0) must pass three checks first: not already listed, a name other than this
        /// host's (compared case-insensitively), and m_SupportedFeatures exactly 7.
        /// </summary>
        private void addBelongingRecord(BelongingsRecordManaged record)
        {
            if (record.m_CommWay != (PeerMedia.DiscoveryWay)DiscoveryWay.DC_MANUAL)
            {
                if (CheckServerExist(record))
                {
                    return;
                }
                if (record.m_Name.ToLower() == InitWindow.HostName.ToLower())
                {
                    return;
                }

                if (record.m_SupportedFeatures != 7)
                {
                    return;
                }
            }

            // Chooses the default wanted feature. For example, a supported value of 2 or 3 gives
            // 2, while 7 gives 1. A discovered record always has 7 at this point, so it always
            // starts at 1.
            if (record.m_SupportedFeatures > 0)
            {
                if (record.m_SupportedFeatures == 2 || record.m_SupportedFeatures == 3)
                {
                    record.m_WantedFeature = 2;
                }
                else
                {
                    record.m_WantedFeature = 1;
                }

                // The record is appended to ServerRecord at once, but the matching combo item is
                // added only when the UI is idle. Each add also resets the selection to the first
                // item.
                ServerRecord.Add(record);
                Dispatcher.Invoke(DispatcherPriority.ApplicationIdle,
                    (Action)(() =>
                    {
                        cbSelectServer.Items.Add(record.m_Name);
                        cbSelectServer.SelectedIndex = 0;
                    })
                );
            }
        }

        /// <summary>
        /// Removes listed records that match the dead record: by jid for the Jingle way, or by
        /// address for the LAN way. Manually registered records (CommWay 0) are never removed here.
        /// </summary>
        private void delBelongingRecord(BelongingsRecordManaged record)
        {
            BelongingsRecordManaged ClientRecord;

            if (record.m_CommWay != (PeerMedia.DiscoveryWay)DiscoveryWay.DC_MANUAL)
            {
                for (int i = 0; i < ServerRecord.Count; i++)
                {
                    ClientRecord = (BelongingsRecordManaged)ServerRecord[i];
                    // If this removal empties the list, the setting button is hidden as well. In
                    // every case the feature chooser is closed and the server list is unlocked.
                    if (record.m_CommWay == (PeerMedia.DiscoveryWay)DiscoveryWay.DC_Jingle)
                    {
                        if (record.jid == ClientRecord.jid)
                        {
                            ServerRecord.Remove(ServerRecord[i]);

                            Dispatcher.Invoke(DispatcherPriority.ApplicationIdle,
                                (Action)(() =>
                                {
                                    cbSelectServer.Items.Remove(cbSelectServer.Items[i]);

                                    if (cbSelectServer.Items.Count > 0)
                                    {
                                        cbSelectServer.SelectedIndex = 0;
                                        lbWantedFeature.Visibility = System.Windows.Visibility.Hidden;
                                        cbWantedFeature.Visibility = System.Windows.Visibility.Hidden;
                                        btSetting.Content = InitWindow.MainPanel.GetLanuageString("Setting", "Setting");
                                        cbSelectServer.IsEnabled = true;

                                    }
                                    else
                                    {
                                        lbWantedFeature.Visibility = System.Windows.Visibility.Hidden;
                                        cbWantedFeature.Visibility = System.Windows.Visibility.Hidden;
                                        btSetting.Content = InitWindow.MainPanel.GetLanuageString("Setting", "Setting");
                                        cbSelectServer.IsEnabled = true;
                                        btSetting.Visibility = System.Windows.Visibility.Hidden;
                                    }
                                })
                            );
                        }
                    }
                    else if (record.m_CommWay == (PeerMedia.DiscoveryWay)DiscoveryWay.DC_Lan)
                    {

                        // For a LAN removal, the selection goes back to the first item after the
                        // matching combo entry is removed.
                        if (record.m_Address == ClientRecord.m_Address)
                        {
                            ServerRecord.Remove(ServerRecord[i]);

                            Dispatcher.Invoke(DispatcherPriority.ApplicationIdle,
                                (Action)(() =>
                                {
                                    cbSelectServer.Items.Remove(cbSelectServer.Items[i]);
                                    cbSelectServer.SelectedIndex = 0;
                                })
                            );
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A record counts as already listed if it matches an entry by jid (Jingle) or address
        /// (LAN). It also counts if its name equals the name of any listed record found over LAN,
        /// whatever the new record's own way.
        /// </summary>
        private Boolean CheckServerExist(BelongingsRecordManaged record)
        {
            BelongingsRecordManaged ClientRecord;
            for (int i = 0; i < ServerRecord.Count; i++)
            {
                ClientRecord = (BelongingsRecordManaged)ServerRecord[i];
                if (record.m_CommWay == (PeerMedia.DiscoveryWay)DiscoveryWay.DC_Jingle)
                {
                    if (record.jid == ClientRecord.jid)
                    {
                        return true;
                    }
                }
                else if (record.m_CommWay == (PeerMedia.DiscoveryWay)DiscoveryWay.DC_Lan)
                {
                    if (record.m_Address == ClientRecord.m_Address)
                    {
                        return true;
                    }
                }
                // This name check runs for every entry, whatever the new record's way. For
                // example, a Jingle record named the same as an existing LAN server is treated as
                // a duplicate.
                if ((record.m_Name == ClientRecord.m_Name) && (ClientRecord.m_CommWay == (PeerMedia.DiscoveryWay)DiscoveryWay.DC_Lan))
                {
                    return true;
                }
            }
            return false;
        }
        #region Utile Function

        /// <summary>
        /// Sets a fixed 12-point size on the server and feature controls. It also fills the version
        /// label from Info.ini when that file exists, and leaves the label unchanged otherwise.
        /// </summary>
        public void ChangeFontSize()
        {
            lbSelectServer.FontSize = 12;
            lbWantedFeature.FontSize = 12;
            cbSelectServer.FontSize = 12;
            cbWantedFeature.FontSize = 12;
            btSetting.FontSize = 12;

            if (File.Exists(System.Windows.Forms.Application.StartupPath + "\\Info.ini"))
            {
                GetIniFile FileInfo = new GetIniFile(System.Windows.Forms.Application.StartupPath + "\\Info.ini");
                lbVersionNumber.Content = FileInfo.GetStrValue("Information", "Version", "");
                FileInfo.Dispose();
            }
        }

        /// <summary>
        /// Applies one colour from Position.ini in the UI folder to four labels. If the file is
        /// missing, nothing changes.
        /// </summary>
        public void ChangeFontColor()
        {
            if (File.Exists(InitWindow.UIFolder + "\\Position.ini") == false)
                return;

            GetIniFile myini = new GetIniFile(InitWindow.UIFolder + "\\Position.ini");
            try
            {
                BrushConverter brushConverter = new BrushConverter();
                // "#FF000000" is used when the key is missing. If the text cannot be converted,
                // the empty catch leaves the labels that were not yet set with their earlier
                // colour.
                String FontColor = myini.GetStrValue("Company", "FontColor", "#FF000000");

                lbSelectServer.Foreground = (Brush)brushConverter.ConvertFrom(FontColor);
                lbLoginCode.Foreground = (Brush)brushConverter.ConvertFrom(FontColor);
                lbVersion.Foreground = (Brush)brushConverter.ConvertFrom(FontColor);
                lbVersionNumber.Foreground = (Brush)brushConverter.ConvertFrom(FontColor);
            }
            catch
            {
            }
            myini.Dispose();
        }

        public void LoadImage()
        {
        }

        /// <summary>
        /// Each label gets the text returned for its key, with the English text passed as the
        /// second argument. The setting button text is set here and later switched between
        /// "Setting" and "OK" by btSetting_Click.
        /// </summary>
        public void ResetLanguage()
        {
            lbSelectServer.Content = InitWindow.MainPanel.GetLanuageString("SelectServer", "Select Server");
            lbWantedFeature.Content = InitWindow.MainPanel.GetLanuageString("Feature", "Feature");
            btSetting.Content = InitWindow.MainPanel.GetLanuageString("Setting", "Setting");
            cbRemoteDesktop.Content = InitWindow.MainPanel.GetLanuageString("RemoteDesktop", "RemoteDesktop");
            cbWebCam.Content = InitWindow.MainPanel.GetLanuageString("WebCam", "WebCam");
        }

        #endregion
    }
}
