/*
 * Holds a fixed set of optional network clients and servers, one per property, and skips any
 * property that is null. Initialize has a derived class fill those properties through
 * BuildContextItems and then initializes each one. Start starts them and launches a background
 * loop; Stop ends the loop first and then stops all items with one shared time limit. Each loop
 * pass calls FrameMove on every item. When the data-center client is connected and enough time has
 * passed, the pass also rebuilds a 60-byte status array from the items' connection states and
 * publishes it. The ContextApi methods let a named user start or stop one item by name, read an
 * item's latest message as indented JSON, hex-dump the status array or dump every item's
 * diagnostics.
 */
using System;
using System.Dynamic;
using System.Threading;
using System.Diagnostics;
using System.Reflection;
using System.Threading.Tasks;
using System.Collections.Generic;
using Newtonsoft.Json;
using DRAVEVIA.CIU.Common;
using DRAVEVIA.CIU.Logging;
using DRAVEVIA.CIU.Message;
using System.ServiceModel;

namespace DRAVEVIA.CIU.Base
{
    /// <summary>
    /// Base for a concrete context. A derived class decides which items exist by assigning
    /// properties in BuildContextItems, and can act at set points through OnInitialized,
    /// OnStarting, OnStopping and EnableInternalLogger.
    /// </summary>
    public abstract class BaseContext
    {
        /// <summary>
        /// Size of m_AlarmStatus. The version takes bytes 56 to 59 and connection states take bytes
        /// 40 to 46, so every index written stays inside the 60 bytes.
        /// </summary>
        private const int ALARM_PAYLOAD_LENGTH = 60;

        #region Properties

        /// <summary>
        /// Background thread running WorkThread. StartThread creates it and the finally block of
        /// StopThread sets it back to null.
        /// </summary>
        private Thread m_Thread;

        /// <summary>
        /// Set only as the last step of Initialize, so a second call after a successful run throws.
        /// If any earlier step throws, the flag stays false and Initialize can be called again.
        /// </summary>
        private bool m_IsInitialized = false;

        /// <summary>
        /// Time of the last status publish. MonitorStatus measures elapsed time from here to
        /// throttle publishing and resets it only after a publish. It starts at construction time,
        /// so the first publish can come as soon as the interval has passed since the object was
        /// created.
        /// </summary>
        private DateTime m_MonitorTime = DateTime.Now;

        /// <summary>
        /// Status payload sent by MonitorStatus and shown by GetAlarmStatus. It is allocated once
        /// and rewritten in place, so any byte this class never sets stays zero, and each byte
        /// keeps its last written value between updates.
        /// </summary>
        private readonly byte[] m_AlarmStatus = new byte[ALARM_PAYLOAD_LENGTH];

        /// <summary>
        /// Nothing sets this event, so WaitOne in WorkThread always runs its full
        /// timeout and acts as the loop's sleep.
        /// </summary>
        private readonly AutoResetEvent m_ThreadWait = new AutoResetEvent(false);

        /// <summary>
        /// True while the work loop should keep going. StartThread sets it before the thread starts
        /// and StopThread clears it. Clearing it ends the while loop in WorkThread and also makes
        /// repeated start or stop calls return early.
        /// </summary>
        public bool ThreadRunning { get; private set; }

        /// <summary>
        /// Counts loop passes, including passes whose work threw, because the increment follows the
        /// catch. Dumpsys reports it, so a value that does not grow between two dumps means no pass
        /// finished in between. As an int in the default unchecked context it wraps to int.MinValue
        /// after int.MaxValue.
        /// </summary>
        public int ThreadHeartBeat { get; private set; }

        /// <summary>
        /// Milliseconds WorkThread waits after each pass. With the default 100, the loop runs at
        /// most about ten passes per second, and fewer when FrameMove calls take time. A derived
        /// class can change it, and the new value applies from the next wait.
        /// </summary>
        public int ThreadInterval { get; protected set; } = 100;

        /// <summary>
        /// Every item property from here on is optional. Each lifecycle, loop, status and API
        /// method checks it for null and skips it, so a derived context assigns only the items it
        /// uses.
        /// </summary>
        public BaseAccsClient AccsClient_Qcms { get; set; }

        public BaseAccsClient AccsClient_Cmsh { get; set; }

        public BaseAccsClient AccsClient_Cmsl { get; set; }

        public BaseAccsClient AccsClient_Console { get; set; }

        public BaseAccsClient AccsClient_Wstui { get; set; }

        public BaseAntiClient AntiClient { get; set; }

        public BaseAntiServer AntiServer { get; set; }

        public BaseWmsClient WmsClient_PT { get; set; }

        public BaseWmsClient WmsClient_ST { get; set; }

        public BaseWmsClient WmsClient_LP { get; set; }

        /// <summary>
        /// Console servers report state through IsServerStarted and IsClientConnected.
        /// StopContextItem calls StopListeningAsync on them, not StopAsync.
        /// </summary>
        public BaseConsoleServer ConsoleServer_RocControl { get; set; }

        public BaseConsoleServer ConsoleServer_RocView { get; set; }

        public BaseConsoleServer ConsoleServer_AcocControl { get; set; }

        public BaseConsoleServer ConsoleServer_AcocView { get; set; }

        /// <summary>
        /// The VMS, TDSP and RMS servers, like the console servers, report a server-started flag
        /// and a client-connected flag. UpdateAlarmStatus passes both flags to ToNetworkState.
        /// </summary>
        public BaseVmsServer VmsServer_Lros { get; set; }

        public BaseVmsServer VmsServer_Cabin { get; set; }

        public BaseTdspServer TdspServer { get; set; }

        public BaseRmsServer RmsServer { get; set; }

        public BaseCnrsClient CnrsClient { get; set; }

        public BaseAudioClient AudioClient { get; set; }

        /// <summary>
        /// DcClient is also the channel for status publishing: MonitorStatus sends nothing while it
        /// is null or disconnected.
        /// </summary>
        public BaseDcClient DcClient { get; set; }

        /// <summary>
        /// Used everywhere without a null check and never assigned in this class. A derived class
        /// must set it before Initialize reaches its first log call, which comes right after
        /// BuildContextItems and EnableInternalLogger.
        /// </summary>
        public CiuLogger Logger { get; protected set; }

        #endregion Properties

        #region Constructor

        /// <summary>
        /// Empty and protected. Items are created in BuildContextItems, which Initialize calls, not
        /// here.
        /// </summary>
        protected BaseContext()
        {
        }

