namespace DRAVEVIA.CIU.Message
{
    /// <summary>
    /// Base of the CNRS telegrams; a link's implementation derives its messages from it.
    /// </summary>
    public class CnrsMsg
    {
    }
}
