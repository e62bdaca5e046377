/*
 * Builds a startup window whose background color, logo size, position and visibility, and title
 * text come from Position.ini in the UI folder, and whose logo image is read from a fixed path
 * under the application base directory. The constructor applies the ini settings first, then loads
 * the image; an exception in either step is swallowed, leaving whatever was already set.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Interop;


namespace DraveRia
{
    public partial class Startup : System.Windows.Window
    {
        #region Constructor
        public Startup()
        {
            InitializeComponent();
            // If Position.ini is absent, nothing here changes and the XAML values stay.
            ChangeLocation();
            LoadImage();
        }
        #endregion
        #region Load Image logo
        public  void LoadImage()
        {
            try
            {
                Uri uri = new Uri(AppDomain.CurrentDomain.BaseDirectory + "\\UI\\Default\\Company_logo_name.png",
                    UriKind.Absolute);
                ImageSource imgSrc = new BitmapImage(uri);
                // Any exception in this block is swallowed, so the logo keeps its previous Source.
                imCompanyLogo.Source = imgSrc;
            }
            catch{}
        }
        #endregion
        #region Change position
        public void ChangeLocation()
        {
            if (System.IO.File.Exists(InitWindow.UIFolder + "\\Position.ini"))
            {
                TalviVel.GetIniFile ini = new TalviVel.GetIniFile(InitWindow.UIFolder + "\\Position.ini");
                try
                {
                    BrushConverter converter = new BrushConverter();
                    // One color string paints both the border and the grid; an unparsable value
                    // throws, and the catch skips every later setting.
                    String color = ini.GetStrValue("Company", "Color", "#FFF0F0F0");
                    brBase.Background = (Brush)converter.ConvertFrom(color);
                    grBase.Background = (Brush)converter.ConvertFrom(color);
                    // Any nonzero Visible shows the logo; the default 0 collapses it.
                    if (Convert.ToBoolean(ini.GetIntValue("Company", "Visible", 0)))
                        imCompanyLogo.Visibility = System.Windows.Visibility.Visible;
                    else
                        imCompanyLogo.Visibility = System.Windows.Visibility.Collapsed;
                    imCompanyLogo.Height = Convert.ToDouble(ini.GetIntValue("Company", "Height", 30));
                    imCompanyLogo.Width = Convert.ToDouble(ini.GetIntValue("Company", "Width", 113));
                    // Only the left and top margins come from the file (defaults 10 and 4); right
                    // and bottom stay 0.
                    imCompanyLogo.Margin = new Thickness(Convert.ToDouble(ini.GetIntValue("Company", "Left", 10)),
                        Convert.ToDouble(ini.GetIntValue("Company", "Top", 4)), 0, 0);
                    color = ini.GetStrValue("Company","FontColor", "#FF000000");
                    lbProductName.Foreground = (Brush)converter.ConvertFrom(color);
                    lbProductName.Content = ini.GetStrValue("Company", "Title", "ScreenShare");
                }
                catch
                {
                }
                // Placed after the try, so the ini object is disposed even when a setting fails.
                ini.Dispose();
            }
        }
        #endregion
    }
}
