using DRAVEVIA.CIU.Message;
using System.Net.Sockets;

namespace DRAVEVIA.CIU.Base
{
    /// <summary>
    /// Base class for CNRS client implementations, defining the interface for accessing recognition status and result.
    /// </summary>
    public abstract class BaseCnrsClient : BaseContextItem
    {
        /// <summary>
        /// Connected and interactive are separate states for the recognition link.
        /// </summary>
        public abstract bool IsConnected();
        public abstract bool IsInteractive();

        public abstract CnrsMsg GetCnrsStatus();
        /// <summary>
        /// Recognition result and recognition status are fetched through separate calls.
        /// </summary>
        public abstract CnrsMsg GetCnrsRecognizeResult();
        public abstract CnrsMsg GetCraneStatus();
    }
}
