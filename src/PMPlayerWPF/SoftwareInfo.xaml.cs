/*
 * Shows the product version from Info.ini and the file versions of three DLLs from the startup
 * folder, in a window that can be dragged and that OK hides rather than closes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.IO;
using System.Diagnostics;
namespace PMPlayerWPF
{
    /// <summary>
    /// Interaction logic for SoftwareInfo.xaml
    /// </summary>
    public partial class SoftwareInfo : Window
    {
        /// <summary>
        /// Versions are read once, at construction.
        /// </summary>
        public SoftwareInfo()
        {
            InitializeComponent();
            this.MouseDown += new System.Windows.Input.MouseButtonEventHandler(SwInfo_MouseDown);
            ReadVersions();
        }

        private void SwInfo_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is down, so presses of other buttons are
            // ignored.
            if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
            {
                this.DragMove();
            }
        }

        private void ReadVersions()
        {
            // Without Info.ini the product version label is left unchanged.
            if (File.Exists(System.Windows.Forms.Application.StartupPath + "\\Info.ini"))
            {
                TalviVel.GetIniFile infoIniFile = new TalviVel.GetIniFile(System.Windows.Forms.Application.StartupPath + "\\Info.ini");
                this.lbScreenShareVer.Content = infoIniFile.GetStrValue("Information", "Version", "");
                infoIniFile.Dispose();
            }
            // The DLLs are read from the startup folder, whatever the current directory is; a
            // missing DLL throws here and the window is not created.
            FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(System.Windows.Forms.Application.StartupPath + "\\PMPlayerExport.dll");
            // Version resources may separate the parts with commas; for example, 1,2,3,4 is shown
            // as 1.2.3.4.
            this.lbExportDllVer.Content = fvi.FileVersion.Replace(',', '.');
            fvi = FileVersionInfo.GetVersionInfo(System.Windows.Forms.Application.StartupPath + "\\PMPlayerManaged.dll");
            this.lbManagedDllVer.Content = fvi.FileVersion.Replace(',', '.');
            fvi = FileVersionInfo.GetVersionInfo(System.Windows.Forms.Application.StartupPath + "\\DXGIDuplicator.dll");
            this.lbDXGIDupDllVer.Content = fvi.FileVersion.Replace(',', '.');
            
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            // Hiding keeps the window and its filled labels, so showing it again reads nothing
            // new.
            this.Hide();
        }
    }
}
