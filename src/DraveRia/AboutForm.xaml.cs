/*
 * Shows an about window with version text from an ini file and the main panel's current record
 * name, address and radio band. The constructor wires every handler and sets font sizes. Loaded
 * loads the close image and stacks the info labels by margin. Each activation rereads the data and
 * resets the height. The email and web text blocks open through the shell, the close image hides
 * the window, and a left-button press anywhere drags it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Resources;

namespace DraveRia
{
    /// <summary>
    /// AboutForm.xaml 的互動邏輯
    /// </summary>
    public partial class AboutForm : Window
    {
        public AboutForm()
        {
            this.InitializeComponent();
            // Refreshing on Activated rather than Loaded rereads the version and record details
            // each time the window gains focus, not just on first display.
            Activated += new EventHandler(AboutForm_Activated);
            this.Loaded += new RoutedEventHandler(Source_Loaded);
            this.MouseDown += new MouseButtonEventHandler(AboutForm_MouseDown);
            this.tbWeb.MouseDown += new MouseButtonEventHandler(tbWeb_MouseDown);
            this.tbWeb.MouseEnter += new MouseEventHandler(tbWeb_MouseEnter);
            this.tbWeb.MouseLeave += new MouseEventHandler(tbWeb_MouseLeave);
            this.tbEmail.MouseDown += new MouseButtonEventHandler(tbEmail_MouseDown);
            this.tbEmail.MouseEnter += new MouseEventHandler(tbEmail_MouseEnter);
            this.tbEmail.MouseLeave += new MouseEventHandler(tbEmail_MouseLeave);
            this.imClose.MouseLeftButtonDown += new MouseButtonEventHandler(imClose_MouseLeftButtonDown);
            // Sizes set here in code replace whatever the XAML declares for these six controls.
            ChangeFontSize();
        }
        #region ChangeFontSizeMethods
        private void ChangeFontSize()
        {
            lbCompany.FontSize = 36;
            lbProduct.FontSize = 20;
            lbTel.FontSize = 20;
            tbEmail.FontSize = 20;
            tbWeb.FontSize = 20;
            tbAddress.FontSize = 20;
        }
        #endregion ChangeFontSizeMethods

        #region ShowMethod
        /// <summary>
        /// The window is hidden rather than closed, so the same instance can be shown again and
        /// Activated refreshes it then.
        /// </summary>
        void imClose_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.Hide();
        }
        void tbEmail_MouseLeave(object sender, MouseEventArgs e)
        {
            this.Cursor = Cursors.Arrow;
        }

        void tbEmail_MouseEnter(object sender, MouseEventArgs e)
        {
            // Empty text gets no hand cursor, which matches the click handler ignoring empty text.
            if (tbEmail.Text != string.Empty)
                this.Cursor = Cursors.Hand;
        }

        void tbEmail_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // The mailto: prefix makes the shell open the default mail handler; any launch
            // exception is caught and nothing is shown.
            if (tbEmail.Text != string.Empty)
                try { System.Diagnostics.Process.Start("mailto:" + tbEmail.Text); }
                catch { }
        }

        void tbWeb_MouseLeave(object sender, MouseEventArgs e)
        {
            this.Cursor = Cursors.Arrow;
        }

        void tbWeb_MouseEnter(object sender, MouseEventArgs e)
        {
            if (tbWeb.Text != string.Empty)
                this.Cursor = Cursors.Hand;
        }

        void tbWeb_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // The text itself is the launch target, so it must be something the shell can open,
            // such as a URL.
            if (tbWeb.Text != string.Empty)
                try { System.Diagnostics.Process.Start(tbWeb.Text); }
                catch { }
        }
        #endregion ShowMethod

        #region EventsMethods
        void AboutForm_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is down, so other buttons are filtered out
            // here.
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                this.DragMove();
            }
        }
        void Source_Loaded(object sender, RoutedEventArgs e)
        {
            // LoadImage catches its own errors, so a missing image leaves the close control blank
            // and the layout below still runs.
            LoadImage();
            try
            {
                // Labels share left offset 17 with tops 70, 120, 160, 200, 240 and 280; the first
                // gap is 50 rather than 40, leaving room for the larger company font.
                lbCompany.Margin = new Thickness(17, 70, 0, 0);
                lbProduct.Margin = new Thickness(17, 120, 0, 0);
                lbTel.Margin = new Thickness(17, 160, 0, 0);
                tbEmail.Margin = new Thickness(17, 200, 0, 0);
                tbWeb.Margin = new Thickness(17, 240, 0, 0);
                tbAddress.Margin = new Thickness(17, 280, 0, 0);
            }
            catch { }
        }
        void AboutForm_Activated(object sender, EventArgs e)
        {
            // Info.ini is read only when it sits next to the executable; otherwise the version
            // label keeps its previous content.
            if (System.IO.File.Exists(System.Windows.Forms.Application.StartupPath + "\\Info.ini"))
            {
                TalviVel.GetIniFile gif = new TalviVel.GetIniFile(System.Windows.Forms.Application.StartupPath + "\\Info.ini");
                // A missing section or key yields the empty default.
                lbVersionNum.Content = gif.GetStrValue(@"Information", @"Version", @"");
                gif.Dispose();
            }
            // With no current record, the SSID, IP and band labels keep whatever they last showed.
            if (InitWindow.MainPanel.Record != null)
            {
                lbSSIDName.Content = InitWindow.MainPanel.Record.m_Name.ToString();
                lbIPAddress.Content = InitWindow.MainPanel.Record.m_Address.ToString();
                lbBand.Content = InitWindow.MainPanel.RadioBand;
            }
            // The height is forced back to 150 on every activation, so any resize is undone when
            // the window is reactivated.
            this.Height = 150;
        }
        #endregion EventsMethods

        #region ResetLanguageMethods
        public void ResetLanguage()
        {

        }
        #endregion ResetLanguageMethods

        #region LoadImageMethods
        /// <summary>
        /// The URI is absolute and built by plain concatenation, so InitWindow.UIFolder must end
        /// with a path separator. Any failure returns without setting the image source.
        /// </summary>
        public void LoadImage()
        {
            try
            {
                #region Exit
                Uri uri_exit = new Uri(InitWindow.UIFolder + "Buttons\\Exit_D.png", UriKind.Absolute);
                ImageSource imgsource_exit = new BitmapImage(uri_exit);
                imClose.Source = imgsource_exit;
                #endregion
            }
            catch (Exception)
            {
                return;
            }
        }
        #endregion LoadImageMethods
    }
}
