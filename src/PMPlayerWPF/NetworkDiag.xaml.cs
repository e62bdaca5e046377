/*
 * Runs a throughput test against a device: it gets an iperf server running on the device, then
 * runs a local iperf client against it. The client's output is shown alongside a countdown.
 * Because bUsingTelnet is fixed at true, the order is Connect (telnet login as root on port 23),
 * then Enable (send "iperf" over that session), then Run. The other branch enables the server
 * through an authorized command sent by GmailSetting's command manager. initIperf checks the form,
 * fills the shared startInfo and starts the static timer; execIperf then runs the process on a
 * worker thread while timer ticks update the countdown on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using PeerMedia;
using System.Net.Sockets;
using System.IO;
using System.Diagnostics;
using System.Timers;
using System.Threading;

namespace PMPlayerWPF
{
    /// <summary>
    /// Interaction logic for NetworkDiag.xaml
    /// </summary>
    public partial class NetworkDiag : Window
    {
        TcpClient oClient;
        NetworkStream ns;
        /// <summary>
        /// Fixed at true, which selects the telnet path in the constructor, in the server handler
        /// and in the run handlers.
        /// </summary>
        bool bUsingTelnet = true;
        /// <summary>
        /// Set by a telnet connect or by enabling the server by command, and cleared on disconnect
        /// or disable. The owning window reads it on exit.
        /// </summary>
        public bool bIsConnected = false;
        /// <summary>
        /// Static, so every instance shares one timer; each run stops the previous one before
        /// replacing it.
        /// </summary>
        static System.Timers.Timer aTimer;
        int iTestTime = 0;
        int progress = 0;
        Process IperfClient;
        delegate void UpdateCounter();
        /// <summary>
        /// Filled by initIperf and handed to the worker thread; every run overwrites this same
        /// object.
        /// </summary>
        ProcessStartInfo startInfo = new ProcessStartInfo();
        public NetworkDiag()
        {
            InitializeComponent();
            // In telnet mode the server can only be enabled after Connect has logged in.
            if (bUsingTelnet)
            {
                btnEnableIperfServer.IsEnabled = false;
            }
            else
            {
                btnConnect.Visibility = System.Windows.Visibility.Hidden;
                lbLoginCode.Visibility = System.Windows.Visibility.Visible;
                tbLoginCode.Visibility = System.Windows.Visibility.Visible;
            }
            
        }
        private void btnEnableIperfServer_Click(object sender, RoutedEventArgs e)
        {
            if (bUsingTelnet)
            {
                // Relies on Connect having set ns. The two reads only drain and log the device's
                // replies, and each waits up to three seconds, so the UI thread can pause for
                // about six seconds when nothing arrives.
                write(ns, "iperf");
                Console.WriteLine(read(ns));
                Console.WriteLine(read(ns));
                btnEnableIperfServer.IsEnabled = false;
                btnRunIperfClient.IsEnabled = true;
            }
            else
            {
                bool bSuccess;
                if (!bIsConnected)
                {
                    bSuccess = SendCommand(true);
                    if (bSuccess)
                    {
                        btnEnableIperfServer.Content = "Disable Iperf Server";
                        btnRunIperfClient.IsEnabled = true;
                        tbDeviceIP.IsEnabled = false;
                        tbLoginCode.IsEnabled = false;
                        bIsConnected = true;
                        
                    }
                    else
                    {
                        MessageBox.Show("Iperf Server enable fail.\nPlease check \"Device IP\" and \"Login Code\".");
                    }

                }
                else
                {
                    bSuccess = SendCommand(false);
                    if (bSuccess)
                    {
                        btnEnableIperfServer.Content = "Enable Iperf Server";
                        btnRunIperfClient.IsEnabled = false;
                        tbDeviceIP.IsEnabled = true;
                        tbLoginCode.IsEnabled = true;
                        bIsConnected = false;
                        
                    }
                    else
                    {
                        MessageBox.Show("Iperf Server disable fail.\nPlease check \"Device IP\" and \"Login Code\".");
                    }
                }
            }
        }
        /// <summary>
        /// Addresses the device at the typed IP on port 6618, with the login code as its password.
        /// It asks the shared command manager to issue the launch command with Launch_Iperf set to
        /// bLaunch, and returns whatever IssueAuthorizedCommand reports. The domain handle and the
        /// manager both come from static fields of GmailSetting.
        /// </summary>
        public bool SendCommand(bool bLaunch)
        {
            const string COMMAND_NAME = "PMS_Command_Launch_Iperf";
            BelongingsRecordManaged brd = new BelongingsRecordManaged();
            brd.m_bValid = true;
            brd.m_Address = this.tbDeviceIP.Text;
            brd.m_Port = 6618;
            brd.m_CommWay = DiscoveryWay.Lan_Scanning;
            // Feature flag value 4, which is bit 2.
            brd.m_WantedFeature = 1 << 2;
            brd.DomainHandle = GmailSetting.m_LanDomainHandle;
            brd.m_Password = this.tbLoginCode.Text;

            Dictionary<String, Object> iDp = new Dictionary<String, Object>();

            iDp["Launch_Iperf"] = bLaunch;

            return GmailSetting.m_pCommandManager.IssueAuthorizedCommand(brd, COMMAND_NAME, iDp, OnReturnSetData);

        }
        /// <summary>
        /// Ignores both dictionaries, so callers see only the boolean returned by
        /// IssueAuthorizedCommand.
        /// </summary>
        private void OnReturnSetData(Dictionary<String, Object> InData, Dictionary<String, Object> OutData)
        {
        }
        private void btnConnect_Click(object sender, RoutedEventArgs e)
        {
            txtResults.Text = "";
            if (!bIsConnected)
            {
                
                oClient = new TcpClient();
                try
                {
                    // Connect blocks the UI thread until the socket either connects or fails.
                    oClient.Connect(tbDeviceIP.Text, 23);
                    ns = oClient.GetStream();
                    // The first read takes the greeting. Then the code waits for the login prompt,
                    // sends root and waits for the # shell prompt, each wait lasting up to three
                    // seconds. Only exceptions fail the connect; the text read is just written to
                    // the console.
                    read(ns);
                    Console.WriteLine(recvDataWaitWord("login:", 3));
                    write(ns, "root");
                    Console.WriteLine(recvDataWaitWord("#", 3));
                    btnEnableIperfServer.IsEnabled = true;
                    bIsConnected = true;
                    btnConnect.Content = "Disconnect";
                }
                catch (Exception err)
                {
                    bIsConnected = false;
                    btnConnect.Content = "Connect to device";
                    txtResults.Text += System.Environment.NewLine + err.Message;
                    // The client is closed whether or not Connect succeeded.
                    oClient.Close();
                }
            }
            else
            {
                
                bIsConnected = false;
                btnConnect.Content = "Connect to device";
                btnEnableIperfServer.IsEnabled = false;
                btnRunIperfClient.IsEnabled = false;
                txtResults.Text = "";
                // The stream is closed before the client that owns it.
                ns.Close();
                oClient.Close();
            }
        }
        /// <summary>
        /// Reads until the trimmed text of one read ends with msg, or until second seconds have
        /// passed, returning everything read. The deadline is checked between reads, and each read
        /// waits at most three seconds for data.
        /// </summary>
        string recvDataWaitWord(string msg, int second)
        {
            StringBuilder sb = new StringBuilder();
            string RecData = string.Empty;
            DateTime expireTime = DateTime.Now.AddSeconds(second);
            do
            {
                RecData = read(ns);
                sb.Append(RecData);                

                // Only the latest chunk is tested, after trailing whitespace is trimmed. So
                // "root@dev:~# " matches "#" at once, but a prompt split across two reads does not
                // match.
                if (RecData.TrimEnd().EndsWith(msg))
                {
                    return sb.ToString();
                }
            }
            while (DateTime.Now < expireTime);

            return sb.ToString();
        }
        /// <summary>
        /// Waits up to three seconds for the first byte, then keeps reading while more is already
        /// buffered; nothing in that time, or a closed connection, yields an empty string.
        /// </summary>
        private string read(NetworkStream ns)
        {
            StringBuilder sb = new StringBuilder();
            // Polling keeps a device that has nothing more to send from hanging the window.
            DateTime expireTime = DateTime.Now.AddSeconds(3);
            while (ns.CanRead && !ns.DataAvailable && DateTime.Now < expireTime)
                Thread.Sleep(10);
            // If three seconds pass with nothing buffered, or the stream cannot read, nothing is
            // read and an empty string is returned.
            if (ns.CanRead && ns.DataAvailable)
            {
                byte[] readBuffer = new byte[1024];
                // Incoming message may be larger than the buffer size.
                int bytes = 0;
                do
                {
                    // Each pass reads at most 1024 bytes. The loop continues only while more data
                    // is already buffered, so a reply that is still arriving is left for the next
                    // call.
                    bytes = ns.Read(readBuffer, 0, readBuffer.Length);
                    //because most of the control message are single byte, the array's char just need to upgrade from byte to char
                    //no need to manipulate the string afterward
                    sb.AppendFormat("{0}", Encoding.ASCII.GetString(readBuffer, 0, bytes));
                    // Bytes 24 and 255 are blanked. ASCII decoding turns every byte above 127 into
                    // '?', so the last Replace blanks those too, along with any real question
                    // marks.
                    sb.Replace(Convert.ToChar(24), ' ');
                    sb.Replace(Convert.ToChar(255), ' ');
                    sb.Replace('?', ' ');
                }
                while (ns.DataAvailable);
            }
            return sb.ToString();
        }
        private void write(NetworkStream ns, string message)
        {
            // Environment.NewLine, which is carriage return plus line feed on Windows, ends each
            // message so the device receives a complete line.
            byte[] writeBuffer = Encoding.ASCII.GetBytes(message + Environment.NewLine);
            ns.Write(writeBuffer, 0, writeBuffer.Length);
        }
        /// <summary>
        /// Runs on the UI thread once per tick. With iTestTime 10, the first tick gives progress 1,
        /// 9 seconds left and 10%; the tenth tick gives 0 left and 100% and stops the timer.
        /// initIperf rejects values of zero or below, so the division always has a divisor above
        /// zero.
        /// </summary>
        private void UpdateCounterAction()
        {
            progress++;
            int time = this.iTestTime - this.progress;
            this.tbTestTime.Text = time.ToString();
            int iPercent = this.progress * 100 / this.iTestTime;
            this.lbProgress.Content = iPercent.ToString() + "%";
            if (time == 0)
            {
                aTimer.Stop();
            }
        }
        private void OnTimedEvent(object sender, EventArgs e)
        {
            // Timer ticks arrive on a thread-pool thread. Invoke blocks that thread until the UI
            // thread has run the update, because WPF controls may only be touched on their own
            // thread.
            this.Dispatcher.Invoke(new UpdateCounter(this.UpdateCounterAction));
            
        }
        private void btnRunIperfClient_Click(object sender, RoutedEventArgs e)
        {
            // The process starts on its own thread, so the blocking output read and the wait leave
            // the window responsive.
            bool bEnable = initIperf();
            if (bEnable)
            {
                Thread execProcess = new Thread(new ParameterizedThreadStart(execIperf));
                execProcess.Start(startInfo);
            }
        }

        private bool initIperf()
        {
            // Anything but a whole number of seconds above zero is rejected; iTime is the test time
            // below.
            int iTime;
            if (!int.TryParse(tbTestTime.Text, out iTime) || iTime <= 0)
            {
                MessageBox.Show("Please specify total test time");
                return false;
            }

            if (tbIperfLocation.Text == "")
            {
                MessageBox.Show("Please specify the location of iperf.exe");
                return false;
            }
            else
            {

                if (File.Exists(tbIperfLocation.Text))
                {
                    this.startInfo.FileName = tbIperfLocation.Text;
                    this.btnRunIperfClient.IsEnabled = false;
                    if (!bUsingTelnet)
                    {
                        this.btnEnableIperfServer.IsEnabled = false;
                    }
                    this.iTestTime = iTime;
                    // A run that ended early leaves its countdown ticking; it stops here so only
                    // this run's timer counts.
                    if (aTimer != null)
                        aTimer.Stop();
                    // The Interval set below replaces the constructor's value, so the timer ticks
                    // once a second. UpdateCounterAction stops it after iTestTime ticks.
                    aTimer = new System.Timers.Timer(this.iTestTime * 1000);
                    aTimer.Elapsed += new ElapsedEventHandler(OnTimedEvent);
                    aTimer.Interval = 1000;
                    aTimer.Enabled = true;
                    this.progress = 0;

                }
                else
                {
                    MessageBox.Show("Iperf.exe does not exist");
                    return false;
                }
                StringBuilder sb = new StringBuilder();
                // Passes the device address (-c), the duration (-t, text that has already been
                // parsed as a number) and the report interval (-i). The two free-text fields are
                // quoted so that spaces or quotes stay inside a single argument.
                sb.Append(" -c ")
                    .Append(QuoteArgument(tbDeviceIP.Text))
                    .Append(" -t ")
                    .Append(tbTestTime.Text)
                    .Append(" -i ")
                    .Append(QuoteArgument(tbReportInterval.Text));
                this.startInfo.Arguments = sb.ToString();
                // Redirecting standard output requires UseShellExecute to be false; CreateNoWindow
                // keeps a console window from appearing.
                this.startInfo.UseShellExecute = false;
                this.startInfo.RedirectStandardOutput = true;
                this.startInfo.CreateNoWindow = true;
                return true;
            }
        }
        /// <summary>
        /// Wraps value in quotes under the Windows command-line rules. Backslashes are doubled only
        /// when they come before a quote or before the closing quote, and each quote gets one extra
        /// backslash. So a\"b becomes "a\\\"b", and C:\dir\ becomes "C:\dir\\". Null or empty gives
        /// "", which still passes an argument.
        /// </summary>
        private static string QuoteArgument(string value)
        {
            StringBuilder sb = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in value ?? "")
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }
                sb.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes);
                backslashes = 0;
                sb.Append(c);
            }
            sb.Append('\\', backslashes * 2).Append('"');
            return sb.ToString();
        }
        private void execIperf(Object objStartInfo)
        {
            try
            {
                this.IperfClient = Process.Start((ProcessStartInfo)objStartInfo);
                // ReadToEnd blocks until iperf closes its output, so the results appear all at
                // once when it ends. Reading before WaitForExit keeps a full pipe from stalling
                // the child process.
                string output = this.IperfClient.StandardOutput.ReadToEnd();
                this.Dispatcher.Invoke(new System.Action(() => { txtResults.Text += output; }));
                this.IperfClient.WaitForExit();
            }
            catch (System.ComponentModel.Win32Exception err)
            {
                // A file that is not a program does not start: the countdown stops, the error is
                // shown in place of the output and the buttons come back as after a run.
                aTimer.Stop();
                this.Dispatcher.Invoke(new System.Action(() => { txtResults.Text += err.Message; }));
            }
            // The run button comes back on both paths. In telnet mode the server button stays
            // disabled, as it was switched off after the server was enabled.
            this.Dispatcher.Invoke(new System.Action(() => { btnRunIperfClient.IsEnabled = true; }));
            if (!bUsingTelnet)
            {
                this.Dispatcher.Invoke(new System.Action(() => { btnEnableIperfServer.IsEnabled = true; }));
            }
        }

        private void btnFileBrowse_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.OpenFileDialog fileDialog = new System.Windows.Forms.OpenFileDialog();
            System.Windows.Forms.DialogResult dr = fileDialog.ShowDialog();
            // Only a confirmed choice replaces the path; cancelling leaves the text box unchanged.
            if (dr  == System.Windows.Forms.DialogResult.OK )
            {
                string file = fileDialog.FileName;
                this.tbIperfLocation.Text = file;
            }

        }

        
    }
}
