using System;
using PeerMedia;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

using System.Collections.Generic;

using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Timers;
using System.Windows.Media.Imaging;
using System.Management;

namespace PMPlayerWPF
{
    /// <summary>
    /// Interaction logic for GmailSetting.xaml
    /// </summary>
    public struct FILETIME
    {
        /// <summary>
        /// Low and high 32-bit halves of a Win32 FILETIME, filled by GetSystemTimes through ref
        /// marshalling; the fields stay in low-then-high order to match the native layout.
        /// </summary>
        public uint dwLowDateTime;
        public uint dwHighDateTime;
    };
    public partial class GmailSetting : Window
    {
        /// <summary>
        /// Set by the Jingle domain handler on login success or failure; static, so every instance
        /// shares it.
        /// </summary>
        public static bool isLogined = false;
        /// <summary>
        /// Static so the feature-request handlers reach the single player created in the
        /// constructor.
        /// </summary>
        public static PMPlayerManaged m_pPMPlayer;
        BelongingsManagerManaged m_pBelongingsManager;
        public DispatcherTimer LoginStatusTimer;
        /// <summary>
        /// Passed to LoginDomain as the notification name, so LAN domain status changes come back
        /// to OnLanDomainStatusChange.
        /// </summary>
        public String PM_NOTIFICATION_DOMAIN_STATUS_CHANGE = "PM_Notification_Domain_Status_Changed";
        public String LIVEDOMAIN_LAN = "LiveDomain_Lan";
        public String PM_NOTIFICATION_JINGLEDOMAIN_STATUS_CHANGE = "PM_Notification_JingleDomain_Status_Changed";
        public String LIVEDOMAIN_JINGLE = "LiveDomain_Jingle";
        public String TestUserName = "testaccount@mail.example";
        public String TestUserPassword = "<PASSWORD>";
        public static CommandManagerManaged m_pCommandManager;
        public static bool m_bCalStatisticsEnable = false;
        //Command
        public static int kCommand_Feature_Request_Init = 101;
        public static int kCommand_Feature_Request_Play = 102;
        public String PM_NOTIFICATION_FEATURE_REQUEST_INIT = "Notification_Feature_Request_Init";
        public String PM_NOTIFICATION_FEATURE_REQUEST_PLAY = "Notification_Feature_Request_Play";
        public String PM_NOTIFICATION_FPS_UPDATE = "Notification_FPS_Update";
        public String PM_NOTIFICATION_BPS_UPDATE = "Notification_BPS_Update";

        /// <summary>
        /// Posted at the end of InitPipeline with a true VALUE.
        /// </summary>
        public String PM_VS_CONFIG_CAL_STATISTICS = "PM_VS_Config_Cal_Statistics";
        public String VSCONFIG_DEFAULT = "Default";
        /// <summary>
        /// Empty value posted as the video and audio decoder names in InitPipeline.
        /// </summary>
        public String VSCONFIG_NONE = "";


