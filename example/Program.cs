// The two links below, a data centre link and a CNRS link, are stand-ins for the devices of a
// crane, which this program does not reach: they only keep their state and print what they get.
using System;
using System.Threading;
using System.Threading.Tasks;
using DRAVEVIA.CIU.Base;
using DRAVEVIA.CIU.Common;
using DRAVEVIA.CIU.Logging;
using DRAVEVIA.CIU.Message;

namespace DRAVEVIA.CIU.Example
{
    /// <summary>
    /// Supplies the context's links by overriding BuildContextItems; the data centre link is also
    /// kept in the typed Dc property so Main can read its publish counter.
    /// </summary>
    public class ExampleContext : BaseContext
    {
        /// <summary>
        /// The same instance is handed to the base as DcClient, so Main's wait loop counts exactly
        /// the blocks the context publishes.
        /// </summary>
        public ExampleDcClient Dc { get; } = new ExampleDcClient();

        protected override void BuildContextItems()
        {
            // GetLogger registers the name Example, which the LoggerTest call at the end of Main
            // names; an unregistered name would throw.
            Logger = CiuLogManager.GetLogger("Example");
            DcClient = Dc;
            CnrsClient = new ExampleCnrsClient();
        }
    }

    /// <summary>
    /// Stand-in for the data centre: connected once started, prints each status block.
    /// </summary>
    public class ExampleDcClient : BaseDcClient
    {
        /// <summary>
        /// Only StartAsync and StopAsync change it, so IsConnected is true from start until stop.
        /// </summary>
        private bool m_Connected;

        /// <summary>
        /// Raised once per PublishStatus call; Main polls it from its own thread to learn when a
        /// block has gone out.
        /// </summary>
        public int Published { get; private set; }

        public ExampleDcClient()
        {
            Name = "CMS";
        }

        public override void Initialize()
        {
        }

        public override Task StartAsync()
        {
            m_Connected = true;
            return Task.CompletedTask;
        }

        public override Task StopAsync()
        {
            m_Connected = false;
            return Task.CompletedTask;
        }

        public override void FrameMove()
        {
        }

        public override object Dumpsys()
        {
            return new { Connected = m_Connected, Published };
        }

        public override bool IsConnected()
        {
            return m_Connected;
        }

        public override void PublishStatus(byte[] status)
        {
            // The block is printed at once, so the buffer the context reuses needs no copy here.
            Console.WriteLine("Published: " + ByteUtils.HexDump(status, 0, status.Length));
            Published++;
        }
    }

    public class ExampleCnrsStatus : CnrsMsg_In_CnrsOS
    {
        public string CraneId { get; set; }
        public bool Recognizing { get; set; }
    }

    /// <summary>
    /// Stand-in for the CNRS: connected once started and not after it is stopped.
    /// </summary>
    public class ExampleCnrsClient : BaseCnrsClient
    {
        private bool m_Connected;

        public ExampleCnrsClient()
        {
            Name = "CNRS";
        }

        public override void Initialize()
        {
        }

        public override Task StartAsync()
        {
            m_Connected = true;
            return Task.CompletedTask;
        }

        public override Task StopAsync()
        {
            m_Connected = false;
            return Task.CompletedTask;
        }

        public override void FrameMove()
        {
        }

        public override object Dumpsys()
        {
            return new { Connected = m_Connected };
        }

        public override bool IsConnected()
        {
            return m_Connected;
        }

        public override bool IsInteractive()
        {
            return m_Connected;
        }

        public override CnrsMsg GetCnrsStatus()
        {
            // A new telegram on every call; once StopContextItem has stopped this link,
            // Recognizing reads false.
            return new ExampleCnrsStatus { CraneId = "QC01", Recognizing = m_Connected };
        }

        public override CnrsMsg GetCnrsRecognizeResult()
        {
            return null;
        }

        public override CnrsMsg GetCraneStatus()
        {
            return null;
        }
    }

    public static class Program
    {
        public static void Main()
        {
            // Set before Initialize, as the settings allow, so publishes come at least 200 ms
            // apart.
            GlobalSettings.AppSettings.FrameMoveInterval = 200;
            ExampleContext context = new ExampleContext();
            context.Initialize();
            context.Start();
            // Blocks until the first status block has been published.
            WaitForPublish(context, 1);

            context.StopContextItem("example", "CNRS");
            // Published is read after the stop returns, so with, say, 1 published the wait ends at
            // 2, a block published after the CNRS link stopped.
            WaitForPublish(context, context.Dc.Published + 1);

            Console.WriteLine("Alarm status: " + context.GetAlarmStatus("example"));
            Console.WriteLine("CNRS_OS: " + context.GetActiveMessage("example", "CNRS_OS"));
            Console.WriteLine("Dumpsys: " + context.Dumpsys("example"));
            Console.WriteLine(context.LoggerTest("example", "Example"));
            context.Stop();
        }

        /// <summary>
        /// Polls every 20 ms with no time limit, returning once the counter reaches count.
        /// </summary>
        private static void WaitForPublish(ExampleContext context, int count)
        {
            while (context.Dc.Published < count)
            {
                Thread.Sleep(20);
            }
        }
    }
}
