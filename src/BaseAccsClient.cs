using DRAVEVIA.CIU.Message;
using System.Net.Sockets;

namespace DRAVEVIA.CIU.Base
{
    /// <summary>
    /// Base class for ACCS client implementations, defining the interface for communication with the ACCS server.
    /// </summary>
    public abstract class BaseAccsClient : BaseContextItem
    {
        /// <summary>
        /// A connected link is not necessarily interactive; the two states are reported separately.
        /// </summary>
        public abstract bool IsConnected();
        public abstract bool IsInteractive();

        public abstract AccsMsg GetCraneStatus();

        /// <summary>
        /// trans_id identifies which transaction the task message belongs to.
        /// </summary>
        public abstract void SetTask(string trans_id, AccsMsg task);
        public abstract void SetCnrsStatus(CnrsMsg_In_CnrsOS status);
    }
}
