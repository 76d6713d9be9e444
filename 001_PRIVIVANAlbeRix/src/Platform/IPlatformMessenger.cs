/*
 * Registers platform messages by id, sends them with extra info, and matches native messages
 * against registered ones.
 */
namespace PRIVIVAN.AlbeRix.Platform
{
    public interface IPlatformMessenger
    {
        PlatformMessage RegisterMessage(string msgId);

        void SendMessage(PlatformMessage msg, PlatformMessageInfo msgInfo);
        bool IsMessage(object nativeMsg, PlatformMessage platformMsg);
    }
}