        /// <summary>
        /// Handlers are registered first, so any of these notifications raised while the player
        /// initializes or logs in can reach them.
        /// </summary>
        public GmailSetting()
        {
            InitializeComponent();

            NotificationManagerManaged notiMgr = NotificationManagerManaged.defaultNotificationManager();
            notiMgr.AddNotification(PM_NOTIFICATION_DOMAIN_STATUS_CHANGE, OnLanDomainStatusChange);
            notiMgr.AddNotification(PM_NOTIFICATION_JINGLEDOMAIN_STATUS_CHANGE, OnJingleDomainStatusChange);
            notiMgr.AddNotification(PM_NOTIFICATION_FEATURE_REQUEST_INIT, OnFeatureRequestInit);
            notiMgr.AddNotification(PM_NOTIFICATION_FEATURE_REQUEST_PLAY, OnFeatureRequestPlay);
            notiMgr.AddNotification(PM_NOTIFICATION_FPS_UPDATE, OnFPSUpdate);
            notiMgr.AddNotification("Notification_CheckPoints", OnCheckPoint);

            //init the variable
            m_FpsMax = m_FpsTotal = 0;
            // Min starts at 100 so the first reading below 100 replaces it; max and totals start
            // at zero.
            m_FpsMin = 100;
            m_FpsTotalTimeElapsed = 0;

            // Records baseline system idle, kernel and user times.
            InitCPUUsageCal();
            // Pipeline settings are posted before the player is constructed and initialized.
            InitPipeline();
            m_pPMPlayer = new PMPlayerManaged();        // initialize
            m_pPMPlayer.Init();

            // Both managers come from the player after Init.
            m_pBelongingsManager = m_pPMPlayer.GetBelongingsManager();
            m_pCommandManager = m_pPMPlayer.GetCommandManager();

            // The login result arrives later as a domain status notification; the self test needs
            // the domain handle stored on success.
            m_pPMPlayer.LoginDomain(LIVEDOMAIN_LAN, TestUserName, TestUserPassword, PM_NOTIFICATION_DOMAIN_STATUS_CHANGE);

            // Info.ini in the program folder supplies the Product value, which names both the
            // server process to look for and its executable; without the file strProduct stays
            // null.
            if (System.IO.File.Exists(System.Windows.Forms.Application.StartupPath + "\\Info.ini"))
            {
                TalviVel.GetIniFile getinifile = new TalviVel.GetIniFile(System.Windows.Forms.Application.StartupPath + "\\Info.ini");
                strProduct = getinifile.GetStrValue("Information", "Product", "");
                getinifile.Dispose();
            }
            // Static reference to the most recently constructed window.
            This = this;
        }

        /// <summary>
        /// Returns cumulative system-wide idle, kernel and user times as FILETIMEs.
        /// </summary>
        [DllImport("kernel32", EntryPoint = "GetSystemTimes")]
        private static extern bool GetSystemTimes(ref FILETIME lpIdleTime, ref FILETIME lpKernelTime, ref FILETIME lpUserTime);

        [DllImport("user32.dll", EntryPoint = "ShowWindow")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        /// <summary>
        /// Static running FPS statistics shared by OnFPSUpdate, UpdateProgLabel and
        /// UpdateStatsAction; reset when a test starts.
        /// </summary>
        public static int m_AvgFps;
        public static int m_FpsMax;
        public static int m_FpsMin;
        public static int m_FpsTotal;
        public static uint m_FpsTotalTimeElapsed;
        public static IntPtr m_LanDomainHandle;

        /// <summary>
        /// Baseline system times from InitCPUUsageCal, in 100-nanosecond units.
        /// </summary>
        static double m_OldCPUIdleTime = 0;
        static double m_OldCPUKernelTime = 0;
        static double m_OldCPUUserTime = 0;

        /// <summary>
        /// Reads the system times once and stores them as doubles in the static baseline fields; if
        /// GetSystemTimes fails it returns false and leaves the baselines as they were.
        /// </summary>
        bool InitCPUUsageCal()
        {
            bool totalSuccess = false;

            FILETIME lpIdle;
            lpIdle = new FILETIME();
            FILETIME lpKernel;
            lpKernel = new FILETIME();
            FILETIME lpUser;
            lpUser = new FILETIME();

            if (totalSuccess = GetSystemTimes(ref lpIdle, ref lpKernel, ref lpUser))
            {
                m_OldCPUIdleTime = FileTimeToDouble(lpIdle);
                m_OldCPUKernelTime = FileTimeToDouble(lpKernel);
                m_OldCPUUserTime = FileTimeToDouble(lpUser);
            }
            return totalSuccess;

        }

        /// <summary>
        /// Joins the two halves into one count of 100-nanosecond units, high times 2^32 plus low:
        /// high 1 and low 5 give 4294967301. A double holds this exactly while it stays below 2^53.
        /// </summary>
        double FileTimeToDouble(FILETIME filetime)
        {
            double combined;
            combined = (double)filetime.dwHighDateTime * ((double)(uint.MaxValue) + 1);
            return combined + filetime.dwLowDateTime;  
        }

        /// <summary>
        /// Launches the system information tool from Common Files.
        /// </summary>
        private void BtnGetSysInfo_Click(object sender, RoutedEventArgs e)
        {
            ProcessStartInfo infoStarter = new ProcessStartInfo();

            StringBuilder nfoParams = new StringBuilder();
            string desktop = System.Environment.GetFolderPath(System.Environment.SpecialFolder.DesktopDirectory);

            infoStarter.FileName = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles) + "\\Common Files\\microsoft shared\\MSInfo\\msinfo32.exe";

            // Major version 6 or later gets /nfo and a desktop path so the report is written to
            // sysinfo.nfo; older systems open the tool with no arguments.
            if (System.Environment.OSVersion.Version.Major >= 6)
            {
                MessageBox.Show("sysinfo.nfo will be saved on Desktop!");

            	nfoParams.Append("/nfo ").Append(desktop).Append("\\sysinfo.nfo");
                infoStarter.Arguments = nfoParams.ToString();
            }
            System.Diagnostics.Process.Start(infoStarter);
        }
        
