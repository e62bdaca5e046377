/*
 * Logs a media player into two domains and relays their status to the main panel and this window.
 * The constructor subscribes to domain-status and checkpoint notifications, points the player log
 * at the setting folder, initialises the player and logs into the LAN domain. It then restores the
 * save-account flag from the registry and the account list from setting.ini, and registers a
 * dispatcher-based executor. The login button toggles the jingle domain login, optionally saving
 * the account name first. Static flags shared with the static play and stop methods are updated by
 * the notification handlers, and StopMedia blocks until a checkpoint notification releases it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Diagnostics;
using System.Threading;
using System.Windows.Threading;
using Microsoft.Win32;
using System.Collections.Generic;
using System.Xml.XPath;
using PeerMedia;
namespace DraveRia
{
    /// <summary>
    /// GmailSetting.xaml 的互動邏輯
    /// </summary>
    public partial class GmailSetting : Window
    {
        #region PMPlayer
        /// <summary>
        /// Each status notification name passed to LoginDomain selects which handler, registered in
        /// the constructor, receives that domain's status changes.
        /// </summary>
        public String PM_NOTIFICATION_DOMAIN_STATUS_CHANGE = "PM_Notification_Domain_Status_Changed";
        public String LIVEDOMAIN_LAN = "LiveDomain_Lan";
        public String PM_NOTIFICATION_JINGLEDOMAIN_STATUS_CHANGE = "PM_Notification_JingleDomain_Status_Changed";
        public String LIVEDOMAIN_JINGLE = "LiveDomain_Jingle";
        public String TestUserName = "shared.tester@mail.example";
        public String TestUserPassword = "YOUR_TEST_PASSWORD";
        /// <summary>
        /// Filled from the comma-separated Account value in setting.ini and may hold empty entries,
        /// which filling and matching both skip.
        /// </summary>
        public string[] GmailAccountList;

        public String LogPath;
        /// <summary>
        /// These are static, so the static Play, Stop and Probe methods depend on an instance
        /// having been constructed; each new instance replaces them.
        /// </summary>
        public static PeerMedia.PMPlayerManaged m_pPMPlayer;
        public static PeerMedia.BelongingsManagerManaged m_pBelongingsManager;
        public static PeerMedia.CommandManagerManaged m_pCommandManager;
        /// <summary>
        /// Stays zero until the LAN domain reports Connected, so probing before then passes a zero
        /// handle.
        /// </summary>
        public static IntPtr m_DomainHandle = IntPtr.Zero;
        /// <summary>
        /// Starts null and accumulates the rebuilt account list in btLogin_Click; it is emptied
        /// after each save.
        /// </summary>
        private String SaveAccount;

        /// <summary>
        /// 指示前端發起 Play media
        /// </summary>
        /// <param name="record"></param>
        /// <returns></returns>
        /// 
        public static PeerMedia.PMPlayerError PlayMedia(BelongingsRecordManaged record, String PBCNAME)
        {
            // m_isPlaying is set only when the player returns OK, so StopMedia ignores a start
            // that failed.
            m_isStopping = false;
            PeerMedia.PMPlayerError ret = m_pPMPlayer.PlayMedia(record, PBCNAME);
            if (ret == PeerMedia.PMPlayerError.PMPlayerError_OK)
            {
                m_isPlaying = true;
            }
            return ret;
        }
        /// <summary>
        /// 指示前端 Stop media
        /// </summary>
        public static void StopMedia()
        {
            // Returning when nothing plays or a stop is already pending means only the first
            // caller per playback reaches the wait below.
            if (!m_isPlaying)
                return;
            if (m_isStopping)
                return;
            m_isStopping = true;
            m_pPMPlayer.StopMedia();
            // Blocks the calling thread until ConnectShowVideo sees the PlayerDisplayed checkpoint
            // while m_isStopping is set and signals this event.
            m_EventStopped.WaitOne();
            m_isPlaying = false;
        }
        /// <summary>
        /// 指示前端Scan Belongings
        /// </summary>
        public static void StartProbeLanDomain()
        {
            // The handle comes from the LAN domain's Connected notification; see m_DomainHandle.
            m_pBelongingsManager.StartProbeDomain(m_DomainHandle);
        }
        public static void StopProbeLanDomain()
        {
            m_pBelongingsManager.StopProbeDomain(m_DomainHandle);
        }
        /// <summary>
        /// isLogined decides whether the login button logs in or out. isAccountError is set by
        /// AuthenError and cleared by Connected, and it chooses the text shown on Disconnected.
        /// </summary>
        public static bool isLogined = false;
        public static bool isAccountError = false;
        #endregion PMPlayer
        public GmailSetting()
        {
            this.InitializeComponent();
            #region PMPlayer

            NotificationManagerManaged nm = NotificationManagerManaged.defaultNotificationManager();
            nm.AddNotification(PM_NOTIFICATION_DOMAIN_STATUS_CHANGE, OnLanDomainStatusChange);
            nm.AddNotification(PM_NOTIFICATION_JINGLEDOMAIN_STATUS_CHANGE, OnJingleDomainStatusChange);
            // Checkpoint notifications reach ConnectShowVideo, which is what completes a pending
            // StopMedia.
            nm.AddNotification("Notification_CheckPoints", ConnectShowVideo);

            LogPath = InitWindow.SettingFolder + "PMPlayer.log";
            Dictionary<String, Object> data = new Dictionary<string, object>();
            data["VALUE"] = LogPath;
            // The log path is posted under the VALUE key before the player object is created and
            // initialised.
            nm.PostNotification("PM_Player_Config_LogFile", data);

            m_pPMPlayer = new PeerMedia.PMPlayerManaged();
            m_pPMPlayer.Init();
            m_pBelongingsManager = m_pPMPlayer.GetBelongingsManager();
            m_pCommandManager = m_pPMPlayer.GetCommandManager();
            // The LAN login starts immediately after Init; its status arrives at
            // OnLanDomainStatusChange.
            m_pPMPlayer.LoginDomain(LIVEDOMAIN_LAN, TestUserName, TestUserPassword, PM_NOTIFICATION_DOMAIN_STATUS_CHANGE);

            #endregion PMPlayer
            RegistryKey key = Registry.CurrentUser.OpenSubKey(InitWindow.RegKey, true);
            if (key != null)
            {
                // A missing value reads as false; the registry stores the flag as text such as
                // True, which Convert.ToBoolean parses. The handlers are attached afterwards, so
                // restoring the state here does not write it back.
                cbSaveLoginData.IsChecked = Convert.ToBoolean(key.GetValue("SaveGmailAccount", false));
                key.Close();
            }
            cbSaveLoginData.Checked += cbSaveLoginData_Checked;
            cbSaveLoginData.Unchecked += cbSaveLoginData_Unchecked;
            btLogin.Click += btLogin_Click;
            
            TalviVel.GetIniFile gif = new TalviVel.GetIniFile(InitWindow.SettingFolder + "setting.ini");
            String AccountList = gif.GetStrValue("Gmail", "Account", String.Empty);
            // Splitting an empty value gives one empty entry, which the loop skips; "a,,b" adds
            // only a and b.
            GmailAccountList = AccountList.Split(',');
            for (int i = 0; i < GmailAccountList.Length; i++)
            {
                if (GmailAccountList[i] != "")
                {
                    cbGmailUseName.Items.Add(GmailAccountList[i]);
                }
            }
            // The player service is started only when a process with the name given in
            // CheckProcessExist is running.
            bool IsExist = CheckProcessExist();
            if (IsExist)
            {
                m_pPMPlayer.StartService();
            }

            String UIExecutorName = "GUIThreadExecutor";
            OperationManagerManaged om = OperationManagerManaged.defaultOperationManager();
            // Operations sent to the executor named GUIThreadExecutor run through OnExecOperation
            // on this window's dispatcher.
            om.RegisterExecutor(UIExecutorName, OnExecOperation);

            ResetLanguage();
            ChangeFontSize();
            gif.Dispose();
        }
        private void OnExecOperation(PeerMedia.OperationManaged Operation, bool bWait)
        {
            // bWait picks Invoke, which blocks until the operation has run on the UI thread, over
            // BeginInvoke, which only queues it.
            if (bWait)
                this.Dispatcher.Invoke(new Action(() => { Operation.ExecOperation(); }));
            else
                this.Dispatcher.BeginInvoke(new Action(() => { Operation.ExecOperation(); }));
        }
    

        private bool CheckProcessExist()
        {
            Process[] processes = Process.GetProcessesByName("ScreenShare Diagnostics");
            if (processes.Length == 0)
            {
                return false;
            }
            else
            {
                return true;
            }
        }
        void btLogin_Click(object sender, RoutedEventArgs e)
        {
            // isLogined is not changed here; it flips only when the domain reports Connected or
            // Disconnected.
            if (isLogined)
            {
                m_pPMPlayer.LogoutDomain(LIVEDOMAIN_JINGLE);
            }
            else
            {
                // The account is saved only when the box is ticked, the name is non-empty and the
                // name is not already in the list.
                if (cbSaveLoginData.IsChecked == true)
                {
                    TalviVel.SetInifile gif = new TalviVel.SetInifile(InitWindow.SettingFolder + "setting.ini");
                    bool Finded = false;
                    if (cbGmailUseName.Text != "")
                    {
                        for (int i = 0; i < GmailAccountList.Length; i++)
                        {
                            if (GmailAccountList[i] != "")
                            {
                                String strAccount = cbGmailUseName.Text;
                                if (strAccount == GmailAccountList[i])
                                {
                                    Finded = true;
                                    break;
                                }
                            }
                        }
                        if (!Finded)
                        {
                            // The list is rebuilt as the non-empty entries each followed by a
                            // comma, then the new name last; for example {"a","","b"} plus "c"
                            // gives "a,b,c".
                            for (int i = 0; i < GmailAccountList.Length; i++)
                            {
                                if (GmailAccountList[i] != "" && GmailAccountList[i] != cbGmailUseName.Text)
                                {
                                    SaveAccount += GmailAccountList[i] + ",";
                                }
                            }
                            if (cbGmailUseName.Text != "")
                            {
                                GmailAccountList = null;
                                SaveAccount += cbGmailUseName.Text;
                                // Replacing the array from the rebuilt string lets later clicks
                                // find the new name as already saved.
                                GmailAccountList = SaveAccount.Split(',');
                                cbGmailUseName.Items.Add(cbGmailUseName.Text);
                            }
                            gif.SetStrValue("Gmail", "Account", SaveAccount);
                            SaveAccount = string.Empty;
                        }
                    }
                    // The file is written whenever the box is ticked, even if nothing was changed.
                    gif.UpdateFile();
                }

                // Login goes ahead whether or not the name was saved; progress arrives at
                // OnJingleDomainStatusChange.
                m_pPMPlayer.LoginDomain(LIVEDOMAIN_JINGLE, cbGmailUseName.Text, txGmailPasswd.Password, PM_NOTIFICATION_JINGLEDOMAIN_STATUS_CHANGE);
            }
        }

        void cbSaveLoginData_Unchecked(object sender, RoutedEventArgs e)
        {
            RegistryKey key = Registry.CurrentUser.OpenSubKey(InitWindow.RegKey, true);
            if (key != null)
            {
                // Checked and Unchecked both store the box's current state, so one writes True and
                // the other False.
                key.SetValue("SaveGmailAccount", cbSaveLoginData.IsChecked);
                key.Close();
            }
        }

        void cbSaveLoginData_Checked(object sender, RoutedEventArgs e)
        {
            RegistryKey key = Registry.CurrentUser.OpenSubKey(InitWindow.RegKey, true);
            if (key != null)
            {
                key.SetValue("SaveGmailAccount", cbSaveLoginData.IsChecked);
                key.Close();
            }
        }
        #region PMPlayer
        public static void Play(BelongingsRecordManaged Record)
        {
            // The single-argument player call leaves m_isPlaying and m_isStopping unchanged, so
            // StopMedia returns at once after playback started here.
            m_pPMPlayer.PlayMedia(Record);
        }
        private void OnLanDomainStatusChange(Dictionary<String, Object> theData)
        {
            PeerMedia.PMDomainStatus State = (PeerMedia.PMDomainStatus)theData["STATE"];
            switch (State)
            {
                case PeerMedia.PMDomainStatus.PM_DomainStatus_Connected:
                    {
                        m_pBelongingsManager.StartScanBelongings();
                        // The handle is stored after scanning starts, and the probe methods use it
                        // from then on.
                        m_DomainHandle = (IntPtr)theData["DOMAINHANDLE"];
                    }
                    break;
                case PeerMedia.PMDomainStatus.PM_DomainStatus_Disconnecting:
                    m_pBelongingsManager.StopScanBelongings();
                    break;
            }
        }

        /// <summary>
        /// Runs on the UI thread via UpdateJingleStatus. Connecting and Disconnecting disable the
        /// button so it cannot be clicked again while the state is changing.
        /// </summary>
        private void UpdateJingleStatusAction(PeerMedia.PMDomainStatus Status)
        {
            switch (Status)
            {
                case PMDomainStatus.PM_DomainStatus_Connecting:
                    InitWindow.MainPanel.lbServerStatus.Content = InitWindow.MainPanel.GetLanuageString("Connecting","Connecting");
                    InitWindow.MainPanel.lbServerStatus.Foreground = Brushes.Goldenrod;
                    btLogin.IsEnabled = false;
                    break;
                case PMDomainStatus.PM_DomainStatus_Connected:
                    InitWindow.MainPanel.lbServerStatus.Content = InitWindow.MainPanel.GetLanuageString("Connected", "Connected");
                    InitWindow.MainPanel.lbServerStatus.Foreground = Brushes.Blue;
                    btLogin.Content = InitWindow.MainPanel.GetLanuageString("Logout", "Logout");
                    btLogin.IsEnabled = true;
                    break;
                case PMDomainStatus.PM_DomainStatus_Disconnected:
                    // If AuthenError came before this Disconnected, the account error text stays
                    // and the discovery window is left as it is. Otherwise the server list,
                    // current record and setting controls are reset.
                    if (!isAccountError)
                    {
                        InitWindow.MainPanel.lbServerStatus.Content = InitWindow.MainPanel.GetLanuageString("Disconnected", "Disconnected");
                        InitWindow.MainPanel.lbServerStatus.Foreground = Brushes.Red;
                        InitWindow.SetupWindowSF.DiscoverySF.ServerRecord.Clear();
                        InitWindow.SetupWindowSF.DiscoverySF.cbSelectServer.Items.Clear();
                        InitWindow.SetupWindowSF.DiscoverySF.cbSelectServer.IsEnabled = true;
                        InitWindow.SetupWindowSF.DiscoverySF.lbWantedFeature.Visibility = Visibility.Collapsed;
                        InitWindow.SetupWindowSF.DiscoverySF.cbWantedFeature.Visibility = Visibility.Collapsed;
                        InitWindow.SetupWindowSF.DiscoverySF.btSetting.Content = InitWindow.MainPanel.GetLanuageString("Setting", "Setting"); 
                        InitWindow.SetupWindowSF.DiscoverySF.btSetting.Visibility = Visibility.Collapsed;
                        InitWindow.MainPanel.Record = null;
                    }
                    else
                    {
                        InitWindow.MainPanel.lbServerStatus.Content = InitWindow.MainPanel.GetLanuageString("AccountError", "Account error");
                        InitWindow.MainPanel.lbServerStatus.Foreground = Brushes.Red;
                    }
                    btLogin.Content = InitWindow.MainPanel.GetLanuageString("Login", "Login");
                    btLogin.IsEnabled = true;
                    break;
                case PMDomainStatus.PM_DomainStatus_Disconnecting:
                    InitWindow.MainPanel.lbServerStatus.Content = InitWindow.MainPanel.GetLanuageString("Disconnecting", "Disconnecting");
                    InitWindow.MainPanel.lbServerStatus.Foreground = Brushes.Goldenrod;
                    btLogin.IsEnabled = false;
                    break;
                case PMDomainStatus.PM_DomainStatus_AuthenError:
                    InitWindow.MainPanel.lbServerStatus.Content = InitWindow.MainPanel.GetLanuageString("AccountError", "Account error");
                    InitWindow.MainPanel.lbServerStatus.Foreground = Brushes.Red;
                    btLogin.Content = InitWindow.MainPanel.GetLanuageString("Login", "Login");
                    btLogin.IsEnabled = true;
                    break;
            }
        }
        public void UpdateJingleStatus(PeerMedia.PMDomainStatus Status)
        {
            // Invoke blocks the notifying thread until the UI update has run.
            this.Dispatcher.Invoke(new UpdateJingleStatusDelegate(UpdateJingleStatusAction),Status);
        }

        delegate void UpdateJingleStatusDelegate(PeerMedia.PMDomainStatus Status);

        private void OnJingleDomainStatusChange(Dictionary<String, Object> theData)
        {
            PeerMedia.PMDomainStatus State = (PeerMedia.PMDomainStatus)theData["STATE"];
            switch (State)
            {
                case PeerMedia.PMDomainStatus.PM_DomainStatus_Connected:
                    {
                        // The flags are set before the UI update so a button click after the label
                        // changes sees the new state.
                        isLogined = true;
                        isAccountError = false;
                        m_pBelongingsManager.StartScanBelongings();
                        UpdateJingleStatus(State);
                    }
                    break;
                case PeerMedia.PMDomainStatus.PM_DomainStatus_Disconnected:
                    isLogined = false;
                    UpdateJingleStatus(State);
                    break;
                case PeerMedia.PMDomainStatus.PM_DomainStatus_Disconnecting:
                    m_pBelongingsManager.StopScanBelongings();
                    UpdateJingleStatus(State);
                    break;
                case PeerMedia.PMDomainStatus.PM_DomainStatus_AuthenError:
                    isAccountError = true;
                    UpdateJingleStatus(State);
                    break;
                case PeerMedia.PMDomainStatus.PM_DomainStatus_Connecting:
                    UpdateJingleStatus(State);
                    break;
            }
        }

        public static bool m_isStopping = false;
        public static bool m_isPlaying = false;
        public static AutoResetEvent m_EventStopped = new AutoResetEvent(false);

        /// <summary>
        /// On the PlayerDisplayed checkpoint a pending stop releases StopMedia. Otherwise, if no
        /// process with the given name is running, a warning is shown and the whole process exits
        /// with code 0.
        /// </summary>
        private void ConnectShowVideo(Dictionary<String, Object> theData)
        {
            PMCheckPointType CheckPoint = (PMCheckPointType)theData["CHECKPOINT"];
            if (CheckPoint == PMCheckPointType.PMCheckPoint_PlayerDisplayed)
            {
                InitWindow.MainPanel.isPlayStreaming = false;
                if (m_isStopping)
                {
                    m_isStopping = false;
                    m_EventStopped.Set();
                }                
                else
                {
                    Process[] processes = Process.GetProcessesByName("ScreenShare Diagnostics");
                    if (processes.Length == 0)
                    {
                        MessageBox.Show("Lost Connect", "Connect Error", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK);
                        System.Environment.Exit(0);
                    }
                }
            }
        }
        #endregion PMPlayer
        #region ChangeFontSizeMethods
        public void ChangeFontSize()
        {
            lbGmailUserName.FontSize = 12;
            lbGmailPasswd.FontSize = 12;
            cbSaveLoginData.FontSize = 12;
            btLogin.FontSize = 12;
            cbGmailUseName.FontSize = 12;
            txGmailPasswd.FontSize = 12;
        }
        #endregion ChangeFontSizeMethods
        #region LoadImageMethods
        public void LoadImage()
        {
        }
        #endregion LoadImageMethods
        #region ResetLanguageMethods
        public void ResetLanguage()
        {
            // Each caption is looked up by key, and the second argument is the fallback text.
            lbGmailUserName.Content = InitWindow.MainPanel.GetLanuageString("GmailUserName", "User Name");
            lbGmailPasswd.Content = InitWindow.MainPanel.GetLanuageString("GmailPasswd", "Password");
            cbSaveLoginData.Content = InitWindow.MainPanel.GetLanuageString("SaveAccount", "Save Account");
            btLogin.Content = InitWindow.MainPanel.GetLanuageString("Login", "Login");
        }
        #endregion ResetLanguageMethods
    }
}
