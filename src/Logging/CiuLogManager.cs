using System;
using System.Collections.Concurrent;

namespace DRAVEVIA.CIU.Logging
{
    /// <summary>
    /// Holds one logger per name for the whole program.
    /// </summary>
    public static class CiuLogManager
    {
        private static readonly ConcurrentDictionary<string, CiuLogger> m_Loggers = new ConcurrentDictionary<string, CiuLogger>();

        public static CiuLogger GetLogger(string name)
        {
            return m_Loggers.GetOrAdd(name, key => new CiuLogger(key));
        }

        /// <summary>
        /// Writes a line naming the user to a logger that GetLogger has made; any other name throws.
        /// </summary>
        public static string LoggerTest(string user, string logger_name)
        {
            if (!m_Loggers.TryGetValue(logger_name, out CiuLogger logger))
            {
                throw new Exception($"Unknown logger name of {logger_name}.");
            }

            logger.Info($"Logger test by user {user}.");
            return $"Logger test of {logger_name} written to {logger.FilePath}.";
        }
    }
}
