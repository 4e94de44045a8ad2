using System;

namespace DRAVEVIA.CIU.Common
{
    /// <summary>
    /// Byte array helpers.
    /// </summary>
    public static class ByteUtils
    {
        /// <summary>
        /// The count bytes from offset as two upper-case hex digits each, separated by single spaces.
        /// </summary>
        public static string HexDump(byte[] data, int offset, int count)
        {
            return BitConverter.ToString(data, offset, count).Replace('-', ' ');
        }
    }
}