        #endregion Constructor

        #region Public Methods

        /// <summary>
        /// Called once from Initialize, after the version bytes are written and before any item is
        /// initialized. An implementation assigns the item properties it needs and leaves the rest
        /// null.
        /// </summary>
        protected abstract void BuildContextItems();

        /// <summary>
        /// Runs the one-time setup in a fixed order: version bytes, item construction, optional
        /// internal logger, cache folders, item initialization, then OnInitialized. Call it before
        /// Start, so each item's Initialize has run before StartContextItems calls its StartAsync.
        /// </summary>
        public void Initialize()
        {
            // Blocks a repeat only after a complete run, because the flag is set at the very end.
            if (m_IsInitialized)
            {
                throw new Exception("Context already initialized.");
            }

            // Version of the assembly that contains this code. Its four parts go into the last
            // four bytes of the status payload.
            Version vsn_ctx = Assembly.GetExecutingAssembly().GetName().Version;
            // Each cast keeps only the low 8 bits in the default unchecked context. A component of
            // 300 becomes 44 (300 - 256), and a component reported as -1 becomes 255.
            m_AlarmStatus[56] = (byte)vsn_ctx.Major;
            m_AlarmStatus[57] = (byte)vsn_ctx.Minor;
            m_AlarmStatus[58] = (byte)vsn_ctx.Build;
            m_AlarmStatus[59] = (byte)vsn_ctx.Revision;

            // Items must exist before the next steps, because InitializeContextItems and all later
            // calls touch only non-null properties.
            BuildContextItems();

            // EnableInternalLogger is an empty virtual method here. It runs after items are built
            // and before the first log line.
            if (GlobalSettings.AppSettings.EnableInternalLogger)
            {
                EnableInternalLogger();
            }

            Logger.Info("Initialize cache folders...");
            // Runs before InitializeContextItems, so directory setup is finished by the time any
            // item's Initialize runs.
            FileUtils.InitDirectories();

            InitializeContextItems();

            // OnInitialized runs while m_IsInitialized is still false. An exception thrown from it
            // leaves the context able to run Initialize again.
            OnInitialized();

            m_IsInitialized = true;
        }

        protected virtual void OnInitialized()
        {
        }

        /// <summary>
        /// Starts the items first and then the loop thread, so the first FrameMove pass sees items
        /// whose StartAsync has already been called. Those calls are not awaited, so items may
        /// still be connecting when the loop begins.
        /// </summary>
        public void Start()
        {
            OnStarting();

            StartContextItems();
            Logger.Info("Start context frame move thread...");
            StartThread();

            // Reached only if starting the items and the thread did not throw.
            SysLogger.AppStart();
        }

        protected virtual void OnStarting()
        {
        }

        /// <summary>
        /// Stops the loop first and waits for its thread to end, so no FrameMove or status publish
        /// runs while items are shutting down. Then it runs OnStopping and stops the items under
        /// one bounded wait.
        /// </summary>
        public void Stop()
        {
            Logger.Info("Stop context frame move thread...");
            StopThread();

            OnStopping();

            StopContextItems();

            // Reached after a stop timeout or a failed stop task as well, because StopContextItems
            // handles both cases itself.
            SysLogger.AppClose();
        }

        protected virtual void OnStopping()
        {
        }

        /// <summary>
        /// Empty virtual method. Initialize calls it only when
        /// GlobalSettings.AppSettings.EnableInternalLogger is true.
        /// </summary>
        protected virtual void EnableInternalLogger()
        {
        }

        #endregion Public Methods

        #region Private Methods

        /// <summary>
        /// Calls Initialize on each non-null item in declaration order and logs before each call.
        /// If one item throws, the exception leaves Initialize and the items after it stay
        /// uninitialized.
        /// </summary>
        private void InitializeContextItems()
        {
            if (AccsClient_Qcms != null)
            {
                Logger.Info("Initialize accs client of qcms...");
                AccsClient_Qcms.Initialize();
            }

            if (AccsClient_Cmsh != null)
            {
                Logger.Info("Initialize accs client of cmsh...");
                AccsClient_Cmsh.Initialize();
            }

            if (AccsClient_Cmsl != null)
            {
                Logger.Info("Initialize accs client of cmsl...");
                AccsClient_Cmsl.Initialize();
            }

            if (AccsClient_Console != null)
            {
                Logger.Info("Initialize accs client of console...");
                AccsClient_Console.Initialize();
            }

            if (AccsClient_Wstui != null)
            {
                Logger.Info("Initialize accs client of wstui...");
                AccsClient_Wstui.Initialize();
            }

            if (AntiClient != null)
            {
                Logger.Info("Initialize anticollision client...");
                AntiClient.Initialize();
            }

            if (AntiServer != null)
            {
                Logger.Info("Initialize anticollision server...");
                AntiServer.Initialize();
            }

            if (WmsClient_PT != null)
            {
                Logger.Info("Initialize wms client of primary trolley...");
                WmsClient_PT.Initialize();
            }

            if (WmsClient_ST != null)
            {
                Logger.Info("Initialize wms client of secondary trolley...");
                WmsClient_ST.Initialize();
            }

            if (WmsClient_LP != null)
            {
                Logger.Info("Initialize wms client of lashing platform...");
                WmsClient_LP.Initialize();
            }

            if (ConsoleServer_RocControl != null)
            {
                Logger.Info("Initialize console server of roc control...");
                ConsoleServer_RocControl.Initialize();
            }

            if (ConsoleServer_RocView != null)
            {
                Logger.Info("Initialize console server of roc view...");
                ConsoleServer_RocView.Initialize();
            }

            if (ConsoleServer_AcocControl != null)
            {
                Logger.Info("Initialize console server of acoc control...");
                ConsoleServer_AcocControl.Initialize();
            }

            if (ConsoleServer_AcocView != null)
            {
                Logger.Info("Initialize console server of acoc view...");
                ConsoleServer_AcocView.Initialize();
            }

            if (VmsServer_Lros != null)
            {
                Logger.Info("Initialize vms server of lros ...");
                VmsServer_Lros.Initialize();
            }

            if (VmsServer_Cabin != null)
            {
                Logger.Info("Initialize vms server of cabin ...");
                VmsServer_Cabin.Initialize();
            }

            if (TdspServer != null)
            {
                Logger.Info("Initialize tdsp server...");
                TdspServer.Initialize();
            }

            if (RmsServer != null)
            {
                Logger.Info("Initialize rms server...");
                RmsServer.Initialize();
            }

            if (CnrsClient != null)
            {
                Logger.Info("Initialize cnrs client ...");
                CnrsClient.Initialize();
            }

            if (AudioClient != null)
            {
                Logger.Info("Initialize audio client...");
                AudioClient.Initialize();
            }

            if (DcClient != null)
            {
                Logger.Info("Initialize datacenter client...");
                DcClient.Initialize();
            }
        }

