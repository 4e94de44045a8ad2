namespace DRAVEVIA.CIU.Common
{
    /// <summary>
    /// Converts link states to the state bytes of the status block.
    /// </summary>
    public static class MiscUtils
    {
        /// <summary>
        /// A client link: 1 connected, 0 not.
        /// </summary>
        public static byte ToNetworkState(bool connected)
        {
            return connected ? (byte)1 : (byte)0;
        }

        /// <summary>
        /// A server link: 0 not started, 1 started with a client, 2 started with no client.
        /// </summary>
        public static byte ToNetworkState(bool started, int clients)
        {
            if (!started)
            {
                return 0;
            }

            return clients > 0 ? (byte)1 : (byte)2;
        }
    }
}
