namespace DRAVEVIA.CIU.Message
{
    /// <summary>
    /// Base of the ACCS telegrams; a link's implementation derives its messages from it.
    /// </summary>
    public class AccsMsg
    {
    }
}