        /// <summary>
        /// Calls StartAsync on each non-null item without awaiting it, so the starts run
        /// concurrently. Failures inside the returned tasks are not observed here.
        /// </summary>
        private void StartContextItems()
        {
            if (AccsClient_Qcms != null)
            {
                Logger.Info("Star accs client of qcms...");
                AccsClient_Qcms.StartAsync();
            }

            if (AccsClient_Cmsh != null)
            {
                Logger.Info("Start accs client of cmsh...");
                AccsClient_Cmsh.StartAsync();
            }

            if (AccsClient_Cmsl != null)
            {
                Logger.Info("Start accs client of cmsl...");
                AccsClient_Cmsl.StartAsync();
            }

            if (AccsClient_Console != null)
            {
                Logger.Info("Start accs client of console...");
                AccsClient_Console.StartAsync();
            }

            if (AccsClient_Wstui != null)
            {
                Logger.Info("Start accs client of wstui...");
                AccsClient_Wstui.StartAsync();
            }

            if (AntiClient != null)
            {
                Logger.Info("Start anticollision client...");
                AntiClient.StartAsync();
            }

            if (AntiServer != null)
            {
                Logger.Info("Start anticollision server...");
                AntiServer.StartAsync();
            }

            if (WmsClient_PT != null)
            {
                Logger.Info("Star wms client of primary trolley...");
                WmsClient_PT.StartAsync();
            }

            if (WmsClient_ST != null)
            {
                Logger.Info("Star wms client of secondary trolley...");
                WmsClient_ST.StartAsync();
            }

            if (WmsClient_LP != null)
            {
                Logger.Info("Star wms client of lashing platform...");
                WmsClient_LP.StartAsync();
            }

            if (VmsServer_Lros != null)
            {
                Logger.Info("Start vms server of lros ...");
                VmsServer_Lros.StartAsync();
            }

            if (VmsServer_Cabin != null)
            {
                Logger.Info("Start vms server of cabin ...");
                VmsServer_Cabin.StartAsync();
            }

            if (TdspServer != null)
            {
                Logger.Info("Start tdsp server...");
                TdspServer.StartAsync();
            }

            if (RmsServer != null)
            {
                Logger.Info("Start rms server...");
                RmsServer.StartAsync();
            }

            if (CnrsClient != null)
            {
                Logger.Info("Star cnrs client ...");
                CnrsClient.StartAsync();
            }

            if (AudioClient != null)
            {
                Logger.Info("Start audio client...");
                AudioClient.StartAsync();
            }

            if (DcClient != null)
            {
                Logger.Info("Start datacenter client...");
                DcClient.StartAsync();
            }
        }

        /// <summary>
        /// Begins every stop at once, then waits for all of them together. Total shutdown time is
        /// therefore bounded by a single 8000 ms wait, not by the sum of the items' stop times.
        /// </summary>
        private void StopContextItems()
        {
            // Collects the stop tasks so that one WaitAll covers all of them.
            List<Task> task_list = new List<Task>();

            // The anticollision items and console servers begin stopping first and the rest
            // follow. Because all the tasks then run together, this order only decides when each
            // stop starts.
            if (AntiClient != null)
            {
                Logger.Info("Stop anticollision client...");
                task_list.Add(AntiClient.StopAsync());
            }

            if (AntiServer != null)
            {
                Logger.Info("Stop anticollision server...");
                task_list.Add(AntiServer.StopAsync());
            }

            if (ConsoleServer_RocControl != null)
            {
                Logger.Info("Stop console server of roc control ...");
                task_list.Add(ConsoleServer_RocControl.StopAsync());
            }

            if (ConsoleServer_RocView != null)
            {
                Logger.Info("Stop console server of roc view ...");
                task_list.Add(ConsoleServer_RocView.StopAsync());
            }

            if (ConsoleServer_AcocControl != null)
            {
                Logger.Info("Stop console server of acoc control ...");
                task_list.Add(ConsoleServer_AcocControl.StopAsync());
            }

            if (ConsoleServer_AcocView != null)
            {
                Logger.Info("Stop console server of acoc view ...");
                task_list.Add(ConsoleServer_AcocView.StopAsync());
            }

            if (AccsClient_Qcms != null)
            {
                Logger.Info("Stop accs client of qcms...");
                task_list.Add(AccsClient_Qcms.StopAsync());
            }

            if (AccsClient_Cmsh != null)
            {
                Logger.Info("Stop accs client of cmsh...");
                task_list.Add(AccsClient_Cmsh.StopAsync());
            }

            if (AccsClient_Cmsl != null)
            {
                Logger.Info("Stop accs client of cmsl...");
                task_list.Add(AccsClient_Cmsl.StopAsync());
            }

            if (AccsClient_Console != null)
            {
                Logger.Info("Stop accs client of console...");
                task_list.Add(AccsClient_Console.StopAsync());
            }

            if (AccsClient_Wstui != null)
            {
                Logger.Info("Stop accs client of wstui...");
                task_list.Add(AccsClient_Wstui.StopAsync());
            }

            if (WmsClient_PT != null)
            {
                Logger.Info("Stop wms client of primary trolley...");
                task_list.Add(WmsClient_PT.StopAsync());
            }

            if (WmsClient_ST != null)
            {
                Logger.Info("Stop wms client of secondary trolley...");
                task_list.Add(WmsClient_ST.StopAsync());
            }

            if (WmsClient_LP != null)
            {
                Logger.Info("Stop wms client of lashing platform...");
                task_list.Add(WmsClient_LP.StopAsync());
            }

            if (VmsServer_Lros != null)
            {
                Logger.Info("Stop vms server of lros ...");
                task_list.Add(VmsServer_Lros.StopAsync());
            }

            if (VmsServer_Cabin != null)
            {
                Logger.Info("Stop vms server of cabin ...");
                task_list.Add(VmsServer_Cabin.StopAsync());
            }

            if (TdspServer != null)
            {
                Logger.Info("Stop tdsp server...");
                task_list.Add(TdspServer.StopAsync());
            }

            if (RmsServer != null)
            {
                Logger.Info("Stop rms server...");
                task_list.Add(RmsServer.StopAsync());
            }

            if (CnrsClient != null)
            {
                Logger.Info("Stop cnrs client...");
                task_list.Add(CnrsClient.StopAsync());
            }

            if (AudioClient != null)
            {
                Logger.Info("Stop audio client...");
                task_list.Add(AudioClient.StopAsync());
            }

            if (DcClient != null)
            {
                Logger.Info("Stop datacenter client...");
                task_list.Add(DcClient.StopAsync());
            }

            try
            {
                // With a timeout, Task.WaitAll returns false if any task is still running after
                // 8000 ms; nothing is logged in that case and Stop goes on. If any task faulted or
                // was cancelled, it throws an AggregateException, which the catch below handles.
                if (Task.WaitAll(task_list.ToArray(), 8000))
                {
                    Logger.Info("Context items stoped...");
                }
            }
            catch (Exception ex)
            {
                // Logged at debug level and not rethrown, so Stop still reaches its final log
                // call.
                Logger.Debug("Context items stop fail.", ex);
            }

        }

