/*
 * Exercises BaseContext through a TestContext wired with a WMS client, a VMS server, a console
 * server and a data centre link, each recording its life-cycle calls in one shared list so a test
 * can check which links an operation touches and in what order. Tests set link states through
 * public fields, then poll with WaitFor until the context's thread reacts, seen through heartbeats
 * or the status blocks the data centre link keeps.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DRAVEVIA.CIU.Base;
using DRAVEVIA.CIU.Common;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DRAVEVIA.CIU.Tests
{
    /// <summary>
    /// One class, so the tests that change the static GlobalSettings run one after another.
    /// </summary>
    public class BaseContextTests : IDisposable
    {
        private readonly TestContext m_Context = new TestContext();
        private readonly TestWms m_Wms;
        private readonly TestVms m_Vms;
        private readonly TestConsole m_Console;
        private readonly TestDc m_Dc;

        public BaseContextTests()
        {
            // A fresh AppSettings per test, since xUnit builds a new instance for each, so a flag
            // or interval one test changes does not reach the next.
            GlobalSettings.AppSettings = new AppSettings { FrameMoveInterval = 50 };
            m_Wms = new TestWms("WMS_ST", m_Context.Calls);
            m_Vms = new TestVms("VMS_LROS", m_Context.Calls);
            m_Console = new TestConsole("ROC_CONTROL", m_Context.Calls);
            m_Dc = new TestDc("CMS", m_Context.Calls);
            // Runs inside TestContext.BuildContextItems and fills only four link slots; the rest
            // stay unset, which the unknown-name and Dumpsys checks count on.
            m_Context.Build = ctx =>
            {
                ctx.WmsClient_ST = m_Wms;
                ctx.ConsoleServer_RocControl = m_Console;
                ctx.VmsServer_Lros = m_Vms;
                ctx.DcClient = m_Dc;
            };
        }

        public void Dispose()
        {
            // Only a running thread is stopped, since several tests never call Start and one stops
            // the context itself.
            if (m_Context.ThreadRunning)
            {
                m_Context.Stop();
            }
        }

        private static void WaitFor(Func<bool> condition)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                // Fails the test after 5 s rather than hanging.
                Assert.True(watch.ElapsedMilliseconds < 5000, "condition not met within 5 s");
                Thread.Sleep(10);
            }
        }

        private int PublishCount()
        {
            // Same lock object TestDc.PublishStatus takes, so the count is not read mid-append
            // from the context's thread.
            lock (m_Dc.Published)
            {
                return m_Dc.Published.Count;
            }
        }

        private byte[] Block(int index)
        {
            lock (m_Dc.Published)
            {
                // A negative index counts from the end: -1 is the newest block.
                return m_Dc.Published[index < 0 ? m_Dc.Published.Count + index : index];
            }
        }

        private static string SysLog()
        {
            return File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs", "Sys.log"));
        }

        [Fact]
        public void Initialize_StampsVersionAndInitialisesPresentLinksInOrderOnce()
        {
            // Deleted first so that its existence afterwards shows Initialize made it.
            string cache = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Cache");
            if (Directory.Exists(cache))
            {
                Directory.Delete(cache, true);
            }
            GlobalSettings.AppSettings.EnableInternalLogger = true;

            m_Context.Initialize();

            // Initialize reaches each set link once, in this order.
            Assert.Equal(new[] { "WMS_ST:Initialize", "ROC_CONTROL:Initialize", "VMS_LROS:Initialize", "CMS:Initialize" }, m_Context.Calls);
            Assert.True(m_Context.InternalLoggerEnabled);
            Assert.True(Directory.Exists(cache));
            Version version = typeof(BaseContext).Assembly.GetName().Version;
            string expected = string.Join(" ", new[] { version.Major, version.Minor, version.Build, version.Revision }.Select(part => ((byte)part).ToString("X2")));
            Assert.EndsWith(expected, m_Context.GetAlarmStatus("tester"));

            Exception ex = Assert.Throws<Exception>(() => m_Context.Initialize());
            Assert.Equal("Context already initialized.", ex.Message);
            // Still 4: the rejected second Initialize touched no link.
            Assert.Equal(4, m_Context.Calls.Count);
        }

        [Fact]
        public void Start_StartsLinksButConsoleServersAndRunsFrameMove()
        {
            GlobalSettings.AppName = "ciu-start-test";
            m_Context.Initialize();
            m_Context.Calls.Clear();

            m_Context.Start();

            // The console server ROC_CONTROL gets no Start call here.
            Assert.Equal(new[] { "WMS_ST:Start", "VMS_LROS:Start", "CMS:Start" }, m_Context.Calls);
            Assert.True(m_Context.ThreadRunning);
            // Two frames and two heartbeats show the thread is looping and calling the links'
            // FrameMove.
            WaitFor(() => m_Wms.Frames >= 2 && m_Context.ThreadHeartBeat >= 2);
            Assert.Contains("Application ciu-start-test started.", SysLog());
        }

        [Fact]
        public void Publishing_SendsStateBytesEveryIntervalOnlyWhileDataCentreIsConnected()
        {
            GlobalSettings.AppSettings.FrameMoveInterval = 100;
            m_Context.Initialize();
            m_Context.Start();

            WaitFor(() => m_Context.ThreadHeartBeat >= 20);
            // Twenty heartbeats pass with the data centre disconnected and nothing is published.
            Assert.Equal(0, PublishCount());

            m_Dc.Connected = true;
            WaitFor(() => PublishCount() >= 1);
            byte[] first = Block(0);
            Assert.Equal(60, first.Length);
            // Byte 42 follows the WMS client, 1 as Start connected it; byte 43 follows the VMS
            // server, 2 for started with no client, as in MiscUtils.
            Assert.Equal(1, first[42]);
            Assert.Equal(2, first[43]);

            m_Vms.Client = true;
            int count = PublishCount();
            // Two more blocks are awaited because one already being built when Client changed can
            // still arrive after count was read.
            WaitFor(() => PublishCount() >= count + 2);
            Assert.Equal(1, Block(-1)[43]);
            lock (m_Dc.Published)
            {
                // The first two publishes are at least the 100 ms interval apart.
                Assert.True((m_Dc.PublishTimes[1] - m_Dc.PublishTimes[0]).TotalMilliseconds >= 100);
            }

            m_Context.StopContextItem("tester", "VMS_LROS");
            m_Context.StopContextItem("tester", "WMS_ST");
            count = PublishCount();
            WaitFor(() => PublishCount() >= count + 2);
            byte[] last = Block(-1);
            Assert.Equal(0, last[42]);
            // With both links stopped the WMS byte falls to 0 for not connected and the VMS byte
            // to 0 for not started.
            Assert.Equal(0, last[43]);
        }

        [Fact]
        public void Stop_EndsThreadAndWaitsForEveryLinkToStop()
        {
            GlobalSettings.AppName = "ciu-stop-test";
            bool vms_stopped = false;
            // StopTask finishes 300 ms later; seeing vms_stopped true right after Stop shows Stop
            // waited for the link's task.
            m_Vms.StopTask = Task.Delay(300).ContinueWith(task => vms_stopped = true);
            m_Context.Initialize();
            m_Context.Start();
            WaitFor(() => m_Context.ThreadHeartBeat >= 2);
            m_Context.Calls.Clear();

            m_Context.Stop();

            Assert.False(m_Context.ThreadRunning);
            Assert.True(vms_stopped);
            // The console server is stopped first, and with Stop rather than StopListening.
            Assert.Equal(new[] { "ROC_CONTROL:Stop", "WMS_ST:Stop", "VMS_LROS:Stop", "CMS:Stop" }, m_Context.Calls);
            int heartbeat = m_Context.ThreadHeartBeat;
            Thread.Sleep(50);
            // An unchanged heartbeat 50 ms later shows the thread has ended.
            Assert.Equal(heartbeat, m_Context.ThreadHeartBeat);
            Assert.Contains("Application ciu-stop-test closed.", SysLog());
        }

        [Fact]
        public void StartContextItem_StartsOnlyLinksNotConnectedOrStarted()
        {
            m_Context.Initialize();
            m_Wms.Connected = true;

            m_Context.StartContextItem("tester", "WMS_ST");
            m_Context.StartContextItem("tester", "VMS_LROS");
            m_Context.StartContextItem("tester", "ROC_CONTROL");
            m_Context.StartContextItem("tester", "VMS_LROS");

            // Skip(4) drops the Initialize entries; WMS_ST got no Start as it was connected, the
            // second VMS_LROS call none as the server had started, and unlike Start this starts
            // the console server.
            Assert.Equal(new[] { "VMS_LROS:Start", "ROC_CONTROL:Start" }, m_Context.Calls.Skip(4));
            // Names are matched case-sensitively.
            Exception ex = Assert.Throws<Exception>(() => m_Context.StartContextItem("tester", "wms_st"));
            Assert.Equal("Unknown context item name of wms_st.", ex.Message);
        }

        [Fact]
        public void StopContextItem_StopsLinkAndOnlyStopsConsoleListening()
        {
            m_Context.Initialize();
            m_Context.Calls.Clear();

            m_Context.StopContextItem("tester", "WMS_ST");
            m_Context.StopContextItem("tester", "ROC_CONTROL");

            Assert.Equal(new[] { "WMS_ST:Stop", "ROC_CONTROL:StopListening" }, m_Context.Calls);
            Exception ex = Assert.Throws<Exception>(() => m_Context.StopContextItem("tester", "VMS_CABIN"));
            Assert.Equal("Unknown context item name of VMS_CABIN.", ex.Message);
        }

        [Fact]
        public void LoggerTest_WritesToKnownLoggerAndRejectsUnknown()
        {
            m_Context.Initialize();

            // Test is the logger TestContext.BuildContextItems registers.
            string result = m_Context.LoggerTest("alice", "Test");

            string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs", "Test.log");
            Assert.Contains(file, result);
            Assert.Contains("[INFO] Logger test by user alice.", File.ReadAllLines(file).Last());
            Exception ex = Assert.Throws<Exception>(() => m_Context.LoggerTest("alice", "Nobody"));
            Assert.Equal("Unknown logger name of Nobody.", ex.Message);
        }

        [Fact]
        public void GetAlarmStatus_DumpsAllSixtyBytesAsHex()
        {
            m_Context.Initialize();
            m_Dc.Connected = true;
            m_Vms.Client = true;
            m_Context.Start();
            WaitFor(() => PublishCount() >= 1);

            string[] status = m_Context.GetAlarmStatus("tester").Split(' ');

            Assert.Equal(60, status.Length);
            // Every one of the 60 bytes appears as two upper-case hex digits.
            Assert.All(status, part => Assert.Matches("^[0-9A-F]{2}$", part));
            Assert.Equal("01", status[42]);
            // With the data centre and VMS client set before Start, the first block already shows
            // WMS connected and VMS started with a client.
            Assert.Equal("01", status[43]);
            Assert.Equal("00", status[44]);
        }

        [Fact]
        public void GetActiveMessage_SerialisesLinkMessageOrReturnsEmpty()
        {
            m_Context.Initialize();
            m_Vms.Data = new SpeedMsg { Speed = 3 };

            JObject message = JObject.Parse(m_Context.GetActiveMessage("tester", "VMS_LROS_OS"));

            Assert.Equal(3, (int)message["Speed"]);
            Assert.Contains(Environment.NewLine, m_Context.GetActiveMessage("tester", "VMS_LROS_OS"));
            Assert.Equal("", m_Context.GetActiveMessage("tester", "VMS_LROS_QCOS"));
            // Known names with nothing to show, including one for the unset cabin link, give an
            // empty string, while an unknown name throws.
            Assert.Equal("", m_Context.GetActiveMessage("tester", "VMS_CABIN_OS"));
            Exception ex = Assert.Throws<Exception>(() => m_Context.GetActiveMessage("tester", "VMS"));
            Assert.Equal("Unknown message name of VMS.", ex.Message);
        }

        [Fact]
        public void Dumpsys_ListsPresentLinksAndReturnsFailureAsText()
        {
            GlobalSettings.AppName = "ciu-dump-test";
            m_Context.Initialize();

            JObject dump = JObject.Parse(m_Context.Dumpsys("tester"));

            Assert.Equal("ciu-dump-test", (string)dump["AppName"]);
            // Some links appear under keys other than their Name, and the unset cabin link has
            // none.
            Assert.Equal("ok", (string)dump["VMS_LORS"]["State"]);
            Assert.False((bool)dump["WMS_SECONDARY_TROLLEY"]["Connected"]);
            Assert.False((bool)dump["CMS"]["Connected"]);
            Assert.NotNull(dump["ThreadMonitor"]);
            Assert.NotNull(dump["ThreadMonitorTime"]);
            Assert.Null(dump["VMS_CABIN"]);

            m_Vms.Dump = () => throw new InvalidOperationException("dump failed");
            // A link whose Dumpsys throws turns the whole result into the exception text instead
            // of an exception.
            Assert.StartsWith("System.InvalidOperationException: dump failed", m_Context.Dumpsys("tester"));
        }
    }
}
