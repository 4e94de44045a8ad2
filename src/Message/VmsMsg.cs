namespace DRAVEVIA.CIU.Message
{
    /// <summary>
    /// Base of the VMS telegrams; a link's implementation derives its messages from it.
    /// </summary>
    public class VmsMsg
    {
    }
}