        /// <summary>
        /// One pass of per-item periodic work, run on the loop thread in declaration order. If one
        /// item's FrameMove throws, the items after it are skipped for this pass only, because
        /// WorkThread catches the exception and the next pass starts from the first item again.
        /// </summary>
        private void FrameMoveContextItems()
        {
            if (AccsClient_Qcms != null)
            {
                AccsClient_Qcms.FrameMove();
            }

            if (AccsClient_Cmsh != null)
            {
                AccsClient_Cmsh.FrameMove();
            }

            if (AccsClient_Cmsl != null)
            {
                AccsClient_Cmsl.FrameMove();
            }

            if (AccsClient_Console != null)
            {
                AccsClient_Console.FrameMove();
            }

            if (AccsClient_Wstui != null)
            {
                AccsClient_Wstui.FrameMove();
            }

            if (AntiClient != null)
            {
                AntiClient.FrameMove();
            }

            if (AntiServer != null)
            {
                AntiServer.FrameMove();
            }

            if (WmsClient_PT != null)
            {
                WmsClient_PT.FrameMove();
            }

            if (WmsClient_ST != null)
            {
                WmsClient_ST.FrameMove();
            }

            if (WmsClient_LP != null)
            {
                WmsClient_LP.FrameMove();
            }

            if (ConsoleServer_RocControl != null)
            {
                ConsoleServer_RocControl.FrameMove();
            }

            if (ConsoleServer_RocView != null)
            {
                ConsoleServer_RocView.FrameMove();
            }

            if (ConsoleServer_AcocControl != null)
            {
                ConsoleServer_AcocControl.FrameMove();
            }

            if (ConsoleServer_AcocView != null)
            {
                ConsoleServer_AcocView.FrameMove();
            }

            if (VmsServer_Lros != null)
            {
                VmsServer_Lros.FrameMove();
            }

            if (VmsServer_Cabin != null)
            {
                VmsServer_Cabin.FrameMove();
            }

            if (TdspServer != null)
            {
                TdspServer.FrameMove();
            }

            if (RmsServer != null)
            {
                RmsServer.FrameMove();
            }

            if (CnrsClient != null)
            {
                CnrsClient.FrameMove();
            }

            if (AudioClient != null)
            {
                AudioClient.FrameMove();
            }

            if (DcClient != null)
            {
                DcClient.FrameMove();
            }
        }

        /// <summary>
        /// Publishes the status payload at most once per FrameMoveInterval milliseconds, and only
        /// while DcClient exists and is connected. Example: with ThreadInterval at 100 and
        /// FrameMoveInterval at 1000, about every tenth pass publishes. m_MonitorTime moves only on
        /// a publish, so after a long disconnection the first pass after reconnecting publishes at
        /// once.
        /// </summary>
        private void MonitorStatus()
        {
            if (DcClient == null)
            {
                return;
            }

            if (!DcClient.IsConnected())
            {
                return;
            }

            TimeSpan elapsed = DateTime.Now - m_MonitorTime;
            if (elapsed.TotalMilliseconds < GlobalSettings.AppSettings.FrameMoveInterval)
            {
                return;
            }

            // The payload is rebuilt just before it is sent, so the published bytes show the
            // connection states as of this pass.
            UpdateAlarmStatus();
            DcClient.PublishStatus(m_AlarmStatus);

            // Stamped after the publish, so the interval is measured from one publish to the next.
            m_MonitorTime = DateTime.Now;
        }

