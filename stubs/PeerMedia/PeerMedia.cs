// STAND-IN: this is not the media engine. It stands in for the native PeerMedia engine
// (PMPlayerManaged.dll with PMPlayerExport.dll and DXGIDuplicator.dll) so that the diagnostics
// tool and the DraveRia client build and run. It sends nothing to a receiver: it answers every
// call the two programs make, from the receivers and the server account listed in
// PMPlayerStandIn.ini beside this DLL, with the notifications, replies and threads the programs
// wait for. A playing session captures the primary screen and encodes it as JPEG into memory, at
// most 60 frames a second (a screen's refresh rate), so the frame rate it reports is what this
// machine achieves up to that pace.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace PeerMedia
{
    #region Delegates
    public delegate void CommandHandler(Dictionary<string, object> InData, Dictionary<string, object> OutData);
    public delegate void NotificationHandler(Dictionary<string, object> theData);
    public delegate void OperationExecutor(OperationManaged op, bool bWait);
    public delegate void PropertyObserver(object oldValue, object newValue);
    #endregion

    #region Enums and constants
    /// <summary>
    /// The diagnostics tool and the client name the same values differently; the aliases are
    /// equal in value.
    /// </summary>
    public enum PMPlayerError
    {
        kError_Success = 0,
        PMPlayerError_OK = kError_Success,
        PMPlayerError_NoError = kError_Success,
        kError_ResourceBusy = 1,
        PMPlayerError_PlayerOccupied = kError_ResourceBusy,
        PMPlayerError_AuthenticationFailed = 2,
        PMPlayerError_Command_HandlerNotFound = 3,
        PMPlayerError_Command_ParseError = 4,
        PMPlayerError_FeatureNotSupport = 5,
        PMPlayerError_OtherError = 6,
        PMPlayerError_PeerUnreachable = 7,
    }

    public enum PMDomainStatus
    {
        kDomainStatus_Login_Succeed = 0,
        PM_DomainStatus_Connected = kDomainStatus_Login_Succeed,
        kDomainStatus_Login_Failed = 1,
        PM_DomainStatus_AuthenError = kDomainStatus_Login_Failed,
        kDomainStatus_Logoff_Finished = 2,
        PM_DomainStatus_Disconnected = kDomainStatus_Logoff_Finished,
        PM_DomainStatus_Connecting = 3,
        PM_DomainStatus_Disconnecting = 4,
    }

    public enum PMCheckPointType
    {
        kCheckPoint_Stage_SRScreenCaptureEncoder_Start = 0,
        PMCheckPoint_PlayerDisplayed = 1,
    }

    public enum BelongingsState
    {
        DM_BELONGINGS_STATUS_DISCOVERING = 0,
        DM_BELONGINGS_STATUS_DEAD = 1,
    }

    /// <summary>
    /// 0 manual (direct address), 1 LAN, 2 Jingle: the client casts its own enum to this one.
    /// </summary>
    public enum DiscoveryWay
    {
        kDiscoveryWay_Direct = 0,
        Lan_Scanning = 1,
        Jingle = 2,
    }

    public static class PMDomainNotification
    {
        public static class DomainStatus
        {
            public const int DM_DOMAIN_STATUS_STARTING = 0;
            public const int DM_DOMAIN_STATUS_RUNNING = 1;
            public const int DM_DOMAIN_STATUS_STOPPED = 2;
            public const int DM_DOMAIN_STATUS_PROBELANBEGIN = 3;
            public const int DM_DOMAIN_STATUS_PROBELANING = 4;
            public const int DM_DOMAIN_STATUS_PROBELANEND = 5;
        }
    }
    #endregion

    public class BelongingsRecordManaged
    {
        public bool m_bValid;
        public uint m_SupportedFeatures;
        public uint m_WantedFeature;
        public string m_Name;
        public string m_Password;
        public string m_Address;
        public string m_Options;
        public int m_Port;
        public int m_DeviceType;
        public BelongingsState m_DiscoveringState;
        public DiscoveryWay m_CommWay;
        public int m_UIDLength;
        public IntPtr m_UID;
        public int m_MACLength;
        public IntPtr m_MAC;
        public IntPtr DomainHandle;
        public string jid;
        public string serverType;
        public bool xmppSupport;
        public int xfOptions;
        public uint wanIP;
        public ushort wanAuthPort;
        public ushort wanAudioPort;
        public ushort wanVideoPort;
    }

    /// <summary>
    /// One receiver of PMPlayerStandIn.ini, with the settings its Set* commands change.
    /// </summary>
    class StandInReceiver
    {
        public string Name;
        public string Address;
        public int Port;
        public string LoginCode;
        /// <summary>
        /// Set for a receiver found through the server rather than on the LAN.
        /// </summary>
        public string Jid;
        public Dictionary<string, int> State = new Dictionary<string, int>();

        static List<StandInReceiver> s_All;
        public static int RemoteCommandPort = 6619;
        /// <summary>
        /// The one account the server domain accepts ([Server] of the settings file); none when
        /// the file has no such section.
        /// </summary>
        public static string ServerAccount;
        public static string ServerPassword;

        public static List<StandInReceiver> All
        {
            get
            {
                lock (typeof(StandInReceiver))
                {
                    if (s_All == null)
                        s_All = Load(Path.Combine(Path.GetDirectoryName(typeof(StandInReceiver).Assembly.Location), "PMPlayerStandIn.ini"));
                    return s_All;
                }
            }
        }

        public static StandInReceiver Find(string address)
        {
            foreach (StandInReceiver r in All)
            {
                if (r.Address == address)
                    return r;
            }
            return null;
        }

        static List<StandInReceiver> Load(string path)
        {
            List<StandInReceiver> list = new List<StandInReceiver>();
            StandInReceiver current = null;
            string section = null;
            foreach (string raw in File.Exists(path) ? File.ReadAllLines(path) : new string[0])
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line == "[Engine]" || line == "[Server]")
                {
                    current = null;
                    section = line;
                }
                else if (line.StartsWith("["))
                {
                    current = new StandInReceiver();
                    list.Add(current);
                }
                else if (eq > 0 && !line.StartsWith(";"))
                {
                    string key = line.Substring(0, eq).Trim();
                    string value = line.Substring(eq + 1).Trim();
                    int number;
                    if (current == null)
                    {
                        if (section == "[Engine]" && key == "RemoteCommandPort") int.TryParse(value, out RemoteCommandPort);
                        else if (section == "[Server]" && key == "Account") ServerAccount = value;
                        else if (section == "[Server]" && key == "Password") ServerPassword = value;
                    }
                    else if (key == "Name") current.Name = value;
                    else if (key == "Address") current.Address = value;
                    else if (key == "LoginCode") current.LoginCode = value;
                    else if (key == "Jid") current.Jid = value;
                    else if (key == "Port") int.TryParse(value, out current.Port);
                    else if (int.TryParse(value, out number)) current.State[key] = number;
                }
            }
            return list;
        }
    }

    /// <summary>
    /// Runs engine work off the caller's thread: the programs wait on their UI thread for replies
    /// and checkpoints, so those never come from the thread that asked.
    /// </summary>
    static class EngineThread
    {
        public static void Run(ThreadStart work)
        {
            Thread t = new Thread(work);
            t.IsBackground = true;
            t.Start();
        }

        public static void Post(string name, Dictionary<string, object> data)
        {
            NotificationManagerManaged.defaultNotificationManager().PostNotification(name, data);
        }
    }

    public class NotificationManagerManaged
    {
        static readonly NotificationManagerManaged s_Default = new NotificationManagerManaged();
        readonly Dictionary<string, List<NotificationHandler>> m_Handlers = new Dictionary<string, List<NotificationHandler>>();
        readonly Dictionary<string, Dictionary<string, object>> m_LastPosted = new Dictionary<string, Dictionary<string, object>>();

        public static NotificationManagerManaged defaultNotificationManager()
        {
            return s_Default;
        }

        public void AddNotification(string name, NotificationHandler handler)
        {
            lock (m_Handlers)
            {
                List<NotificationHandler> list;
                if (!m_Handlers.TryGetValue(name, out list))
                    m_Handlers[name] = list = new List<NotificationHandler>();
                list.Add(handler);
            }
        }

        /// <summary>
        /// Calls the handlers of that name on the posting thread. The payload is kept, so a
        /// configuration posted before the player exists is still there when the player reads it.
        /// </summary>
        public void PostNotification(string name, Dictionary<string, object> data)
        {
            NotificationHandler[] handlers;
            lock (m_Handlers)
            {
                m_LastPosted[name] = data;
                List<NotificationHandler> list;
                handlers = m_Handlers.TryGetValue(name, out list) ? list.ToArray() : new NotificationHandler[0];
            }
            foreach (NotificationHandler h in handlers)
                h(data);
        }

        internal object GetValue(string name)
        {
            lock (m_Handlers)
            {
                Dictionary<string, object> data;
                object value;
                if (m_LastPosted.TryGetValue(name, out data) && data != null && data.TryGetValue("VALUE", out value))
                    return value;
                return null;
            }
        }
    }

    /// <summary>
    /// The stand-in runs its work on its own threads and hands no operation to an executor, so
    /// no operation is ever made or executed.
    /// </summary>
    public class OperationManaged
    {
        public void ExecOperation()
        {
        }
    }

    public class OperationManagerManaged
    {
        static readonly OperationManagerManaged s_Default = new OperationManagerManaged();

        public static OperationManagerManaged defaultOperationManager()
        {
            return s_Default;
        }

        /// <summary>
        /// Accepted and not kept: see OperationManaged.
        /// </summary>
        public void RegisterExecutor(string name, OperationExecutor executor)
        {
        }
    }

    public class PropertyManagerManaged
    {
        static readonly PropertyManagerManaged s_Default = new PropertyManagerManaged();
        readonly Dictionary<string, object> m_Properties = new Dictionary<string, object>();

        PropertyManagerManaged()
        {
            // The stand-in has no hardware encoder.
            m_Properties["PM_Property_Encoder_HasMFX264"] = false;
        }

        public static PropertyManagerManaged defaultPropertyManager()
        {
            return s_Default;
        }

        public bool GetProperty(string name, ref object value)
        {
            lock (m_Properties)
            {
                object found;
                if (!m_Properties.TryGetValue(name, out found))
                    return false;
                value = found;
                return true;
            }
        }

        /// <summary>
        /// The stand-in's properties never change, so the observer is never called; the handle
        /// only names it.
        /// </summary>
        public object AddObserver(string name, PropertyObserver observer)
        {
            return new KeyValuePair<string, PropertyObserver>(name, observer);
        }
    }

    public class PMPBCManaged
    {
        /// <summary>
        /// PM_PBC_CMD_Set_StreamMode {Mode}: 1 presentation, 2 video, 3 auto, accepted with an
        /// empty reply. The reply comes once, from another thread.
        /// </summary>
        public void Command(string name, Dictionary<string, object> data, CommandHandler reply)
        {
            Dictionary<string, object> result = new Dictionary<string, object>();
            if (name != "PM_PBC_CMD_Set_StreamMode" || data == null || !data.ContainsKey("Mode"))
                result["ErrorCode"] = (int)PMPlayerError.PMPlayerError_Command_HandlerNotFound;
            EngineThread.Run(delegate { if (reply != null) reply(result, new Dictionary<string, object>()); });
        }
    }

    public class BelongingsManagerManaged
    {
        const string SCAN_STATUS = "PM_Notification_Belongings_Scan_Status";
        volatile bool m_Probing;
        volatile bool m_Scanning;

        int m_ScanGeneration;
        /// <summary>
        /// The server domain's handle while it is connected, zero otherwise; PMPlayerManaged's
        /// login and logout set it.
        /// </summary>
        internal IntPtr m_ServerDomain = IntPtr.Zero;

        /// <summary>
        /// While the scan runs, each receiver of the settings file is reported every three
        /// seconds, as receivers keep announcing themselves; a listener that starts late still
        /// hears them. A receiver with a Jid is reported only while the server domain is
        /// connected, as found through the server.
        /// </summary>
        public void StartScanBelongings()
        {
            if (m_Scanning)
                return;
            m_Scanning = true;
            int generation = Interlocked.Increment(ref m_ScanGeneration);
            EngineThread.Run(delegate
            {
                PostStatus(PMDomainNotification.DomainStatus.DM_DOMAIN_STATUS_STARTING);
                while (m_Scanning && generation == m_ScanGeneration)
                {
                    IntPtr server = m_ServerDomain;
                    foreach (StandInReceiver r in StandInReceiver.All)
                    {
                        if (string.IsNullOrEmpty(r.Jid))
                            PostRecord(PMDomainNotification.DomainStatus.DM_DOMAIN_STATUS_RUNNING, r, IntPtr.Zero);
                        else if (server != IntPtr.Zero)
                            PostRecord(PMDomainNotification.DomainStatus.DM_DOMAIN_STATUS_RUNNING, r, server);
                    }
                    Thread.Sleep(3000);
                }
            });
        }

        public void StopScanBelongings()
        {
            m_Scanning = false;
            Interlocked.Increment(ref m_ScanGeneration);
            EngineThread.Run(delegate { PostStatus(PMDomainNotification.DomainStatus.DM_DOMAIN_STATUS_STOPPED); });
        }

        /// <summary>
        /// Begin, one record a LAN receiver, end; StopProbeDomain ends it early.
        /// </summary>
        public void StartProbeDomain(IntPtr domain)
        {
            m_Probing = true;
            EngineThread.Run(delegate
            {
                PostStatus(PMDomainNotification.DomainStatus.DM_DOMAIN_STATUS_PROBELANBEGIN);
                foreach (StandInReceiver r in StandInReceiver.All)
                {
                    if (!string.IsNullOrEmpty(r.Jid))
                        continue;
                    Thread.Sleep(500);
                    if (!m_Probing)
                        break;
                    PostRecord(PMDomainNotification.DomainStatus.DM_DOMAIN_STATUS_RUNNING, r, domain);
                }
                m_Probing = false;
                PostStatus(PMDomainNotification.DomainStatus.DM_DOMAIN_STATUS_PROBELANEND);
            });
        }

        public void StopProbeDomain(IntPtr domain)
        {
            m_Probing = false;
        }

        static void PostStatus(int status)
        {
            Dictionary<string, object> data = new Dictionary<string, object>();
            data["Status"] = status;
            EngineThread.Post(SCAN_STATUS, data);
        }

        /// <summary>
        /// A receiver with a Jid is reported as found through the server (Jingle, with its jid),
        /// the others as found on the LAN.
        /// </summary>
        static void PostRecord(int status, StandInReceiver r, IntPtr domain)
        {
            bool server = !string.IsNullOrEmpty(r.Jid);
            Dictionary<string, object> data = new Dictionary<string, object>();
            data["Status"] = status;
            data["m_SupportedFeatures"] = (uint)7;
            data["m_WantedFeature"] = (uint)0;
            data["m_Name"] = r.Name;
            data["m_Password"] = "";
            data["m_Address"] = r.Address;
            data["m_Options"] = "";
            data["m_Port"] = r.Port;
            data["m_DeviceType"] = 0;
            data["m_DiscoveringState"] = BelongingsState.DM_BELONGINGS_STATUS_DISCOVERING;
            data["m_CommWay"] = server ? DiscoveryWay.Jingle : DiscoveryWay.Lan_Scanning;
            data["m_UIDLength"] = 0;
            data["m_UID"] = IntPtr.Zero;
            data["m_MACLength"] = 0;
            data["m_MAC"] = IntPtr.Zero;
            data["jid"] = server ? r.Jid : "";
            data["serverType"] = "";
            data["xmppSupport"] = false;
            data["xfOptions"] = 0;
            data["wanIP"] = (uint)0;
            data["wanAuthPort"] = (ushort)0;
            data["wanAudioPort"] = (ushort)0;
            data["wanVideoPort"] = (ushort)0;
            data["DomainHandle"] = domain;
            EngineThread.Post(SCAN_STATUS, data);
        }
    }

    public class CommandManagerManaged
    {
        readonly Dictionary<string, List<CommandHandler>> m_Handlers = new Dictionary<string, List<CommandHandler>>();

        /// <summary>
        /// Returns whether the command was issued; the reply comes exactly once, from another
        /// thread. Get* replies carry what the Set* commands stored, as boxed ints; a receiver
        /// that is not in the settings file replies with an ErrorCode.
        /// </summary>
        public bool IssueAuthorizedCommand(BelongingsRecordManaged rec, string cmd, Dictionary<string, object> args, CommandHandler reply)
        {
            StandInReceiver r = rec == null ? null : StandInReceiver.Find(rec.m_Address);
            string password = rec == null ? null : rec.m_Password;
            EngineThread.Run(delegate
            {
                Dictionary<string, object> result = r == null ? Error(PMPlayerError.PMPlayerError_PeerUnreachable) : Answer(r, password, cmd, args);
                if (reply != null)
                    reply(result, new Dictionary<string, object>());
            });
            return true;
        }

        static Dictionary<string, object> Error(PMPlayerError error)
        {
            Dictionary<string, object> result = new Dictionary<string, object>();
            result["ErrorCode"] = (int)error;
            return result;
        }

        static Dictionary<string, object> Answer(StandInReceiver r, string password, string cmd, Dictionary<string, object> args)
        {
            Dictionary<string, object> result = new Dictionary<string, object>();
            object index = args != null && args.ContainsKey("Index") ? args["Index"] : null;
            lock (r)
            {
                switch (cmd)
                {
                    case "CheckLoginCode":
                        if (password == r.LoginCode)
                            result["Login"] = 1;
                        else
                            return Error(PMPlayerError.PMPlayerError_AuthenticationFailed);
                        break;
                    case "SetAudioMute": r.State["Mute"] = (int)index; break;
                    case "SetAudioVolume": r.State["Volume"] = (int)index; break;
                    case "SetResolution": r.State["Resolution"] = (int)index; break;
                    case "SetAspectRatio": r.State["AspectRatio"] = (int)index; break;
                    case "GetAudioMute": result["Mute"] = Read(r, "Mute"); break;
                    case "GetAudioVolume": result["Volume"] = Read(r, "Volume"); break;
                    case "GetOutputType": result["Type"] = Read(r, "OutputType"); break;
                    case "GetResolution": result["Res"] = Read(r, "Resolution"); break;
                    case "GetRadioBand": result["RadioBand"] = Read(r, "RadioBand"); break;
                    case "CheckIPAddress": result["Address"] = r.Address; break;
                    case "PMS_Command_Cal_Statistics":
                    case "PMS_Command_Launch_Iperf":
                    case "USBBackChannelEnable":
                    case "RemoteCursorEnable":
                        foreach (KeyValuePair<string, object> kvp in args)
                            r.State[cmd + "." + kvp.Key] = Convert.ToInt32(kvp.Value);
                        break;
                    default:
                        return Error(PMPlayerError.PMPlayerError_Command_HandlerNotFound);
                }
            }
            return result;
        }

        static int Read(StandInReceiver r, string key)
        {
            int value;
            return r.State.TryGetValue(key, out value) ? value : 0;
        }

        /// <summary>
        /// Handlers for commands the receiver sends; delegates over the same target and method are
        /// equal, so a new delegate removes the one that was added.
        /// </summary>
        public void AddCommandHandler(string name, CommandHandler handler)
        {
            lock (m_Handlers)
            {
                if (m_RemoteListener == null)
                    StartRemoteListener();
                List<CommandHandler> list;
                if (!m_Handlers.TryGetValue(name, out list))
                    m_Handlers[name] = list = new List<CommandHandler>();
                list.Add(handler);
            }
        }

        public void RemoveCommandHandler(string name, CommandHandler handler)
        {
            lock (m_Handlers)
            {
                List<CommandHandler> list;
                if (m_Handlers.TryGetValue(name, out list))
                    list.Remove(handler);
            }
        }

        TcpListener m_RemoteListener;

        /// <summary>
        /// The stand-in's receivers send their remote commands as text lines, one command name a
        /// line, to RemoteCommandPort (PMPlayerStandIn.ini [Engine]) on this machine.
        /// </summary>
        void StartRemoteListener()
        {
            // Loading the receivers reads the port too.
            List<StandInReceiver> receivers = StandInReceiver.All;
            m_RemoteListener = new TcpListener(IPAddress.Loopback, StandInReceiver.RemoteCommandPort);
            try
            {
                m_RemoteListener.Start();
            }
            catch (SocketException)
            {
                // Another client on this machine already listens for the receivers.
                return;
            }
            EngineThread.Run(delegate
            {
                while (true)
                {
                    // A connection that fails or is reset ends only that connection.
                    try
                    {
                        using (TcpClient client = m_RemoteListener.AcceptTcpClient())
                        using (StreamReader reader = new StreamReader(client.GetStream()))
                        {
                            string line;
                            while ((line = reader.ReadLine()) != null)
                            {
                                if (line.Trim().Length > 0)
                                    ReceiveRemoteCommand(line.Trim());
                            }
                        }
                    }
                    catch (IOException)
                    {
                    }
                    catch (SocketException)
                    {
                    }
                }
            });
        }

        /// <summary>
        /// What the engine does when a receiver sends a remote command: calls that command's
        /// handlers from another thread with {Command: name}, every value a string.
        /// </summary>
        void ReceiveRemoteCommand(string name)
        {
            CommandHandler[] handlers;
            lock (m_Handlers)
            {
                List<CommandHandler> list;
                handlers = m_Handlers.TryGetValue(name, out list) ? list.ToArray() : new CommandHandler[0];
            }
            Dictionary<string, object> data = new Dictionary<string, object>();
            data["Command"] = name;
            EngineThread.Run(delegate
            {
                foreach (CommandHandler h in handlers)
                    h(data, new Dictionary<string, object>());
            });
        }
    }

    public class PMPlayerManaged
    {
        readonly BelongingsManagerManaged m_Belongings = new BelongingsManagerManaged();
        readonly CommandManagerManaged m_Commands = new CommandManagerManaged();
        readonly PMPBCManaged m_Controller = new PMPBCManaged();
        readonly object m_Lock = new object();
        Thread m_Session;
        ManualResetEvent m_SessionStop;
        volatile bool m_Suspended;
        string m_LogFile;
        int m_LastCommand;

        public void Init()
        {
            // Configuration posted before Init is applied now.
            m_LogFile = NotificationManagerManaged.defaultNotificationManager().GetValue("PM_Player_Config_LogFile") as string;
            Log("Init");
        }

        public BelongingsManagerManaged GetBelongingsManager()
        {
            return m_Belongings;
        }

        public CommandManagerManaged GetCommandManager()
        {
            return m_Commands;
        }

        public List<PMPBCManaged> GetPlaybackControllers()
        {
            return new List<PMPBCManaged>(new PMPBCManaged[] { m_Controller });
        }

        /// <summary>
        /// The domain that both programs log in to at start; any other is the server domain.
        /// </summary>
        const string LanDomain = "LiveDomain_Lan";

        /// <summary>
        /// Posts the status under the caller's notification name from another thread. The LAN
        /// domain connects at once; a server domain connects for the account and password of the
        /// settings file's [Server] section and reports an authentication error for any other.
        /// </summary>
        public void LoginDomain(string domain, string user, string pwd, string statusNotificationName)
        {
            Log("LoginDomain " + domain);
            bool lan = domain == LanDomain;
            lock (m_Lock)
                m_StatusNames[domain] = statusNotificationName;
            EngineThread.Run(delegate
            {
                if (lan)
                {
                    PostDomainStatus(statusNotificationName, PMDomainStatus.PM_DomainStatus_Connected, new IntPtr(1));
                    return;
                }
                PostDomainStatus(statusNotificationName, PMDomainStatus.PM_DomainStatus_Connecting, IntPtr.Zero);
                // Loading the receivers reads the account too.
                List<StandInReceiver> receivers = StandInReceiver.All;
                if (!string.IsNullOrEmpty(user) && user == StandInReceiver.ServerAccount && pwd == StandInReceiver.ServerPassword)
                {
                    m_Belongings.m_ServerDomain = new IntPtr(2);
                    PostDomainStatus(statusNotificationName, PMDomainStatus.PM_DomainStatus_Connected, m_Belongings.m_ServerDomain);
                }
                else
                {
                    PostDomainStatus(statusNotificationName, PMDomainStatus.PM_DomainStatus_AuthenError, IntPtr.Zero);
                    PostDomainStatus(statusNotificationName, PMDomainStatus.PM_DomainStatus_Disconnected, IntPtr.Zero);
                }
            });
        }

        readonly Dictionary<string, string> m_StatusNames = new Dictionary<string, string>();

        public void LogoutDomain(string domain)
        {
            Log("LogoutDomain " + domain);
            string name;
            lock (m_Lock)
            {
                if (!m_StatusNames.TryGetValue(domain, out name))
                    return;
            }
            if (domain != LanDomain)
                m_Belongings.m_ServerDomain = IntPtr.Zero;
            EngineThread.Run(delegate
            {
                PostDomainStatus(name, PMDomainStatus.PM_DomainStatus_Disconnecting, IntPtr.Zero);
                PostDomainStatus(name, PMDomainStatus.PM_DomainStatus_Disconnected, IntPtr.Zero);
            });
        }

        static void PostDomainStatus(string name, PMDomainStatus state, IntPtr handle)
        {
            Dictionary<string, object> data = new Dictionary<string, object>();
            data["STATE"] = state;
            if (handle != IntPtr.Zero)
                data["DOMAINHANDLE"] = handle;
            EngineThread.Post(name, data);
        }

        public void StartService()
        {
            Log("StartService");
        }

        /// <summary>
        /// Feature requests (101 init, 102 play) are recorded in the log.
        /// </summary>
        public void Command(int command, object data)
        {
            m_LastCommand = command;
            Log("Command " + m_LastCommand);
        }

        public PMPlayerError PlayMedia(BelongingsRecordManaged record)
        {
            return PlayMedia(record, null);
        }

        /// <summary>
        /// Starts a session with a receiver of the settings file: the capture-encoder checkpoint,
        /// then about once a second the frames captured and encoded and the milliseconds they
        /// took, until StopMedia. A session already running makes the player occupied.
        /// </summary>
        public PMPlayerError PlayMedia(BelongingsRecordManaged record, string pbcName)
        {
            if (record == null || StandInReceiver.Find(record.m_Address) == null)
                return PMPlayerError.PMPlayerError_PeerUnreachable;
            lock (m_Lock)
            {
                if (m_Session != null)
                    return PMPlayerError.kError_ResourceBusy;
                ManualResetEvent stop = m_SessionStop = new ManualResetEvent(false);
                m_Suspended = false;
                m_Session = new Thread(delegate() { RunSession(stop); });
                m_Session.IsBackground = true;
                m_Session.Start();
            }
            Log("PlayMedia " + record.m_Address + " " + pbcName);
            return PMPlayerError.kError_Success;
        }

        void RunSession(ManualResetEvent stop)
        {
            Dictionary<string, object> checkpoint = new Dictionary<string, object>();
            checkpoint["CHECKPOINT"] = PMCheckPointType.kCheckPoint_Stage_SRScreenCaptureEncoder_Start;
            EngineThread.Post("Notification_CheckPoints", checkpoint);

            // Each frame is a capture of the primary screen encoded as JPEG, at most 60 a second;
            // the report gives the frames finished and the milliseconds they really took.
            Rectangle bounds = System.Windows.Forms.Screen.PrimaryScreen.Bounds;
            using (Bitmap screen = new Bitmap(bounds.Width, bounds.Height))
            using (Graphics graphics = Graphics.FromImage(screen))
            using (MemoryStream jpeg = new MemoryStream())
            {
                Stopwatch clock = Stopwatch.StartNew();
                int frames = 0;
                int wait = 0;
                while (!stop.WaitOne(wait))
                {
                    long started = clock.ElapsedMilliseconds;
                    if (!m_Suspended && EncodeFrame(bounds, screen, graphics, jpeg))
                        frames++;
                    // 17 ms a frame is 1000 / 60 rounded up, so never more than 60 a second.
                    wait = (int)Math.Max(0, 17 - (clock.ElapsedMilliseconds - started));
                    if (clock.ElapsedMilliseconds >= 1000)
                    {
                        Dictionary<string, object> fps = new Dictionary<string, object>();
                        fps["FrameCount"] = frames;
                        fps["TimeElasped"] = (uint)clock.ElapsedMilliseconds;
                        clock.Restart();
                        frames = 0;
                        EngineThread.Post("Notification_FPS_Update", fps);
                    }
                }
            }
        }

        /// <summary>
        /// False when the screen cannot be read, as while the desktop is locked: that frame is not
        /// finished.
        /// </summary>
        static bool EncodeFrame(Rectangle bounds, Bitmap screen, Graphics graphics, MemoryStream jpeg)
        {
            try
            {
                graphics.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size);
                jpeg.SetLength(0);
                screen.Save(jpeg, ImageFormat.Jpeg);
                return true;
            }
            catch (Win32Exception)
            {
                return false;
            }
        }

        public void SuspendMedia()
        {
            m_Suspended = true;
        }

        public void ResumeMedia()
        {
            m_Suspended = false;
        }

        /// <summary>
        /// Ends the session, then posts the player-displayed checkpoint from another thread; the
        /// client's StopMedia waits for it.
        /// </summary>
        public void StopMedia()
        {
            Thread session;
            lock (m_Lock)
            {
                session = m_Session;
                if (session != null)
                    m_SessionStop.Set();
                m_Session = null;
            }
            Log("StopMedia");
            EngineThread.Run(delegate
            {
                if (session != null)
                    session.Join();
                Dictionary<string, object> checkpoint = new Dictionary<string, object>();
                checkpoint["CHECKPOINT"] = PMCheckPointType.PMCheckPoint_PlayerDisplayed;
                EngineThread.Post("Notification_CheckPoints", checkpoint);
            });
        }

        void Log(string line)
        {
            if (string.IsNullOrEmpty(m_LogFile))
                return;
            try
            {
                File.AppendAllText(m_LogFile, DateTime.Now.ToString("s") + " " + line + Environment.NewLine);
            }
            catch (IOException)
            {
            }
        }
    }
}
