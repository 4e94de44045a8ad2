/*
 * Test doubles for BaseContextTests: a context that takes its links from a delegate and records
 * calls to its logger switch, and four links whose public fields let a test set connection and
 * server states directly. Every link appends "Name:Action" to one list owned by the context, so a
 * single sequence shows the order in which the context called them. The data centre link keeps a
 * copy of each block and its time under a lock the tests also take.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using DRAVEVIA.CIU.Base;
using DRAVEVIA.CIU.Logging;
using DRAVEVIA.CIU.Message;

namespace DRAVEVIA.CIU.Tests
{
    /// <summary>
    /// A context as a program builds it: the links are handed in before Initialize.
    /// </summary>
    internal class TestContext : BaseContext
    {
        public readonly List<string> Calls = new List<string>();
        /// <summary>
        /// Invoked from BuildContextItems; left null, the context gets no links.
        /// </summary>
        public Action<TestContext> Build;
        public bool InternalLoggerEnabled;

        public TestContext()
        {
            // Set to 10 in the constructor, before any test initialises or starts the context.
            ThreadInterval = 10;
        }

        protected override void BuildContextItems()
        {
            Logger = CiuLogManager.GetLogger("Test");
            Build?.Invoke(this);
        }

        /// <summary>
        /// Records the request instead of enabling a logger, so a test can read the flag.
        /// </summary>
        protected override void EnableInternalLogger()
        {
            InternalLoggerEnabled = true;
        }
    }

    internal class TestWms : BaseWmsClient
    {
        private readonly List<string> m_Calls;
        /// <summary>
        /// Set by StartAsync and StopAsync and by tests directly; IsConnected reports it.
        /// </summary>
        public bool Connected;
        /// <summary>
        /// Counts FrameMove calls made from the context's thread.
        /// </summary>
        public int Frames;

        public TestWms(string name, List<string> calls)
        {
            Name = name;
            m_Calls = calls;
        }

        public override void Initialize() { m_Calls.Add(Name + ":Initialize"); }
        public override Task StartAsync() { m_Calls.Add(Name + ":Start"); Connected = true; return Task.CompletedTask; }
        public override Task StopAsync() { m_Calls.Add(Name + ":Stop"); Connected = false; return Task.CompletedTask; }
        public override void FrameMove() { Frames++; }
        public override object Dumpsys() { return new { Connected }; }
        public override bool IsConnected() { return Connected; }
    }

    internal class SpeedMsg : VmsMsg
    {
        public int Speed { get; set; }
    }

    internal class TestVms : BaseVmsServer
    {
        private readonly List<string> m_Calls;
        public bool Started;
        public bool Client;
        public VmsMsg Data;
        /// <summary>
        /// Replaceable so a test can make Dumpsys throw.
        /// </summary>
        public Func<object> Dump = () => new { State = "ok" };
        /// <summary>
        /// Returned by StopAsync, so a test can give the stop a task that finishes later.
        /// </summary>
        public Task StopTask = Task.CompletedTask;

        public TestVms(string name, List<string> calls)
        {
            Name = name;
            m_Calls = calls;
        }

        public override void Initialize() { m_Calls.Add(Name + ":Initialize"); }
        public override Task StartAsync() { m_Calls.Add(Name + ":Start"); Started = true; return Task.CompletedTask; }
        /// <summary>
        /// Started is cleared before StopTask finishes, so IsServerStarted reads false at once.
        /// </summary>
        public override Task StopAsync() { m_Calls.Add(Name + ":Stop"); Started = false; return StopTask; }
        public override void FrameMove() { }
        public override object Dumpsys() { return Dump(); }
        public override bool IsServerStarted() { return Started; }
        public override bool IsClientConnected() { return Client; }
        public override VmsMsg GetVmsData() { return Data; }
        public override VmsMsg GetCraneStatus() { return null; }
    }

    /// <summary>
    /// Start and Stop are recorded apart from StartListening and StopListening so tests can tell
    /// which the context used; it always reports not started and no client.
    /// </summary>
    internal class TestConsole : BaseConsoleServer
    {
        private readonly List<string> m_Calls;

        public TestConsole(string name, List<string> calls)
        {
            Name = name;
            m_Calls = calls;
        }

        public override void Initialize() { m_Calls.Add(Name + ":Initialize"); }
        public override Task StartAsync() { m_Calls.Add(Name + ":Start"); return Task.CompletedTask; }
        public override Task StopAsync() { m_Calls.Add(Name + ":Stop"); return Task.CompletedTask; }
        public override void FrameMove() { }
        public override object Dumpsys() { return null; }
        public override bool IsServerStarted() { return false; }
        public override bool IsClientConnected() { return false; }
        public override void StartListeningAsync() { m_Calls.Add(Name + ":StartListening"); }
        public override void StopListeningAsync() { m_Calls.Add(Name + ":StopListening"); }
        public override string GetConsoleId() { return Name; }
        public override byte GetPortState() { return 0; }
        public override ConsoleMsg GetControlData(bool reset) { return null; }
        public override ConsoleMsg GetCraneStatus() { return null; }
    }

    internal class TestDc : BaseDcClient
    {
        private readonly List<string> m_Calls;
        public bool Connected;
        /// <summary>
        /// Also the lock object for both lists, shared with the tests' readers.
        /// </summary>
        public readonly List<byte[]> Published = new List<byte[]>();
        public readonly List<DateTime> PublishTimes = new List<DateTime>();

        public TestDc(string name, List<string> calls)
        {
            Name = name;
            m_Calls = calls;
        }

        public override void Initialize() { m_Calls.Add(Name + ":Initialize"); }
        public override Task StartAsync() { m_Calls.Add(Name + ":Start"); return Task.CompletedTask; }
        public override Task StopAsync() { m_Calls.Add(Name + ":Stop"); return Task.CompletedTask; }
        public override void FrameMove() { }
        public override object Dumpsys() { return new { Connected }; }
        public override bool IsConnected() { return Connected; }

        public override void PublishStatus(byte[] status)
        {
            lock (Published)
            {
                PublishTimes.Add(DateTime.Now);
                // Cloned so each entry keeps the bytes of its own publish.
                Published.Add((byte[])status.Clone());
            }
        }
    }
}
