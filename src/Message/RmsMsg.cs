namespace DRAVEVIA.CIU.Message
{
    /// <summary>
    /// Base of the RMS telegrams; a link's implementation derives its messages from it.
    /// </summary>
    public class RmsMsg
    {
    }
}
