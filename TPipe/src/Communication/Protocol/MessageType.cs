/*
 * Labels a protocol message as a request, a response or unknown.
 */
namespace TPipe.Communication.Protocol
{
    public enum MessageType
    {
        Unknown,
        Request,
        Response
    }
}
