using DRAVEVIA.CIU.Message;
using System.Net.Sockets;

namespace DRAVEVIA.CIU.Base
{
    /// <summary>
    /// Base class for Anti Swing System client implementations, defining the interface for accessing anti-swing data.
    /// </summary>
    public abstract class BaseAntiClient : BaseContextItem
    {
        /// <summary>
        /// Connection and interactivity are reported separately, so a connected link may still be
        /// idle.
        /// </summary>
        public abstract bool IsConnected();
        public abstract bool IsInteractive();

        /// <summary>
        /// Returns the latest anti-sway data as an AntiMsg.
        /// </summary>
        public abstract AntiMsg GetAntiData();
    }
}
