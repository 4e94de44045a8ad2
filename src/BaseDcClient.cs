namespace DRAVEVIA.CIU.Base
{
    /// <summary>
    /// Base class for data centre client implementations, defining the interface for publishing the status block.
    /// </summary>
    public abstract class BaseDcClient : BaseContextItem
    {
        public abstract bool IsConnected();

        /// <summary>
        /// The context passes the same buffer on every call, so a link that keeps the block must
        /// copy it.
        /// </summary>
        public abstract void PublishStatus(byte[] status);
    }
}
