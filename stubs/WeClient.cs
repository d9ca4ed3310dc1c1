// Stand-in for the WeChat protocol client library (MG.WeCode.WeClients, WeChat.Pb.Entites) and the WeChat server behind it:
// the decoded messages, and the contact calls, answered from an in-memory directory that the host fills.
using System.Collections.Concurrent;
using WeChat.Pb.Entites;

namespace MG.WeCode.WeClients
{
    public static class WeClient
    {
        // What the server knows: friends and groups by username, a group holding its members.
        public static ConcurrentDictionary<string, ContactInfo> Directory { get; } = new();

        private static ContactInfo Find(string username, string? chatroom = null)
        {
            var member = chatroom != null && Directory.TryGetValue(chatroom, out var group) ? group.ChatRoomMember.FirstOrDefault(t => t.UserName == username) : null;
            return member ?? (Directory.TryGetValue(username, out var contact) ? contact : new ContactInfo { UserName = username });
        }

        public static class Contact
        {
            public static Task<ContactListResponse<ContactItem>> BatchGetContact(string originalId, List<string> usernames)
            {
                return Task.FromResult(new ContactListResponse<ContactItem> { ContactList = usernames.Select(t => new ContactItem { Contact = Find(t) }).ToList() });
            }

            public static Task<ContactListResponse<ContactInfo>> GetContact(string originalId, List<string> usernames, string chatroom)
            {
                return Task.FromResult(new ContactListResponse<ContactInfo> { ContactList = usernames.Select(t => Find(t, chatroom)).ToList() });
            }
        }

        public static class Group
        {
            public static Task<GroupMembersResponse> GetGroupMembersDetial(string originalId, string chatroom, uint clientVersion)
            {
                var group = Find(chatroom);
                return Task.FromResult(new GroupMembersResponse
                {
                    ServerVersion = group.Version,
                    NewChatroomData = new() { MemberCount = (uint)group.ChatRoomMember.Count, ChatRoomMember = group.ChatRoomMember }
                });
            }
        }
    }
}

namespace WeChat.Pb.Entites
{
    public class AddMsg
    {
        public ulong MsgId { get; set; }
        public ulong NewMsgId { get; set; }
        public int MsgType { get; set; }
        public uint CreateTime { get; set; }
        public StringField FromUserName { get; set; } = new();
        public StringField ToUserName { get; set; } = new();
        public StringField Content { get; set; } = new();
        public BufferField ImgBuf { get; set; } = new();
        public string? PushContent { get; set; }
        public string? MsgSource { get; set; }
    }

    public class StringField
    {
        public string String_t { get; set; } = "";
    }

    public class BufferField
    {
        public byte[]? Buffer { get; set; }
    }

    // A friend, a group (with its members and their version) or a group member.
    public class ContactInfo
    {
        public string UserName { get; set; } = "";
        public string? NickName { get; set; }
        public string? DisplayName { get; set; }
        public string? BigHeadImgUrl { get; set; }
        public string? SmallHeadImgUrl { get; set; }
        public uint ChatroomMemberFlag { get; set; }
        public string? InviterUserName { get; set; }
        public uint Version { get; set; }
        public List<ContactInfo> ChatRoomMember { get; set; } = new();
    }

    public class ContactItem
    {
        public ContactInfo Contact { get; set; } = new();
    }

    public class ContactListResponse<T>
    {
        public List<T> ContactList { get; set; } = new();
    }

    public class GroupMembersResponse
    {
        public uint ServerVersion { get; set; }
        public ChatroomData NewChatroomData { get; set; } = new();
    }

    public class ChatroomData
    {
        public uint MemberCount { get; set; }
        public List<ContactInfo> ChatRoomMember { get; set; } = new();
    }
}
