namespace DRAVEVIA.CIU.Common
{
    /// <summary>
    /// Settings of the program that the context reads while it runs.
    /// </summary>
    public class AppSettings
    {
        public bool EnableInternalLogger { get; set; } = false;

        /// <summary>
        /// Least time between two status publishes to the data centre, in milliseconds.
        /// </summary>
        public int FrameMoveInterval { get; set; } = 1000;
    }
}
