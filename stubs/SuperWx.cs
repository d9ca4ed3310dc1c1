// Stand-in for the WeChat protocol client library (SuperWx, MG.WeCode): the logged-in client and the event
// by which it hands on the messages of each sync. No registry serves the real one.
using WeChat.Pb.Entites;

namespace SuperWx
{
    public class TLS_BFClent
    {
        public WX WX { get; set; } = new();
    }

    public class WX
    {
        public UserLogin UserLogin { get; set; } = new();
    }

    public class UserLogin
    {
        public string Username { get; set; } = "";
        public string NickName { get; set; } = "";
        public string OriginalId { get; set; } = "";
    }
}

namespace MG.WeCode
{
    public static class Events
    {
        public static event Func<SuperWx.TLS_BFClent, List<AddMsg>, Task>? GetReceiveMsg;

        // What the client does when a sync brings messages.
        public static Task OnReceiveMsg(SuperWx.TLS_BFClent sender, List<AddMsg> messages)
        {
            return GetReceiveMsg?.Invoke(sender, messages) ?? Task.CompletedTask;
        }
    }
}
