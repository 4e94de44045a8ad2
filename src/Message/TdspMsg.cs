namespace DRAVEVIA.CIU.Message
{
    /// <summary>
    /// Base of the TDSP telegrams; a link's implementation derives its messages from it.
    /// </summary>
    public class TdspMsg
    {
    }
}
