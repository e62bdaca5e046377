/*
 * Shows a settings window that loads its check boxes, combo boxes and number boxes from the shared
 * InitWindow.MainPanel state, and then writes the user's choices back to that state. Each Apply
 * button stores the values on MainPanel and broadcasts them through the default
 * NotificationManagerManaged as dictionaries keyed by "VALUE" or by encoder option names. The
 * Basic apply also sends two authorized commands to the agent, and it waits for each reply on an
 * AutoResetEvent that the reply handler signals. Number boxes are checked by CheckNumberBoxes
 * before anything is stored, so the later Convert calls only see empty or parsable text. Switching
 * to the first tab checks for an MFX264 encoder property and registers one observer for it.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Effects;
using PeerMedia;

namespace DraveRia
{
    /// <summary>
    /// Interaction logic for AdvancedOptions.xaml
    /// </summary>

    public partial class AdvancedOptions : System.Windows.Window
    {

        #region GlobalVariables

        /// <summary>
        /// Names of the notifications posted through NotificationManagerManaged; receivers must
        /// subscribe under exactly these strings. VSCONFIG_DEFAULT is the value posted when no
        /// hardware encoder is chosen.
        /// </summary>
        private static string VSCONFIG_DEFAULT = "Default";
        private static string PM_VSP_CONFIG_VSVIDEOENCODER_NAME = "PM_VSP_VSVideoEncoder_Name";
        private static string PM_VSP_CONFIG_VSPFILTER_NAME = "PM_VSP_VSPFilter_Name";
        private static string DESKTOP_WIN_OPTIONS_DISABLE_AERO = "Desktop_Win_Options_DisableAero";
        private static string DESKTOP_WIN_OPTIONS_DISABLE_HWACCEL = "Desktop_Win_Options_HW_Accel";
        private static string PM_FEATURE_VIDEO_FPS = "PM_Feature_Video_FPS";
        private static string PM_DESKTOP_CONFIG_OVERLAY_BLENDING = "PM_Desktop_Config_Overlay_Blending";
        private static string PM_DESKTOP_CONFIG_AUTO_ADJUST = "PM_Desktop_Auto_Adjust";
        private static string PM_PLAYER_CONFIG_USB_BACK_CHANNEL = "PM_Player_Config_USB_Back_Channel";
        private static string PM_DESKTOP_CONFIG_CURSOR_BLENDING = "PM_Desktop_Config_Cursor_Blending";

        // shortcut key that conbination ctrl and a for [AdvancedOption]
        public static RoutedCommand scShowItemAdvancedSettingsCommand = new RoutedCommand();
        // shortcut key that conbination ctrl and e for [EncoderOption]
        public static RoutedCommand scShowItemEncoderOptionsCommand = new RoutedCommand();
        /// <summary>
        /// Created on each Basic apply and signalled by OnReturnSetUSBBackChannel. An
        /// AutoResetEvent resets itself after releasing one waiter, so each WaitOne in
        /// btnBasicApply_Click needs its own signal, or gives up after five seconds.
        /// </summary>
        private AutoResetEvent auto;
        /// <summary>
        /// Observer handle returned by PropertyManagerManaged.AddObserver. It stays null until
        /// tc_SelectionChanged first finds the MFX264 property, and that null check is what keeps
        /// the observer from being added a second time.
        /// </summary>
        private Object MFXObserverHandle = null;

        #endregion GlobalVariables


        public AdvancedOptions()
        {
            InitializeComponent();
            
            // The Misc and Account tabs are disabled and hidden when the window is built, so the
            // user cannot select them. Their controls are still filled and read by this class.
            itmMisc.IsEnabled = false;
            itmMisc.Visibility = Visibility.Hidden;
            itmAccount.IsEnabled = false;
            itmAccount.Visibility = Visibility.Hidden;

            // Turning the USB back channel off also clears and locks the remote cursor box, so the
            // remote cursor can only be chosen while the back channel is on.
            cbUSBBackChannel.Checked += new RoutedEventHandler(cbUSBBackChannel_Checked);
            cbUSBBackChannel.Unchecked += new RoutedEventHandler(cbUSBBackChannel_Unchecked);

            // Ctrl+A and Ctrl+E toggle the Advanced Settings and Encoder Options tabs, which the
            // layout otherwise keeps out of view.
            scShowItemAdvancedSettingsCommand.InputGestures.Add(new KeyGesture(Key.A, ModifierKeys.Control));
            this.CommandBindings.Add(new CommandBinding(scShowItemAdvancedSettingsCommand, this.scShowItemAdvancedSettings));

            scShowItemEncoderOptionsCommand.InputGestures.Add(new KeyGesture(Key.E, ModifierKeys.Control));
            this.CommandBindings.Add(new CommandBinding(scShowItemEncoderOptionsCommand, this.scShowItemEncoderOptions));

            // Every time the window opens, it posts the hardware-acceleration option with VALUE
            // true, before the form is filled.
            NotificationManagerManaged g_NotificationManager = NotificationManagerManaged.defaultNotificationManager();
            Dictionary<string, object> eventObject_Notification = new Dictionary<string, object>();
            eventObject_Notification.Add("VALUE", true);
            g_NotificationManager.PostNotification(DESKTOP_WIN_OPTIONS_DISABLE_HWACCEL, eventObject_Notification);
            
            // Must run after the Checked and Unchecked handlers are attached. Setting
            // cbUSBBackChannel here then fires them, so the remote cursor box is enabled or locked
            // to match the stored state.
            FillAdvOptForm();
        }

        /// <summary>
        /// Called from the Unchecked event, including when FillAdvOptForm loads a false value. The
        /// remote cursor setting is cleared in the UI only, and it reaches MainPanel on the next
        /// Basic apply.
        /// </summary>
        void cbUSBBackChannel_Unchecked(object sender, RoutedEventArgs e)
        {
            cbRemoteCursor.IsChecked = false;
            cbRemoteCursor.IsEnabled = false;
        }

        void cbUSBBackChannel_Checked(object sender, RoutedEventArgs e)
        {
            cbRemoteCursor.IsEnabled = true;
        }

        /// <summary>
        /// Copies MainPanel's stored settings into the controls. Numeric fields use -1 for unset,
        /// and in that case the box keeps the text it was created with. For example, iFPSConstraint
        /// 30 shows "30" in tbFPS, while -1 leaves tbFPS untouched. Combo boxes take the stored
        /// SelectedIndex directly.
        /// </summary>
        private void FillAdvOptForm()
        {
            //Setting Auto Adj. (temporary)
            if (InitWindow.MainPanel.m_bExtendedMode)
            {
                // In extended mode, the auto-adjust box is disabled and its checked state is not
                // set from m_bAutoAdj.
                cbAutoAdjustResolution.IsEnabled = false;
            }
            else
            {
                cbAutoAdjustResolution.IsEnabled = true;
                if (InitWindow.MainPanel.m_bAutoAdj)
                {
                    cbAutoAdjustResolution.IsChecked = true;
                }
                else
                {
                    cbAutoAdjustResolution.IsChecked = false;
                }
            }
            if (InitWindow.MainPanel.m_bUSBBackChannelEnable)
            {
                cbUSBBackChannel.IsChecked = true;
            }
            else
            {
                cbUSBBackChannel.IsChecked = false;
            }
            if (InitWindow.MainPanel.m_bRemoteCursorEnable)
            {
                cbRemoteCursor.IsChecked = true;
            }
            else
            {
                cbRemoteCursor.IsChecked = false;
            }
            if (InitWindow.MainPanel.m_bAutoSave)
            {
                cbAutoSave.IsChecked = true;
            }
            else
            {
                cbAutoSave.IsChecked = false;
            }
            if (InitWindow.MainPanel.m_bAutoScaleDown)
            {
                cbAutoScaleDown.IsChecked = true;
            }
            else
            {
                cbAutoScaleDown.IsChecked = false;
            }
            if (InitWindow.MainPanel.bDisableAero)
            {
                cbDisableAero.IsChecked = true;
            }
            else
            {
                cbDisableAero.IsChecked = false;
            }
            if (InitWindow.MainPanel.bEnableHWEncoder)
            {
                cbHwEncoder.IsChecked = true;
            }
            else { cbHwEncoder.IsChecked = false; }

            // The stored index is restored even when the hardware encoder is off, because
            // PerformanceSettingApply saves it in both cases.
            cbHwEncoderSelection.SelectedIndex = InitWindow.MainPanel.iHWEncIdx;

            if (InitWindow.MainPanel.iFPSConstraint != -1)
            {
                tbFPS.Text = InitWindow.MainPanel.iFPSConstraint.ToString();
            }

            cbEO_Profile.SelectedIndex = InitWindow.MainPanel.iEO_ProfileIdx;
            if (InitWindow.MainPanel.iEO_BitRate != -1)
            {
                tbEO_BitRate.Text = InitWindow.MainPanel.iEO_BitRate.ToString();
            }

            cbProfile.SelectedIndex = InitWindow.MainPanel.iProfileIdx;
            cbPreset.SelectedIndex = InitWindow.MainPanel.iPresetIdx;
            cbTune.SelectedIndex = InitWindow.MainPanel.iTuneIdx;

            cbModelSelection.SelectedIndex = InitWindow.MainPanel.iModeIdx;
            if (InitWindow.MainPanel.iBitRate != -1)
            {
                tbBitRate.Text = InitWindow.MainPanel.iBitRate.ToString();
            }
            if (InitWindow.MainPanel.iQP != -1)
            {
                tbQP.Text = InitWindow.MainPanel.iQP.ToString();
            }
            // fIpratio, fPbratio and fCRF are floats. A stored 1.4 is shown through ToString with
            // the current culture, which is the same culture TryParse reads it back with.
            if (InitWindow.MainPanel.fIpratio != -1)
            {
                tbIpratio.Text = InitWindow.MainPanel.fIpratio.ToString();
            }
            if (InitWindow.MainPanel.fPbratio != -1)
            {
                tbPbratio.Text = InitWindow.MainPanel.fPbratio.ToString();
            }
            if (InitWindow.MainPanel.iVBVMaxRate != -1)
            {
                tbVBVMaxRate.Text = InitWindow.MainPanel.iVBVMaxRate.ToString();
            }
            if (InitWindow.MainPanel.iVBVBufferSize != -1)
            {
                tbVBVBufferSize.Text = InitWindow.MainPanel.iVBVBufferSize.ToString();
            }
            if (InitWindow.MainPanel.fCRF != -1)
            {
                tbCRF.Text = InitWindow.MainPanel.fCRF.ToString();
            }

            if (InitWindow.MainPanel.iIntraRefresh != -1)
            {
                tbIntraRefresh.Text = InitWindow.MainPanel.iIntraRefresh.ToString();
            }
            if (InitWindow.MainPanel.iDeblocking != -1)
            {
                tbDeblocking.Text = InitWindow.MainPanel.iDeblocking.ToString();
            }
            if (InitWindow.MainPanel.iThreadNum != -1)
            {
                tbThread.Text = InitWindow.MainPanel.iThreadNum.ToString();
            }
            cbUseSlicedThread.SelectedIndex = InitWindow.MainPanel.iUseSlicedThreadIdx;

            if (InitWindow.MainPanel.bDisableOverlayBlending)
            {
                cbDisableOverlay.IsChecked = true;
            }
            else
            {
                cbDisableOverlay.IsChecked = false;
            }
        }

        /// <summary>
        /// Toggles the Advanced Settings tab. When it is hidden again, the tab control goes back to
        /// index 0 so the selection does not stay on a collapsed tab. Returning to index 0 also
        /// runs tc_SelectionChanged's Basic-tab checks.
        /// </summary>
        private void scShowItemAdvancedSettings(object sender, ExecutedRoutedEventArgs e)
        {
            if (itmAdvancedSettings.IsVisible == false)
            {
                itmAdvancedSettings.IsEnabled = true;
                itmAdvancedSettings.Visibility = Visibility.Visible;
            }
            else
            {
                itmAdvancedSettings.IsEnabled = false;
                itmAdvancedSettings.Visibility = Visibility.Collapsed;
                tc.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Same toggle as scShowItemAdvancedSettings, applied to the Encoder Options tab with
        /// Ctrl+E.
        /// </summary>
        private void scShowItemEncoderOptions(object sender, ExecutedRoutedEventArgs e)
        {
            if (itmEncoderOptions.IsVisible == false)
            {
                itmEncoderOptions.IsEnabled = true;
                itmEncoderOptions.Visibility = Visibility.Visible;
            }
            else
            {
                itmEncoderOptions.IsEnabled = false;
                itmEncoderOptions.Visibility = Visibility.Collapsed;
                tc.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Posts the Encoder Options tab as one "PM_VS_VideoEncoder_OptionSet_PMPlayer"
        /// notification and saves each choice to InitWindow.MainPanel. A combo box left at None or
        /// an empty text box adds no key and no flag bit. An empty box also stores -1, unset.
        /// </summary>
        private void btnEncoderOptionsApply_Click(object sender, RoutedEventArgs e)
        {
            // Integer boxes and float boxes are checked separately. If any box holds text that
            // does not parse, the method returns before MainPanel or the notification is touched,
            // and the window stays open.
            if (!CheckNumberBoxes(false, tbBitRate, tbQP, tbVBVMaxRate, tbVBVBufferSize, tbIntraRefresh, tbDeblocking, tbThread)
                || !CheckNumberBoxes(true, tbIpratio, tbPbratio, tbCRF))
            {
                return;
            }
            Dictionary<string, object> eventObject_Notification = new Dictionary<string, object>();
            // Bit mask of the options present in the message: 0x1 rate control, 0x2 bit rate, 0x4
            // QP, 0x8 ip factor, 0x10 pb factor, 0x20 rf constant, 0x40 VBV buffer, 0x80 VBV max
            // rate, 0x100 intra refresh, 0x200 deblocking, 0x400 slice thread, 0x800 thread count,
            // 0x1000 tune, 0x2000 preset, 0x4000 profile.
            UInt32 nFlags = 0;

            NotificationManagerManaged g_NotificationManager = NotificationManagerManaged.defaultNotificationManager();

            // The combo index is saved before the item is examined, so FillAdvOptForm restores the
            // same entry, including None.
            InitWindow.MainPanel.iProfileIdx = cbProfile.SelectedIndex;
            #region profile selection

            if (cbProfile.SelectedItem != itmProfile_None)
            {
                // Profile values sent are baseline 1, main 2, high 3 and high10 4. For example,
                // main with only tbBitRate "4000" filled gives Flags 0x4002, Profile 2 and BitRate
                // 4000.
                nFlags |= 0x4000;
                if (cbProfile.SelectedItem == itmProfile_baseline)
                {
                    eventObject_Notification.Add("PM_VS_VideoEncoder_Option_Profile", 1);
                }
                else if (cbProfile.SelectedItem == itmProfile_main)
                {
                    eventObject_Notification.Add("PM_VS_VideoEncoder_Option_Profile", 2);
                }
                else if (cbProfile.SelectedItem == itmProfile_high)
                {
                    eventObject_Notification.Add("PM_VS_VideoEncoder_Option_Profile", 3);
                }
                else if (cbProfile.SelectedItem == itmProfile_high10)
                {
                    eventObject_Notification.Add("PM_VS_VideoEncoder_Option_Profile", 4);
                }
            }
            #endregion
            InitWindow.MainPanel.iPresetIdx = cbPreset.SelectedIndex;
            #region Speed selection
            if (cbPreset.SelectedItem != itmPreset_None)
            {
                // Speed values run from ultrafast 1 to fast 5, in the order the branches test
                // them.
                nFlags |= 0x2000;
                if (cbPreset.SelectedItem == itmPreset_ultrafast)
                {
                    eventObject_Notification.Add("PM_VS_VideoEncoder_Option_Speed", 1);
                }
                else if (cbPreset.SelectedItem == itmPreset_superfast)
                {
                    eventObject_Notification.Add("PM_VS_VideoEncoder_Option_Speed", 2);
                }
                else if (cbPreset.SelectedItem == itmPreset_veryfast)
                {
                    eventObject_Notification.Add("PM_VS_VideoEncoder_Option_Speed", 3);
                }
                else if (cbPreset.SelectedItem == itmPreset_faster)
                {
                    eventObject_Notification.Add("PM_VS_VideoEncoder_Option_Speed", 4);
                }
                else if (cbPreset.SelectedItem == itmPreset_fast)
                {
                    eventObject_Notification.Add("PM_VS_VideoEncoder_Option_Speed", 5);
                }
            }
            #endregion
            InitWindow.MainPanel.iTuneIdx = cbTune.SelectedIndex;
            #region Tune selection
            if (cbTune.SelectedItem != itmTune_None)
            {
                // Tune values are film 1, animation 2, grain 3, stillimage 4, psnr 5, ssim 6,
                // fastdecode 7 and zerolatency 8.
                nFlags |= 0x1000;
                if (cbTune.SelectedItem == itmTune_film)
                {
                    eventObject_Notification.Add("PM_VS_VideoEncoder_Option_Tune", 1);
                }
                else if (cbTune.SelectedItem == itmTune_animation)
                {
                    eventObject_Notification.Add("PM_VS_VideoEncoder_Option_Tune", 2);
                }
                else if (cbTune.SelectedItem == itmTune_grain)
                {
                    eventObject_Notification.Add("PM_VS_VideoEncoder_Option_Tune", 3);
                }
                else if (cbTune.SelectedItem == itmTune_stillimage)
                {
                    eventObject_Notification.Add("PM_VS_VideoEncoder_Option_Tune", 4);
                }
                else if (cbTune.SelectedItem == itmTune_psnr)
                {
                    eventObject_Notification.Add("PM_VS_VideoEncoder_Option_Tune", 5);
                }
                else if (cbTune.SelectedItem == itmTune_ssim)
                {
                    eventObject_Notification.Add("PM_VS_VideoEncoder_Option_Tune", 6);
                }
                else if (cbTune.SelectedItem == itmTune_fastdecode)
                {
                    eventObject_Notification.Add("PM_VS_VideoEncoder_Option_Tune", 7);
                }
                else if (cbTune.SelectedItem == itmTune_zerolatency)
                {
                    eventObject_Notification.Add("PM_VS_VideoEncoder_Option_Tune", 8);
                }
            }
            #endregion
            InitWindow.MainPanel.iModeIdx = cbModelSelection.SelectedIndex;
            #region RateControl selection
            if (cbModelSelection.SelectedItem != itmRCMode_None)
            {
                // The rate control numbers do not follow the branch order: CQP sends 0, CRF sends
                // 1 and ABR sends 2.
                nFlags |= 0x1;
                if (cbModelSelection.SelectedItem == itmRCMode_CQP)
                {
                    eventObject_Notification.Add("PM_VS_VideoEncoder_Option_RateControl", 0);
                }
                else if (cbModelSelection.SelectedItem == itmRCMode_ABR)
                {
                    eventObject_Notification.Add("PM_VS_VideoEncoder_Option_RateControl", 2);
                }
                else if (cbModelSelection.SelectedItem == itmRCMode_CRF)
                {
                    eventObject_Notification.Add("PM_VS_VideoEncoder_Option_RateControl", 1);
                }
            }
            #endregion
            // CheckNumberBoxes has made sure that every box below is empty or converts.
            if (tbBitRate.Text != "")
            {
                nFlags |= 0x2;
                // Convert.ToInt32 and int.TryParse both read with the current culture, so text
                // that passed CheckNumberBoxes converts here without throwing.
                eventObject_Notification.Add("PM_VS_VideoEncoder_Option_BitRate", Convert.ToInt32(tbBitRate.Text));
                InitWindow.MainPanel.iBitRate = Convert.ToInt32(tbBitRate.Text);
            }
            else
            {
                InitWindow.MainPanel.iBitRate = -1;
            }
            if (tbQP.Text != "")
            {
                nFlags |= 0x4;
                eventObject_Notification.Add("PM_VS_VideoEncoder_Option_QP", Convert.ToInt32(tbQP.Text));
                InitWindow.MainPanel.iQP = Convert.ToInt32(tbQP.Text);
            }
            else
            {
                InitWindow.MainPanel.iQP = -1;
            }
            if (tbIpratio.Text != "")
            {
                nFlags |= 0x8;
                // ip factor, pb factor and rf constant are sent as float, and the check step
                // validated them with float.TryParse.
                eventObject_Notification.Add("PM_VS_VideoEncoder_Option_ip_factor", Convert.ToSingle(tbIpratio.Text));
                InitWindow.MainPanel.fIpratio = Convert.ToSingle(tbIpratio.Text);
            }
            else
            {
                InitWindow.MainPanel.fIpratio = -1;
            }
            if (tbPbratio.Text != "")
            {
                nFlags |= 0x10;
                eventObject_Notification.Add("PM_VS_VideoEncoder_Option_pb_factor", Convert.ToSingle(tbPbratio.Text));
                InitWindow.MainPanel.fPbratio = Convert.ToSingle(tbPbratio.Text);
            }
            else
            {
                InitWindow.MainPanel.fPbratio = -1;
            }
            if (tbVBVMaxRate.Text != "")
            {
                // The VBV max rate uses bit 0x80 and the buffer size uses 0x40, so the bit order
                // is the reverse of the order the boxes are read in.
                nFlags |= 0x80;
                eventObject_Notification.Add("PM_VS_VideoEncoder_Option_vbv_max_bitrate", Convert.ToInt32(tbVBVMaxRate.Text));
                InitWindow.MainPanel.iVBVMaxRate = Convert.ToInt32(tbVBVMaxRate.Text);
            }
            else
            {
                InitWindow.MainPanel.iVBVMaxRate = -1;
            }
            if (tbVBVBufferSize.Text != "")
            {
                nFlags |= 0x40;
                eventObject_Notification.Add("PM_VS_VideoEncoder_Option_vbv_buffer_size", Convert.ToInt32(tbVBVBufferSize.Text));
                InitWindow.MainPanel.iVBVBufferSize = Convert.ToInt32(tbVBVBufferSize.Text);
            }
            else
            {
                InitWindow.MainPanel.iVBVBufferSize = -1;
            }
            if (tbCRF.Text != "")
            {
                nFlags |= 0x20;
                eventObject_Notification.Add("PM_VS_VideoEncoder_Option_rf_constant", Convert.ToSingle(tbCRF.Text));
                InitWindow.MainPanel.fCRF = Convert.ToSingle(tbCRF.Text);
            }
            else
            {
                InitWindow.MainPanel.fCRF = -1;
            }
            if (tbIntraRefresh.Text != "")
            {
                nFlags |= 0x100;
                eventObject_Notification.Add("PM_VS_VideoEncoder_Option_intra_refresh", Convert.ToInt32(tbIntraRefresh.Text));
                InitWindow.MainPanel.iIntraRefresh = Convert.ToInt32(tbIntraRefresh.Text);
            }
            else
            {
                InitWindow.MainPanel.iIntraRefresh = -1;
            }
            if (tbDeblocking.Text != "")
            {
                nFlags |= 0x200;
                eventObject_Notification.Add("PM_VS_VideoEncoder_Option_deblocking", Convert.ToInt32(tbDeblocking.Text));
                InitWindow.MainPanel.iDeblocking = Convert.ToInt32(tbDeblocking.Text);
            }
            else
            {
                InitWindow.MainPanel.iDeblocking = -1;
            }
            if (tbThread.Text != "")
            {
                nFlags |= 0x800;
                eventObject_Notification.Add("PM_VS_VideoEncoder_Option_nThread", Convert.ToInt32(tbThread.Text));
                InitWindow.MainPanel.iThreadNum = Convert.ToInt32(tbThread.Text);
            }
            else
            {
                InitWindow.MainPanel.iThreadNum = -1;
            }
            InitWindow.MainPanel.iUseSlicedThreadIdx = cbUseSlicedThread.SelectedIndex;
            #region SliceThread selection
            if (cbUseSlicedThread.SelectedItem != itmSliceThread_None)
            {
                // The slice thread option is sent as 1 for True and 0 for False. Choosing None
                // adds neither the key nor bit 0x400.
                nFlags |= 0x400;
                if (cbUseSlicedThread.SelectedItem == itmSliceThread_True)
                {
                    eventObject_Notification.Add("PM_VS_VideoEncoder_Option_bSliceThread", 1);							
                }
                else if (cbUseSlicedThread.SelectedItem == itmSliceThread_False)
                {
                    eventObject_Notification.Add("PM_VS_VideoEncoder_Option_bSliceThread", 0);							
                }
            }
            #endregion
            //////Flags
            eventObject_Notification.Add("PM_VS_VideoEncoder_Option_Flags", nFlags);
            // Flags is always added, even as 0 when every option is None or empty. The receiver
            // can therefore tell from the mask alone which keys are present.
            string notificationString = "PM_VS_VideoEncoder_OptionSet_PMPlayer";
            g_NotificationManager.PostNotification(notificationString, eventObject_Notification);

            // The message and Close run only after the notification has been posted. Closing drops
            // this window, but the values stay on MainPanel for the next FillAdvOptForm.
            MessageBox.Show(InitWindow.MainPanel.GetLanuageString("Information", "Will take effect at next connection."), "", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            this.Close();
        }

        /// <summary>
        /// Applies the Basic tab in this order: auto adjust, USB back channel, remote cursor, auto
        /// save, then auto scale down. Each agent command is followed by a wait of up to five
        /// seconds, so a click can hold the window for up to ten seconds in total.
        /// </summary>
        private void btnBasicApply_Click(object sender, RoutedEventArgs e)
        {
            Dictionary<string, object> Arg;
            NotificationManagerManaged g_NotificationManager = NotificationManagerManaged.defaultNotificationManager();

            if (cbAutoAdjustResolution.IsChecked == true)
            {
                InitWindow.MainPanel.m_bAutoAdj = true;
            }
            else
            {
                InitWindow.MainPanel.m_bAutoAdj = false;
            }
            // for OnlyResizeVSP_GL2 and give notify.
            Arg = new Dictionary<string, object>();
            // The flag is posted right away. In contrast, m_bAutoSave and m_bAutoScaleDown further
            // down are only stored on MainPanel and not posted.
            Arg.Add("VALUE", InitWindow.MainPanel.m_bAutoAdj);
            g_NotificationManager.PostNotification(PM_DESKTOP_CONFIG_AUTO_ADJUST, Arg);
            // automatic adjusting resolution of remote device. 

            auto = new AutoResetEvent(false);
            if (cbUSBBackChannel.IsChecked == true)
            {
                InitWindow.MainPanel.m_bUSBBackChannelEnable = true;
            }
            else
            {
                InitWindow.MainPanel.m_bUSBBackChannelEnable = false;
            }

            // SET USB Back Channel on agent.
            Dictionary<string, object> ConfigArg = new Dictionary<string, object>();
            ConfigArg["Enable"] = InitWindow.MainPanel.m_bUSBBackChannelEnable;
            // The agent command carries the same flag under "Enable". OnReturnSetUSBBackChannel is
            // the callback, and it signals auto when the reply arrives.
            GmailSetting.m_pCommandManager.IssueAuthorizedCommand(InitWindow.MainPanel.Record, "USBBackChannelEnable", ConfigArg, OnReturnSetUSBBackChannel);
            // Blocks the calling thread until OnReturnSetUSBBackChannel signals auto, for five
            // seconds at most, so a slow or missing reply cannot freeze the window.
            auto.WaitOne(5000);

            Arg = new Dictionary<string, object>();

            if (cbRemoteCursor.IsChecked == true)
            {
                InitWindow.MainPanel.m_bRemoteCursorEnable = true;
                // The cursor blending value is the inverse of the check box: remote cursor on
                // posts VALUE false, and remote cursor off posts VALUE true.
                Arg.Add("VALUE", false);
            }
            else
            {
                InitWindow.MainPanel.m_bRemoteCursorEnable = false;
                Arg.Add("VALUE", true);
            }
            g_NotificationManager.PostNotification(PM_DESKTOP_CONFIG_CURSOR_BLENDING, Arg);

            ConfigArg = new Dictionary<string, object>();
            ConfigArg["Enable"] = InitWindow.MainPanel.m_bRemoteCursorEnable;
            // This command shares OnReturnSetUSBBackChannel and auto with the back channel
            // command. A first reply that arrives after its five-second wait has ended can satisfy
            // this second wait.
            GmailSetting.m_pCommandManager.IssueAuthorizedCommand(InitWindow.MainPanel.Record, "RemoteCursorEnable", ConfigArg, OnReturnSetUSBBackChannel);
            auto.WaitOne(5000);

            if (cbAutoSave.IsChecked == true)
            {
                InitWindow.MainPanel.m_bAutoSave = true;
            }
            else
            {
                InitWindow.MainPanel.m_bAutoSave = false;
            }

            if (cbAutoScaleDown.IsChecked == true)
            {
                InitWindow.MainPanel.m_bAutoScaleDown = true;
            }
            else
            {
                InitWindow.MainPanel.m_bAutoScaleDown = false;
            }

            MessageBox.Show(InitWindow.MainPanel.GetLanuageString("Information", "Will take effect at next connection."), "", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            this.Close();
        }

        /// <summary>
        /// Reply handler for both agent commands. The reply contents are ignored, and its only
        /// effect is to release the pending WaitOne (or the next one, when it comes late).
        /// </summary>
        void OnReturnSetUSBBackChannel(Dictionary<string, object> InData, Dictionary<string, object> OutData)
        {
            auto.Set();
        }

        /// <summary>
        /// Stores the hardware encoder, Aero and FPS settings, and posts four notifications:
        /// encoder name, filter name, Aero and, when tbFPS is not empty, the FPS cap. The caller
        /// has already validated tbFPS.
        /// </summary>
        private void PerformanceSettingApply()
        {
            Dictionary<string, object> Arg;
            // Both names start as Default, so a selection that is neither None nor Intel still
            // posts Default.
            string PMVSVideoEncoderName = VSCONFIG_DEFAULT;
            string PMPFilterName = VSCONFIG_DEFAULT;
            NotificationManagerManaged g_NotificationManager = NotificationManagerManaged.defaultNotificationManager();

            if (cbHwEncoder.IsChecked == true)
            {
                InitWindow.MainPanel.bEnableHWEncoder = true;
                // The selected index is saved whether or not the hardware encoder box is checked.
                // The user's choice therefore comes back the next time the window opens.
                InitWindow.MainPanel.iHWEncIdx = cbHwEncoderSelection.SelectedIndex;
                if (cbHwEncoderSelection.SelectedItem == itemHwEncoder_None)
                {
                    PMVSVideoEncoderName = VSCONFIG_DEFAULT;
                    PMPFilterName = VSCONFIG_DEFAULT;
                }
                else if (cbHwEncoderSelection.SelectedItem == itemHwEncoder_Intel)
                {
                    PMVSVideoEncoderName = "VSP_Filter_IPPNV12";
                    PMPFilterName = "VideoStream_Encoder_Video_MFX264";
                }
            }
            else
            {
                InitWindow.MainPanel.bEnableHWEncoder = false;
                InitWindow.MainPanel.iHWEncIdx = cbHwEncoderSelection.SelectedIndex;
                PMVSVideoEncoderName = VSCONFIG_DEFAULT;
                PMPFilterName = VSCONFIG_DEFAULT;
            }
            // the VSP Notification {
            Arg = new Dictionary<string, object>();
            // The value in PMPFilterName is posted under the encoder-name notification, and
            // PMVSVideoEncoderName under the filter-name one. For Intel, that puts
            // "VideoStream_Encoder_Video_MFX264" under PM_VSP_VSVideoEncoder_Name.
            Arg.Add("VALUE", PMPFilterName);
            g_NotificationManager.PostNotification(PM_VSP_CONFIG_VSVIDEOENCODER_NAME, Arg);

            Arg = new Dictionary<string, object>();
            Arg.Add("VALUE", PMVSVideoEncoderName);
            g_NotificationManager.PostNotification(PM_VSP_CONFIG_VSPFILTER_NAME, Arg);
            // the VSP Notification }

            Arg = new Dictionary<string, object>();
            if (cbDisableAero.IsChecked == true)
            {
                Arg.Add("VALUE", true);
                InitWindow.MainPanel.bDisableAero = true;
            }
            else
            {
                Arg.Add("VALUE", false);
                InitWindow.MainPanel.bDisableAero = false;
            }
            g_NotificationManager.PostNotification(DESKTOP_WIN_OPTIONS_DISABLE_AERO, Arg);

            // An empty box posts nothing and resets the cap to -1. btnAdvancedApply_Click has
            // already refused a box that is not a whole number.
            if (tbFPS.Text != "")
            {
                Arg = new Dictionary<string, object>();
                // For example, tbFPS "30" posts VALUE 30 and stores 30. FillAdvOptForm then shows
                // "30" again.
                Arg.Add("VALUE", Convert.ToInt32(tbFPS.Text));
                g_NotificationManager.PostNotification(PM_FEATURE_VIDEO_FPS, Arg);
                InitWindow.MainPanel.iFPSConstraint = Convert.ToInt32(tbFPS.Text);
            }
            else
            {
                InitWindow.MainPanel.iFPSConstraint = -1;
            }
        }

        /// <summary>
        /// Builds a smaller encoder option set with only the profile and the bit rate, using the
        /// same key names and flag bits as the Encoder Options tab. It posts the set as
        /// "PM_VS_VideoEncoder_OptionSet_OEM" instead of the PMPlayer name.
        /// </summary>
        private void EncoderOptionApply()
        {
            Dictionary<string, object> Arg = new Dictionary<string, object>();
            UInt32 nFlags = 0;

            NotificationManagerManaged g_NotificationManager = NotificationManagerManaged.defaultNotificationManager();
            
            InitWindow.MainPanel.iEO_ProfileIdx = cbEO_Profile.SelectedIndex;
            #region profile selection
            if (cbEO_Profile.SelectedItem != itmEOProfile_None)
            {
                // Profile numbers match btnEncoderOptionsApply_Click: Baseline 1, Main 2, High 3
                // and High10 4, under bit 0x4000.
                nFlags |= 0x4000;
                if (cbEO_Profile.SelectedItem == itmEOProfile_Baseline)
                {
                    Arg.Add("PM_VS_VideoEncoder_Option_Profile", 1);
                }
                else if (cbEO_Profile.SelectedItem == itmEOProfile_Main)
                {
                    Arg.Add("PM_VS_VideoEncoder_Option_Profile", 2);
                }
                else if (cbEO_Profile.SelectedItem == itmEOProfile_High)
                {
                    Arg.Add("PM_VS_VideoEncoder_Option_Profile", 3);
                }
                else if (cbEO_Profile.SelectedItem == itmEOProfile_High10)
                {
                    Arg.Add("PM_VS_VideoEncoder_Option_Profile", 4);
                }
            }
            #endregion
            


            if (tbEO_BitRate.Text != "")
            {
                nFlags |= 0x2;
                // tbEO_BitRate was validated in btnAdvancedApply_Click. An empty box stores -1 and
                // leaves both bit 0x2 and the key out.
                Arg.Add("PM_VS_VideoEncoder_Option_BitRate", Convert.ToInt32(tbEO_BitRate.Text));
                InitWindow.MainPanel.iEO_BitRate = Convert.ToInt32(tbEO_BitRate.Text);
            }
            else
            {
                InitWindow.MainPanel.iEO_BitRate = -1;
            }

            //////Flags
            Arg.Add("PM_VS_VideoEncoder_Option_Flags", nFlags);
            string notificationString = "PM_VS_VideoEncoder_OptionSet_OEM";
            g_NotificationManager.PostNotification(notificationString, Arg);

        }

        /// <summary>
        /// Posts overlay blending as the inverse of the check box: disabled overlay sends VALUE
        /// false, and the stored flag is true.
        /// </summary>
        private void MiscSettingApply()
        {
            Dictionary<string, object> Arg;
            NotificationManagerManaged g_NotificationManager = NotificationManagerManaged.defaultNotificationManager();

            Arg = new Dictionary<string, object>();
            if (cbDisableOverlay.IsChecked == true)
            {
                Arg.Add("VALUE", false);
                InitWindow.MainPanel.bDisableOverlayBlending = true;
            }
            else
            {
                Arg.Add("VALUE", true);
                InitWindow.MainPanel.bDisableOverlayBlending = false;
            }
            g_NotificationManager.PostNotification(PM_DESKTOP_CONFIG_OVERLAY_BLENDING, Arg);
        }

        /// <summary>
        /// Applies the three sections in order, once every number box is empty or holds a whole
        /// number; otherwise nothing is applied and the window stays open.
        /// </summary>
        private void btnAdvancedApply_Click(object sender, RoutedEventArgs e)
        {
            if (!CheckNumberBoxes(false, tbFPS, tbEO_BitRate))
            {
                return;
            }
            // The three sections post their own notifications one after another. Only tbFPS and
            // tbEO_BitRate are validated beforehand, because the Misc section has no number box.
            PerformanceSettingApply();
            EncoderOptionApply();

            MiscSettingApply();
            MessageBox.Show(InitWindow.MainPanel.GetLanuageString("Information", "Will take effect at next connection."), "", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            this.Close();
        }

        /// <summary>
        /// Posts the same overlay blending notification and stores the same flag as
        /// MiscSettingApply, then shows the next-connection message and closes the window.
        /// </summary>
        private void btnMiscApply_Click(object sender, RoutedEventArgs e)
        {
            Dictionary<string, object> Arg;
            NotificationManagerManaged g_NotificationManager = NotificationManagerManaged.defaultNotificationManager();
            Arg = new Dictionary<string, object>();
            if (cbDisableOverlay.IsChecked == true)
            {
                Arg.Add("VALUE", false);
                InitWindow.MainPanel.bDisableOverlayBlending = true;
            }
            else
            {
                Arg.Add("VALUE", true);
                InitWindow.MainPanel.bDisableOverlayBlending = false;
            }
            g_NotificationManager.PostNotification(PM_DESKTOP_CONFIG_OVERLAY_BLENDING, Arg);

            MessageBox.Show(InitWindow.MainPanel.GetLanuageString("Information", "Will take effect at next connection."), "", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            this.Close();
        }

        /// <summary>
        /// True when each box is empty or holds a number that Convert reads back, a float when
        /// bFloat and a whole number otherwise. If not, a message asks for a number and Apply
        /// stores and posts nothing.
        /// </summary>
        private bool CheckNumberBoxes(bool bFloat, params TextBox[] boxes)
        {
            // The parsed values are discarded. The TryParse calls exist only for their true or
            // false result.
            int iValue;
            float fValue;
            foreach (TextBox box in boxes)
            {
                // Empty text is accepted because Apply treats it as unset. Whitespace, by
                // contrast, is not empty and fails both parsers. For example, with bFloat false,
                // "12" passes and "1.5" fails, while with bFloat true, "1.5" passes.
                if (box.Text != "" && !(bFloat ? float.TryParse(box.Text, out fValue) : int.TryParse(box.Text, out iValue)))
                {
                    // Stops at the first bad box, so the user sees one message per click even when
                    // several boxes are wrong.
                    MessageBox.Show(InitWindow.MainPanel.GetLanuageString("NumberError", "Please enter a number."), "", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// SelectionChanged is a bubbling routed event, so combo boxes inside the tabs raise it
        /// here too. The body runs whenever the Basic tab is the current one at that moment, and
        /// the observer is added only the first time.
        /// </summary>
        private void tc_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (tc.SelectedIndex == 0)
            {
                // HasMFX264 starts as false, so if GetProperty finds nothing the hardware encoder
                // controls are disabled below.
                PropertyManagerManaged g_PropertyManager = PropertyManagerManaged.defaultPropertyManager();
                string strPropertyName_HasMFX264 = "PM_Property_Encoder_HasMFX264";

                Object HasMFX264 = false;
                if (g_PropertyManager.GetProperty(strPropertyName_HasMFX264, ref HasMFX264) && MFXObserverHandle == null)
                {
                    // Registered once per window, and only when the property is found;
                    // OnMFXPropertyChanged can later unlock the hardware encoder controls.
                    MFXObserverHandle = g_PropertyManager.AddObserver(strPropertyName_HasMFX264, OnMFXPropertyChanged);
                }
                // This only ever disables the controls. Re-enabling them is left to
                // OnMFXPropertyChanged, so once disabled, they stay disabled until the property
                // reports true.
                if ((bool)HasMFX264 == false)
                {
                    cbHwEncoder.IsEnabled = false;
                    cbHwEncoderSelection.IsEnabled = false;
                }

                // On XP, the Aero option is locked but its checked state is kept.
                // PerformanceSettingApply still posts that state on apply.
                if (InitWindow.MainPanel.isXP)
                {
                    cbDisableAero.IsEnabled = false;
                }
            }
        }

        /// <summary>
        /// Observer callback for the MFX264 property. A new value of true enables the hardware
        /// encoder box and its selection list, while false leaves them as they are. Both values are
        /// cast to bool, so the property must hold a bool.
        /// </summary>
        private void OnMFXPropertyChanged(Object oldValue, Object NewValue)
        {
            bool OldHasMFX264 = (bool)oldValue;
            bool NewHasMFX264 = (bool)NewValue;

            if (NewHasMFX264 == true)
            {
                cbHwEncoder.IsEnabled = true;
                cbHwEncoderSelection.IsEnabled = true;
            }
        }
    }
}
