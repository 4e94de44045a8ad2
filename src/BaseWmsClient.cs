namespace DRAVEVIA.CIU.Base
{
    /// <summary>
    /// Base class for WMS client implementations, defining the interface for the connection state.
    /// </summary>
    public abstract class BaseWmsClient : BaseContextItem
    {
        public abstract bool IsConnected();
    }
}
