using DRAVEVIA.CIU.Message;
using System.Net.Sockets;

namespace DRAVEVIA.CIU.Base
{
    /// <summary>
    /// Base class for Audio Amplifier client implementations, defining the interface for controlling audio amplifiers.
    /// </summary>
    public abstract class BaseAudioClient : BaseContextItem
    {
        /// <summary>
        /// Each amplifier reports its state as a single byte.
        /// </summary>
        public abstract byte GetState_Amplifier1();
        public abstract byte GetState_Amplifier2();

        /// <summary>
        /// Command 1 selects voice and 2 selects ring; the call returns without waiting for
        /// completion.
        /// </summary>
        public abstract void GroupAsync_Amplifier1(byte command);  //command  1 voice  2  ring
        public abstract void GroupAsync_Amplifier2(byte command);  //command  1 voice  2  ring
    }
}
