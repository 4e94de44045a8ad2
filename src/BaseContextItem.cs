using System.Threading.Tasks;

namespace DRAVEVIA.CIU.Base
{
    /// <summary>
    /// Base class of every context link, defining the life cycle that BaseContext drives.
    /// </summary>
    public abstract class BaseContextItem
    {
        /// <summary>
        /// StartContextItem and StopContextItem match the requested name against this.
        /// </summary>
        public string Name { get; protected set; }

        public abstract void Initialize();
        public abstract Task StartAsync();
        public abstract Task StopAsync();
        public abstract void FrameMove();

        /// <summary>
        /// Returns the link's state for Dumpsys, which serialises it as JSON.
        /// </summary>
        public abstract object Dumpsys();
    }
}
