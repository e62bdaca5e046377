using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Threading;

using TalviVel;
using System.Diagnostics;

namespace DraveRia
{
    /// <summary>
    /// PanelForm.xaml 的互動邏輯
    /// </summary>
    public partial class PanelForm : System.Windows.Window
    {
        private const int MOUSEEVENTF_LEFTDOWN = 0x02;
        private const int MOUSEEVENTF_LEFTUP = 0x04;
        public bool isXP;
        public bool isWin8;
        public bool isTranspatent;
        public int CountryCode;
        protected DispatcherTimer Timer;
        public bool isPlayStreaming;
        public bool isSetup;
        public ShowVideo m_pShowVideo;
        public PeerMedia.BelongingsRecordManaged Record;
        public string Language;
        public bool IsVideoMode;
        public bool IsPresentationMode = true;
        public bool m_bExtendedMode = false;
        public bool m_bMirrorSpecificArea = false;
        public bool m_bMirrorMainDisplay = true;
        public bool m_bAutoAdj = false;
        public System.Threading.AutoResetEvent m_cmdFinished = new System.Threading.AutoResetEvent(false);
        public bool isAccept = false;
        public int Volume_num = 0;
        public bool isMute = false;
        public int CurnRatio = 0;
        public bool m_bAutoRatio = true;
        public Form1 DesktopAreaSelectionForm;
        public bool m_bCaptureAreaCreated = false;
        public string m_loginCode;
        public string RadioBand = "2.4 GHz";
        public bool isAllowSetResolution = false;
        public bool isWebPageSetup = false;
        public bool isDefaultWebPage = false;
        public bool isAllowAdvanceSetting = true;
        public bool isAllowZoomIn = false;
        public bool isAllowExtendMode = false;
        public bool isAllowStreamModeSwitch = false;
        public static RoutedCommand scShowFPSCommand = new RoutedCommand();
        public static RoutedCommand scShowInternalVerCommand = new RoutedCommand();
        public static RoutedCommand scChangeModeCommand = new RoutedCommand();
        public static RoutedCommand scEscZoomInCommand = new RoutedCommand();
        public static string RegKey = InitWindow.RegKey;
        public bool m_bAutoSave = false;
        public int m_iScreenWidth = 0;
        public int m_iScreenHeight = 0;
        public bool isNewUI = false;
        public bool isAllowAspectRatio = false;
        public bool m_bUSBBackChannelEnable = false;
        public bool m_bRemoteCursorEnable = false;
        public bool isAllowWebConfig = true;
        public bool isAllowToolTip = true;
        public bool isAllowUSBBackChannel = false;
        public bool m_bAutoScaleDown = false;
        AboutForm af;
        int m_StreamMode;
        bool m_bCalStat;

        #region Impl Hardware Encoder

        public int iHWEncIdx = 0;
        public bool bEnableHWEncoder = false; // default MFX disable

        #endregion

        public bool bDisableAero = false; // enable aero effect by default.

        #region Encoder Options

        public int iEO_BitRate = -1;
        public int iEO_ProfileIdx = 0;

        /// <summary>
        /// target frame rate to encode.
        /// </summary>
        public int iFPSConstraint = 35;

        #endregion            

        #region Overlay Blending

        public bool bDisableOverlayBlending = false;

        #endregion




        #region PresetMixer

        public int iProfileIdx = 0;
        public int iPresetIdx = 0;
        public int iTuneIdx = 0;
        public int iModeIdx = 0;
        public int iUseSlicedThreadIdx = 0;

        public int iBitRate = -1;
        public int iQP = -1;
        public float fIpratio = -1f;
        public float fPbratio = -1f;
        public int iVBVMaxRate = -1;
        public int iVBVBufferSize = -1;
        public float fCRF = -1f;
        public int iIntraRefresh = -1;
        public int iDeblocking = -1;
        public int iThreadNum = -1;

        #endregion

		AdvancedOptions formAdvOpt;

        /// <summary>
        /// Wires up the handlers, loads the language and the INI-driven layout and feature
        /// switches, installs the keyboard hook, and finally restores saved settings.
        /// RestoreSetting runs last so saved values override the INI defaults read by
        /// FunctionSwitch.
        /// </summary>
        public PanelForm()
        {
            InitializeComponent();
            brBase.MouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(brBase_MouseLeftButtonDown);
            brBase.MouseLeave += new System.Windows.Input.MouseEventHandler(brBase_MouseLeave);

            imPlay.MouseEnter += new System.Windows.Input.MouseEventHandler(imPlay_MouseEnter);
            imPlay.MouseLeave += new System.Windows.Input.MouseEventHandler(imPlay_MouseLeave);
            imPlay.MouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(imPlay_MouseLeftButtonDown);

            imSetup.MouseEnter += new System.Windows.Input.MouseEventHandler(imSetup_MouseEnter);
            imSetup.MouseLeave += new System.Windows.Input.MouseEventHandler(imSetup_MouseLeave);
            imSetup.MouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(imSetup_MouseLeftButtonDown);

            imAbout.MouseEnter += new System.Windows.Input.MouseEventHandler(imAbout_MouseEnter);
            imAbout.MouseLeave += new System.Windows.Input.MouseEventHandler(imAbout_MouseLeave);
            imAbout.MouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(imAbout_MouseLeftButtonDown);

            imMin.MouseEnter += new System.Windows.Input.MouseEventHandler(imMin_MouseEnter);
            imMin.MouseLeave += new System.Windows.Input.MouseEventHandler(imMin_MouseLeave);
            imMin.MouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(imMin_MouseLeftButtonDown);

            imClose.MouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(imClose_MouseLeftButtonDown);
            imClose.MouseEnter += new System.Windows.Input.MouseEventHandler(imClose_MouseEnter);
            imClose.MouseLeave += new System.Windows.Input.MouseEventHandler(imClose_MouseLeave);
            this.LocationChanged += new EventHandler(PanelForm_LocationChanged);
            this.Closed += new EventHandler(PanelForm_Closed);

            imVideoMode.MouseEnter += new System.Windows.Input.MouseEventHandler(imVideoMode_MouseEnter);
            imVideoMode.MouseLeave += new System.Windows.Input.MouseEventHandler(imVideoMode_MouseLeave);
            imVideoMode.MouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(imVideoMode_MouseLeftButtonDown);

            imPresentationMode.MouseEnter += new System.Windows.Input.MouseEventHandler(imPresentationMode_MouseEnter);
            imPresentationMode.MouseLeave += new System.Windows.Input.MouseEventHandler(imPresentationMode_MouseLeave);
            imPresentationMode.MouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(imPresentationMode_MouseLeftButtonDown);

            imStop.MouseEnter += new System.Windows.Input.MouseEventHandler(imStop_MouseEnter);
            imStop.MouseLeave += new System.Windows.Input.MouseEventHandler(imStop_MouseLeave);
            imStop.MouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(imStop_MouseLeftButtonDown);

            imMute.MouseEnter += new System.Windows.Input.MouseEventHandler(imMute_MouseEnter);
            imMute.MouseLeave += new System.Windows.Input.MouseEventHandler(imMute_MouseLeave);
            imMute.MouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(imMute_MouseLeftButtonDown);

            imVolumeUp.MouseEnter += new System.Windows.Input.MouseEventHandler(imVolumeUp_MouseEnter);
            imVolumeUp.MouseLeave += new System.Windows.Input.MouseEventHandler(imVolumeUp_MouseLeave);
            imVolumeUp.MouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(imVolumeUp_MouseLeftButtonDown);

            imVolumeDown.MouseEnter += new System.Windows.Input.MouseEventHandler(imVolumeDown_MouseEnter);
            imVolumeDown.MouseLeave += new System.Windows.Input.MouseEventHandler(imVolumeDown_MouseLeave);
            imVolumeDown.MouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(imVolumeDown_MouseLeftButtonDown);

            IsVisibleChanged += new DependencyPropertyChangedEventHandler(PanelForm_IsVisibleChanged);
            Microsoft.Win32.SystemEvents.DisplaySettingsChanged += new EventHandler(SystemEvents_DisplaySettingsChanged);

            VolumeSlider.PreviewMouseLeftButtonUp += new MouseButtonEventHandler(VolumeSlider_MouseUp);

            {
                Microsoft.Win32.RegistryKey rKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(InitWindow.RegKey, true);
                if (rKey != null)
                {
                    Language = System.Convert.ToString(rKey.GetValue("Language", "English"));
                }
            }

            // ChangeLocation and FunctionSwitch must run before the visibility checks below,
            // because those checks read the feature flags and layout they load.
            ChangeLocation();
            FunctionSwitch();
            CheckMonitors();
            ResetLanguage();
            ChangeFontSize();
            LoadImage();

            // The gestures are added to static commands, so every construction of a PanelForm adds
            // the same gestures again.
            scShowFPSCommand.InputGestures.Add(new KeyGesture(Key.F, ModifierKeys.Control));
            this.CommandBindings.Add(new CommandBinding(
                scShowFPSCommand, scShowFPS));

            scShowInternalVerCommand.InputGestures.Add(new KeyGesture(Key.V, ModifierKeys.Control));
            this.CommandBindings.Add(new CommandBinding(
                scShowInternalVerCommand, scShowVersion));

            scEscZoomInCommand.InputGestures.Add(new KeyGesture(Key.Escape));
            this.CommandBindings.Add(new CommandBinding(
                scEscZoomInCommand, scEscZoomIn));

            scChangeModeCommand.InputGestures.Add(new KeyGesture(Key.M, ModifierKeys.Control));
            this.CommandBindings.Add(new CommandBinding(
                scChangeModeCommand, scChangeMode));

            KeyHook(true);

            // This runs after FunctionSwitch, so it uses the INI NewUI value rather than the field
            // default.
            if (!isNewUI)
            {
                lbLoginCode.MouseEnter += new System.Windows.Input.MouseEventHandler(imAbout_MouseEnter);
                lbLoginCode.MouseLeave += new System.Windows.Input.MouseEventHandler(imAbout_MouseLeave);
                lbLoginCode.MouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(imAbout_MouseLeftButtonDown);
            }
            if (isAllowAdvanceSetting)
            {
                MenuAdvOptions.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                MenuAdvOptions.Visibility = System.Windows.Visibility.Hidden;
            }
            if (isAllowExtendMode)
            {
                MenuExtend.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                MenuExtend.Visibility = System.Windows.Visibility.Hidden;
            }
            if (isWebPageSetup)
            {
                MenuWebPage.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                MenuWebPage.Visibility = System.Windows.Visibility.Hidden;
            }
            if (isAllowAspectRatio)
            {
                MenuAspectRatio.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                MenuAspectRatio.Visibility = System.Windows.Visibility.Hidden;
            }

            RestoreSetting();
            // A restored mirror-extended mode is checked against the monitors present now.
            CheckMonitors();
        }

        /// <summary>
        /// 當音效的slider拉動時
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void VolumeSlider_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            double dVol = VolumeSlider.Value;
            System.Console.WriteLine("Slider value = {0}", dVol);
            Volume_num = (int)dVol;
            setAudioVolume(Volume_num);
            if (isMute)
            {
                setAudioMute(0);
                Uri imageUri = new Uri(System.AppDomain.CurrentDomain.BaseDirectory + "\\UI\\Default\\Playback\\Volume.png", UriKind.Absolute);
                this.isMute = false;
                if (isAllowToolTip)
                {
                    imMute.ToolTip = "Mute";
                }
                System.Windows.Media.ImageSource imageSource = new System.Windows.Media.Imaging.BitmapImage(imageUri);
                imMute.Source = imageSource;
            }
            else
            {
                if (this.Volume_num == 1)
                {
                    Uri imageUri = new Uri(System.AppDomain.CurrentDomain.BaseDirectory + "\\UI\\Default\\Playback\\Mute.png", UriKind.Absolute);
                    this.isMute = true;
                    if (isAllowToolTip)
                    {
                        imMute.ToolTip = "Unmute";
                    }
                    System.Windows.Media.ImageSource imageSource = new System.Windows.Media.Imaging.BitmapImage(imageUri);
                    imMute.Source = imageSource;
                }
            }
        }

        /// <summary>
        /// While streaming, a change in the captured display size switches the stream to auto mode
        /// (3). The stored size is updated first, so repeated events for the same size do nothing.
        /// </summary>
        void SystemEvents_DisplaySettingsChanged(object sender, EventArgs e)
        {
            if (isPlayStreaming)
            {
                int iScreenWidth, iScreenHeight;
                // With the second monitor gone, the main display is measured; CheckMonitors below
                // then switches mirroring back to it.
                if (m_bMirrorMainDisplay || System.Windows.Forms.Screen.AllScreens.Length < 2)
                {
                    iScreenWidth = System.Windows.Forms.SystemInformation.PrimaryMonitorSize.Width;
                    iScreenHeight = System.Windows.Forms.SystemInformation.PrimaryMonitorSize.Height;
                }
                else
                {
                    System.Windows.Forms.Screen[] screenArray = System.Windows.Forms.Screen.AllScreens;
                    iScreenWidth = screenArray[1].Bounds.Width;
                    iScreenHeight = screenArray[1].Bounds.Height;
                }

                if ((iScreenWidth != m_iScreenWidth) || (iScreenHeight != m_iScreenHeight))
                {
                    System.Console.WriteLine("Resolution Change!");
                    m_iScreenWidth = iScreenWidth;
                    m_iScreenHeight = iScreenHeight;
                    setStreamMode(3); //Auto Mode
                }
            }
            // This runs whether or not a stream is active, so a monitor being unplugged still
            // forces mirroring back to the main display.
            CheckMonitors();
        }