        /// <summary>
        /// Writes one byte per item's connection state into bytes 40 to 46 through
        /// MiscUtils.ToNetworkState. Several items share a byte: byte 40 is written for Qcms, then
        /// Cmsh, then Console. When more than one of them is present, the check that comes later in
        /// this method decides the byte.
        /// </summary>
        private void UpdateAlarmStatus()
        {
            if (AccsClient_Qcms != null)
            {
                m_AlarmStatus[40] = MiscUtils.ToNetworkState(AccsClient_Qcms.IsConnected());
            }

            if (WmsClient_PT != null)
            {
                m_AlarmStatus[41] = MiscUtils.ToNetworkState(WmsClient_PT.IsConnected());
            }

            if (WmsClient_ST != null)
            {
                m_AlarmStatus[42] = MiscUtils.ToNetworkState(WmsClient_ST.IsConnected());
            }

            if (WmsClient_LP != null)
            {
                m_AlarmStatus[43] = MiscUtils.ToNetworkState(WmsClient_LP.IsConnected());
            }

            if (CnrsClient != null)
            {
                m_AlarmStatus[44] = MiscUtils.ToNetworkState(CnrsClient.IsConnected());
            }

            if (AccsClient_Cmsh != null)
            {
                m_AlarmStatus[40] = MiscUtils.ToNetworkState(AccsClient_Cmsh.IsConnected());
            }

            if (AccsClient_Cmsl != null)
            {
                m_AlarmStatus[41] = MiscUtils.ToNetworkState(AccsClient_Cmsl.IsConnected());
            }

            if (AccsClient_Wstui != null)
            {
                m_AlarmStatus[42] = MiscUtils.ToNetworkState(AccsClient_Wstui.IsConnected());
            }

            if (VmsServer_Lros != null)
            {
                // Servers use the two-argument form: whether listening has started, and 1 if a
                // client is connected, otherwise 0.
                m_AlarmStatus[43] = MiscUtils.ToNetworkState(VmsServer_Lros.IsServerStarted(), VmsServer_Lros.IsClientConnected() ? 1 : 0);
            }

            if (VmsServer_Cabin != null)
            {
                m_AlarmStatus[44] = MiscUtils.ToNetworkState(VmsServer_Cabin.IsServerStarted(), VmsServer_Cabin.IsClientConnected() ? 1 : 0);
            }

            if (TdspServer != null)
            {
                m_AlarmStatus[45] = MiscUtils.ToNetworkState(TdspServer.IsServerStarted(), TdspServer.IsClientConnected() ? 1 : 0);
            }

            if (RmsServer != null)
            {
                m_AlarmStatus[46] = MiscUtils.ToNetworkState(RmsServer.IsServerStarted(), RmsServer.IsClientConnected() ? 1 : 0);
            }

            // The console-related group reuses bytes 40 to 44, the same bytes written above.
            if (AccsClient_Console != null)
            {
                m_AlarmStatus[40] = MiscUtils.ToNetworkState(AccsClient_Console.IsConnected());
            }

            if (ConsoleServer_RocControl != null)
            {
                m_AlarmStatus[41] = MiscUtils.ToNetworkState(ConsoleServer_RocControl.IsServerStarted(), ConsoleServer_RocControl.IsClientConnected() ? 1 : 0);
            }

            if (ConsoleServer_RocView != null)
            {
                m_AlarmStatus[42] = MiscUtils.ToNetworkState(ConsoleServer_RocView.IsServerStarted(), ConsoleServer_RocView.IsClientConnected() ? 1 : 0);
            }

            if (ConsoleServer_AcocControl != null)
            {
                m_AlarmStatus[43] = MiscUtils.ToNetworkState(ConsoleServer_AcocControl.IsServerStarted(), ConsoleServer_AcocControl.IsClientConnected() ? 1 : 0);
            }

            if (ConsoleServer_AcocView != null)
            {
                m_AlarmStatus[44] = MiscUtils.ToNetworkState(ConsoleServer_AcocView.IsServerStarted(), ConsoleServer_AcocView.IsClientConnected() ? 1 : 0);
            }
        }

        /// <summary>
        /// Returns early if the loop is already running, so a second call does not create another
        /// thread.
        /// </summary>
        private void StartThread()
        {
            if (ThreadRunning)
            {
                return;
            }

            ThreadRunning = true;
            // A background thread, so it does not keep the process alive if Stop is never called.
            m_Thread = new Thread(WorkThread)
            {
                IsBackground = true,
                Priority = ThreadPriority.Normal
            };

            m_Thread.Start();
            Logger.Info("Context frame move thread started.");
        }

        /// <summary>
        /// Clears ThreadRunning first, so the loop would leave at its next check even without the
        /// abort. Any exception from Abort or Join is logged at debug level, and the finally block
        /// clears m_Thread in every case.
        /// </summary>
        private void StopThread()
        {
            if (!ThreadRunning)
            {
                return;
            }

            ThreadRunning = false;
            try
            {
                if (m_Thread != null)
                {
                    m_Thread.Abort();
                    // Join has no timeout, so Stop blocks here until the thread has ended.
                    m_Thread.Join();
                }
            }
            catch (Exception ex)
            {
                Logger.Debug("Stop context thread fail.", ex);
            }
            finally
            {
                // Cleared in every case, so a later StartThread creates a new thread rather than
                // reusing this one.
                m_Thread = null;
                Logger.Info("Context frame move thread stopped.");
            }
        }

        /// <summary>
        /// Each pass runs FrameMove and status monitoring, then waits, then bumps the heartbeat.
        /// Exceptions from a pass are logged as warnings and the loop goes on, so one failing item
        /// does not end the thread.
        /// </summary>
        private void WorkThread()
        {
            // Checked once per pass, so after StopThread clears the flag the loop ends at the next
            // check.
            while (ThreadRunning)
            {
                try
                {
                    FrameMoveContextItems();
                    MonitorStatus();
                }
                catch (Exception ex)
                {
                    Logger.Warn("Context thread fail.", ex);
                }

                m_ThreadWait.WaitOne(ThreadInterval);

                ThreadHeartBeat++;
            }
        }

        #endregion Private Methods

        #region ContextApi