        /// <summary>
        /// Posts pipeline settings through the default notification manager, each as a dictionary
        /// with one VALUE entry: packet video renderer, no video or audio decoder, an active audio
        /// receiver, single AV render, push audio mode, a feature requirement and statistics
        /// enabled.
        /// </summary>
        void InitPipeline()
        {
            NotificationManagerManaged notiMgr = NotificationManagerManaged.defaultNotificationManager();
            Dictionary<String, object> arg = new Dictionary<String, object>();
            
            String VS_RENDER_CONFIG_PACKETRENDER1 = "VS_Video_PacketRender";
            arg.Clear();
            arg.Add("VALUE", VS_RENDER_CONFIG_PACKETRENDER1);
            String PM_VSC_VS_VIDEO_RENDER = "PM_VSC_VSVideoRender_Name";
            notiMgr.PostNotification(PM_VSC_VS_VIDEO_RENDER, arg);
            
            arg = new Dictionary<String, object>();
            arg.Add("VALUE", VSCONFIG_NONE);
            String PM_VSC_VS_VIDEO_DECODER = "PM_VSC_VSVideoDecoder_Name";
            notiMgr.PostNotification(PM_VSC_VS_VIDEO_DECODER, arg);
            
            arg = new Dictionary<String, object>();
            String VS_AUDIO_RECEIVER_ACTIVE = "VS_Audio_Receiver_Active";
            arg.Add("VALUE", VS_AUDIO_RECEIVER_ACTIVE);
            String PM_VSC_VS_AUDIO_RECEIVER = "PM_VSC_VSAudioReceiver_Name";
            notiMgr.PostNotification(PM_VSC_VS_AUDIO_RECEIVER, arg);
            
            arg = new Dictionary<String, object>();
            arg.Add("VALUE", VSCONFIG_NONE);
            String PM_VSC_VS_AUDIO_DECODER = "PM_VSC_VSAudioDecoder_Name";
            notiMgr.PostNotification(PM_VSC_VS_AUDIO_DECODER, arg);
            
            arg = new Dictionary<String, object>();
            String VS_AUDIO_RENDER = "PM_VS_AV_Using_Single";
            arg.Add("VALUE", VS_AUDIO_RENDER);
            String PM_VSC_VS_AUDIO_RENDER = "PM_VSC_VSAudioRender_Name";
            notiMgr.PostNotification(PM_VSC_VS_AUDIO_RENDER, arg);
            
            arg = new Dictionary<String, object>();
            String VS_MODE_PUSH = "PM_VS_Mode_Push";
            arg.Add("VALUE", VS_MODE_PUSH);
            String PM_AUDIO_MODE = "PM_VS_Audio_Mode";
            notiMgr.PostNotification(PM_AUDIO_MODE, arg);

            arg = new Dictionary<String, object>();
            uint PM_Feature_Video = 8192;
            arg.Add("VALUE", PM_Feature_Video);
            String PM_FEATURE_REQUEST = "PM_Feature_Requirement";
            notiMgr.PostNotification(PM_FEATURE_REQUEST, arg);

            arg = new Dictionary<String, object>();
            Boolean bValue = true;
            arg.Add("VALUE", bValue);
            notiMgr.PostNotification(PM_VS_CONFIG_CAL_STATISTICS, arg);
        }

