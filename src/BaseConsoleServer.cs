using System;
using DRAVEVIA.CIU.Message;
using System.Net.Sockets;

namespace DRAVEVIA.CIU.Base
{
    /// <summary>
    /// Base class for Console Server implementations, defining the interface for console connections and control data.
    /// </summary>
    public abstract class BaseConsoleServer : BaseContextItem
    {
        public abstract bool IsServerStarted();
        public abstract bool IsClientConnected();

        /// <summary>
        /// Both listening calls are asynchronous, so IsServerStarted may not reflect the change
        /// right after they return.
        /// </summary>
        public abstract void StartListeningAsync();
        public abstract void StopListeningAsync();

        public abstract string GetConsoleId();
        public abstract byte GetPortState();
        /// <summary>
        /// The reset flag controls whether the control data is cleared after reading.
        /// </summary>
        public abstract ConsoleMsg GetControlData(bool reset);
        public abstract ConsoleMsg GetCraneStatus();
    }
}