        /// <summary>
        /// Starts the first non-null item whose Name equals context_name in an exact,
        /// case-sensitive ordinal match, checking items in a fixed order. A client is started only
        /// when it is not connected and a server only when it has not started, so a repeat request
        /// does nothing. The start is not awaited, so the call returns before the item is up.
        /// </summary>
        public void StartContextItem(string user, string context_name)
        {
            Logger.Info($"User {user} try start context item of {context_name}...");

            // ROC

            if (AccsClient_Qcms != null && string.Equals(context_name, AccsClient_Qcms.Name))
            {
                if (!AccsClient_Qcms.IsConnected())
                {
                    AccsClient_Qcms.StartAsync();
                }
                return;
            }

            // ACOC

            if (AccsClient_Cmsh != null && string.Equals(context_name, AccsClient_Cmsh.Name))
            {
                if (!AccsClient_Cmsh.IsConnected())
                {
                    AccsClient_Cmsh.StartAsync();
                }
                return;
            }

            if (AccsClient_Cmsl != null && string.Equals(context_name, AccsClient_Cmsl.Name))
            {
                if (!AccsClient_Cmsl.IsConnected())
                {
                    AccsClient_Cmsl.StartAsync();
                }
                return;
            }

            // Common

            if (AccsClient_Console != null && string.Equals(context_name, AccsClient_Console.Name))
            {
                if (!AccsClient_Console.IsConnected())
                {
                    AccsClient_Console.StartAsync();
                }
                return;
            }

            if (AccsClient_Wstui != null && string.Equals(context_name, AccsClient_Wstui.Name))
            {
                if (!AccsClient_Wstui.IsConnected())
                {
                    AccsClient_Wstui.StartAsync();
                }
                return;
            }

            if (AntiClient != null && string.Equals(context_name, AntiClient.Name))
            {
                if (!AntiClient.IsConnected())
                {
                    AntiClient.StartAsync();
                }
                return;
            }

            if (AntiServer != null && string.Equals(context_name, AntiServer.Name))
            {
                if (!AntiServer.IsServerStarted())
                {
                    AntiServer.StartAsync();
                }
                return;
            }

            if (WmsClient_PT != null && string.Equals(context_name, WmsClient_PT.Name))
            {
                if (!WmsClient_PT.IsConnected())
                {
                    WmsClient_PT.StartAsync();
                }
                return;
            }

            if (WmsClient_ST != null && string.Equals(context_name, WmsClient_ST.Name))
            {
                if (!WmsClient_ST.IsConnected())
                {
                    WmsClient_ST.StartAsync();
                }
                return;
            }

            if (WmsClient_LP != null && string.Equals(context_name, WmsClient_LP.Name))
            {
                if (!WmsClient_LP.IsConnected())
                {
                    WmsClient_LP.StartAsync();
                }
                return;
            }

            if (ConsoleServer_RocControl != null && string.Equals(context_name, ConsoleServer_RocControl.Name))
            {
                if (!ConsoleServer_RocControl.IsServerStarted())
                {
                    ConsoleServer_RocControl.StartAsync();
                }
                return;
            }

            if (ConsoleServer_RocView != null && string.Equals(context_name, ConsoleServer_RocView.Name))
            {
                if (!ConsoleServer_RocView.IsServerStarted())
                {
                    ConsoleServer_RocView.StartAsync();
                }
                return;
            }

            if (ConsoleServer_AcocControl != null && string.Equals(context_name, ConsoleServer_AcocControl.Name))
            {
                if (!ConsoleServer_AcocControl.IsServerStarted())
                {
                    ConsoleServer_AcocControl.StartAsync();
                }
                return;
            }

            if (ConsoleServer_AcocView != null && string.Equals(context_name, ConsoleServer_AcocView.Name))
            {
                if (!ConsoleServer_AcocView.IsServerStarted())
                {
                    ConsoleServer_AcocView.StartAsync();
                }
                return;
            }

            if (VmsServer_Lros != null && string.Equals(context_name, VmsServer_Lros.Name))
            {
                if (!VmsServer_Lros.IsServerStarted())
                {
                    VmsServer_Lros.StartAsync();
                }
                return;
            }

            if (VmsServer_Cabin != null && string.Equals(context_name, VmsServer_Cabin.Name))
            {
                if (!VmsServer_Cabin.IsServerStarted())
                {
                    VmsServer_Cabin.StartAsync();
                }
                return;
            }

            if (TdspServer != null && string.Equals(context_name, TdspServer.Name))
            {
                if (!TdspServer.IsServerStarted())
                {
                    TdspServer.StartAsync();
                }
                return;
            }

            if (RmsServer != null && string.Equals(context_name, RmsServer.Name))
            {
                if (!RmsServer.IsServerStarted())
                {
                    RmsServer.StartAsync();
                }
                return;
            }

            if (CnrsClient != null && string.Equals(context_name, CnrsClient.Name))
            {
                if (!CnrsClient.IsConnected())
                {
                    CnrsClient.StartAsync();
                }
                return;
            }

            if (AudioClient != null && string.Equals(context_name, AudioClient.Name))
            {
                AudioClient.StartAsync(); //多次发起不会导致异常 总是应响
                return;
            }

            if (DcClient != null && string.Equals(context_name, DcClient.Name))
            {
                if (!DcClient.IsConnected())
                {
                    DcClient.StartAsync();
                }
                return;
            }

            // Reached only when no non-null item's Name matched. The message includes the name
            // that was requested.
            throw new Exception($"Unknown context item name of {context_name}.");
        }

        /// <summary>
        /// Uses the same first-match lookup by name as StartContextItem, but calls stop without
        /// checking the item's state or awaiting the returned task. Console servers get
        /// StopListeningAsync in place of StopAsync. An unmatched name throws.
        /// </summary>
        public void StopContextItem(string user, string context_name)
        {
            Logger.Info($"User {user} try stop context item of {context_name}...");

            // ROC

            if (AccsClient_Qcms != null && string.Equals(context_name, AccsClient_Qcms.Name))
            {
                AccsClient_Qcms.StopAsync();
                return;
            }

            // ACOC

            if (AccsClient_Cmsh != null && string.Equals(context_name, AccsClient_Cmsh.Name))
            {
                AccsClient_Cmsh.StopAsync();
                return;
            }

            if (AccsClient_Cmsl != null && string.Equals(context_name, AccsClient_Cmsl.Name))
            {
                AccsClient_Cmsl.StopAsync();
                return;
            }

            // Common

            if (AccsClient_Console != null && string.Equals(context_name, AccsClient_Console.Name))
            {
                AccsClient_Console.StopAsync();
                return;
            }

            if (AccsClient_Wstui != null && string.Equals(context_name, AccsClient_Wstui.Name))
            {
                AccsClient_Wstui.StopAsync();
                return;
            }

            if (AntiClient != null && string.Equals(context_name, AntiClient.Name))
            {
                AntiClient.StopAsync();
                return;
            }

            if (AntiServer != null && string.Equals(context_name, AntiServer.Name))
            {
                AntiServer.StopAsync();
                return;
            }

            if (WmsClient_PT != null && string.Equals(context_name, WmsClient_PT.Name))
            {
                WmsClient_PT.StopAsync();
                return;
            }

            if (WmsClient_ST != null && string.Equals(context_name, WmsClient_ST.Name))
            {
                WmsClient_ST.StopAsync();
                return;
            }

            if (WmsClient_LP != null && string.Equals(context_name, WmsClient_LP.Name))
            {
                WmsClient_LP.StopAsync();
                return;
            }

            if (ConsoleServer_RocControl != null && string.Equals(context_name, ConsoleServer_RocControl.Name))
            {
                ConsoleServer_RocControl.StopListeningAsync();
                return;
            }

            if (ConsoleServer_RocView != null && string.Equals(context_name, ConsoleServer_RocView.Name))
            {
                ConsoleServer_RocView.StopListeningAsync();
                return;
            }

            if (ConsoleServer_AcocControl != null && string.Equals(context_name, ConsoleServer_AcocControl.Name))
            {
                ConsoleServer_AcocControl.StopListeningAsync();
                return;
            }

            if (ConsoleServer_AcocView != null && string.Equals(context_name, ConsoleServer_AcocView.Name))
            {
                ConsoleServer_AcocView.StopListeningAsync();
                return;
            }

            if (VmsServer_Lros != null && string.Equals(context_name, VmsServer_Lros.Name))
            {
                VmsServer_Lros.StopAsync();
                return;
            }

            if (VmsServer_Cabin != null && string.Equals(context_name, VmsServer_Cabin.Name))
            {
                VmsServer_Cabin.StopAsync();
                return;
            }

            if (TdspServer != null && string.Equals(context_name, TdspServer.Name))
            {
                TdspServer.StopAsync();
                return;
            }

            if (RmsServer != null && string.Equals(context_name, RmsServer.Name))
            {
                RmsServer.StopAsync();
                return;
            }

            if (CnrsClient != null && string.Equals(context_name, CnrsClient.Name))
            {
                CnrsClient.StopAsync();
                return;
            }

            if (AudioClient != null && string.Equals(context_name, AudioClient.Name))
            {
                AudioClient.StopAsync();
                return;
            }

            if (DcClient != null && string.Equals(context_name, DcClient.Name))
            {
                DcClient.StopAsync();
                return;
            }

            throw new Exception($"Unknown context item name of {context_name}.");
        }

