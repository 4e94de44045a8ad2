using DRAVEVIA.CIU.Message;

namespace DRAVEVIA.CIU.Base
{
    /// <summary>
    /// Base class for TDSP server implementations, defining the interface for the server state and its data.
    /// </summary>
    public abstract class BaseTdspServer : BaseContextItem
    {
        /// <summary>
        /// Server start and client connection are distinct states; a started server may have no
        /// client yet.
        /// </summary>
        public abstract bool IsServerStarted();
        public abstract bool IsClientConnected();

        public abstract TdspMsg GetTdspData();
        public abstract TdspMsg GetCraneStatus();
    }
}
