using DRAVEVIA.CIU.Message;
using System.Net.Sockets;

namespace DRAVEVIA.CIU.Base
{
    /// <summary>
    /// Base class for Anti Swing System server implementations, defining the interface for managing connections and data exchange.
    /// </summary>
    public abstract class BaseAntiServer : BaseContextItem
    {
        /// <summary>
        /// Server start and client connection are distinct states; a started server may have no
        /// client yet.
        /// </summary>
        public abstract bool IsServerStarted();

        public abstract bool IsClientConnected();
        public abstract bool IsClientInteractive();

        public abstract AntiMsg GetAntiData();
    }
}