        /// <summary>
        /// On login success starts scanning belongings and keeps the domain handle for the
        /// self-test record; on logoff stops scanning; other states are ignored. The casts throw if
        /// STATE or DOMAINHANDLE is missing or of another type.
        /// </summary>
        void OnLanDomainStatusChange(Dictionary<String, object> theData)
        {
            PMDomainStatus state = (PMDomainStatus)theData["STATE"];
            switch (state)
            {
                case PMDomainStatus.kDomainStatus_Login_Succeed:
                    m_pBelongingsManager.StartScanBelongings();
                    // Until this runs, m_LanDomainHandle holds IntPtr.Zero.
                    m_LanDomainHandle = (IntPtr)theData["DOMAINHANDLE"];
                    break;
                case PMDomainStatus.kDomainStatus_Logoff_Finished:
                    m_pBelongingsManager.StopScanBelongings();
                    break;
            }
        }

        /// <summary>
        /// Same scan start and stop as the LAN handler, plus tracking login success or failure in
        /// isLogined; no domain handle is kept.
        /// </summary>
        void OnJingleDomainStatusChange(Dictionary<String, object> theData)
        {
            PMDomainStatus state = (PMDomainStatus)theData["STATE"];
            switch (state)
            {
                case PMDomainStatus.kDomainStatus_Login_Succeed:
                    isLogined = true;
                    //Initial
                    m_pBelongingsManager.StartScanBelongings();
                    break;
                case PMDomainStatus.kDomainStatus_Login_Failed:
                    isLogined = false;
                    break;
                case PMDomainStatus.kDomainStatus_Logoff_Finished:
                    m_pBelongingsManager.StopScanBelongings();
                    break;
            }
        }

        /// <summary>
        /// Forwards the notification to the player as a command with no argument.
        /// </summary>
        void OnFeatureRequestInit(Dictionary<String, object> theData)
        {
            m_pPMPlayer.Command(kCommand_Feature_Request_Init, null);
        }

        void OnFeatureRequestPlay(Dictionary<String, object> theData)
        {
            m_pPMPlayer.Command(kCommand_Feature_Request_Play, null);
        }
        private delegate void UpdateProgress();
        /// <summary>
        /// Runs on the UI thread through Dispatcher.Invoke from OnFPSUpdate.
        /// </summary>
        void UpdateProgLabel()
        {
            this.tbAvgFPS.Text = m_AvgFps.ToString();
            this.tbMinFPS.Text = m_FpsMin.ToString();
            this.tbMaxFPS.Text = m_FpsMax.ToString();
            StringBuilder sb = new StringBuilder();
            // Elapsed milliseconds divided by 100 give the percent of the ten-second test: 4500 ms
            // becomes 4500 / 1000 * 100 / 10 = 45%.
            sb.Append((int)((float)m_FpsTotalTimeElapsed / 1000.0 * 100 / 10)).Append("%");
            this.lbProgress.Content = sb.ToString();

            // Each call also moves the CPU baseline forward, so every reading covers the interval
            // since the previous update.
            this.tbCPUUsage.Text = getCurrentCpuUsage();
            this.tbAvailMem.Text = getAvailableRAM();
        }

        /// <summary>
        /// Samples the server process's user plus kernel time through WMI and compares it with the
        /// previous sample. WMI reports these times in 100-nanosecond units, so delta / (ms * 100 *
        /// cores) gives percent of total CPU: 5,000,000 units over 10,000 ms on 2 cores gives
        /// 5,000,000 / 2,000,000 = 2.5, truncated to 2%.
        /// </summary>
        private string getCurrentCpuUsage()
        {
            StringBuilder processQuery = new StringBuilder();
            processQuery.Append("select * from Win32_Process where ProcessID = ").Append(serverProcess.Id.ToString());
            int percentProcessorTime = 0;
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(processQuery.ToString()))
            using (ManagementObjectCollection results = searcher.Get())
            foreach (ManagementObject obj in results)
            {
                secondSample = System.DateTime.Now;
                obj.Get();
                u_newCPU = (UInt64)obj.Properties["UserModeTime"].Value + (UInt64)obj.Properties["KernelModeTime"].Value;
                TimeSpan localTimeSpan = (secondSample - firstSample);
                Decimal processTimePass = (Decimal)localTimeSpan.TotalMilliseconds;

                // A counter that has not increased leaves the result at 0.
                if (u_newCPU > u_oldCPU)
                    percentProcessorTime = (int)((Decimal)(u_newCPU - u_oldCPU) / (processTimePass * 100.0m * (Decimal)Environment.ProcessorCount));
            }
            // The baseline moves after the query, so the next call measures from this sample.
            firstSample = secondSample;
            u_oldCPU = u_newCPU;
            return percentProcessorTime.ToString() + "%";
        }