        /// <summary>
        /// With a single monitor, mirroring the extended display is not offered. If that mode was
        /// selected, it is switched to mirroring the main display and the change is announced.
        /// </summary>
        void CheckMonitors()
        {
            int iCount = System.Windows.Forms.SystemInformation.MonitorCount;
            if (iCount > 1)
            {
                MirrorExtendDisplay.Visibility = Visibility.Visible;
            }
            else
            {
                // Extended mode is left alone here. Only "mirror extended" (both flags false) is
                // reset.
                if ((!m_bExtendedMode) && (!m_bMirrorMainDisplay))
                {
                    m_bMirrorMainDisplay = true;
                    PeerMedia.NotificationManagerManaged nManager = PeerMedia.NotificationManagerManaged.defaultNotificationManager();
                    System.Collections.Generic.Dictionary<string, object> UserInfo = new System.Collections.Generic.Dictionary<string, object>();
                    UserInfo.Add("VALUE", m_bExtendedMode);
                    string name = "PM_Desktop_Extended";
                    nManager.PostNotification(name, UserInfo);

                    UserInfo = new Dictionary<string, object>();
                    UserInfo.Add("VALUE", m_bMirrorMainDisplay);
                    name = "PM_Desktop_MirrorMain";
                    nManager.PostNotification(name, UserInfo);

                    MenuExtend.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Black);
                    MenuMirror.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Red);
                    MirrorExtendDisplay.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Black);
                    MirrorMainDisplay.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Red);
                }
                MirrorExtendDisplay.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Restores persisted settings only when AutoSave is stored as true, then replays them as
        /// notifications so the capture and encoder side match the restored fields. If the AutoSave
        /// value is missing, it is created with the current default and nothing else is read.
        /// </summary>
        public void RestoreSetting()
        {
            Microsoft.Win32.RegistryKey rKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(PanelForm.RegKey, true);
            if (rKey != null)
            {
                if((rKey.GetValue("AutoSave") != null))
                {
                    m_bAutoSave = System.Convert.ToBoolean(rKey.GetValue("AutoSave"));
                    if (m_bAutoSave)
                    {
                        // A missing value comes back as null from GetValue, and Convert turns null
                        // into false or 0. A partially written key therefore restores zeros, for
                        // example FPSConstraint 0 and EO_BitRate 0 rather than -1.
                        m_bAutoAdj = System.Convert.ToBoolean(rKey.GetValue("AutoAdj"));
                        m_bMirrorMainDisplay = System.Convert.ToBoolean(rKey.GetValue("MirrorMain"));
                        m_bExtendedMode = System.Convert.ToBoolean(rKey.GetValue("ExtendMode"));
                        bDisableAero = System.Convert.ToBoolean(rKey.GetValue("DisableAero"));
                        bEnableHWEncoder = System.Convert.ToBoolean(rKey.GetValue("EnableHWEncoder"));
                        iHWEncIdx = System.Convert.ToInt32(rKey.GetValue("HWEncIdx"));
                        iFPSConstraint = System.Convert.ToInt32(rKey.GetValue("FPSConstraint"));
                        iEO_BitRate = System.Convert.ToInt32(rKey.GetValue("EO_BitRate"));
                        iEO_ProfileIdx = System.Convert.ToInt32(rKey.GetValue("EO_Profile"));
                        bDisableOverlayBlending = System.Convert.ToBoolean(rKey.GetValue("DisableOverlayBlending"));
                        CurnRatio = System.Convert.ToInt32(rKey.GetValue("AspectRatio"));
                        m_bAutoRatio = System.Convert.ToBoolean(rKey.GetValue("AutoRatio"));
                        m_bUSBBackChannelEnable = System.Convert.ToBoolean(rKey.GetValue("USBBackChannel"));
                        m_bRemoteCursorEnable = System.Convert.ToBoolean(rKey.GetValue("RemoteCursor"));

                        PeerMedia.NotificationManagerManaged nManager = PeerMedia.NotificationManagerManaged.defaultNotificationManager();
                        Dictionary<string, object> UserInfo = new Dictionary<string, object>();
                        UserInfo.Add("VALUE", bDisableAero);
                        string name = "Desktop_Win_Options_DisableAero";
                        nManager.PostNotification(name, UserInfo);

                        UserInfo = new Dictionary<string, object>();
                        UserInfo.Add("VALUE", iFPSConstraint);
                        name = "PM_Feature_Video_FPS";
                        nManager.PostNotification(name, UserInfo);

                        string vpstring = "Default";
                        string vespstring = "Default";
                        // The hardware encoder and filter pair is chosen only when the hardware
                        // encoder is enabled and index 1 is selected. Every other combination
                        // posts "Default".
                        if (bEnableHWEncoder && iHWEncIdx == 1)
                        {
                            vpstring        = "VSP_Filter_IPPNV12";
                            vespstring      = "VideoStream_Encoder_Video_MFX264";
                        }

                        UserInfo = new Dictionary<string, object>();
                        UserInfo.Add("VALUE", vespstring);
                        name = "PM_VSP_VSVideoEncoder_Name";
                        nManager.PostNotification(name, UserInfo);
                                                
                        UserInfo = new Dictionary<string, object>();
                        UserInfo.Add("VALUE", vpstring);
                        name        = "PM_VSP_VSPFilter_Name";
                        nManager.PostNotification(name, UserInfo);

                        uint uiOptionFlags = 0U;
                        UserInfo = new Dictionary<string, object>();
                        // Bit 0x00004000 marks the profile option as present. Profile index 0
                        // leaves both the bit and the profile entry out, and indexes above 4 set
                        // the bit with no profile entry.
                        if (iEO_ProfileIdx != 0)
                        {
                            uiOptionFlags |= 0x00004000U;
                            if (iEO_ProfileIdx == 1)
                                UserInfo.Add("PM_VS_VideoEncoder_Option_Profile", 1); // H264_PROFILE_BASELINE
                            else if (iEO_ProfileIdx == 2)
                                UserInfo.Add("PM_VS_VideoEncoder_Option_Profile", 2); // H264_PROFILE_MAIN
                            else if (iEO_ProfileIdx == 3)
                                UserInfo.Add("PM_VS_VideoEncoder_Option_Profile", 3); // H264_PROFILE_HIGH
                            else if (iEO_ProfileIdx == 4)
                                UserInfo.Add("PM_VS_VideoEncoder_Option_Profile", 4); // H264_PROFILE_Constrained_BASELINE
                        }

                        // Bit 0x00000002 marks the bit rate as present. The -1 default is not 0,
                        // so it is sent as a bit rate of -1 with the flag set.
                        if (iEO_BitRate != 0)
                        {
                            uiOptionFlags |= 0x00000002U;
                            UserInfo.Add("PM_VS_VideoEncoder_Option_BitRate", iEO_BitRate);
                        }

                        // Flags are added last so they reflect exactly which option entries were
                        // put into the same dictionary.
                        UserInfo.Add("PM_VS_VideoEncoder_Option_Flags", uiOptionFlags);
                        name = "PM_VS_VideoEncoder_OptionSet_OEM";
                        nManager.PostNotification(name, UserInfo);

                        UserInfo = new Dictionary<string, object>();
                        // The notification carries the enabled state, so it is the inverse of the
                        // "disable" field.
                        if (bDisableOverlayBlending)
                            UserInfo.Add("VALUE", false);
                        else
                            UserInfo.Add("VALUE", true);
                        name = "PM_Desktop_Config_Overlay_Blending";
                        nManager.PostNotification(name, UserInfo);

                        UserInfo = new Dictionary<string, object>();
                        // Cursor blending is turned off when the remote cursor is enabled, because
                        // the cursor is then handled separately.
                        if (m_bRemoteCursorEnable)
                            UserInfo.Add("VALUE", false);
                        else
                            UserInfo.Add("VALUE", true);
                        name = "PM_Desktop_Config_Cursor_Blending";
                        nManager.PostNotification(name, UserInfo);

                        {
                            Dictionary<string, object> UserInfo1 = new Dictionary<string, object>();
                            UserInfo1.Add("VALUE", m_bExtendedMode);
                            string name1 = "PM_Desktop_Extended";
                            nManager.PostNotification(name1, UserInfo1);
                            Dictionary<string, object> UserInfo2 = new Dictionary<string, object>();
                            UserInfo2.Add("VALUE", m_bMirrorMainDisplay);
                            string name2 = "PM_Desktop_MirrorMain";
                            nManager.PostNotification(name2, UserInfo2);
                            Dictionary<string, object> UserInfo3 = new Dictionary<string, object>();
                            UserInfo3.Add("VALUE", m_bAutoAdj);
                            string name3 = "PM_Desktop_Auto_Adjust";
                            nManager.PostNotification(name3, UserInfo3);
                        }
                    }                                                            
                    
                }
                else
                    rKey.SetValue("AutoSave", m_bAutoSave);
            }

        }

        /// <summary>
        /// Toggles receiver-side statistics (Ctrl+F). The new state is sent on every press, and the
        /// reply is ignored.
        /// </summary>
        private void scShowFPS(object sender, ExecutedRoutedEventArgs e)
        {
            if(m_bCalStat)
                m_bCalStat = false;
            else
                m_bCalStat = true;
            string strCommand = "PMS_Command_Cal_Statistics";
            System.Collections.Generic.Dictionary<string, object> dicCalStat = new System.Collections.Generic.Dictionary<string, object>();
            dicCalStat["Cal_Statistics"] = m_bCalStat;
            GmailSetting.m_pCommandManager.IssueAuthorizedCommand(Record, strCommand, dicCalStat, OnReturnSetRes);
        }
        /// <summary>
        /// Ctrl+M switches between presentation (1) and video (2) without the checks done by the
        /// menu handlers.
        /// </summary>
        private void scChangeMode(object sender, ExecutedRoutedEventArgs e)
        {
            if (IsPresentationMode)
            {
                setStreamMode(2);

                IsPresentationMode = false;
                IsVideoMode = true;
                MenuVideoMode.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Red);
                MenuPresentationMode.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Black);
            }
            else
            {
                setStreamMode(1);

                IsPresentationMode = true;
                IsVideoMode = false;
                MenuVideoMode.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Black);
                MenuPresentationMode.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Red);
            }
        }

        private void scShowVersion(object sender, ExecutedRoutedEventArgs e)
        {
            if (System.IO.File.Exists(InitWindow.UIFolder + "\\Functions.ini"))
            {
                TalviVel.GetIniFile UIini = new TalviVel.GetIniFile(InitWindow.UIFolder + "\\Functions.ini");

                string strMsgBox = "Version: " + UIini.GetStrValue("InternalVersion", "Version", "");
                MessageBox.Show(strMsgBox, "Internal Version");
                UIini.Dispose();
            }
        }

        /// <summary>
        /// Esc leaves specific-area mirroring only when it is active, and restores the stream-mode
        /// menu.
        /// </summary>
        private void scEscZoomIn(object sender, ExecutedRoutedEventArgs e)
        {
            if (m_bMirrorSpecificArea)
            {
                m_bMirrorSpecificArea = false;

                MirrorSpecificArea.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Black);
                MenuZoomIn.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Black);
                if (isAllowStreamModeSwitch)
                {
                    MenuStreamMode.Visibility = Visibility.Visible;
                }

                PeerMedia.NotificationManagerManaged nManager = PeerMedia.NotificationManagerManaged.defaultNotificationManager();
                Dictionary<string, object> UserInfo = new Dictionary<string, object>();
                UserInfo.Add("VALUE", m_bMirrorSpecificArea);
                string name = "PM_Desktop_MirrorArea";
                nManager.PostNotification(name, UserInfo);
            }
        }

        /// <summary>
        /// Each time the panel is shown, it refreshes mute, volume, band, ratio and images from the
        /// receiver, registers the command handlers, and repaints the mirror and extend highlights.
        /// Hiding it unregisters the handlers.
        /// </summary>
        private void PanelForm_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (this.IsVisible)
            {
                lbLoginCode.Content = m_loginCode;
                getAudioMute(0);
                getAudioVolume(0);
                getRadioBand(0);
                initRatio();
                LoadImage();

                SetupCommandListener();
                if (m_bExtendedMode)
                {
                    MenuExtend.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Red);
                    MenuMirror.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Black);
                    MirrorMainDisplay.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Black);
                    MirrorExtendDisplay.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Black);
                }
                else
                {
                    MenuExtend.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Black);
                    MenuMirror.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Red);
                    if (m_bMirrorMainDisplay)
                    {
                        MirrorMainDisplay.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Red);
                        MirrorExtendDisplay.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Black);
                    }
                    else
                    {
                        MirrorMainDisplay.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Black);
                        MirrorExtendDisplay.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Red);
                    }
                }
                // This sleep runs on the UI thread, so the panel does not respond for two seconds
                // after it is shown.
                System.Threading.Thread.Sleep(2000);
            }
            else
            {
                RemoveCommandListener();
            }
        }

        private void imPresentationMode_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            {
                Uri imageUri = new Uri(System.AppDomain.CurrentDomain.BaseDirectory + "\\UI\\Default\\Buttons\\PresentationMode_D.png", UriKind.Absolute);
                System.Windows.Media.ImageSource imageSource = new System.Windows.Media.Imaging.BitmapImage(imageUri);
                imPresentationMode.Source = imageSource;
            }
            {
                Uri imageUri = new Uri(System.AppDomain.CurrentDomain.BaseDirectory + "\\UI\\Default\\Buttons\\VideoMode.png", UriKind.Absolute);
                System.Windows.Media.ImageSource imageSource = new System.Windows.Media.Imaging.BitmapImage(imageUri);
                imVideoMode.Source = imageSource;
            }
            this.IsVideoMode = false;
            this.IsPresentationMode = true;

        }

        private void imPresentationMode_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (IsPresentationMode)
            {
                Uri imageUri = new Uri(System.AppDomain.CurrentDomain.BaseDirectory + "\\UI\\Default\\Buttons\\PresentationMode_D.png", UriKind.Absolute);
                System.Windows.Media.ImageSource imageSource = new System.Windows.Media.Imaging.BitmapImage(imageUri);
                imPresentationMode.Source = imageSource;
            }
            else
            {
                Uri imageUri = new Uri(System.AppDomain.CurrentDomain.BaseDirectory + "\\UI\\Default\\Buttons\\PresentationMode.png", UriKind.Absolute);
                System.Windows.Media.ImageSource imageSource = new System.Windows.Media.Imaging.BitmapImage(imageUri);
                imPresentationMode.Source = imageSource;
            }
        }

        private void imPresentationMode_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            Uri imageUri = new Uri(System.AppDomain.CurrentDomain.BaseDirectory + "\\UI\\Default\\Buttons\\PresentationMode_D.png", UriKind.Absolute);
            System.Windows.Media.ImageSource imageSource = new System.Windows.Media.Imaging.BitmapImage(imageUri);
            imPresentationMode.Source = imageSource;
        }

        private void imVideoMode_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            {
                Uri imageUri = new Uri(System.AppDomain.CurrentDomain.BaseDirectory + "\\UI\\Default\\Buttons\\VideoMode_D.png", UriKind.Absolute);
                System.Windows.Media.ImageSource imageSource = new System.Windows.Media.Imaging.BitmapImage(imageUri);
                imVideoMode.Source = imageSource;
            }
            {
                Uri imageUri = new Uri(System.AppDomain.CurrentDomain.BaseDirectory + "\\UI\\Default\\Buttons\\PresentationMode.png", UriKind.Absolute);
                System.Windows.Media.ImageSource imageSource = new System.Windows.Media.Imaging.BitmapImage(imageUri);
                imPresentationMode.Source = imageSource;
            }
            this.IsVideoMode = true;
            this.IsPresentationMode = false;
        }

        private void imVideoMode_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (IsVideoMode)
            {
                Uri imageUri = new Uri(System.AppDomain.CurrentDomain.BaseDirectory + "\\UI\\Default\\Buttons\\VideoMode_D.png", UriKind.Absolute);
                System.Windows.Media.ImageSource imageSource = new System.Windows.Media.Imaging.BitmapImage(imageUri);
                imVideoMode.Source = imageSource;
            }
            else
            {
                Uri imageUri = new Uri(System.AppDomain.CurrentDomain.BaseDirectory + "\\UI\\Default\\Buttons\\VideoMode.png", UriKind.Absolute);
                System.Windows.Media.ImageSource imageSource = new System.Windows.Media.Imaging.BitmapImage(imageUri);
                imVideoMode.Source = imageSource;
            }
        }

        private void imVideoMode_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            Uri imageUri = new Uri(System.AppDomain.CurrentDomain.BaseDirectory + "\\UI\\Default\\Buttons\\VideoMode_D.png", UriKind.Absolute);
            System.Windows.Media.ImageSource imageSource = new System.Windows.Media.Imaging.BitmapImage(imageUri);
            imVideoMode.Source = imageSource;
        }

        /// <summary>
        /// Closing the window by any path ends the whole process.
        /// </summary>
        private void PanelForm_Closed(object sender, EventArgs e)
        {
            Environment.Exit(0);
        }

        private void PanelForm_LocationChanged(object sender, EventArgs e)
        {
        }

        private void brBase_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        private void brBase_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
        }

        private void imMin_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            {
                Uri imageUri = new Uri(System.AppDomain.CurrentDomain.BaseDirectory + "\\UI\\Default\\Buttons\\Min_P.png", UriKind.Absolute);
                System.Windows.Media.ImageSource imageSource = new System.Windows.Media.Imaging.BitmapImage(imageUri);
                imMin.Source = imageSource;
            }
            WindowState = WindowState.Minimized;
        }

        private void imMin_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            Uri imageUri = new Uri(System.AppDomain.CurrentDomain.BaseDirectory + "\\UI\\Default\\Buttons\\Min.png", UriKind.Absolute);
            System.Windows.Media.ImageSource imageSource = new System.Windows.Media.Imaging.BitmapImage(imageUri);
            imMin.Source = imageSource;
        }

        private void imMin_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            Uri imageUri = new Uri(System.AppDomain.CurrentDomain.BaseDirectory + "\\UI\\Default\\Buttons\\Min_O.png", UriKind.Absolute);
            System.Windows.Media.ImageSource imageSource = new System.Windows.Media.Imaging.BitmapImage(imageUri);
            imMin.Source = imageSource;
        }

        private void imVolumeDown_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            Uri imageUri = new Uri(System.AppDomain.CurrentDomain.BaseDirectory + "\\UI\\Default\\Playback\\VolumeDown_P.png", UriKind.Absolute);
            System.Windows.Media.ImageSource imageSource = new System.Windows.Media.Imaging.BitmapImage(imageUri);
            imVolumeDown.Source = imageSource;

            // The volume stays within 1 to 30, matching the slider's Minimum and Maximum. For
            // example, at 1 a press of down does nothing.
            if ((Volume_num - 1) > 0)
            {
                Volume_num = Volume_num - 1;
                setAudioVolume(Volume_num);
            }

            System.Console.WriteLine("Volume = {0}", Volume_num);
        }

        private void imVolumeDown_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            Uri imageUri = new Uri(System.AppDomain.CurrentDomain.BaseDirectory + "\\UI\\Default\\Playback\\VolumeDown.png", UriKind.Absolute);
            System.Windows.Media.ImageSource imageSource = new System.Windows.Media.Imaging.BitmapImage(imageUri);
            imVolumeDown.Source = imageSource;
        }

        private void imVolumeDown_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {

            Uri imageUri = new Uri(System.AppDomain.CurrentDomain.BaseDirectory + "\\UI\\Default\\Playback\\VolumeDown_O.png", UriKind.Absolute);
            System.Windows.Media.ImageSource imageSource = new System.Windows.Media.Imaging.BitmapImage(imageUri);
            imVolumeDown.Source = imageSource;
        }

        private void imVolumeUp_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            Uri imageUri = new Uri(System.AppDomain.CurrentDomain.BaseDirectory + "\\UI\\Default\\Playback\\VolumeUp_P.png", UriKind.Absolute);
            System.Windows.Media.ImageSource imageSource = new System.Windows.Media.Imaging.BitmapImage(imageUri);
            imVolumeUp.Source = imageSource;

            // 31 is the first value out of range, so the volume never exceeds 30.
            if ((Volume_num + 1) < 31)
            {
                Volume_num = Volume_num + 1;
                setAudioVolume(Volume_num);
            }

            System.Console.WriteLine("Volume = {0}", Volume_num);
        }

        private void imVolumeUp_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            Uri imageUri = new Uri(System.AppDomain.CurrentDomain.BaseDirectory + "\\UI\\Default\\Playback\\VolumeUp.png", UriKind.Absolute);
            System.Windows.Media.ImageSource imageSource = new System.Windows.Media.Imaging.BitmapImage(imageUri);
            imVolumeUp.Source = imageSource;
        }

        private void imVolumeUp_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            Uri imageUri = new Uri(System.AppDomain.CurrentDomain.BaseDirectory + "\\UI\\Default\\Playback\\VolumeUp_O.png", UriKind.Absolute);
            System.Windows.Media.ImageSource imageSource = new System.Windows.Media.Imaging.BitmapImage(imageUri);
            imVolumeUp.Source = imageSource;
        }

        /// <summary>
        /// Mute parks the slider at 1, and unmute restores it to Volume_num, which muting leaves
        /// unchanged.
        /// </summary>
        private void imMute_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            Uri imageUri;
            if (isMute)
            {
                setAudioMute(0);
                if (isNewUI)
                {
                    imageUri = new Uri(System.AppDomain.CurrentDomain.BaseDirectory + "\\UI\\Default\\Playback\\Volume.png", UriKind.Absolute);
                }
                else
                {
                    imageUri = new Uri(System.AppDomain.CurrentDomain.BaseDirectory + "\\UI\\Default\\Playback\\Volume.png", UriKind.Absolute);
                }
                this.isMute = false;
                if (isAllowToolTip)
                {
                    imMute.ToolTip = "Mute";
                }
                VolumeSlider.Value = this.Volume_num;
            }
            else
            {
                setAudioMute(1);
                if (isNewUI)
                {
                    imageUri = new Uri(System.AppDomain.CurrentDomain.BaseDirectory + "\\UI\\Default\\Playback\\Mute.png", UriKind.Absolute);
                }
                else
                {
                    imageUri = new Uri(System.AppDomain.CurrentDomain.BaseDirectory + "\\UI\\Default\\Playback\\Mute.png", UriKind.Absolute);
                }
                this.isMute = true;
                if (isAllowToolTip)
                {
                    imMute.ToolTip = "Unmute";
                }
                VolumeSlider.Value = 1.0;
            }
            System.Windows.Media.ImageSource imageSource = new System.Windows.Media.Imaging.BitmapImage(imageUri);
            imMute.Source = imageSource;
        }

        private void imMute_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            Uri imageUri;
            if (isNewUI)
            {
                if (isMute)
                {
                    imageUri = new Uri(System.AppDomain.CurrentDomain.BaseDirectory + "\\UI\\Default\\Playback\\Mute.png", UriKind.Absolute);
                }
                else
                {
                    imageUri = new Uri(System.AppDomain.CurrentDomain.BaseDirectory + "\\UI\\Default\\Playback\\Volume.png", UriKind.Absolute);
                }
            }
            else
            {
                if (isMute)
                {
                    imageUri = new Uri(System.AppDomain.CurrentDomain.BaseDirectory + "\\UI\\Default\\Playback\\Mute.png", UriKind.Absolute);
                }
                else
                {
                    imageUri = new Uri(System.AppDomain.CurrentDomain.BaseDirectory + "\\UI\\Default\\Playback\\Volume.png", UriKind.Absolute);
                }
            }
            System.Windows.Media.ImageSource imageSource = new System.Windows.Media.Imaging.BitmapImage(imageUri);
            imMute.Source = imageSource;
        }

        private void imMute_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            Uri imageUri;
            if (isNewUI)
            {
                if (isMute)
                {
                    imageUri = new Uri(System.AppDomain.CurrentDomain.BaseDirectory + "\\UI\\Default\\Playback\\Mute_O.png", UriKind.Absolute);
                }
                else
                {
                    imageUri = new Uri(System.AppDomain.CurrentDomain.BaseDirectory + "\\UI\\Default\\Playback\\Volume_O.png", UriKind.Absolute);
                }
            }
            else
            {
                if (isMute)
                {
                    imageUri = new Uri(System.AppDomain.CurrentDomain.BaseDirectory + "\\UI\\Default\\Playback\\Mute_O.png", UriKind.Absolute);
                }
                else
                {
                    imageUri = new Uri(System.AppDomain.CurrentDomain.BaseDirectory + "\\UI\\Default\\Playback\\Volume_O.png", UriKind.Absolute);
                }
            }
            System.Windows.Media.ImageSource imageSource = new System.Windows.Media.Imaging.BitmapImage(imageUri);
            imMute.Source = imageSource;
        }

        /// <summary>
        /// Any open About form is closed and replaced, so only one exists at a time. When
        /// Position.ini is present, FormPosManual defaults to 1, which places the form at the
        /// cursor.
        /// </summary>
        private void imAbout_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            {
                Uri imageUri = new Uri(System.AppDomain.CurrentDomain.BaseDirectory + "\\UI\\Default\\Buttons\\About_P.png", UriKind.Absolute);
                System.Windows.Media.ImageSource imageSource = new System.Windows.Media.Imaging.BitmapImage(imageUri);
                imAbout.Source = imageSource;
            }
            if (null == af)
                af = new AboutForm();
            else
            {
                af.Close();
                af = null;
                af = new AboutForm();
            }

            if (!System.IO.File.Exists(InitWindow.UIFolder + "\\Position.ini"))
            {
                af.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }
            else
            {
                TalviVel.GetIniFile UIini = new TalviVel.GetIniFile(InitWindow.UIFolder + "\\Position.ini");
                if (Convert.ToBoolean(UIini.GetIntValue("About", "FormPosManual", 1)))
                {
                    af.WindowStartupLocation = WindowStartupLocation.Manual;
                    af.Top = System.Windows.Forms.Cursor.Position.Y;
                    af.Left = System.Windows.Forms.Cursor.Position.X;
                }
            }
            af.Show();
        }

        private void imAbout_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            Uri imageUri = new Uri(System.AppDomain.CurrentDomain.BaseDirectory + "\\UI\\Default\\Buttons\\About.png", UriKind.Absolute);
            System.Windows.Media.ImageSource imageSource = new System.Windows.Media.Imaging.BitmapImage(imageUri);
            imAbout.Source = imageSource;
        }

        private void imAbout_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            Uri imageUri = new Uri(System.AppDomain.CurrentDomain.BaseDirectory + "\\UI\\Default\\Buttons\\About_O.png", UriKind.Absolute);
            System.Windows.Media.ImageSource imageSource = new System.Windows.Media.Imaging.BitmapImage(imageUri);
            imAbout.Source = imageSource;
        }

        /// <summary>
        /// On confirmation, streaming is stopped and then settings are saved or cleared according
        /// to AutoSave before the process exits. The save and clear lists must stay in step with
        /// RestoreSetting and with MenuExit_MouseLeftButtonDown.
        /// </summary>
        private void imClose_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            MessageBoxResult result = System.Windows.MessageBox.Show("Do you really want to exit?", "Confirm exit", MessageBoxButton.YesNo, MessageBoxImage.Exclamation, MessageBoxResult.Yes);
            if (result == MessageBoxResult.Yes)
            {
                Uri imageUri = new Uri(System.AppDomain.CurrentDomain.BaseDirectory + "\\UI\\Default\\Buttons\\Exit_P.png", UriKind.Absolute);
                System.Windows.Media.ImageSource imageSource = new System.Windows.Media.Imaging.BitmapImage(imageUri);
                imClose.Source = imageSource;

                if (m_pShowVideo != null)
                {
                    this.StopStreaming();

                }
                Microsoft.Win32.RegistryKey rKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegKey, true);
                if (rKey != null)
                {
                    if (m_bAutoSave)
                    {
                        // Values are read from InitWindow.MainPanel, not from this instance, so
                        // this assumes the main panel is this form.
                        rKey.SetValue("ExtendMode", InitWindow.MainPanel.m_bExtendedMode);
                        rKey.SetValue("MirrorMain", InitWindow.MainPanel.m_bMirrorMainDisplay);
                        rKey.SetValue("AutoAdj", InitWindow.MainPanel.m_bAutoAdj);
                        rKey.SetValue("DisableAero", InitWindow.MainPanel.bDisableAero);
                        rKey.SetValue("EnableHWEncoder", InitWindow.MainPanel.bEnableHWEncoder);
                        rKey.SetValue("HWEncIdx", InitWindow.MainPanel.iHWEncIdx);
                        rKey.SetValue("FPSConstraint", InitWindow.MainPanel.iFPSConstraint);
                        rKey.SetValue("EO_BitRate", InitWindow.MainPanel.iEO_BitRate);
                        rKey.SetValue("EO_Profile", InitWindow.MainPanel.iEO_ProfileIdx);
                        rKey.SetValue("DisableOverlayBlending", InitWindow.MainPanel.bDisableOverlayBlending);
                        rKey.SetValue("AspectRatio", InitWindow.MainPanel.CurnRatio);
                        rKey.SetValue("AutoRatio", InitWindow.MainPanel.m_bAutoRatio);
                        rKey.SetValue("USBBackChannel", InitWindow.MainPanel.m_bUSBBackChannelEnable);
                        rKey.SetValue("RemoteCursor", InitWindow.MainPanel.m_bRemoteCursorEnable);
                    }
                    else
                    {
                        // With AutoSave off, saved values are deleted so that a later switch back
                        // to AutoSave does not restore stale settings.
                        if (rKey.GetValueNames().Contains("ExtendMode"))
                            rKey.DeleteValue("ExtendMode");
                        if (rKey.GetValueNames().Contains("MirrorMain"))
                            rKey.DeleteValue("MirrorMain");
                        if (rKey.GetValueNames().Contains("AutoAdj"))
                            rKey.DeleteValue("AutoAdj");
                        if (rKey.GetValueNames().Contains("DisableAero"))
                            rKey.DeleteValue("DisableAero");
                        if (rKey.GetValueNames().Contains("EnableHWEncoder"))
                            rKey.DeleteValue("EnableHWEncoder");
                        if (rKey.GetValueNames().Contains("HWEncIdx"))
                            rKey.DeleteValue("HWEncIdx");
                        if (rKey.GetValueNames().Contains("FPSConstraint"))
                            rKey.DeleteValue("FPSConstraint");
                        if (rKey.GetValueNames().Contains("EO_BitRate"))
                            rKey.DeleteValue("EO_BitRate");
                        if (rKey.GetValueNames().Contains("EO_Profile"))
                            rKey.DeleteValue("EO_Profile");
                        if (rKey.GetValueNames().Contains("DisableOverlayBlending"))
                            rKey.DeleteValue("DisableOverlayBlending");
                        if (rKey.GetValueNames().Contains("AspectRatio"))
                            rKey.DeleteValue("AspectRatio");
                        if (rKey.GetValueNames().Contains("AutoRatio"))
                            rKey.DeleteValue("AutoRatio");
                        if (rKey.GetValueNames().Contains("USBBackChannel"))
                            rKey.DeleteValue("USBBackChannel");
                        if (rKey.GetValueNames().Contains("RemoteCursor"))
                            rKey.DeleteValue("RemoteCursor");
                    }
                    // AutoSave itself is always written, which is the flag RestoreSetting checks
                    // first.
                    rKey.SetValue("AutoSave", m_bAutoSave);
                }
                
                // Environment.Exit ends the process immediately, so no further WPF close handling
                // runs.
                System.Environment.Exit(0);
            }

        }

        private void imClose_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            Uri imageUri = new Uri(System.AppDomain.CurrentDomain.BaseDirectory + "\\UI\\Default\\Buttons\\Exit.png", UriKind.Absolute);
            System.Windows.Media.ImageSource imageSource = new System.Windows.Media.Imaging.BitmapImage(imageUri);
            imClose.Source = imageSource;
        }

        private void imClose_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            Uri imageUri = new Uri(System.AppDomain.CurrentDomain.BaseDirectory + "\\UI\\Default\\Buttons\\Exit_O.png", UriKind.Absolute);
            System.Windows.Media.ImageSource imageSource = new System.Windows.Media.Imaging.BitmapImage(imageUri);
            imClose.Source = imageSource;
        }

        /// <summary>
        /// Sends the encoder profile for the current mode (3 for video, 2 for presentation), then
        /// requests output type and resolution. The menu itself opens from the "Res" reply in
        /// OnReturnGetRes.
        /// </summary>
        private void imSetup_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            Uri imageUri = new Uri(System.AppDomain.CurrentDomain.BaseDirectory + "\\UI\\Default\\Buttons\\setup_P.png", UriKind.Absolute);
            System.Windows.Media.ImageSource imageSource = new System.Windows.Media.Imaging.BitmapImage(imageUri);
            imSetup.Source = imageSource;

            // Placement is set here because the menu is opened from code rather than by a
            // right-click on imSetup.
            LeftClickMenu.PlacementTarget = this;
            {
                if (IsVideoMode)
                {
                    int mode = 3;
                    Dictionary<string, object> r_Info = new Dictionary<string, object>();
                    // Add data to r_Info
                    r_Info.Add("VALUE", mode);
                    string name = "PM_VS_VideoEncoder_Profile";
                    PeerMedia.NotificationManagerManaged nManager = PeerMedia.NotificationManagerManaged.defaultNotificationManager();
                    nManager.PostNotification(name, r_Info);					

                    MenuVideoMode.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Red);
                    MenuPresentationMode.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Black);
                }
                else
                {
                    int mode = 2;
                    Dictionary<string, object> r_Info = new Dictionary<string, object>();
                    // Add data to r_Info
                    r_Info.Add("VALUE", mode);
                    string name = "PM_VS_VideoEncoder_Profile";
                    PeerMedia.NotificationManagerManaged nManager = PeerMedia.NotificationManagerManaged.defaultNotificationManager();
                    nManager.PostNotification(name, r_Info);

                    MenuPresentationMode.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Red);
                    MenuVideoMode.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Black);
                }

                getOutputType(1);
                getResolution(1);
            }
        }

        private void imSetup_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {

            if (!isSetup)
            {
                Uri imageUri = new Uri(System.AppDomain.CurrentDomain.BaseDirectory + "\\UI\\Default\\Buttons\\setup.png", UriKind.Absolute);
                System.Windows.Media.ImageSource imageSource = new System.Windows.Media.Imaging.BitmapImage(imageUri);
                imSetup.Source = imageSource;
            }
            else
            {
                Uri imageUri = new Uri(System.AppDomain.CurrentDomain.BaseDirectory + "\\UI\\Default\\Buttons\\setup_D.png", UriKind.Absolute);
                System.Windows.Media.ImageSource imageSource = new System.Windows.Media.Imaging.BitmapImage(imageUri);
                imSetup.Source = imageSource;
            }
        }

        private void imSetup_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (!isSetup)
            {
                Uri imageUri = new Uri(System.AppDomain.CurrentDomain.BaseDirectory + "\\UI\\Default\\Buttons\\setup_O.png", UriKind.Absolute);
                System.Windows.Media.ImageSource imageSource = new System.Windows.Media.Imaging.BitmapImage(imageUri);
                imSetup.Source = imageSource;
            }
            else
            {
                Uri imageUri = new Uri(System.AppDomain.CurrentDomain.BaseDirectory + "\\UI\\Default\\Buttons\\setup_O.png", UriKind.Absolute);
                System.Windows.Media.ImageSource imageSource = new System.Windows.Media.Imaging.BitmapImage(imageUri);
                imSetup.Source = imageSource;
            }
        }

        /// <summary>
        /// The early return keeps repeated clicks from sending the mode again. Zoom is offered only
        /// in presentation mode and only when not extending.
        /// </summary>
        private void MenuPresentationMode_MouseLeftButtonDown(object sender, RoutedEventArgs e)
        {
            if (IsPresentationMode)
            {
                return;
            }
            setStreamMode(1);

            IsPresentationMode = true;
            IsVideoMode = false;
            MenuVideoMode.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Black);
            MenuPresentationMode.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Red);

            if (!m_bExtendedMode && isAllowZoomIn)
            {
                MenuZoomIn.Visibility = Visibility.Visible;
                MirrorSpecificArea.Visibility = Visibility.Visible;
                MenuZoomIn.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Black);
                MirrorSpecificArea.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Black);
            }

        }

        private void MenuVideoMode_MouseLeftButtonDown(object sender, RoutedEventArgs e)
        {
            if (!IsPresentationMode)
            {
                return;
            }
            setStreamMode(2);

            IsPresentationMode = false;
            IsVideoMode = true;
            MenuVideoMode.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Red);
            MenuPresentationMode.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Black);
            // Video mode hides zoom, and MenuPresentationMode_MouseLeftButtonDown shows it again.
            MenuZoomIn.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Unlike imPlay, the menu path does not resend a fixed ratio when auto is off.
        /// </summary>
        private void MenuPlay_MouseLeftButtonDown(object sender, RoutedEventArgs e)
        {
            this.StartStreaming();
            if (isPlayStreaming && m_bAutoRatio)
            {
                int iRatio = GetTxAspectRatio();
                if (iRatio != CurnRatio)
                {
                    setAspectRatio(iRatio);
                    CurnRatio = iRatio;
                }
            }
        }

        private void MenuStop_MouseLeftButtonDown(object sender, RoutedEventArgs e)
        {
            this.StopStreaming();
            Uri imageUri = new Uri(System.AppDomain.CurrentDomain.BaseDirectory + "\\UI\\Default\\Playback\\Stop.png", UriKind.Absolute);
            System.Windows.Media.ImageSource imageSource = new System.Windows.Media.Imaging.BitmapImage(imageUri);
            imStop.Source = imageSource;
        }

        /// <summary>
        /// Extend, mirror-main and mirror-extended are the three valid flag pairs (true/false,
        /// false/true, false/false). Both flags are always posted together.
        /// </summary>
        private void MenuExtend_MouseLeftButtonDown(object sender, RoutedEventArgs e)
        {
            m_bExtendedMode = true;
            m_bMirrorMainDisplay = false;
            PeerMedia.NotificationManagerManaged nManager = PeerMedia.NotificationManagerManaged.defaultNotificationManager();
            Dictionary<string, object> UserInfo = new Dictionary<string, object>();
            UserInfo.Add("VALUE", m_bExtendedMode);
            string name = "PM_Desktop_Extended";
            nManager.PostNotification(name, UserInfo);

            UserInfo = new Dictionary<string, object>();
            UserInfo.Add("VALUE", m_bMirrorMainDisplay);
            name = "PM_Desktop_MirrorMain";
            nManager.PostNotification(name, UserInfo);

            MenuExtend.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Red);
            MenuMirror.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Black);
            MirrorExtendDisplay.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Black);
            MirrorMainDisplay.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Black);
        }

        private void MirrorMainDisplay_MouseLeftButtonDown(object sender, RoutedEventArgs e)
        {
            m_bExtendedMode = false;
            m_bMirrorMainDisplay = true;
            PeerMedia.NotificationManagerManaged nManager = PeerMedia.NotificationManagerManaged.defaultNotificationManager();
            Dictionary<string, object> UserInfo = new Dictionary<string, object>();
            UserInfo.Add("VALUE", m_bExtendedMode);
            string name = "PM_Desktop_Extended";
            nManager.PostNotification(name, UserInfo);

            UserInfo = new Dictionary<string, object>();
            UserInfo.Add("VALUE", m_bMirrorMainDisplay);
            name = "PM_Desktop_MirrorMain";
            nManager.PostNotification(name, UserInfo);

            MenuExtend.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Black);
            MenuMirror.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Red);
            MirrorExtendDisplay.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Black);
            MirrorMainDisplay.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Red);
        }

        private void MirrorExtendDisplay_MouseLeftButtonDown(object sender, RoutedEventArgs e)
        {
            m_bExtendedMode = false;
            m_bMirrorMainDisplay = false;
            PeerMedia.NotificationManagerManaged nManager = PeerMedia.NotificationManagerManaged.defaultNotificationManager();
            Dictionary<string, object> UserInfo = new Dictionary<string, object>();
            UserInfo.Add("VALUE", m_bExtendedMode);
            string name = "PM_Desktop_Extended";
            nManager.PostNotification(name, UserInfo);

            UserInfo = new Dictionary<string, object>();
            UserInfo.Add("VALUE", m_bMirrorMainDisplay);
            name = "PM_Desktop_MirrorMain";
            nManager.PostNotification(name, UserInfo);

            MenuExtend.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Black);
            MenuMirror.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Red);
            MirrorExtendDisplay.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Red);
            MirrorMainDisplay.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Black);
        }

        /// <summary>
        /// Toggles specific-area mirroring. Turning it on opens a maximised selection form on the
        /// mirrored display and hides this panel. The new state is posted in both directions.
        /// </summary>
        private void MirrorSpecificArea_MouseLeftButtonDown(object sender, RoutedEventArgs e)
        {
            if (m_bMirrorSpecificArea)
            {
                m_bMirrorSpecificArea = false;

                MirrorSpecificArea.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Black);
                MenuZoomIn.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Black);
                if (isAllowStreamModeSwitch)
                {
                    MenuStreamMode.Visibility = Visibility.Visible;
                }
            }
            else
            {
                m_bMirrorSpecificArea = true;

                MirrorSpecificArea.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Red);
                MenuZoomIn.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Red);

                DesktopAreaSelectionForm = new Form1();
                DesktopAreaSelectionForm.InstanceRef = this;
                DesktopAreaSelectionForm.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
                if (m_bMirrorMainDisplay)
                {
                    // The main display is assumed to start at the origin of the virtual desktop.
                    DesktopAreaSelectionForm.Location = new System.Drawing.Point(0, 0);
                }
                else
                {
                    System.Windows.Forms.Screen[] screenArray = System.Windows.Forms.Screen.AllScreens;
                    DesktopAreaSelectionForm.Location = screenArray[1].Bounds.Location;
                }
                DesktopAreaSelectionForm.WindowState = System.Windows.Forms.FormWindowState.Maximized;

                this.Hide();

                DesktopAreaSelectionForm.Show();
                if (isAllowStreamModeSwitch)
                {
                    MenuStreamMode.Visibility = Visibility.Hidden;
                }
            }

            PeerMedia.NotificationManagerManaged nManager = PeerMedia.NotificationManagerManaged.defaultNotificationManager();
            Dictionary<string, object> UserInfo = new Dictionary<string, object>();
            UserInfo.Add("VALUE", m_bMirrorSpecificArea);
            string name = "PM_Desktop_MirrorArea";
            nManager.PostNotification(name, UserInfo);
        }

        private void BackToMirror_MouseLeftButtonDown(object sender, RoutedEventArgs e)
        {
            m_bMirrorSpecificArea = false;
            BackToMirror.Visibility = Visibility.Hidden;

            Dictionary<string, object> UserInfo = new Dictionary<string, object>();
            UserInfo.Add("VALUE", m_bMirrorSpecificArea);
            string name = "PM_Desktop_MirrorArea";
            PeerMedia.NotificationManagerManaged nManager = PeerMedia.NotificationManagerManaged.defaultNotificationManager();
            nManager.PostNotification(name, UserInfo);
        }

        /// <summary>
        /// Not bound in the menu XAML, which uses AutoAdjResOn_Click and AutoAdjResOff_Click.
        /// </summary>
        private void MenuAutoAdj_MouseLeftButtonDown(object sender, RoutedEventArgs e)
        {
            if (m_bAutoAdj)
            {
                m_bAutoAdj = false;
                MenuAutoAdj.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Black);
                MenuAutoAdj.Header = "Auto Adj. Res. OFF";
            }
            else
            {
                m_bAutoAdj = true;
                MenuAutoAdj.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Red);
                MenuAutoAdj.Header = "Auto Adj. Res. ON";
            }

            Dictionary<string, object> UserInfo = new Dictionary<string, object>();
            UserInfo.Add("VALUE", m_bAutoAdj);
            string name = "PM_Desktop_Auto_Adjust";
            PeerMedia.NotificationManagerManaged nManager = PeerMedia.NotificationManagerManaged.defaultNotificationManager();
            nManager.PostNotification(name, UserInfo);
        }

        /// <summary>
        /// Not bound in the menu XAML, which uses AutoSaveOn_Click and AutoSaveOff_Click.
        /// </summary>
        private void MenuAutoSave_MouseLeftButtonDown(object sender, RoutedEventArgs e)
        {
            if (m_bAutoSave)
            {
                m_bAutoSave = false;
                MenuAutoSave.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Black);
                MenuAutoSave.Header = "Auto Save OFF";
            }
            else
            {
                m_bAutoSave = true;
                MenuAutoSave.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Red);
                MenuAutoSave.Header = "Auto Save ON";
            }
        }

        private void MenuInformation_MouseLeftButtonDown(object sender, RoutedEventArgs e)
        {

            if (null == af)
                af = new AboutForm();
            else
            {
                af.Close();
                af = null;
                af = new AboutForm();
            }
            af.Show();
        }

        /// <summary>
        /// Same exit sequence as imClose_MouseLeftButtonDown. Keep the two in step.
        /// </summary>
        private void MenuExit_MouseLeftButtonDown(object sender, RoutedEventArgs e)
        {
            MessageBoxResult result = System.Windows.MessageBox.Show("Do you really want to exit?", "Confirm exit", MessageBoxButton.YesNo, MessageBoxImage.Exclamation, MessageBoxResult.Yes);
            if (result == MessageBoxResult.Yes)
            {
                if (m_pShowVideo != null)
                {
                    this.StopStreaming();

                }
                Microsoft.Win32.RegistryKey rKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegKey, true);
                if (rKey != null)
                {
                    if (m_bAutoSave)
                    {
                        rKey.SetValue("ExtendMode", InitWindow.MainPanel.m_bExtendedMode);
                        rKey.SetValue("MirrorMain", InitWindow.MainPanel.m_bMirrorMainDisplay);
                        rKey.SetValue("AutoAdj", InitWindow.MainPanel.m_bAutoAdj);
                        rKey.SetValue("DisableAero", InitWindow.MainPanel.bDisableAero);
                        rKey.SetValue("EnableHWEncoder", InitWindow.MainPanel.bEnableHWEncoder);
                        rKey.SetValue("HWEncIdx", InitWindow.MainPanel.iHWEncIdx);
                        rKey.SetValue("FPSConstraint", InitWindow.MainPanel.iFPSConstraint);
                        rKey.SetValue("EO_BitRate", InitWindow.MainPanel.iEO_BitRate);
                        rKey.SetValue("EO_Profile", InitWindow.MainPanel.iEO_ProfileIdx);
                        rKey.SetValue("DisableOverlayBlending", InitWindow.MainPanel.bDisableOverlayBlending);
                        rKey.SetValue("AspectRatio", InitWindow.MainPanel.CurnRatio);
                        rKey.SetValue("AutoRatio", InitWindow.MainPanel.m_bAutoRatio);
                        rKey.SetValue("USBBackChannel", InitWindow.MainPanel.m_bUSBBackChannelEnable);
                        rKey.SetValue("RemoteCursor", InitWindow.MainPanel.m_bRemoteCursorEnable);
                    }
                    else
                    {
                        if (rKey.GetValueNames().Contains("ExtendMode"))
                            rKey.DeleteValue("ExtendMode");
                        if (rKey.GetValueNames().Contains("MirrorMain"))
                            rKey.DeleteValue("MirrorMain");
                        if (rKey.GetValueNames().Contains("AutoAdj"))
                            rKey.DeleteValue("AutoAdj");
                        if (rKey.GetValueNames().Contains("DisableAero"))
                            rKey.DeleteValue("DisableAero");
                        if (rKey.GetValueNames().Contains("EnableHWEncoder"))
                            rKey.DeleteValue("EnableHWEncoder");
                        if (rKey.GetValueNames().Contains("HWEncIdx"))
                            rKey.DeleteValue("HWEncIdx");
                        if (rKey.GetValueNames().Contains("FPSConstraint"))
                            rKey.DeleteValue("FPSConstraint");
                        if (rKey.GetValueNames().Contains("EO_BitRate"))
                            rKey.DeleteValue("EO_BitRate");
                        if (rKey.GetValueNames().Contains("EO_Profile"))
                            rKey.DeleteValue("EO_Profile");
                        if (rKey.GetValueNames().Contains("DisableOverlayBlending"))
                            rKey.DeleteValue("DisableOverlayBlending");
                        if (rKey.GetValueNames().Contains("AspectRatio"))
                            rKey.DeleteValue("AspectRatio");
                        if (rKey.GetValueNames().Contains("AutoRatio"))
                            rKey.DeleteValue("AutoRatio");
                        if (rKey.GetValueNames().Contains("USBBackChannel"))
                            rKey.DeleteValue("USBBackChannel");
                        if (rKey.GetValueNames().Contains("RemoteCursor"))
                            rKey.DeleteValue("RemoteCursor");
                    }
                    rKey.SetValue("AutoSave", m_bAutoSave);
                }
                System.Environment.Exit(0);
            }
        }

        private void r_NTSC_MouseLeftButtonDown(object sender, RoutedEventArgs e)
        {
            setResolution(1);
        }

        private void r_PAL_MouseLeftButtonDown(object sender, RoutedEventArgs e)
        {
            setResolution(2);
        }

        private void r_480P_MouseLeftButtonDown(object sender, RoutedEventArgs e)
        {
            setResolution(3);
        }

        private void r_576P_MouseLeftButtonDown(object sender, RoutedEventArgs e)
        {
            setResolution(4);
        }

        private void r_720P_50_MouseLeftButtonDown(object sender, RoutedEventArgs e)
        {
            setResolution(5);
        }

        private void r_720P_60_MouseLeftButtonDown(object sender, RoutedEventArgs e)
        {
            setResolution(6);
        }

        private void r_1080i_50_MouseLeftButtonDown(object sender, RoutedEventArgs e)
        {
            setResolution(7);
        }

        private void r_1080i_60_MouseLeftButtonDown(object sender, RoutedEventArgs e)
        {
            setResolution(8);
        }

        private void r_1080P_50_MouseLeftButtonDown(object sender, RoutedEventArgs e)
        {
            setResolution(9);
        }

        private void r_1080P_60_MouseLeftButtonDown(object sender, RoutedEventArgs e)
        {
            setResolution(10);
        }

        private void r_800X600_MouseLeftButtonDown(object sender, RoutedEventArgs e)
        {
            setResolution(11);
        }

        private void r_1024X768_MouseLeftButtonDown(object sender, RoutedEventArgs e)
        {
            setResolution(12);
        }

        private void r_1280X800_MouseLeftButtonDown(object sender, RoutedEventArgs e)
        {
            setResolution(13);
        }

        private void r_1280X1024_MouseLeftButtonDown(object sender, RoutedEventArgs e)
        {
            setResolution(14);
        }

        private void r_1366X768_MouseLeftButtonDown(object sender, RoutedEventArgs e)
        {
            setResolution(15);
        }

        /// <summary>
        /// Not bound in the menu XAML. The page chosen depends on isDefaultWebPage.
        /// </summary>
        private void webConfiguration_MouseLeftButtonDown(object sender, RoutedEventArgs e)
        {
            if (isDefaultWebPage)
            {
                System.Diagnostics.Process.Start("http://" + InitWindow.MainPanel.Record.m_Address + "/remote/setup.html");
            }
            else
            {
                System.Diagnostics.Process.Start("http://" + InitWindow.MainPanel.Record.m_Address + "/remote/admin.html");
            }
        }

        private void webRemote_MouseLeftButtonDown(object sender, RoutedEventArgs e)
        {
            if (isDefaultWebPage)
            {
                System.Diagnostics.Process.Start("http://" + InitWindow.MainPanel.Record.m_Address + "/remote");
            }
            else
                System.Diagnostics.Process.Start("http://" + InitWindow.MainPanel.Record.m_Address);
        }



        private void NewVideoAction()
        {
            m_pShowVideo.Show();
        }

        private delegate void NewVideoDelegate();
        private void ConnectShowVideo()
        {
            this.Dispatcher.Invoke(new NewVideoDelegate(NewVideoAction), new object[] { });
        }

        /// <summary>
        /// After starting, the ratio is sent either as the measured ratio (auto) or as the stored
        /// one. In auto mode it is re-sent only when it differs from CurnRatio.
        /// </summary>
        private void imPlay_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            {
                this.StartStreaming();
            }
            if (isPlayStreaming)
            {
                if (m_bAutoRatio)
                {
                    int iRatio = GetTxAspectRatio();
                    if (iRatio != CurnRatio)
                    {
                        setAspectRatio(iRatio);
                        CurnRatio = iRatio;
                    }
                }
                else
                {
                    setAspectRatio(CurnRatio);
                }
            }
        }

        private void imPlay_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (!isPlayStreaming)
            {
                Uri imageUri = new Uri(System.AppDomain.CurrentDomain.BaseDirectory + "\\UI\\Default\\Playback\\Play.png", UriKind.Absolute);
                System.Windows.Media.ImageSource imageSource = new System.Windows.Media.Imaging.BitmapImage(imageUri);
                imPlay.Source = imageSource;
            }
            else
            {
                Uri imageUri = new Uri(System.AppDomain.CurrentDomain.BaseDirectory + "\\UI\\Default\\Playback\\Pause.png", UriKind.Absolute);
                System.Windows.Media.ImageSource imageSource = new System.Windows.Media.Imaging.BitmapImage(imageUri);
                imPlay.Source = imageSource;
            }
        }

        private void imPlay_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (!isPlayStreaming)
            {
                Uri imageUri = new Uri(System.AppDomain.CurrentDomain.BaseDirectory + "\\UI\\Default\\Playback\\Play_O.png", UriKind.Absolute);
                System.Windows.Media.ImageSource imageSource = new System.Windows.Media.Imaging.BitmapImage(imageUri);
                imPlay.Source = imageSource;
            }
            else
            {
                Uri imageUri = new Uri(System.AppDomain.CurrentDomain.BaseDirectory + "\\UI\\Default\\Playback\\Pause_O.png", UriKind.Absolute);
                System.Windows.Media.ImageSource imageSource = new System.Windows.Media.Imaging.BitmapImage(imageUri);
                imPlay.Source = imageSource;
            }
        }

        /// <summary>
        /// Toggles streaming. The first call connects to the receiver and creates m_pShowVideo.
        /// Later calls while a ShowVideo exists only resume. Calling it while streaming suspends
        /// playback instead of stopping it.
        /// </summary>
        public void StartStreaming()
        {
            if (!isPlayStreaming)
            {
                {
                    Uri imageUri = new Uri(System.AppDomain.CurrentDomain.BaseDirectory + "\\UI\\Default\\Playback\\Play_P.png", UriKind.Absolute);
                    System.Windows.Media.ImageSource imageSource = new System.Windows.Media.Imaging.BitmapImage(imageUri);
                    imPlay.Source = imageSource;
                }
                // DoEvents lets the pressed image paint before the connect call, which can block.
                System.Windows.Forms.Application.DoEvents();
                // With no Record selected nothing happens beyond the pressed image.
                if (Record != null)
                {
                    if (m_pShowVideo == null)
                    {
                        {
                            #region For Hi-DPI screen size
                            PeerMedia.NotificationManagerManaged nManager = PeerMedia.NotificationManagerManaged.defaultNotificationManager();

                            string name = "PM_VS_Scale_Down_HiDPI";

                            Dictionary<string, object> data = new Dictionary<string, object>();

                            // The Hi-DPI scale-down choice must be posted before PlayMedia so the
                            // capture side uses it for the new session.
                            if (m_bAutoScaleDown)
                                data.Add("VALUE", true);
                            else
                                data.Add("VALUE", false);
                            nManager.PostNotification(name, data);
                            #endregion

                            PeerMedia.PMPlayerError A;
                            string Mode = "PM_PlaybackControl_MultiMode";
                            // The port and wanted feature are written into the shared Record
                            // before connecting, so later commands issued with Record use these
                            // values.
                            Record.m_Port = 6618;
                            Record.m_WantedFeature = 4;

                            #region Connect to Player by License and Mode
                            A = GmailSetting.PlayMedia(Record, Mode);
                            // On any error the method returns before m_pShowVideo is created. The
                            // next press therefore retries the full connect rather than resuming.
                            if (A != PeerMedia.PMPlayerError.PMPlayerError_NoError)
                            {
                                string message = "Error";
                                switch (A)
                                {
                                    case PeerMedia.PMPlayerError.PMPlayerError_AuthenticationFailed:
                                        message = "Error Code :" + A + "-AuthenticationFailed";
                                        break;
                                    case PeerMedia.PMPlayerError.PMPlayerError_Command_HandlerNotFound:
                                        message = "Error Code :" + A + "-Command_HandlerNotFound";
                                        break;
                                    case PeerMedia.PMPlayerError.PMPlayerError_Command_ParseError:
                                        message = "Error Code :" + A + "-Command_ParseError";
                                        break;
                                    case PeerMedia.PMPlayerError.PMPlayerError_FeatureNotSupport:
                                        message = "Error Code :" + A + "-FeatureNotSupport";
                                        break;
                                    case PeerMedia.PMPlayerError.PMPlayerError_OtherError:
                                        message = "Error Code :" + A + "-OtherError";
                                        break;
                                    case PeerMedia.PMPlayerError.PMPlayerError_PlayerOccupied:
                                        message = "Connection already occupied";
                                        break;
                                    case PeerMedia.PMPlayerError.PMPlayerError_PeerUnreachable:
                                        message = "Error Code :" + A + "-PeerUnreachable";
                                        break;
                                    default:
                                        break;
                                }
                                System.Windows.MessageBox.Show(message, "Connect fail", MessageBoxButton.OK, MessageBoxImage.Error);
                                return;
                            }
                            #endregion

                            m_pShowVideo = new ShowVideo();
                            isPlayStreaming = true;
                            {
                                try
                                {

                                    if ((System.Windows.Visibility.Visible == imConnectStatus.Visibility))
                                    {
                                        Uri imageUri = new Uri(System.AppDomain.CurrentDomain.BaseDirectory + "\\UI\\Default\\Connecting_logo.png", UriKind.Absolute);
                                        System.Windows.Media.ImageSource imageSource = new System.Windows.Media.Imaging.BitmapImage(imageUri);
                                        imConnectStatus.Source = imageSource;
                                    }
                                    else
                                    {
                                        Uri imageUri = new Uri(System.AppDomain.CurrentDomain.BaseDirectory + "\\UI\\Default\\Background_Play.png", UriKind.Absolute);
                                        System.Windows.Media.ImageSource imageSource = new System.Windows.Media.Imaging.BitmapImage(imageUri);
                                        imBackground.Source = imageSource;
                                    }
                                }
                                catch { }
                                MenuPlay.Header = "Pause";
                                if (isAllowToolTip)
                                {
                                    imPlay.ToolTip = "Pause";
                                }
                                // The mute state is pushed again after connecting, so the receiver
                                // matches the panel's current mute state.
                                if (isMute)
                                {
                                    setAudioMute(1);
                                }
                                else
                                {
                                    setAudioMute(0);
                                }

                                MenuPC2TVMode.Visibility = Visibility.Hidden;
                                if (m_bExtendedMode)
                                {
                                    MenuCurrentMode.Header = "Extend Mode";
                                }
                                else if (m_bMirrorMainDisplay)
                                {
                                    MenuCurrentMode.Header = "Mirror Main";
                                }
                                else
                                {
                                    MenuCurrentMode.Header = "Mirror Extend";
                                }
                                MenuCurrentMode.Visibility = Visibility.Visible;
                                if (isAllowStreamModeSwitch)
                                {
                                    MenuStreamMode.Visibility = Visibility.Visible;
                                }
                                // Advanced options are hidden while streaming, and StopStreaming
                                // shows them again.
                                if (isAllowAdvanceSetting)
                                {
                                    MenuAdvOptions.Visibility = Visibility.Hidden;
                                }
                                if (!m_bExtendedMode && isAllowZoomIn)
                                {
                                    MenuZoomIn.Visibility = Visibility.Visible;
                                    MirrorSpecificArea.Visibility = Visibility.Visible;
                                    MenuZoomIn.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Black);
                                    MirrorSpecificArea.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Black);
                                }

                            }
                        }
                    }
                        else
                        {
                            // The resume path sets the tooltip without checking isAllowToolTip.
                            isPlayStreaming = true;
                        MenuPlay.Header = "Pause";
                            imPlay.ToolTip = "Pause";
                            GmailSetting.m_pPMPlayer.ResumeMedia();
                        }
                }
            }
            else
            {
                isPlayStreaming = false;
                {

                    Uri imageUri = new Uri(System.AppDomain.CurrentDomain.BaseDirectory + "\\UI\\Default\\Playback\\Pause_P.png", UriKind.Absolute);
                    System.Windows.Media.ImageSource imageSource = new System.Windows.Media.Imaging.BitmapImage(imageUri);
                    imPlay.Source = imageSource;
                }
                System.Windows.Forms.Application.DoEvents();
                MenuPlay.Header = "Play";
                if (isAllowToolTip)
                {
                    imPlay.ToolTip = "Play";
                }
                GmailSetting.m_pPMPlayer.SuspendMedia();
            }   
        }

        private void imStop_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            Uri imageUri = new Uri(System.AppDomain.CurrentDomain.BaseDirectory + "\\UI\\Default\\Playback\\Stop_P.png", UriKind.Absolute);
            System.Windows.Media.ImageSource imageSource = new System.Windows.Media.Imaging.BitmapImage(imageUri);
            imStop.Source = imageSource;
            System.Windows.Forms.Application.DoEvents();
            this.StopStreaming();

            // A synthetic left-button-up is sent at the cursor position after stopping, so no
            // button stays logically held once the stop handling finishes.
            int x, y;
            x = System.Windows.Forms.Cursor.Position.X;
            y = System.Windows.Forms.Cursor.Position.Y;
            mouse_event(MOUSEEVENTF_LEFTUP, (uint)x, (uint)y, 0, 0);
        }
        /// <summary>
        /// Tears down the session and resets the streaming menus. It sends a reconstruct
        /// notification for the main display first, clears the specific-area mode and notifies it,
        /// and returns the stream mode to presentation when mode switching is allowed.
        /// </summary>
        public void StopStreaming()
        {
            bool isMirrorMainDisplay = true;
            PeerMedia.NotificationManagerManaged nManager = PeerMedia.NotificationManagerManaged.defaultNotificationManager();
            Dictionary<string, object> UserInfo = new Dictionary<string, object>();
            UserInfo.Add("VALUE", isMirrorMainDisplay);
            string name = "PM_Desktop_Reconstruct";
            nManager.PostNotification(name, UserInfo);

            isPlayStreaming = false;
            Uri imageUri = new Uri(System.AppDomain.CurrentDomain.BaseDirectory + "\\UI\\Default\\Playback\\Play.png", UriKind.Absolute);
            System.Windows.Media.ImageSource imageSource = new System.Windows.Media.Imaging.BitmapImage(imageUri);
            imPlay.Source = imageSource;
            MenuPlay.Header = "Play";
            imPlay.ToolTip = "Play";
            GmailSetting.StopMedia();
            // Clearing m_pShowVideo makes the next StartStreaming take the full connect path.
            m_pShowVideo = null;
            if (isAllowAdvanceSetting)
            {
                MenuAdvOptions.Visibility = Visibility.Visible;
            }


            try
            {

                if ((System.Windows.Visibility.Visible == imConnectStatus.Visibility))
                {
                    imageUri = new Uri(System.AppDomain.CurrentDomain.BaseDirectory + "\\UI\\Default\\Disconnect_logo.png", UriKind.Absolute);
                    imageSource = new System.Windows.Media.Imaging.BitmapImage(imageUri);
                    imConnectStatus.Source = imageSource;
                }
                else
                {
                    imageUri = new Uri(System.AppDomain.CurrentDomain.BaseDirectory + "\\UI\\Default\\Background.png", UriKind.Absolute);
                    imageSource = new System.Windows.Media.Imaging.BitmapImage(imageUri);
                    imBackground.Source = imageSource;
                }
            }
            catch { }
            m_bMirrorSpecificArea = false;

            Dictionary<string, object> UserInfo1 = new Dictionary<string, object>();
            // Add data to r_Info
            UserInfo1.Add("VALUE", m_bMirrorSpecificArea);
            string name1 = "PM_Desktop_MirrorArea";
            nManager.PostNotification(name1, UserInfo1);

            MenuZoomIn.Visibility = Visibility.Hidden;
            MirrorSpecificArea.Visibility = Visibility.Hidden;
            BackToMirror.Visibility = Visibility.Hidden;
            if (isAllowStreamModeSwitch)
            {
                MenuStreamMode.Visibility = Visibility.Hidden;
                IsVideoMode = false;
                IsPresentationMode = true;
                MenuVideoMode.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Black);
                MenuPresentationMode.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Red);
            }
            MenuCurrentMode.Visibility = Visibility.Hidden;
            MenuPC2TVMode.Visibility = Visibility.Visible;
        }

        private void imStop_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            Uri imageUri = new Uri(System.AppDomain.CurrentDomain.BaseDirectory + "\\UI\\Default\\Playback\\Stop.png", UriKind.Absolute);
            System.Windows.Media.ImageSource imageSource = new System.Windows.Media.Imaging.BitmapImage(imageUri);
            imStop.Source = imageSource;
        }

        private void imStop_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            Uri imageUri = new Uri(System.AppDomain.CurrentDomain.BaseDirectory + "\\UI\\Default\\Playback\\Stop_O.png", UriKind.Absolute);
            System.Windows.Media.ImageSource imageSource = new System.Windows.Media.Imaging.BitmapImage(imageUri);
            imStop.Source = imageSource;
        }

        private void Timer_Tick(object sender, EventArgs e)
        {
            SetClock();
        }
        /// <summary>
        /// This method change the clock on the menu
        /// </summary>
        public void SetClock()
        {
            lbTimeNow.Content = DateTime.Now.ToShortTimeString();
        }
        /// <summary>
        /// Change the font size of the labels in PanelForm
        /// </summary>
        public void ChangeFontSize()
        {
            lbAddress.FontSize = 12;
            lbServerName.FontSize = 12;
            lbServerStatus.FontSize = 10;
            lbStatus.FontSize = 10;
            lbTimeNow.FontSize = 9;
        }

        /// <summary>
        /// Picks images from the streaming state. The outer catch means one missing image file
        /// stops the remaining images from loading.
        /// </summary>
        public void LoadImage()
        {
            try
            {
                if (!isPlayStreaming)
                {
                    Uri imageUri = new Uri(System.AppDomain.CurrentDomain.BaseDirectory + "\\UI\\Default\\Background.png", UriKind.Absolute);
                    System.Windows.Media.ImageSource imageSource = new System.Windows.Media.Imaging.BitmapImage(imageUri);
                    imBackground.Source = imageSource;

                    if ((System.Windows.Visibility.Visible == imConnectStatus.Visibility))
                    {
                        imageUri = new Uri(System.AppDomain.CurrentDomain.BaseDirectory + "\\UI\\Default\\Disconnect_logo.png", UriKind.Absolute);
                        imageSource = new System.Windows.Media.Imaging.BitmapImage(imageUri);
                        imConnectStatus.Source = imageSource;
                    }
                }
                else
                {
                    if ((System.Windows.Visibility.Visible == imConnectStatus.Visibility))
                    {
                        Uri imageUri = new Uri(System.AppDomain.CurrentDomain.BaseDirectory + "\\UI\\Default\\Connecting_logo.png", UriKind.Absolute);
                        System.Windows.Media.ImageSource imageSource = new System.Windows.Media.Imaging.BitmapImage(imageUri);
                        imConnectStatus.Source = imageSource;
                    }
                    else
                    {
                        Uri imageUri = new Uri(System.AppDomain.CurrentDomain.BaseDirectory + "\\UI\\Default\\Background_Play.png", UriKind.Absolute);
                        System.Windows.Media.ImageSource imageSource = new System.Windows.Media.Imaging.BitmapImage(imageUri);
                        imBackground.Source = imageSource;
                    }
                }
                if (!isPlayStreaming)
                {
                    Uri imageUri = new Uri(System.AppDomain.CurrentDomain.BaseDirectory + "\\UI\\Default\\Playback\\Play.png", UriKind.Absolute);
                    System.Windows.Media.ImageSource imageSource = new System.Windows.Media.Imaging.BitmapImage(imageUri);
                    imPlay.Source = imageSource;
                }
                else
                {
                    Uri imageUri = new Uri(System.AppDomain.CurrentDomain.BaseDirectory + "\\UI\\Default\\Playback\\Pause.png", UriKind.Absolute);
                    System.Windows.Media.ImageSource imageSource = new System.Windows.Media.Imaging.BitmapImage(imageUri);
                    imPlay.Source = imageSource;
                }
                {
                    Uri imageUri = new Uri(System.AppDomain.CurrentDomain.BaseDirectory + "\\UI\\Default\\Buttons\\Setup.png", UriKind.Absolute);
                    System.Windows.Media.ImageSource imageSource = new System.Windows.Media.Imaging.BitmapImage(imageUri);
                    imSetup.Source = imageSource;
                }
                if (System.Windows.Visibility.Visible == this.imAbout.Visibility)
                {
                    Uri imageUri = new Uri(System.AppDomain.CurrentDomain.BaseDirectory + "\\UI\\Default\\Buttons\\About.png", UriKind.Absolute);
                    System.Windows.Media.ImageSource imageSource = new System.Windows.Media.Imaging.BitmapImage(imageUri);
                    imAbout.Source = imageSource;
                }
                {
                    Uri imageUri = new Uri(System.AppDomain.CurrentDomain.BaseDirectory + "\\UI\\Default\\Buttons\\Min.png", UriKind.Absolute);
                    System.Windows.Media.ImageSource imageSource = new System.Windows.Media.Imaging.BitmapImage(imageUri);
                    imMin.Source = imageSource;
                }

                {
                    Uri imageUri = new Uri(System.AppDomain.CurrentDomain.BaseDirectory + "\\UI\\Default\\Buttons\\Exit.png", UriKind.Absolute);
                    System.Windows.Media.ImageSource imageSource = new System.Windows.Media.Imaging.BitmapImage(imageUri);
                    imClose.Source = imageSource;
                }
                {
                    Uri imageUri = new Uri(System.AppDomain.CurrentDomain.BaseDirectory + "\\UI\\Default\\Playback\\Stop.png", UriKind.Absolute);
                    System.Windows.Media.ImageSource imageSource = new System.Windows.Media.Imaging.BitmapImage(imageUri);
                    imStop.Source = imageSource;
                }

                if (System.Windows.Visibility.Visible == imProject.Visibility)
                {
                    Uri imageUri = new Uri(System.AppDomain.CurrentDomain.BaseDirectory + "\\UI\\Default\\Playback\\Project_D.png", UriKind.Absolute);
                    System.Windows.Media.ImageSource imageSource = new System.Windows.Media.Imaging.BitmapImage(imageUri);
                    imProject.Source = imageSource;
                }
                try
                {
                    Uri imageUri = new Uri(System.AppDomain.CurrentDomain.BaseDirectory + "\\UI\\Default\\Company_logo.png", UriKind.Absolute);
                    System.Windows.Media.ImageSource imageSource = new System.Windows.Media.Imaging.BitmapImage(imageUri);
                    imLogo.Source = imageSource;
                }
                catch { }
                try
                {
                    Uri imageUri;
                    if (isNewUI)
                    {
                        VolumeSlider.Visibility = Visibility.Visible;
                        imageUri = new Uri(System.AppDomain.CurrentDomain.BaseDirectory + "\\UI\\Default\\Playback\\Volume.png", UriKind.Absolute);
                    }
                    else
                    {
                        VolumeSlider.Visibility = Visibility.Hidden;
                        imageUri = new Uri(System.AppDomain.CurrentDomain.BaseDirectory + "\\UI\\Default\\Playback\\Volume.png", UriKind.Absolute);
                    }
                    System.Windows.Media.ImageSource imageSource = new System.Windows.Media.Imaging.BitmapImage(imageUri);
                    imMute.Source = imageSource;
                    imageUri = new Uri(System.AppDomain.CurrentDomain.BaseDirectory + "\\UI\\Default\\Playback\\VolumeUp.png", UriKind.Absolute);
                    imageSource = new System.Windows.Media.Imaging.BitmapImage(imageUri);
                    imVolumeUp.Source = imageSource;
                    imageUri = new Uri(System.AppDomain.CurrentDomain.BaseDirectory + "\\UI\\Default\\Playback\\VolumeDown.png", UriKind.Absolute);
                    imageSource = new System.Windows.Media.Imaging.BitmapImage(imageUri);
                    imVolumeDown.Source = imageSource;
                }
                catch { }
            }
            catch { }
        }

        public void ResetLanguage()
        {
            lbStatus.Content = GetLanuageString("Status", "Server Status");
            lbServerStatus.Content = GetLanuageString("Disconnected", "Disconnected");
        }
        /// <summary>
        /// Looks up a string in the language file. A missing file or an empty entry falls back to
        /// Defaultstring.
        /// </summary>
        public string GetLanuageString(string index, string Defaultstring)
        {
            if (System.IO.File.Exists(System.Windows.Forms.Application.StartupPath + "\\Language\\" + Language + ".lng"))
            {
                TalviVel.GetIniFile fn = new TalviVel.GetIniFile(System.Windows.Forms.Application.StartupPath + "\\Language\\" + Language + ".lng");
                string returnString = Convert.ToString(fn.GetStrValue("Language", index, string.Empty));
                if (returnString == string.Empty)
                    returnString = Defaultstring;
                return returnString;
            }
            else
                return Defaultstring;
        }

        public void SendRTD1185Res(int iRes)
        {
            Dictionary<string, object> r_Info = new Dictionary<string, object>();
            // Add data to r_Info
            r_Info.Add("VALUE", iRes);
            string name = "PM_Desktop_RTD1185_Res";
            PeerMedia.NotificationManagerManaged nManager = PeerMedia.NotificationManagerManaged.defaultNotificationManager();
            nManager.PostNotification(name, r_Info);
        }
        [DllImport("KERNEL32.DLL", EntryPoint = "OutputDebugString", CharSet = CharSet.Auto, SetLastError = true)]
        static extern void OutputDebugString(char[] Text);

        [DllImport("user32.dll", EntryPoint = "mouse_event", CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
        public static extern void mouse_event(uint dwFlags, uint dx, uint dy, uint cButtons, uint dwExtraInfo);

        [StructLayout(LayoutKind.Sequential)]
        public struct KBDLLHOOKSTRUCT
        {
            public int vkCode;
            public int scanCode;
            public int flags;
            public int time;
            public int dwExtraInfo;
        }

        [DllImport("kernel32", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern IntPtr GetModuleHandle(string lpModuleName);
        
        public delegate int LowLevelKeyboardProcDelegate(int nCode, IntPtr wParam, ref KBDLLHOOKSTRUCT lParam);
        /// <summary>
        /// The delegate is kept in a field so the garbage collector does not reclaim it while
        /// native code still holds the hook pointer.
        /// </summary>
        LowLevelKeyboardProcDelegate LowLevelKeyboardProcedure;
        /// <summary>
        /// These flags are static and shared with the static hook callback. They persist across key
        /// events until a matching key-up clears them.
        /// </summary>
        static bool bWinkeyDown = false;
        static bool bPKeyDown = false;

        [DllImport("user32", CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
        public static extern int SetWindowsHookEx(int idHook, LowLevelKeyboardProcDelegate lpfn, IntPtr hInstance, int threadId);

        [DllImport("user32", CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
        public static extern bool UnhookWindowsHookEx(int idHook);

        [DllImport("user32", CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
        public static extern int CallNextHookEx(int idHook, int nCode, IntPtr wParam, ref KBDLLHOOKSTRUCT lParam);


        public const int WH_KEYBOARD_LL = 13;

        /// <summary>
        /// Zero means no hook is installed. KeyHook uses this value both as the guard and as the
        /// result of a failed install.
        /// </summary>
        public static int hHook = 0;
        /// <summary>
        /// Low-level keyboard hook callback. It tracks whether a Windows key and the P key are both
        /// held, and swallows key events while both are down, so the "Winkey + P" combination shown
        /// in the debug message does not reach other handlers.
        /// </summary>
        public static int LowLevelKeyboardProc(int nCode, System.IntPtr wParam, ref PanelForm.KBDLLHOOKSTRUCT lParam)
        {
            long n = wParam.ToInt64();
            // The range 0x0100 to 0x0105 covers the key-down and key-up messages, including the
            // system-key variants. Other messages leave the two flags unchanged.
            if (n >= 0x0100 && n <= 0x0105)
            {
                switch (n)
                {
                    case 0x0100:
                    case 0x0104:
                        if (lParam.vkCode == 0x5B || lParam.vkCode == 0x5C)
                        {
                            bWinkeyDown = true;
                        }
                        if (lParam.vkCode == 0x50)
                        {
                            bPKeyDown = true;
                        }
                            break;

                    case 0x0101:
                    case 0x0105:
                        if (lParam.vkCode == 0x5B || lParam.vkCode == 0x5C)
                        {
                            bWinkeyDown = false;
                        }
                        if (lParam.vkCode == 0x50)
                        {
                            bPKeyDown = false;
                        }
                            break;
                    default:
                        break;
                }
            }
            

            // Returning a non-zero value without calling CallNextHookEx stops the event from going
            // further. This holds for every key event while both flags stay set, including the
            // key-up events that clear them.
            if (bWinkeyDown && bPKeyDown)
            {
                OutputDebugString("Winkey + P is pressed".ToCharArray());
                return 1;
            }
            


            return CallNextHookEx(hHook, nCode, wParam, ref lParam);
        }

        private void KeyHook(bool bKeyHook)
        {
            if (bKeyHook)
            {

                // The hook is installed only once per process, because hHook is static. A second
                // PanelForm reuses the existing hook.
                if (hHook == 0)
                {

                    using (Process curProcess = Process.GetCurrentProcess())
                    using (ProcessModule curModule = curProcess.MainModule)
                    {
                        LowLevelKeyboardProcedure = new LowLevelKeyboardProcDelegate(LowLevelKeyboardProc);

                        // Thread id 0 with a module handle installs a global low-level hook, so
                        // key events from every application pass through LowLevelKeyboardProc.
                        hHook = SetWindowsHookEx(WH_KEYBOARD_LL, LowLevelKeyboardProcedure, GetModuleHandle(curModule.ModuleName), 0);
                    }

                    if (hHook == 0)
                    {
                        MessageBox.Show("SetWindowsHookEx Failed");
                        return;
                    }
                }
            }
            else
            {
                if (hHook != 0)
                {

                    // hHook is reset only when the unhook succeeds. After a failure the handle is
                    // kept, and no new hook is installed on the next call.
                    bool ret = UnhookWindowsHookEx(hHook);
                    if (ret == false)
                    {
                        MessageBox.Show("KeyUnhook failed!");
                        return;
                    }

                    hHook = 0;
                }
            }
        }

        /// <summary>
        /// Applies the layout from Position.ini when it exists. Any exception stops the remaining
        /// layout steps, but the INI is still disposed afterwards.
        /// </summary>
        public void ChangeLocation()
        {
            if (!System.IO.File.Exists(InitWindow.UIFolder + "\\Position.ini"))
            {
                return;
            }
            TalviVel.GetIniFile UIini = new TalviVel.GetIniFile(InitWindow.UIFolder + "\\Position.ini");
            try
            {
                this.Width = UIini.GetIntValue("Background", "Width", 300);
                this.Height = UIini.GetIntValue("Background", "Height", 80);

                if (Convert.ToBoolean(UIini.GetIntValue("ConnectStatus", "Visible", 0)))
                    imConnectStatus.Visibility = Visibility.Visible;
                else
                    imConnectStatus.Visibility = Visibility.Hidden;
                imConnectStatus.Height = UIini.GetIntValue("ConnectStatus", "Height", 80);
                imConnectStatus.Width = UIini.GetIntValue("ConnectStatus", "Width", 80);
                imConnectStatus.Margin = new Thickness(UIini.GetIntValue("ConnectStatus", "Left", 314), UIini.GetIntValue("ConnectStatus", "Top", 100), 0, 0);

                if (Convert.ToBoolean(UIini.GetIntValue("Mute", "Visible", 1)))
                    imMute.Visibility = Visibility.Visible;
                else
                    imMute.Visibility = Visibility.Hidden;
                imMute.Height = UIini.GetIntValue("Mute", "Height", 15);
                imMute.Width = UIini.GetIntValue("Mute", "Width", 19);
                imMute.Margin = new Thickness(UIini.GetIntValue("Mute", "Left", 170), UIini.GetIntValue("Mute", "Top", 50), 0, 0);

                if (Convert.ToBoolean(UIini.GetIntValue("VolumeUp", "Visible", 0)))
                    imVolumeUp.Visibility = Visibility.Visible;
                else
                    imVolumeUp.Visibility = Visibility.Hidden;
                imVolumeUp.Height = UIini.GetIntValue("VolumeUp", "Height", 32);
                imVolumeUp.Width = UIini.GetIntValue("VolumeUp", "Width", 32);
                imVolumeUp.Margin = new Thickness(UIini.GetIntValue("VolumeUp", "Left", 178), UIini.GetIntValue("VolumeUp", "Top", 35), 0, 0);

                if (Convert.ToBoolean(UIini.GetIntValue("VolumeDown", "Visible", 0)))
                    imVolumeDown.Visibility = Visibility.Visible;
                else
                    imVolumeDown.Visibility = Visibility.Hidden;
                imVolumeDown.Height = UIini.GetIntValue("VolumeDown", "Height", 32);
                imVolumeDown.Width = UIini.GetIntValue("VolumeDown", "Width", 32);
                imVolumeDown.Margin = new Thickness(UIini.GetIntValue("VolumeDown", "Left", 213), UIini.GetIntValue("VolumeDown", "Top", 35), 0, 0);

                imStop.Height = UIini.GetIntValue("Stop", "Height", 39);
                imStop.Width = UIini.GetIntValue("Stop", "Width", 40);
                imStop.Margin = new Thickness(UIini.GetIntValue("Stop", "Left", 77), UIini.GetIntValue("Stop", "Top", 22), 0, 0);

                imPlay.Height = UIini.GetIntValue("Play", "Height", 58);
                imPlay.Width = UIini.GetIntValue("Play", "Width", 58);
                imPlay.Margin = new Thickness(UIini.GetIntValue("Play", "Left", 11), UIini.GetIntValue("Play", "Top", 12), 0, 0);

                imSetup.Height = UIini.GetIntValue("Setup", "Height", 39);
                imSetup.Width = UIini.GetIntValue("Setup", "Width", 40);
                imSetup.Margin = new Thickness(UIini.GetIntValue("Setup", "Left", 122), UIini.GetIntValue("Setup", "Top", 22), 0, 0);

                if (Convert.ToBoolean(UIini.GetIntValue("About", "Visible", 1)))
                    imAbout.Visibility = Visibility.Visible;
                else
                    imAbout.Visibility = Visibility.Hidden;
                imAbout.Height = UIini.GetIntValue("About", "Height", 15);
                imAbout.Width = UIini.GetIntValue("About", "Width", 19);
                imAbout.Margin = new Thickness(UIini.GetIntValue("About", "Left", 210), UIini.GetIntValue("About", "Top", 0), 0, 0);

                imMin.Height = UIini.GetIntValue("Min", "Height", 15);
                imMin.Width = UIini.GetIntValue("Min", "Width", 19);
                imMin.Margin = new Thickness(UIini.GetIntValue("Min", "Left", 230), UIini.GetIntValue("Min", "Top", 0), 0, 0);

                imClose.Height = UIini.GetIntValue("Close", "Height", 15);
                imClose.Width = UIini.GetIntValue("Close", "Width", 19);
                imClose.Margin = new Thickness(UIini.GetIntValue("Close", "Left", 250), UIini.GetIntValue("Close", "Top", 0), 0, 0);

                if (Convert.ToBoolean(UIini.GetIntValue("Project", "Visible", 0)))
                    imProject.Visibility = Visibility.Visible;
                else
                    imProject.Visibility = Visibility.Hidden;
                imProject.Height = UIini.GetIntValue("Project", "Height", 15);
                imProject.Width = UIini.GetIntValue("Project", "Width", 19);
                imProject.Margin = new Thickness(UIini.GetIntValue("Project", "Left", 210), UIini.GetIntValue("Project", "Top", 0), 0, 0);

                if (Convert.ToBoolean(UIini.GetIntValue("Logo", "Visible", 0)))
                    imLogo.Visibility = Visibility.Visible;
                else
                    imLogo.Visibility = Visibility.Hidden;
                imLogo.Height = UIini.GetIntValue("Logo", "Height", 12);
                imLogo.Width = UIini.GetIntValue("Logo", "Width", 60);
                imLogo.Margin = new Thickness(UIini.GetIntValue("Logo", "Left", 42), UIini.GetIntValue("Logo", "Top", 12), 0, 0);

                if (Convert.ToBoolean(UIini.GetIntValue("LoginCodeLabel", "Visible", 0)))
                {
                    lbLoginCodeLabel.Visibility = Visibility.Visible;
                    lbLoginCodeLabel.Margin = new Thickness(UIini.GetIntValue("LoginCodeLabel", "Left", 145), UIini.GetIntValue("LoginCodeLabel", "Top", 200), 0, 0);
                    var bc = new BrushConverter();
                    // The label's colour is read from the LoginCode section, not from
                    // LoginCodeLabel.
                    string sColor = UIini.GetStrValue("LoginCode", "Color", "#FFFFFFFF");
                    lbLoginCodeLabel.Foreground = (Brush)bc.ConvertFrom(sColor);
                }
                else
                    lbLoginCodeLabel.Visibility = Visibility.Hidden;

                #region label LoginCode
                if (Convert.ToBoolean(UIini.GetIntValue("LoginCode", "Visible", 0)))
                {
                    lbLoginCode.Visibility = Visibility.Visible;
                    lbLoginCode.Margin = new Thickness(UIini.GetIntValue("LoginCode", "Left", 145), UIini.GetIntValue("LoginCode", "Top", 200), 0, 0);
                    var bc = new BrushConverter();
                    string sColor = UIini.GetStrValue("LoginCode", "Color", "#FF0000FF");
                    lbLoginCode.Foreground = (Brush)bc.ConvertFrom(sColor);
                }
                else
                {
                        lbLoginCode.Visibility = Visibility.Visible;
                        lbLoginCode.Margin = new Thickness(UIini.GetIntValue("LoginCode", "Left", 185), UIini.GetIntValue("LoginCode", "Top", 12), 0, 0);
                        var bc = new BrushConverter();
                        lbLoginCode.Width = 100;
                        lbLoginCode.Height = 40;
                        lbLoginCode.Foreground = Brushes.LightGray;
                        lbLoginCode.FontWeight = System.Windows.FontWeights.Bold;
                        lbLoginCode.FontSize = UIini.GetIntValue("LoginCode", "FontSize", 26);
                }
                #endregion
                if (Convert.ToBoolean(UIini.GetIntValue("VolumeSlider", "Visible", 1)))
                {
                    VolumeSlider.Visibility = Visibility.Visible;
                    VolumeSlider.Margin = new Thickness(UIini.GetIntValue("VolumeSlider", "Left", 190), UIini.GetIntValue("VolumeSlider", "Top", 51), 0, 0);
                }
                else
                    VolumeSlider.Visibility = Visibility.Hidden;
            }
            catch { }
            UIini.Dispose();
        }

        /// <summary>
        /// Reads the feature switches from Functions.ini when it exists. The auto-adjust and
        /// cursor-blending notifications are posted only in that case, because the method returns
        /// early without the file.
        /// </summary>
        public void FunctionSwitch()
        {
            if (!System.IO.File.Exists(InitWindow.UIFolder + "\\Functions.ini"))
            {
                return;
            }

            TalviVel.GetIniFile UIini = new TalviVel.GetIniFile(InitWindow.UIFolder + "\\Functions.ini");
            try
            {
                isAllowSetResolution = Convert.ToBoolean(UIini.GetIntValue("Functions", "Resolution", 0));
                isWebPageSetup = Convert.ToBoolean(UIini.GetIntValue("Functions", "WebPage", 0));
                isDefaultWebPage = Convert.ToBoolean(UIini.GetIntValue("Functions", "DefaultWebPage", 0));
                isAllowAdvanceSetting = Convert.ToBoolean(UIini.GetIntValue("Functions", "Advance", 0));
                isAllowExtendMode = Convert.ToBoolean(UIini.GetIntValue("Functions", "ExtendMode", 0));
                isAllowZoomIn = Convert.ToBoolean(UIini.GetIntValue("Functions", "ZoomIn", 0));
                isAllowStreamModeSwitch = Convert.ToBoolean(UIini.GetIntValue("Functions", "StreamModeSwitch", 0));
                m_bAutoAdj = Convert.ToBoolean(UIini.GetIntValue("Functions", "AutoAdj", 0));
                // NewUI defaults to on when the key is missing, unlike the field default.
                isNewUI = Convert.ToBoolean(UIini.GetIntValue("Functions", "NewUI", 1));
                isAllowAspectRatio = Convert.ToBoolean(UIini.GetIntValue("Functions", "AspectRatio", 0));
                isAllowWebConfig = Convert.ToBoolean(UIini.GetIntValue("Functions", "WebConfiguration", 1));
                m_bUSBBackChannelEnable = Convert.ToBoolean(UIini.GetIntValue("Functions", "USBBackChannel", 0));
                m_bRemoteCursorEnable = Convert.ToBoolean(UIini.GetIntValue("Functions", "RemoteCursor", 0));
                isAllowUSBBackChannel = Convert.ToBoolean(UIini.GetIntValue("Functions", "AllowUSBBackChannel", 0));
                isAllowToolTip = Convert.ToBoolean(UIini.GetIntValue("Functions", "EnableToolTip", 1));
            }
            catch { }

            if (isAllowToolTip)
            {
                imPlay.ToolTip = "Play";
                imStop.ToolTip = "Stop";
                imMute.ToolTip = "Mute";
                imClose.ToolTip = "Close";
                imSetup.ToolTip = "Menu";
                imAbout.ToolTip = "About";
                imMin.ToolTip = "Minimize";
                imVolumeDown.ToolTip = "Volume Down";
                imVolumeUp.ToolTip = "Volume Up";
                VolumeSlider.ToolTip = "Volume";
                imProject.ToolTip = "Project";
            }
            Dictionary<string, object> r_Info = new Dictionary<string, object>();
            // Add data to r_Info
            r_Info.Add("VALUE", m_bAutoAdj);
            string name = "PM_Desktop_Auto_Adjust";
            PeerMedia.NotificationManagerManaged nManager = PeerMedia.NotificationManagerManaged.defaultNotificationManager();
            nManager.PostNotification(name, r_Info);

            Dictionary<string, object> r_Info1 = new Dictionary<string, object>();
            if (m_bRemoteCursorEnable)
                r_Info1.Add("VALUE", false);
            else
                r_Info1.Add("VALUE", true);
            string name1 = "PM_Desktop_Config_Cursor_Blending";
            nManager.PostNotification(name1, r_Info1);

            UIini.Dispose();
        }

        /// <summary>
        /// Derives the aspect-ratio code from the size of the captured display. Code 2 is 4:3, code
        /// 3 is 16:10, and code 4 covers everything else, matching the codes the aspect menu
        /// handlers send. The measured size is also stored in m_iScreenWidth/m_iScreenHeight, which
        /// SystemEvents_DisplaySettingsChanged compares against.
        /// </summary>
        public int GetTxAspectRatio()
        {
            int iRatio = 0;
            if (m_bMirrorMainDisplay)
            {
                m_iScreenWidth = System.Windows.Forms.SystemInformation.PrimaryMonitorSize.Width;
                m_iScreenHeight = System.Windows.Forms.SystemInformation.PrimaryMonitorSize.Height;
            }
            else
            {
                // Index 1 is taken as the extended display whenever the main display is not
                // mirrored. The same convention is used in SystemEvents_DisplaySettingsChanged and
                // MirrorSpecificArea_MouseLeftButtonDown.
                System.Windows.Forms.Screen[] screenArray = System.Windows.Forms.Screen.AllScreens;
                m_iScreenWidth = screenArray[1].Bounds.Width;
                m_iScreenHeight = screenArray[1].Bounds.Height;
            }
            // Integer division happens before the multiply. For example, 1024x768 gives 1024/4*3 =
            // 768, so the code is 2. 1366x768 gives 341*3 = 1023, so it falls through.
            if ((m_iScreenWidth / 4 * 3) == m_iScreenHeight)
            {
                iRatio = 2;
            }
            else if ((m_iScreenWidth / 16 * 10) == m_iScreenHeight)
            {
                iRatio = 3;
            }
            else
            {
                iRatio = 4;
            }
            return iRatio;
        }

        private void SetupCommandListener()
        {
            // Handlers are added each time the panel becomes visible and removed when it is
            // hidden, so show and hide calls must stay paired to avoid duplicate delivery.
            GmailSetting.m_pCommandManager.AddCommandHandler("PageUp", new PeerMedia.CommandHandler(OnGetCommand));
            GmailSetting.m_pCommandManager.AddCommandHandler("PageDown", new PeerMedia.CommandHandler(OnGetCommand));
            GmailSetting.m_pCommandManager.AddCommandHandler("AspectRatioCycle", new PeerMedia.CommandHandler(OnGetCommand));
        }

        private void RemoveCommandListener()
        {
            // Removal passes a new delegate over the same method. It relies on the command manager
            // matching handlers by target and method, not by delegate instance.
            GmailSetting.m_pCommandManager.RemoveCommandHandler("PageUp", new PeerMedia.CommandHandler(OnGetCommand));
            GmailSetting.m_pCommandManager.RemoveCommandHandler("PageDown", new PeerMedia.CommandHandler(OnGetCommand));
            GmailSetting.m_pCommandManager.RemoveCommandHandler("AspectRatioCycle", new PeerMedia.CommandHandler(OnGetCommand));
        }

        /// <summary>
        /// Handler for commands arriving from the receiver. It is registered in
        /// SetupCommandListener while the panel is visible and removed when it is hidden.
        /// </summary>
        private void OnGetCommand(System.Collections.Generic.Dictionary<string, object> InData, System.Collections.Generic.Dictionary<string, object> OutData)
        {
            System.Console.WriteLine();
            foreach (System.Collections.Generic.KeyValuePair<string, object> kvp in InData)
            {
                System.Console.WriteLine("Key = {0}, Value = {1}", kvp.Key, kvp.Value);
                // Every value in InData is cast to string, so the handler expects all entries to
                // be strings. Any value other than "PageUp" or "PageDown" is treated as an
                // aspect-cycle request.
                if ((string)kvp.Value == "PageUp")
                {
                    // SendWait injects the key into whatever window has focus on this PC, so the
                    // remote page keys act on the foreground application.
                    System.Windows.Forms.SendKeys.SendWait("{PGUP}");
                }
                else if ((string)kvp.Value == "PageDown")
                {
                    System.Windows.Forms.SendKeys.SendWait("{PGDN}");
                }
                else
                {
                    // Remote "AspectRatioCycle" steps through auto, 2, 3, 4 and back to auto.
                    // Leaving auto always starts at 2, so code 1 (pan scan) is never reached by
                    // cycling.
                    if (m_bAutoRatio)
                    {
                        CurnRatio = 2;
                        m_bAutoRatio = false;
                    }
                    else
                    {
                        CurnRatio = CurnRatio + 1;
                        // Wrapping past 4 sets CurnRatio to 0 and re-enables auto. While
                        // streaming, the auto branch below then replaces the 0 with the measured
                        // ratio.
                        if (CurnRatio > 4)
                        {
                            CurnRatio = 0;
                            m_bAutoRatio = true;
                        }
                    }

                    if (isPlayStreaming)
                    {
                        if (m_bAutoRatio)
                        {
                            int iRatio = GetTxAspectRatio();
                            if (iRatio != CurnRatio)
                            {
                                setAspectRatio(iRatio);
                                CurnRatio = iRatio;
                            }
                        }
                        else
                        {
                            setAspectRatio(CurnRatio);
                        }
                    }
                }
            }
        }

        private void checkIPAddress(int rRes)
        {
            string strCommand = "CheckIPAddress";
            System.Collections.Generic.Dictionary<string, object> dicRes = new System.Collections.Generic.Dictionary<string, object>();
            dicRes["Index"] = rRes;
            GmailSetting.m_pCommandManager.IssueAuthorizedCommand(Record, strCommand, dicRes, OnCommandTestRes);
        }

        /// <summary>
        /// The resolution index is sent to the receiver and also posted locally as the RTD1185
        /// resolution, so both sides get the same code. Codes 1-10 are the HDMI menu entries and
        /// 11-15 are the VGA entries.
        /// </summary>
        private void setResolution(int rRes)
        {
            string strCommand = "SetResolution";
            System.Collections.Generic.Dictionary<string, object> dicRes = new System.Collections.Generic.Dictionary<string, object>();
            dicRes["Index"] = rRes;
            GmailSetting.m_pCommandManager.IssueAuthorizedCommand(Record, strCommand, dicRes, OnReturnSetRes);
            SendRTD1185Res(rRes);
        }

        private void setAudioMute(int rMute)
        {
            string strCommand = "SetAudioMute";
            System.Collections.Generic.Dictionary<string, object> dicMute = new System.Collections.Generic.Dictionary<string, object>();
            dicMute["Index"] = rMute;
            GmailSetting.m_pCommandManager.IssueAuthorizedCommand(Record, strCommand, dicMute, OnReturnSetRes);
        }
        private void getAudioMute(int rMute)
        {
            string strCommand = "GetAudioMute";
            System.Collections.Generic.Dictionary<string, object> dicMute = new System.Collections.Generic.Dictionary<string, object>();
            GmailSetting.m_pCommandManager.IssueAuthorizedCommand(Record, strCommand, dicMute, OnReturnGetRes);
        }

        private void getAudioVolume(int rVolume)
        {
            string strCommand = "GetAudioVolume";
            System.Collections.Generic.Dictionary<string, object> dicVolume = new System.Collections.Generic.Dictionary<string, object>();
            GmailSetting.m_pCommandManager.IssueAuthorizedCommand(Record, strCommand, dicVolume, OnReturnGetRes);
        }

        private void setAudioVolume(int rVolume)
        {
            string strCommand = "SetAudioVolume";
            System.Collections.Generic.Dictionary<string, object> dicVolume = new System.Collections.Generic.Dictionary<string, object>();
            dicVolume["Index"] = rVolume;
            GmailSetting.m_pCommandManager.IssueAuthorizedCommand(Record, strCommand, dicVolume, OnReturnSetRes);

        }

        private void getOutputType(int rRes)
        {
            string strCommand = "GetOutputType";
            System.Collections.Generic.Dictionary<string, object> dicRes = new System.Collections.Generic.Dictionary<string, object>();
            GmailSetting.m_pCommandManager.IssueAuthorizedCommand(Record, strCommand, dicRes, OnReturnGetRes);
        }

        private void getResolution(int rRes)
        {
            string strCommand = "GetResolution";
            System.Collections.Generic.Dictionary<string, object> dicRes = new System.Collections.Generic.Dictionary<string, object>();
            GmailSetting.m_pCommandManager.IssueAuthorizedCommand(Record, strCommand, dicRes, OnReturnGetRes);
        }

        private void initRatio()
        {
            string strCommand = "GetResolution";
            System.Collections.Generic.Dictionary<string, object> dicRes = new System.Collections.Generic.Dictionary<string, object>();

            GmailSetting.m_pCommandManager.IssueAuthorizedCommand(Record, strCommand, dicRes, OnInitRatio);
        }

        private void setAspectRatio(int rRatio)
        {
            string strCommand = "SetAspectRatio";
            System.Collections.Generic.Dictionary<string, object> dicRatio = new System.Collections.Generic.Dictionary<string, object>();
            dicRatio["Index"] = rRatio;
            GmailSetting.m_pCommandManager.IssueAuthorizedCommand(Record, strCommand, dicRatio, OnReturnSetRes);
        }
        private void getRadioBand(int rBand)
        {
            string strCommand = "GetRadioBand";
            System.Collections.Generic.Dictionary<string, object> dicBand = new System.Collections.Generic.Dictionary<string, object>();

            GmailSetting.m_pCommandManager.IssueAuthorizedCommand(Record, strCommand, dicBand, OnReturnGetRes);
        }

        /// <summary>
        /// Returns only whether the command was issued. The accept/reject answer arrives later in
        /// isAccept, signalled through m_cmdFinished.
        /// </summary>
        public bool CheckLoginCode()
        {
            string strCmd = "CheckLoginCode";
            System.Collections.Generic.Dictionary<string, object> dicDest = new System.Collections.Generic.Dictionary<string, object>();
            return GmailSetting.m_pCommandManager.IssueAuthorizedCommand(Record, strCmd, dicDest, OnReturnCheckCode);
        }

        /// <summary>
        /// A reconstruct notification, carrying which display is mirrored, is posted before the
        /// mode change so the receiver rebuilds its mirror image for the new mode. The mode codes
        /// used are 1 (presentation), 2 (video) and 3 (auto, sent after a resolution change).
        /// </summary>
        private void setStreamMode(int StreamMode)
        {
            #region Bypass Refresh Mirror Image when Stream-Mode switch
            PeerMedia.NotificationManagerManaged nManager = PeerMedia.NotificationManagerManaged.defaultNotificationManager();

            string name_1 = "PM_Desktop_Reconstruct";

            Dictionary<string, object> UserInfo_1 = new Dictionary<string, object>();
            bool isMirrorMainDisplay = false;
            if (m_bMirrorMainDisplay)
            {
                isMirrorMainDisplay = true;
            }
            UserInfo_1.Add("VALUE", isMirrorMainDisplay);

            nManager.PostNotification(name_1, UserInfo_1);
            #endregion

            System.Collections.Generic.List<PeerMedia.PMPBCManaged> AllPBC = GmailSetting.m_pPMPlayer.GetPlaybackControllers();
            // The mode command always goes to the first playback controller.
            PeerMedia.PMPBCManaged pbControl = AllPBC[0];
            System.Collections.Generic.Dictionary<string, object> data = new System.Collections.Generic.Dictionary<string, object>();
            data["Mode"] = StreamMode;
            string cmdName = "PM_PBC_CMD_Set_StreamMode";
            pbControl.Command(cmdName, data, this.OnSetModeReturn);
        }
        private void OnSetModeReturn(System.Collections.Generic.Dictionary<string, object> InData, System.Collections.Generic.Dictionary<string, object> OutData)
        {
        }
        private void OnReturnSetRes(System.Collections.Generic.Dictionary<string, object> InData, System.Collections.Generic.Dictionary<string, object> OutData)
        {

        }
        private void OnCommandTestRes(System.Collections.Generic.Dictionary<string, object> InData, System.Collections.Generic.Dictionary<string, object> OutData)
        {
            System.Console.WriteLine();
            foreach (System.Collections.Generic.KeyValuePair<string, object> kvp in InData)
            {
                System.Console.WriteLine("Key = {0}, Value = {1}", kvp.Key, kvp.Value);
            }
        }

        /// <summary>
        /// Shared callback for all Get* receiver commands. It dispatches on the reply key ("Type",
        /// "Mute", "Volume", "RadioBand", "Res"), and UI changes are marshalled to the dispatcher
        /// because the callback may arrive on another thread.
        /// </summary>
        private void OnReturnGetRes(System.Collections.Generic.Dictionary<string, object> InData, System.Collections.Generic.Dictionary<string, object> OutData)
        {
            System.Console.WriteLine();
            foreach (System.Collections.Generic.KeyValuePair<string, object> kvp in InData)
            {
                System.Console.WriteLine("Key = {0}, Value = {1}", kvp.Key, kvp.Value);
                if (kvp.Key == "Type")
                {
                    // Output type 0 shows the VGA resolution list, and any other value shows the
                    // HDMI list. Neither list appears unless isAllowSetResolution is set.
                    if ((int)kvp.Value == 0)
                    {
                        this.Dispatcher.Invoke(new System.Action(() =>
                        {
                            if (isAllowSetResolution)
                            {
                                MenuHDMIResolution.Visibility = Visibility.Hidden;
                                MenuVGAResolution.Visibility = Visibility.Visible;
                            }
                            else
                            {
                                MenuHDMIResolution.Visibility = Visibility.Hidden;
                                MenuVGAResolution.Visibility = Visibility.Hidden;
                            }
                        }), System.Windows.Threading.DispatcherPriority.ApplicationIdle, new object[] { });
                    }
                    else
                    {
                        this.Dispatcher.Invoke(new System.Action(() =>
                        {
                            if (isAllowSetResolution)
                            {
                                MenuHDMIResolution.Visibility = Visibility.Visible;
                                MenuVGAResolution.Visibility = Visibility.Hidden;
                            }
                            else
                            {
                                MenuHDMIResolution.Visibility = Visibility.Hidden;
                                MenuVGAResolution.Visibility = Visibility.Hidden;
                            }
                        }), System.Windows.Threading.DispatcherPriority.ApplicationIdle, new object[] { });
                    }
                }
                else if (kvp.Key == "Mute")
                {
                    if ((int)kvp.Value == 0)
                    {
                        this.isMute = false;
                        this.Dispatcher.Invoke(new System.Action(() =>
                        {
                            Uri imageUri;
                            if (isNewUI)
                            {
                                imageUri = new Uri(System.AppDomain.CurrentDomain.BaseDirectory + "\\UI\\Default\\Playback\\Volume.png", UriKind.Absolute);
                            }
                            else
                            {
                                imageUri = new Uri(System.AppDomain.CurrentDomain.BaseDirectory + "\\UI\\Default\\Playback\\Volume.png", UriKind.Absolute);
                            }
                            
                            System.Windows.Media.ImageSource imageSource = new System.Windows.Media.Imaging.BitmapImage(imageUri);
                            imMute.Source = imageSource;
                            if (isAllowToolTip)
                            {
                                imMute.ToolTip = "Mute";
                            }
                            VolumeSlider.IsEnabled = true;
                        }), System.Windows.Threading.DispatcherPriority.ApplicationIdle, new object[] { });
                    }
                    else
                    {
                        this.isMute = true;
                        this.Dispatcher.Invoke(new System.Action(() =>
                        {
                            Uri imageUri;
                            if (isNewUI)
                            {
                                imageUri = new Uri(System.AppDomain.CurrentDomain.BaseDirectory + "\\UI\\Default\\Playback\\Mute.png", UriKind.Absolute);
                            }
                            else
                            {
                                imageUri = new Uri(System.AppDomain.CurrentDomain.BaseDirectory + "\\UI\\Default\\Playback\\Mute.png", UriKind.Absolute);
                            }
                            System.Windows.Media.ImageSource imageSource = new System.Windows.Media.Imaging.BitmapImage(imageUri);
                            imMute.Source = imageSource;
                            if (isAllowToolTip)
                            {
                                imMute.ToolTip = "Unmute";
                            }
                            VolumeSlider.IsEnabled = false;
                        }), System.Windows.Threading.DispatcherPriority.ApplicationIdle, new object[] { });
                    }
                }
                else if (kvp.Key == "Volume")
                {
                    // Volume_num is set before the dispatcher call so that the slider and the
                    // volume buttons agree on the value the receiver reported.
                    this.Volume_num = (int)kvp.Value;
                    this.Dispatcher.Invoke(new System.Action(() =>
                    {
                        VolumeSlider.Value = Volume_num;
                    }), System.Windows.Threading.DispatcherPriority.ApplicationIdle, new object[] { });
                }
                else if (kvp.Key == "RadioBand")
                {
                    // The receiver reports the band as 2 or 5. Any other value is shown as "Not
                    // Available".
                    if ((int)kvp.Value == 2)
                    {
                        this.RadioBand = "2.4 GHz";
                    }
                    else if ((int)kvp.Value == 5)
                    {
                        this.RadioBand = "5 GHz";
                    }
                    else
                    {
                        this.RadioBand = "Not Available";
                    }
                }
                else if (kvp.Key == "Res")
                {
                    // Opening the menu is tied to the "Res" reply, so the context menu appears
                    // only after imSetup's getResolution request has returned. All entries are
                    // reset to black first, then the current resolution and ratio are painted red.
                    this.Dispatcher.Invoke(new System.Action(() =>
                    {

                        r_NTSC.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Black);
                        r_PAL.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Black);
                        r_480P.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Black);
                        r_576P.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Black);
                        r_720P_50.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Black);
                        r_720P_60.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Black);
                        r_1080i_50.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Black);
                        r_1080i_60.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Black);
                        r_1080P_50.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Black);
                        r_1080P_60.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Black);
                        r_800X600.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Black);
                        r_1024X768.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Black);
                        r_1280X800.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Black);
                        r_1280X1024.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Black);
                        r_1366X768.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Black);

                        AutoRatio.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Black);
                        Menu4_3_Pan.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Black);
                        Menu4_3_Letter.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Black);
                        Menu16_10.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Black);
                        Menu16_9.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Black);
                        
                        LeftClickMenu.IsOpen = true;

                    }), System.Windows.Threading.DispatcherPriority.ApplicationIdle, new object[] { });
                    switch ((int)kvp.Value)
                    {
                        case 1:
                            this.Dispatcher.Invoke(new System.Action(() =>
                            {
                                r_NTSC.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Red);
                            }), System.Windows.Threading.DispatcherPriority.ApplicationIdle, new object[] { });
                            break;
                        case 2:
                            this.Dispatcher.Invoke(new System.Action(() =>
                            {
                                r_PAL.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Red);
                            }), System.Windows.Threading.DispatcherPriority.ApplicationIdle, new object[] { });
                            break;
                        case 3:
                            this.Dispatcher.Invoke(new System.Action(() =>
                            {
                                r_480P.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Red);
                            }), System.Windows.Threading.DispatcherPriority.ApplicationIdle, new object[] { });
                            break;
                        case 4:
                            this.Dispatcher.Invoke(new System.Action(() =>
                            {
                                r_576P.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Red);
                            }), System.Windows.Threading.DispatcherPriority.ApplicationIdle, new object[] { });
                            break;
                        case 5:
                            this.Dispatcher.Invoke(new System.Action(() =>
                            {
                                r_720P_50.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Red);
                            }), System.Windows.Threading.DispatcherPriority.ApplicationIdle, new object[] { });
                            break;
                        case 6:
                            this.Dispatcher.Invoke(new System.Action(() =>
                            {
                                r_720P_60.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Red);
                            }), System.Windows.Threading.DispatcherPriority.ApplicationIdle, new object[] { });
                            break;
                        case 7:
                            this.Dispatcher.Invoke(new System.Action(() =>
                            {
                                r_1080i_50.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Red);
                            }), System.Windows.Threading.DispatcherPriority.ApplicationIdle, new object[] { });
                            break;
                        case 8:
                            this.Dispatcher.Invoke(new System.Action(() =>
                            {
                                r_1080i_60.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Red);
                            }), System.Windows.Threading.DispatcherPriority.ApplicationIdle, new object[] { });
                            break;
                        case 9:
                            this.Dispatcher.Invoke(new System.Action(() =>
                            {
                                r_1080P_50.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Red);
                            }), System.Windows.Threading.DispatcherPriority.ApplicationIdle, new object[] { });
                            break;
                        case 10:
                            this.Dispatcher.Invoke(new System.Action(() =>
                            {
                                r_1080P_60.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Red);
                            }), System.Windows.Threading.DispatcherPriority.ApplicationIdle, new object[] { });
                            break;
                        case 11:
                            this.Dispatcher.Invoke(new System.Action(() =>
                            {
                                r_800X600.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Red);
                            }), System.Windows.Threading.DispatcherPriority.ApplicationIdle, new object[] { });
                            break;
                        case 12:
                            this.Dispatcher.Invoke(new System.Action(() =>
                            {
                                r_1024X768.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Red);
                            }), System.Windows.Threading.DispatcherPriority.ApplicationIdle, new object[] { });
                            break;
                        case 13:
                            this.Dispatcher.Invoke(new System.Action(() =>
                            {
                                r_1280X800.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Red);
                            }), System.Windows.Threading.DispatcherPriority.ApplicationIdle, new object[] { });
                            break;
                        case 14:
                            this.Dispatcher.Invoke(new System.Action(() =>
                            {
                                r_1280X1024.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Red);
                            }), System.Windows.Threading.DispatcherPriority.ApplicationIdle, new object[] { });
                            break;
                        case 15:
                            this.Dispatcher.Invoke(new System.Action(() =>
                            {
                                r_1366X768.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Red);
                            }), System.Windows.Threading.DispatcherPriority.ApplicationIdle, new object[] { });
                            break;
                        default:
                            break;
                    }

                    // The auto entry and one fixed-ratio entry can both be red at once, because
                    // CurnRatio keeps the measured ratio while auto is on.
                    if (m_bAutoRatio)
                    {
                        this.Dispatcher.Invoke(new System.Action(() =>
                        {
                            AutoRatio.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Red);
                        }), System.Windows.Threading.DispatcherPriority.ApplicationIdle, new object[] { });
                    }
                    if (CurnRatio == 1)
                    {
                        this.Dispatcher.Invoke(new System.Action(() =>
                        {
                            Menu4_3_Pan.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Red);
                        }), System.Windows.Threading.DispatcherPriority.ApplicationIdle, new object[] { });
                    }
                    else if (CurnRatio == 2)
                    {
                        this.Dispatcher.Invoke(new System.Action(() =>
                        {
                            Menu4_3_Letter.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Red);
                        }), System.Windows.Threading.DispatcherPriority.ApplicationIdle, new object[] { });
                    }
                    else if (CurnRatio == 3)
                    {
                        this.Dispatcher.Invoke(new System.Action(() =>
                        {
                            Menu16_10.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Red);
                        }), System.Windows.Threading.DispatcherPriority.ApplicationIdle, new object[] { });
                    }
                    else
                    {
                        this.Dispatcher.Invoke(new System.Action(() =>
                        {
                            Menu16_9.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Red);
                        }), System.Windows.Threading.DispatcherPriority.ApplicationIdle, new object[] { });
                    }
                }
            }
        }

        private void OnInitRatio(System.Collections.Generic.Dictionary<string, object> InData, System.Collections.Generic.Dictionary<string, object> OutData)
        {
            System.Console.WriteLine();
            foreach (System.Collections.Generic.KeyValuePair<string, object> kvp in InData)
            {
                System.Console.WriteLine("Key = {0}, Value = {1}", kvp.Key, kvp.Value);
                if (kvp.Key == "Res")
                {
                    // The ratio is inferred from the receiver resolution only when no ratio is set
                    // yet, meaning CurnRatio is 0 (auto with nothing restored). Codes 1-10 (the TV
                    // outputs) map to 4, 11 and 12 map to 2, 13 maps to 3, 14 maps to 2, and 15
                    // maps to 4.
                    if (CurnRatio == 0)
                    {
                        switch ((int)kvp.Value)
                        {
                            case 1:
                            case 2:
                            case 3:
                            case 4:
                            case 5:
                            case 6:
                            case 7:
                            case 8:
                            case 9:
                            case 10:
                                this.Dispatcher.Invoke(new System.Action(() =>
                                {
                                    CurnRatio = 4;
                                }), System.Windows.Threading.DispatcherPriority.ApplicationIdle, new object[] { });
                                break;
                            case 11:
                            case 12:
                                this.Dispatcher.Invoke(new System.Action(() =>
                                {
                                    CurnRatio = 2;
                                }), System.Windows.Threading.DispatcherPriority.ApplicationIdle, new object[] { });
                                break;
                            case 13:
                                this.Dispatcher.Invoke(new System.Action(() =>
                                {
                                    CurnRatio = 3;
                                }), System.Windows.Threading.DispatcherPriority.ApplicationIdle, new object[] { });
                                break;
                            case 14:
                                this.Dispatcher.Invoke(new System.Action(() =>
                                {
                                    CurnRatio = 2;
                                }), System.Windows.Threading.DispatcherPriority.ApplicationIdle, new object[] { });
                                break;
                            case 15:
                                this.Dispatcher.Invoke(new System.Action(() =>
                                {
                                    CurnRatio = 4;
                                }), System.Windows.Threading.DispatcherPriority.ApplicationIdle, new object[] { });
                                break;
                            default:
                                break;
                        }
                    }
                    // The resolution code is forwarded on every "Res" reply, whether or not the
                    // ratio was inferred above.
                    int iRes = (int)kvp.Value;
                    SendRTD1185Res(iRes);
                }
            }
        }

        /// <summary>
        /// Callback for CheckLoginCode. The result is the state after the last key in InData: only
        /// a trailing "Login" key leaves isAccept true. m_cmdFinished is set for any waiting caller
        /// whether the check passed or failed.
        /// </summary>
        private void OnReturnCheckCode(System.Collections.Generic.Dictionary<string, object> InData, System.Collections.Generic.Dictionary<string, object> OutData)
        {
            isAccept = false;
            foreach (System.Collections.Generic.KeyValuePair<string, object> kvp in InData)
            {
                if (kvp.Key == "ErrorCode")
                {
                    isAccept = false;
                }
                else if (kvp.Key == "Login")
                {
                    isAccept = true;
                }
                else
                {
                    isAccept = false;
                }
            }
            m_cmdFinished.Set();
        }

        /// <summary>
        /// Any open options form is replaced. The USB back-channel checkboxes are shown or hidden
        /// only when the form is first created; a replacement form keeps its own defaults.
        /// </summary>
        private void MenuAdvOptions_Click(object sender, RoutedEventArgs e)
        {
            if (null == formAdvOpt)
            {
                formAdvOpt = new AdvancedOptions();
                if (isAllowUSBBackChannel)
                {
                    formAdvOpt.cbUSBBackChannel.Visibility = System.Windows.Visibility.Visible;
                    formAdvOpt.cbRemoteCursor.Visibility = System.Windows.Visibility.Visible;
                }
                else
                {
                    formAdvOpt.cbUSBBackChannel.Visibility = System.Windows.Visibility.Hidden;
                    formAdvOpt.cbRemoteCursor.Visibility = System.Windows.Visibility.Hidden;
                }
            }
            else
            {
                formAdvOpt.Close();
                formAdvOpt = null;
                formAdvOpt = new AdvancedOptions();
            }
            formAdvOpt.Show();
        }

        /// <summary>
        /// Choosing a fixed ratio turns auto off even when the ratio is unchanged. The command is
        /// sent only while streaming, after a two-second pause on the UI thread.
        /// </summary>
        private void Menu4_3_Letter_Click(object sender, RoutedEventArgs e)
        {
            m_bAutoRatio = false;
            if (CurnRatio != 2)
            {
                CurnRatio = 2;
                if (this.isPlayStreaming)
                {
                    System.Threading.Thread.Sleep(2000);
                    setAspectRatio(2);
                }
            }
        }

        private void Menu16_10_Click(object sender, RoutedEventArgs e)
        {
            m_bAutoRatio = false;
            if (CurnRatio != 3)
            {
                CurnRatio = 3;
                if (this.isPlayStreaming)
                {
                    System.Threading.Thread.Sleep(2000);
                    setAspectRatio(3);
                }
            }
        }

        private void Menu16_9_Click(object sender, RoutedEventArgs e)
        {
            m_bAutoRatio = false;
            if (CurnRatio != 4)
            {
                CurnRatio = 4;
                if (this.isPlayStreaming)
                {
                    System.Threading.Thread.Sleep(2000);
                    setAspectRatio(4);
                }
            }
        }

        private void Menu4_3_Pan_Click(object sender, RoutedEventArgs e)
        {
            m_bAutoRatio = false;
            if (CurnRatio != 1)
            {
                CurnRatio = 1;
                if (this.isPlayStreaming)
                {
                    System.Threading.Thread.Sleep(2000);
                    setAspectRatio(1);
                }
            }
        }

        private void AutoSaveOn_Click(object sender, RoutedEventArgs e)
        {
            m_bAutoSave = true; ;
            AutoSaveOn.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Red);
            AutoSaveOff.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Black);
        }

        private void AutoSaveOff_Click(object sender, RoutedEventArgs e)
        {
            m_bAutoSave = false;
            AutoSaveOn.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Black);
            AutoSaveOff.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Red);
        }

        private void AutoAdjResOn_Click(object sender, RoutedEventArgs e)
        {
            m_bAutoAdj = true;
            AutoAdjResOn.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Red);
            AutoAdjResOff.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Black);
            Dictionary<string, object> UserInfo = new Dictionary<string, object>();
            UserInfo.Add("VALUE", m_bAutoAdj);
            string name = "PM_Desktop_Auto_Adjust";
            PeerMedia.NotificationManagerManaged nManager = PeerMedia.NotificationManagerManaged.defaultNotificationManager();
            nManager.PostNotification(name, UserInfo);
        }

        private void AutoAdjResOff_Click(object sender, RoutedEventArgs e)
        {
            m_bAutoAdj = false;
            AutoAdjResOn.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Black);
            AutoAdjResOff.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Red);
            Dictionary<string, object> UserInfo = new Dictionary<string, object>();
            UserInfo.Add("VALUE", m_bAutoAdj);
            string name = "PM_Desktop_Auto_Adjust";
            PeerMedia.NotificationManagerManaged nManager = PeerMedia.NotificationManagerManaged.defaultNotificationManager();
            nManager.PostNotification(name, UserInfo);
        }

        /// <summary>
        /// Auto is applied at once from the measured ratio, but it is sent to the receiver only
        /// while streaming.
        /// </summary>
        private void AutoRatio_Click(object sender, RoutedEventArgs e)
        {
            m_bAutoRatio = true;
            int iRatio = GetTxAspectRatio();
            if (iRatio != CurnRatio)
            {
                CurnRatio = iRatio;
            }
            if (this.isPlayStreaming)
            {
                System.Threading.Thread.Sleep(2000);
                setAspectRatio(CurnRatio);
            }
        }
    }
}
