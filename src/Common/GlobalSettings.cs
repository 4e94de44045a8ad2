using System.Reflection;

namespace DRAVEVIA.CIU.Common
{
    /// <summary>
    /// Settings shared by the whole program; the program may replace them before Initialize.
    /// </summary>
    public static class GlobalSettings
    {
        /// <summary>
        /// The name of the entry assembly, or null where the process has none.
        /// </summary>
        public static string AppName { get; set; } = Assembly.GetEntryAssembly()?.GetName().Name;

        public static AppSettings AppSettings { get; set; } = new AppSettings();
    }
}
