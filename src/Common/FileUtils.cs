using System;
using System.IO;

namespace DRAVEVIA.CIU.Common
{
    /// <summary>
    /// File system helpers of the program.
    /// </summary>
    public static class FileUtils
    {
        /// <summary>
        /// Creates the cache folder under the program's base directory; an existing folder is kept.
        /// </summary>
        public static void InitDirectories()
        {
            Directory.CreateDirectory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Cache"));
        }
    }
}