        /// <summary>
        /// Passes the call straight to CiuLogManager.LoggerTest; this method does not log the user
        /// itself.
        /// </summary>
        public string LoggerTest(string user, string logger_name)
        {
            return CiuLogManager.LoggerTest(user, logger_name);
        }

        /// <summary>
        /// Hex-dumps all 60 bytes as the loop thread last wrote them. Until the first publish has
        /// rebuilt the array, only the version bytes 56 to 59 can be non-zero.
        /// </summary>
        public string GetAlarmStatus(string user)
        {
            Logger.Info($"User {user} try get alarm status...");
            return ByteUtils.HexDump(m_AlarmStatus, 0, m_AlarmStatus.Length);
        }

        /// <summary>
        /// Matches msg_name against fixed message keys, not against item names, and returns that
        /// item's latest message as indented JSON. A missing item and a null message both give an
        /// empty string through the null-conditional call, and an unknown key throws.
        /// </summary>
        public string GetActiveMessage(string user, string msg_name)
        {
            Logger.Info($"User {user} try get message of {msg_name}...");

            if (string.Equals(msg_name, "ACCS_QCMS"))
            {
                AccsMsg accs_msg = AccsClient_Qcms?.GetCraneStatus();
                // An empty string, not the JSON text "null", marks that no data is available.
                return accs_msg == null ? "" : JsonConvert.SerializeObject(accs_msg, Formatting.Indented);
            }

            if (string.Equals(msg_name, "ACCS_CMSH"))
            {
                AccsMsg accs_msg = AccsClient_Cmsh?.GetCraneStatus();
                return accs_msg == null ? "" : JsonConvert.SerializeObject(accs_msg, Formatting.Indented);
            }

            if (string.Equals(msg_name, "ACCS_CMSL"))
            {
                AccsMsg accs_msg = AccsClient_Cmsl?.GetCraneStatus();
                return accs_msg == null ? "" : JsonConvert.SerializeObject(accs_msg, Formatting.Indented);
            }

            if (string.Equals(msg_name, "ACCS_CONSOLE"))
            {
                AccsMsg accs_msg = AccsClient_Console?.GetCraneStatus();
                return accs_msg == null ? "" : JsonConvert.SerializeObject(accs_msg, Formatting.Indented);
            }

            // The anticollision client and server share the AntiMsg type and the GetAntiData
            // getter.
            if (string.Equals(msg_name, "ANTI_CLIENT"))
            {
                AntiMsg anti_msg = AntiClient?.GetAntiData();
                return anti_msg == null ? "" : JsonConvert.SerializeObject(anti_msg, Formatting.Indented);
            }

            if (string.Equals(msg_name, "ANTI_SERVER"))
            {
                AntiMsg anti_msg = AntiServer?.GetAntiData();
                return anti_msg == null ? "" : JsonConvert.SerializeObject(anti_msg, Formatting.Indented);
            }

            // One CNRS client serves three keys through three different getters: CNRS_OS, CNRS_RR
            // and CNRS_QCOS.
            if (string.Equals(msg_name, "CNRS_OS"))
            {
                CnrsMsg cnrs_msg = CnrsClient?.GetCnrsStatus();
                return cnrs_msg == null ? "" : JsonConvert.SerializeObject(cnrs_msg, Formatting.Indented);
            }

            if (string.Equals(msg_name, "CNRS_RR"))
            {
                CnrsMsg cnrs_msg = CnrsClient?.GetCnrsRecognizeResult();
                return cnrs_msg == null ? "" : JsonConvert.SerializeObject(cnrs_msg, Formatting.Indented);
            }

            if (string.Equals(msg_name, "CNRS_QCOS"))
            {
                CnrsMsg cnrs_msg = CnrsClient?.GetCraneStatus();
                return cnrs_msg == null ? "" : JsonConvert.SerializeObject(cnrs_msg, Formatting.Indented);
            }

            // Both ROC keys read from the control console server. The ROC view server has no key
            // in this method, and the ACOC keys below work the same way.
            if (string.Equals(msg_name, "ROC_DQCR"))
            {
                ConsoleMsg console_msg = ConsoleServer_RocControl?.GetControlData(false);
                return console_msg == null ? "" : JsonConvert.SerializeObject(console_msg, Formatting.Indented);
            }

            if (string.Equals(msg_name, "ROC_DQST"))
            {
                ConsoleMsg console_msg = ConsoleServer_RocControl?.GetCraneStatus();
                return console_msg == null ? "" : JsonConvert.SerializeObject(console_msg, Formatting.Indented);
            }

            if (string.Equals(msg_name, "ACOC_DACR"))
            {
                ConsoleMsg console_msg = ConsoleServer_AcocControl?.GetControlData(false);
                return console_msg == null ? "" : JsonConvert.SerializeObject(console_msg, Formatting.Indented);
            }

            if (string.Equals(msg_name, "ACOC_DAST"))
            {
                ConsoleMsg console_msg = ConsoleServer_AcocControl?.GetCraneStatus();
                return console_msg == null ? "" : JsonConvert.SerializeObject(console_msg, Formatting.Indented);
            }

            // TDSP, RMS and both VMS servers each expose two keys: their own data getter and
            // GetCraneStatus.
            if (string.Equals(msg_name, "TDSP_OS"))
            {
                TdspMsg tdsp_msg = TdspServer?.GetTdspData();
                return tdsp_msg == null ? "" : JsonConvert.SerializeObject(tdsp_msg, Formatting.Indented);
            }

            if (string.Equals(msg_name, "TDSP_QCOS"))
            {
                TdspMsg tdsp_msg = TdspServer?.GetCraneStatus();
                return tdsp_msg == null ? "" : JsonConvert.SerializeObject(tdsp_msg, Formatting.Indented);
            }

            if (string.Equals(msg_name, "RMS_OS"))
            {
                RmsMsg rms_msg = RmsServer?.GetRmsData();
                return rms_msg == null ? "" : JsonConvert.SerializeObject(rms_msg, Formatting.Indented);
            }

            if (string.Equals(msg_name, "RMS_QCOS"))
            {
                RmsMsg rms_msg = RmsServer?.GetCraneStatus();
                return rms_msg == null ? "" : JsonConvert.SerializeObject(rms_msg, Formatting.Indented);
            }

            if (string.Equals(msg_name, "VMS_LROS_OS"))
            {
                VmsMsg vms_msg = VmsServer_Lros?.GetVmsData();
                return vms_msg == null ? "" : JsonConvert.SerializeObject(vms_msg, Formatting.Indented);
            }

            if (string.Equals(msg_name, "VMS_LROS_QCOS"))
            {
                VmsMsg vms_msg = VmsServer_Lros?.GetCraneStatus();
                return vms_msg == null ? "" : JsonConvert.SerializeObject(vms_msg, Formatting.Indented);
            }

            if (string.Equals(msg_name, "VMS_CABIN_OS"))
            {
                VmsMsg vms_msg = VmsServer_Cabin?.GetVmsData();
                return vms_msg == null ? "" : JsonConvert.SerializeObject(vms_msg, Formatting.Indented);
            }

            if (string.Equals(msg_name, "VMS_CABIN_QCOS"))
            {
                VmsMsg vms_msg = VmsServer_Cabin?.GetCraneStatus();
                return vms_msg == null ? "" : JsonConvert.SerializeObject(vms_msg, Formatting.Indented);
            }

            throw new Exception($"Unknown message name of {msg_name}.");
        }

