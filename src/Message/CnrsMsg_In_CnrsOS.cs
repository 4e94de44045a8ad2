namespace DRAVEVIA.CIU.Message
{
    /// <summary>
    /// The CNRS operating-status telegram received from the recognition system.
    /// </summary>
    public class CnrsMsg_In_CnrsOS : CnrsMsg
    {
    }
}