        /// <summary>
        /// Reads available memory in megabytes from the formatted memory counter; if the query
        /// returns several rows the last one wins, and if none, only the unit is returned.
        /// </summary>
        private string getAvailableRAM()
        {
            string availableRam = string.Empty;

            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("select * from Win32_PerfFormattedData_PerfOS_Memory"))
            using (ManagementObjectCollection results = searcher.Get())
            foreach (ManagementObject obj in results)
            {
                availableRam = obj["AvailableMBytes"].ToString();
            }
            return availableRam + "MB";
        }
        /// <summary>
        /// Updates FPS statistics from a frame count and elapsed milliseconds: 45 frames in 1500 ms
        /// give 45 / 1.5 = 30 fps. The average divides total frames by total seconds, so longer
        /// intervals weigh more than in a mean of per-interval rates.
        /// </summary>
        void OnFPSUpdate(Dictionary<String, object> theData)
        {
            // The casts need FrameCount as int and TimeElasped as uint, with the keys spelled as
            // here.
            int framecount = (int)theData["FrameCount"];
            uint elaspedtime = (uint)theData["TimeElasped"];
            int fps = (int)(framecount / (elaspedtime / 1000.0f));
            if (fps < m_FpsMin)          m_FpsMin = fps;
            if (fps > m_FpsMax)          m_FpsMax = fps;
            m_FpsTotal += framecount;
            m_FpsTotalTimeElapsed += elaspedtime;
            m_AvgFps = (int)(m_FpsTotal / (m_FpsTotalTimeElapsed / 1000.0f));

            StringBuilder sb = new StringBuilder();
            sb.Append("FPS: ").Append(fps).Append("\n");
            sb.Append("MaxFPS: ").Append(m_FpsMax).Append("\n");
            sb.Append("AvgFPS: ").Append(m_AvgFps).Append("\n");
            sb.Append("MinFPS: ").Append(m_FpsMin).Append("\n");
            Console.WriteLine(sb.ToString());
            //Update UI
            this.Dispatcher.Invoke(new UpdateProgress(UpdateProgLabel));
        }

        /// <summary>
        /// Only logs the data count and elapsed time to the console; no statistics are kept.
        /// </summary>
        void OnBPSUpdate(Dictionary<String, object> theData)
        {
            int datacount = (int)theData["DataCount"];
            uint elaspedtime = (uint)theData["TimeElasped"];

            StringBuilder bpsStr = new StringBuilder();
            bpsStr.Append("Update Bps value arg - DataCount: ").Append(datacount)
                .Append(" arg - time: ").Append(elaspedtime);
            Console.WriteLine(bpsStr.ToString());
        }

        /// <summary>
        /// Ignores a repeated value; turning statistics on resets max, total, elapsed time and min
        /// to their start values, while turning them off only clears the flag. m_AvgFps is not
        /// reset here.
        /// </summary>
        void OnCalStatistics(Dictionary<String, object> theData)
        {
            Boolean calStatisticsEnable = (Boolean)theData["VALUE"];
            
            if( m_bCalStatisticsEnable == calStatisticsEnable )
                return;
            
            if( calStatisticsEnable )
            {
                m_bCalStatisticsEnable = true; 
                m_FpsMax = m_FpsTotal = 0;
                m_FpsMin = 100;
                m_FpsTotalTimeElapsed = 0;
            }
            else
            {
                m_bCalStatisticsEnable = false;
            }
        }
        String strProduct;
        /// <summary>
        /// Finds running processes named by strProduct and keeps the first as serverProcess for the
        /// CPU queries; returns false if there is none.
        /// </summary>
        Boolean CheckProcessExist()
        {
            Process[] Process_arry = Process.GetProcessesByName(strProduct);//获取所有的此类名称的进程
            if (Process_arry.Length == 0)
            {
                return false;
            }
            serverProcess = Process_arry[0];
            return true;
        }
        /// <summary>
        /// Starts strProduct.exe from the program folder and keeps the new process; shows a message
        /// and returns false if the file is absent.
        /// </summary>
        Boolean LaunchServer()
        {
            ProcessStartInfo infoStarter = new ProcessStartInfo();
            infoStarter.FileName = System.Windows.Forms.Application.StartupPath + "\\" + strProduct + ".exe";
            if (System.IO.File.Exists(infoStarter.FileName))
            {
                serverProcess = Process.Start(infoStarter);
                return true;
            }
            MessageBox.Show("ScreenShare.exe is not available");
            return false;
        }

        /// <summary>
        /// Set by OnCheckPoint on the notification thread and polled by BtnStart_Click on the UI
        /// thread; volatile makes each poll read the current value. Cleared when a test ends.
        /// </summary>
        volatile bool m_bDataReceived = false;
        private void BtnStart_Click(object sender, RoutedEventArgs e)
        {
            // The server must be running or be launched before anything else; if launching fails
            // the click does nothing more.
            Boolean bCheck = CheckProcessExist();
            if (!bCheck)
            {
                Boolean bLaunch = LaunchServer();
                if (!bLaunch)
                    return;
            }
            // Only the Self Test label starts a run; during a run the button reads Testing... and
            // is disabled.
            if (BtnStart.Content.ToString() == "Self Test")
            {
                BelongingsRecordManaged pBelongRecord = new BelongingsRecordManaged();
                
                //Initialize Para
                pBelongRecord.m_bValid = true;
                // The media record points straight at the local server on port 6618, using the LAN
                // domain handle from login.
                pBelongRecord.m_Address = "127.0.0.1";
                pBelongRecord.m_Port = 6618;
                pBelongRecord.m_CommWay = DiscoveryWay.kDiscoveryWay_Direct;
                pBelongRecord.m_WantedFeature = 1;
                pBelongRecord.DomainHandle = m_LanDomainHandle;
                //Launch
                PMPlayerError playErr = PMPlayerError.kError_ResourceBusy;
                // PlayMedia is retried every 100 ms, for up to ten seconds while the server
                // starts; if it still fails, the test does not start.
                int iTries = 0;
                while (playErr != PMPlayerError.kError_Success && iTries++ < 100)
                {
                    playErr =m_pPMPlayer.PlayMedia(pBelongRecord);
                    if (playErr != PMPlayerError.kError_Success)
                        Thread.Sleep(100);
                }
                if (playErr != PMPlayerError.kError_Success)
                {
                    MessageBox.Show("Self test could not start: " + playErr.ToString());
                    return;
                }
                // Waits on the UI thread, for up to ten seconds, until OnCheckPoint sets
                // m_bDataReceived from the notification thread; without it the media stops and
                // the test does not start.
                DateTime waitEnd = DateTime.Now.AddSeconds(10);
                while (!m_bDataReceived && DateTime.Now < waitEnd)
                {
                    Console.WriteLine("wait for data");
                    Thread.Sleep(10);
                }
                if (!m_bDataReceived)
                {
                    m_pPMPlayer.StopMedia();
                    MessageBox.Show("Self test could not start: no data from the screen capture.");
                    return;
                }
                // The button stays disabled until UpdateStatsAction re-enables it.
                BtnStart.Content = "Testing...";
                BtnStart.IsEnabled = false;

                // Create a timer with a ten second interval.
                aTimer = new System.Timers.Timer(10000);
                // Hook up the Elapsed event for the timer. 
                aTimer.Elapsed += OnTimedEvent;
                // Fires once; OnTimedEvent runs on a thread-pool thread.
                aTimer.AutoReset = false;
                aTimer.Enabled = true;

                tbAvgFPS.Text = "";
                tbMinFPS.Text = "";
                tbMaxFPS.Text = "";
                tbCPUUsage.Text = "";
                tbAvailMem.Text = "";
                lbProgress.Content = "0%";
                // Statistics are reset so this run's FPS values cover only this test.
                m_FpsMax = m_FpsTotal = 0;
                m_FpsMin = 100;
                m_AvgFps = 0;
                m_FpsTotalTimeElapsed = 0;

                //初始化本地时间资料
                StringBuilder processQuery=new StringBuilder();
                // Baseline CPU sample for getCurrentCpuUsage: the server's user plus kernel time
                // and the moment it was taken.
                processQuery.Append("select * from Win32_Process where ProcessID = ").Append(serverProcess.Id.ToString());
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(processQuery.ToString());
                foreach (ManagementObject obj in searcher.Get())
                {
                    firstSample = System.DateTime.Now;
                    obj.Get();
                    u_oldCPU = (UInt64)obj.Properties["UserModeTime"].Value + (UInt64)obj.Properties["KernelModeTime"].Value;
                }
            }
        }

        /// <summary>
        /// Ends a test on the UI thread: restores the button, stops playback and picks a result
        /// image from the average FPS. An average of 27 falls in 25 to 29 and shows 80.png;
        /// anything under 15 shows 20.png.
        /// </summary>
        private void UpdateStatsAction()
        {
            BtnStart.Content = "Self Test";
            BtnStart.IsEnabled = true;
            m_pPMPlayer.StopMedia();

            lbProgress.Content = "100%";

            BitmapImage bi = new BitmapImage();
            // BitmapImage.UriSource must be in a BeginInit/EndInit block
            bi.BeginInit();
            // The image names are relative to the program's folder, not the current one.
            bi.BaseUri = new Uri(System.AppDomain.CurrentDomain.BaseDirectory);
            if (m_AvgFps >= 30)
            {
                bi.UriSource = new Uri(@"ResultImages\100.png", UriKind.Relative);
            }
            else if (m_AvgFps >= 25 && m_AvgFps < 30)
            {
                bi.UriSource = new Uri(@"ResultImages\80.png", UriKind.Relative);
            }
            else if (m_AvgFps >= 20 && m_AvgFps < 25)
            {
                bi.UriSource = new Uri(@"ResultImages\60.png", UriKind.Relative);
            }
            else if (m_AvgFps >= 15 && m_AvgFps < 20)
            {
                bi.UriSource = new Uri(@"ResultImages\40.png", UriKind.Relative);
            }
            else
            {
                bi.UriSource = new Uri(@"ResultImages\20.png", UriKind.Relative);
            }
            bi.EndInit();
            // Set the image source.
            imgTestResult.Source = bi;
            // Cleared so the next run waits for a fresh capture checkpoint.
            m_bDataReceived = false;

        }
        private delegate void UpdateStats();
        private static System.Timers.Timer aTimer;
        /// <summary>
        /// Timer callback; the window's controls belong to the UI thread, so the work goes through
        /// the dispatcher and this call waits for it.
        /// </summary>
        private void OnTimedEvent(Object sender, EventArgs e)
        {

            this.Dispatcher.Invoke(new UpdateStats(UpdateStatsAction));
        }
      
        public static GmailSetting This;
        /// <summary>
        /// Each click closes any open information window and opens a new one.
        /// </summary>
        private void BtnSwInfo_Click(object sender, RoutedEventArgs e)
        {
            if (this.SwInfo == null)
            {
                this.SwInfo = new SoftwareInfo();
            }
            else
            {
                this.SwInfo.Close();
                this.SwInfo = null;
                this.SwInfo = new SoftwareInfo();
            }
            this.SwInfo.Show();
        }

        private SoftwareInfo SwInfo;

        /// <summary>
        /// Server process found or launched by BtnStart_Click; read by the WMI CPU queries.
        /// </summary>
        public Process serverProcess;
        System.DateTime firstSample;
        System.DateTime secondSample;
        /// <summary>
        /// Server CPU time, user plus kernel in 100-nanosecond units, at the previous sample,
        /// paired with firstSample.
        /// </summary>
        UInt64 u_oldCPU;
        UInt64 u_newCPU;

        /// <summary>
        /// Watches for the screen capture encoder start checkpoint and marks data as received;
        /// other checkpoint types are ignored.
        /// </summary>
        private void OnCheckPoint(Dictionary<String, object> theData)
        {
            PMCheckPointType stage = (PMCheckPointType)theData["CHECKPOINT"];
            switch (stage)
            {
                case PMCheckPointType.kCheckPoint_Stage_SRScreenCaptureEncoder_Start:
                    //Testing mode
                    if (m_bDataReceived == false)
                        m_bDataReceived = true;
                    break;
                default:
                    break;
            }
        }
    }

}
