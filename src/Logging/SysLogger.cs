using DRAVEVIA.CIU.Common;

namespace DRAVEVIA.CIU.Logging
{
    /// <summary>
    /// Records the program's start and close in the logger named Sys.
    /// </summary>
    public static class SysLogger
    {
        private static readonly CiuLogger m_Logger = CiuLogManager.GetLogger("Sys");

        public static void AppStart()
        {
            m_Logger.Info($"Application {GlobalSettings.AppName} started.");
        }

        public static void AppClose()
        {
            m_Logger.Info($"Application {GlobalSettings.AppName} closed.");
        }
    }
}
