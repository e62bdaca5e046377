using System;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;

namespace DraveRia
{
    /// <summary>
    /// The start of the client, never seen itself: it holds the settings locations and the
    /// windows every other class reaches through its statics, and opens them in the order their
    /// constructors need.
    /// </summary>
    public partial class InitWindow : Window
    {
        public static string RegKey = @"Software\Renmelio\ScreenShare";
        public static string SettingFolder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData).ToString() + @"\Hivision\ScreenShare\";
        /// <summary>
        /// Ends with a separator: AboutForm appends "Buttons\\Exit_D.png" straight to it.
        /// </summary>
        public static string UIFolder = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\') + @"\UI\Default\";
        /// <summary>
        /// Receivers named like this computer are left out of the discovery list.
        /// </summary>
        public static string HostName = Environment.MachineName;
        public static Startup StartupWindow;
        public static PanelForm MainPanel;
        public static SetupWindow SetupWindowSF;

        public InitWindow()
        {
            InitializeComponent();
            // The classes only ever open the key and write into the folder, so both must exist.
            Registry.CurrentUser.CreateSubKey(RegKey).Close();
            Directory.CreateDirectory(SettingFolder);

            StartupWindow = new Startup();
            StartupWindow.Show();
            // Background priority runs after the splash has been rendered, so it is seen.
            Dispatcher.BeginInvoke(DispatcherPriority.Background, (Action)delegate
            {
                // The panel stays hidden until a receiver is connected.
                MainPanel = new PanelForm();
                // Its constructor closes the splash.
                SetupWindowSF = new SetupWindow();
                SetupWindowSF.Show();
            });
            this.Loaded += delegate { this.Hide(); };
        }
    }
}
