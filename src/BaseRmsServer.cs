using DRAVEVIA.CIU.Message;

namespace DRAVEVIA.CIU.Base
{
    /// <summary>
    /// Base class for RMS server implementations, defining the interface for the server state and its data.
    /// </summary>
    public abstract class BaseRmsServer : BaseContextItem
    {
        /// <summary>
        /// Server start and client connection are distinct states; a started server may have no
        /// client yet.
        /// </summary>
        public abstract bool IsServerStarted();
        public abstract bool IsClientConnected();

        public abstract RmsMsg GetRmsData();
        public abstract RmsMsg GetCraneStatus();
    }
}
