/*
 * Interface for an endpoint that starts on an IP, port and API ID, sends pbMessages by receiver
 * ID, and raises ReceiveMessage.
 */
namespace Lanverel.API.ProtoBufNet
{
    public delegate void EventOnReceive(pbMessage message, string senderAPIID);

    public interface IPBAPIAdapter
    {
        void Start(string IP, int port, string apiID);
        void End();
        void SendMessage(pbMessage message, string receiverAPIID);
        event EventOnReceive ReceiveMessage;
    }
}
