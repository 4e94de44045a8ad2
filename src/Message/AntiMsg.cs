namespace DRAVEVIA.CIU.Message
{
    /// <summary>
    /// Base of the anti-sway telegrams; a link's implementation derives its messages from it.
    /// </summary>
    public class AntiMsg
    {
    }
}