        /// <summary>
        /// Builds a dynamic object with one property per non-null item, holding that item's Dumpsys
        /// result, plus the app name and loop heartbeat data, and returns it as indented JSON. An
        /// item that is absent simply has no property. Any exception, from an item or from
        /// serialization, is returned as its text instead of being thrown.
        /// </summary>
        public string Dumpsys(string user)
        {
            Logger.Info($"User {user} try dumysys...");

            try
            {
                // An ExpandoObject allows a property to be added only when its item exists, and
                // Json.NET writes it out like a dictionary of those names.
                dynamic dump_sys = new ExpandoObject();
                dump_sys.AppName = GlobalSettings.AppName;

                if (AccsClient_Qcms != null)
                {
                    dump_sys.ACCS_QCMS = AccsClient_Qcms.Dumpsys();
                }

                if (AccsClient_Cmsh != null)
                {
                    dump_sys.ACCS_CMSH = AccsClient_Cmsh.Dumpsys();
                }

                if (AccsClient_Cmsl != null)
                {
                    dump_sys.ACCS_CMSL = AccsClient_Cmsl.Dumpsys();
                }

                if (AccsClient_Console != null)
                {
                    dump_sys.ACCS_CONSOLE = AccsClient_Console.Dumpsys();
                }

                if (AccsClient_Wstui != null)
                {
                    dump_sys.ACCS_WSTUI = AccsClient_Wstui.Dumpsys();
                }

                if (AntiClient != null)
                {
                    dump_sys.ANTICOLLISION_CLIENT = AntiClient.Dumpsys();
                }

                if (AntiServer != null)
                {
                    dump_sys.ANTICOLLISION_SERVER = AntiServer.Dumpsys();
                }

                if (WmsClient_PT != null)
                {
                    dump_sys.WMS_PRIMARY_TROLLEY = WmsClient_PT.Dumpsys();
                }

                if (WmsClient_ST != null)
                {
                    dump_sys.WMS_SECONDARY_TROLLEY = WmsClient_ST.Dumpsys();
                }

                if (WmsClient_LP != null)
                {
                    dump_sys.WMS_LASHING_PLATFORM = WmsClient_LP.Dumpsys();
                }

                if (ConsoleServer_RocControl != null)
                {
                    dump_sys.ROC_CONTROL = ConsoleServer_RocControl.Dumpsys();
                }

                if (ConsoleServer_RocView != null)
                {
                    dump_sys.ROC_VIEW = ConsoleServer_RocView.Dumpsys();
                }

                if (ConsoleServer_AcocControl != null)
                {
                    dump_sys.ACOC_CONTROL = ConsoleServer_AcocControl.Dumpsys();
                }

                if (ConsoleServer_AcocView != null)
                {
                    dump_sys.ACOC_VIEW = ConsoleServer_AcocView.Dumpsys();
                }

                if (VmsServer_Lros != null)
                {
                    dump_sys.VMS_LORS = VmsServer_Lros.Dumpsys();
                }

                if (VmsServer_Cabin != null)
                {
                    dump_sys.VMS_CABIN = VmsServer_Cabin.Dumpsys();
                }

                if (TdspServer != null)
                {
                    dump_sys.TDSP = TdspServer.Dumpsys();
                }

                if (RmsServer != null)
                {
                    dump_sys.RMS = RmsServer.Dumpsys();
                }

                if (CnrsClient != null)
                {
                    dump_sys.CNRS = CnrsClient.Dumpsys();
                }

                if (AudioClient != null)
                {
                    dump_sys.AudioClient = AudioClient.Dumpsys();
                }

                if (DcClient != null)
                {
                    dump_sys.CMS = DcClient.Dumpsys();
                }

                // Heartbeat and last publish time let a reader compare two dumps to see whether
                // the loop and status publishing are still moving.
                dump_sys.ThreadMonitor = ThreadHeartBeat;
                dump_sys.ThreadMonitorTime = m_MonitorTime;

                return JsonConvert.SerializeObject(dump_sys, Formatting.Indented);
            }
            catch (Exception ex)
            {
                return ex.ToString();
            }
        }

        #endregion ContextApi
    }
}
