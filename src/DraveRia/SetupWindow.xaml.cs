/*
 * Builds a two-tab setup window with Discovery at index 0 and Gmail/server settings at index 1,
 * then closes the startup window. The constructor wires the tab-switch and drag handlers, then
 * applies the colours and logo layout from Position.ini, localized tab headers, font sizes and the
 * logo image. Changing tabs moves the root grid of a separately created form into the matching
 * scroll viewer and marks the selected header blue. Shared state comes from InitWindow statics:
 * UIFolder, MainPanel and StartupWindow.
 */
namespace DraveRia
{
    using System;
    using System.CodeDom.Compiler;
    using System.Drawing;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Forms;
    using Diag = System.Diagnostics;

    /// <summary>
    /// Interaction logic for SetupWindow.xaml
    /// </summary>
    public partial class SetupWindow : Window
    {
        /// <summary>
        /// Created once with the window; only its grBase is shown, and it is moved into
        /// svGmailSetup whenever tab 1 is selected.
        /// </summary>
        public GmailSetting GmailSettingSF = new GmailSetting();
        public DiscoveryForm DiscoverySF = new DiscoveryForm();

        public SetupWindow()
        {
            this.InitializeComponent();
            this.tcSetup.SelectionChanged += new SelectionChangedEventHandler(this.tcSetup_SelectionChanged);
            this.brBase.MouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(this.BrBase_MouseLeftButtonDown);
            this.ChangeLocation();
            this.ResetLanguage();
            this.ChangeFontSize();
            this.LoadImage();
            InitWindow.StartupWindow.Close();
        }

        private void BrBase_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            this.DragMove();
        }

        private void tcSetup_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (this.tcSetup != null)
            {
                try
                {
                    int currentID = this.tcSetup.SelectedIndex;
                    // Any index other than 0 or 1 changes nothing, and any exception is swallowed,
                    // leaving the previous content in place.
                    if (currentID == 0)
                    {
                        this.tbDiscoveryServer.Foreground = System.Windows.Media.Brushes.Blue;
                        this.tbGmailSetting.Foreground = System.Windows.Media.Brushes.Black;
                        // A WPF element can have only one parent, so grBase is detached from the
                        // form's Content before it becomes the scroll viewer's content.
                        this.DiscoverySF.Content = null;
                        this.svDiscoveryServer.Content = this.DiscoverySF.grBase;
                    }
                    else if (currentID == 1)
                    {
                        this.tbDiscoveryServer.Foreground = System.Windows.Media.Brushes.Black;
                        this.tbGmailSetting.Foreground = System.Windows.Media.Brushes.Blue;
                        this.GmailSettingSF.Content = null;
                        this.svGmailSetup.Content = this.GmailSettingSF.grBase;
                    }
                }
                catch
                {
                }
            }
        }

        public void ChangeFontSize()
        {
            this.tbGmailSetting.FontSize = 12;
            this.tbDiscoveryServer.FontSize = 12;
        }

        public void LoadImage()
        {
            try
            {
                // The path is based on the application's base directory, so the logo must sit
                // under UI\Default beside the executable. A failure here is swallowed and the
                // image stays empty.
                Uri imUri_logo = new Uri(AppDomain.CurrentDomain.BaseDirectory + "\\UI\\Default\\Company_logo_name.png", UriKind.Absolute);
                System.Windows.Media.ImageSource imSource_logo = new System.Windows.Media.Imaging.BitmapImage(imUri_logo);
                this.imCompanyLogo.Source = imSource_logo;
            }
            catch
            {
            }
        }

        public void ResetLanguage()
        {
            // The Gmail tab is labelled through the "ServerSetting" key, not a Gmail-specific one.
            this.tbGmailSetting.Header = InitWindow.MainPanel.GetLanuageString("ServerSetting", "Server Setting");
            this.tbDiscoveryServer.Header = InitWindow.MainPanel.GetLanuageString("Discovery", "Discovery");
        }

        public void ChangeLocation()
        {
            // Without Position.ini, the colours, logo layout and title defined in the XAML stay as
            // they are.
            if (!System.IO.File.Exists(InitWindow.UIFolder + "\\Position.ini"))
            {
                return;
            }
            else
            {
                TalviVel.GetIniFile ini = new TalviVel.GetIniFile(InitWindow.UIFolder + "\\Position.ini");
                try
                {
                    System.Windows.Media.BrushConverter brushConverter = new System.Windows.Media.BrushConverter();
                    // One colour string is applied to the border, grid and tab control;
                    // "#FFF0F0F0" is used when the key is absent. An invalid string makes
                    // ConvertFrom throw, and every setting after it is skipped.
                    string color = ini.GetStrValue("Company", "Color", "#FFF0F0F0");
                    System.Windows.Media.Brush brushColor = (System.Windows.Media.Brush)brushConverter.ConvertFrom(color);
                    this.brBase.Background = brushColor;
                    this.grBase.Background = brushColor;
                    this.tcSetup.Background = brushColor;


                    // Any nonzero value shows the logo; the default 0 collapses it.
                    if (Convert.ToBoolean(ini.GetIntValue("Company", "Visible", 0)))
                    {
                        this.imCompanyLogo.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        this.imCompanyLogo.Visibility = Visibility.Collapsed;
                    }

                    this.imCompanyLogo.Height = ini.GetIntValue("Company", "Height", 30);
                    this.imCompanyLogo.Width = ini.GetIntValue("Company", "Width", 113);
                    // Only the left and top offsets come from the file (default 10 and 4); right
                    // and bottom are fixed at 0.
                    this.imCompanyLogo.Margin = new System.Windows.Thickness(ini.GetIntValue("Company", "Left", 10), ini.GetIntValue("Company", "Top", 4), 0, 0);

                    color = ini.GetStrValue("Company", "FontColor", "#FF000000");
                    System.Windows.Media.Brush brushFontColor = (System.Windows.Media.Brush)brushConverter.ConvertFrom(color);
                    this.lbProductName.Foreground = brushFontColor;
                    this.lbProductName.Content = ini.GetStrValue("Company", "Title", "ScreenShare");
                }
                catch { }
                // This runs after the catch-all block, so the ini object is released even when a
                // setting fails to parse.
                ini.Dispose();
            }
        }
    }
}
