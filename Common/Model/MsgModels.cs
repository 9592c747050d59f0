namespace Common.Model
{
    // Message delivered to a server function (IncomingMsg); the items manager reads nothing from it.
    public class MsgModels
    {
    }
}
