/*
 * Plain payload classes that the plug-in's events hand to their handlers. The constructors that
 * take a ContactInfo copy only its username and names and leave the rest at defaults. GroupArgs
 * keeps its members in a GroupMemberCollection, a thread-safe dictionary keyed by username that
 * also carries a list version. StaticData caches these group objects for each login, so an event
 * can hand out the very member object held in the cache. Lookups in the collection never add
 * entries.
 */
using System.Collections.Concurrent;
using WeChat.Pb.Entites;

namespace Plugin.EveEntitys
{
    // WeChat's MsgType numbers.
    public enum MessageType
    {
        /// <summary>
        /// Only some values are named; any other MsgType still fits the enum as its number, so the
        /// tests check a link (49) by casting to int.
        /// </summary>
        Text = 1,
        FriendRequest = 37,
        StatusNotify = 51,
        System = 10000,
        SysMsg = 10002,
        SystemNotice = 10003
    }

    public class ContentArgs
    {
        public MessageType MsgType { get; set; }
        /// <summary>
        /// Starts empty rather than null; for a link the tests expect the push text here and the
        /// XML, without its declaration line, in Xml.
        /// </summary>
        public string Text { get; set; } = "";
        public string? Xml { get; set; }
        public byte[]? Buffer { get; set; }
        public ulong MsgID { get; set; }
        /// <summary>
        /// For a revoke the tests expect the revoked message's newmsgid here (555), not the
        /// notice's own id.
        /// </summary>
        public ulong NewMsgID { get; set; }
        /// <summary>
        /// The tests expect this filled from the comma-separated atuserlist of the message source,
        /// so wxid_a,wxid_b gives two entries.
        /// </summary>
        public List<string>? AtUsernameList { get; set; }
    }

    public class ContactArgs
    {
        public ContactArgs(ContactInfo contact)
        {
            Username = contact.UserName;
            Nickname = contact.NickName;
        }

        public string Username { get; set; }
        public string? Nickname { get; set; }
    }

    public class GroupArgs
    {
        public GroupArgs()
        {
        }

        /// <summary>
        /// A group's name comes from the contact's NickName; the member list starts empty and is
        /// filled separately.
        /// </summary>
        public GroupArgs(ContactInfo contact)
        {
            Username = contact.UserName;
            Name = contact.NickName;
        }

        public string Username { get; set; } = "";
        public string? Name { get; set; }
        public GroupMemberCollection GroupMembers { get; set; } = new();
    }

    public class IconArgs
    {
        public string? Big { get; set; }
        public string? Small { get; set; }
    }

    public class GroupMemberArgs
    {
        public GroupMemberArgs()
        {
        }

        public GroupMemberArgs(ContactInfo contact)
        {
            Username = contact.UserName;
            Nickname = contact.NickName;
            DisplayName = contact.DisplayName;
        }

        public string Username { get; set; } = "";
        public string? Nickname { get; set; }
        public string? DisplayName { get; set; }
        public IconArgs? Icon { get; set; }
        public bool IsAdmin { get; set; }
        public string? InviterUsername { get; set; }
    }

    // A group's members by username, and the version of the list.
    public class GroupMemberCollection : ConcurrentDictionary<string, GroupMemberArgs>
    {
        /// <summary>
        /// Version of the member list held; the tests expect a new list to replace it only when
        /// that list is non-empty and its version is higher.
        /// </summary>
        public uint ClientVersion { get; set; }

        public GroupMemberArgs? Get(string username)
        {
            // Gives null for an unknown username; a null key makes TryGetValue throw
            // ArgumentNullException.
            return TryGetValue(username, out var member) ? member : null;
        }

        public GroupMemberArgs GetOrDefault(string username, string? nickname)
        {
            // The fallback member is not added to the collection, so each miss builds a new object
            // carrying only the username and the given nickname.
            return Get(username) ?? new GroupMemberArgs { Username = username, Nickname = nickname };
        }
    }

    public class ReceiveNewFriendArgs
    {
        public string? Username { get; set; }
        public string? Nickname { get; set; }
        public string? EncryptUsername { get; set; }
        public string? Ticket { get; set; }
        public string? Message { get; set; }
    }

    public class ReceiveFriendMessageArgs
    {
        public ContactArgs? Sender { get; set; }
        public string? Username { get; set; }
        public DateTime CreateTime { get; set; }
        public ContentArgs Content { get; set; } = new();
    }

    public class ReceiveGroupMessageArgs
    {
        public GroupMemberArgs? Sender { get; set; }
        /// <summary>
        /// Username is the sender's raw id and Sender the member found for it; the tests expect
        /// Sender to be the very object cached for the group.
        /// </summary>
        public string? Username { get; set; }
        public GroupArgs? Group { get; set; }
        public string? GroupUsername { get; set; }
        public DateTime CreateTime { get; set; }
        public ContentArgs Content { get; set; } = new();
    }

    public class ReceiveOtherDeviceMessageArgs
    {
        public string? Username { get; set; }
        public string? ToUsername { get; set; }
        public DateTime CreateTime { get; set; }
        public ContentArgs Content { get; set; } = new();
    }

    public class ReceiveSystemMessageArgs
    {
        public string? ToUsername { get; set; }
        public string? FromeUsername { get; set; }
        public string? Content { get; set; }
    }

    public class ReceiveGroupNameChangeArgs
    {
        public string? OldName { get; set; }
        public string? NewName { get; set; }
        public GroupArgs? Group { get; set; }
        public string? GroupUsername { get; set; }
        public GroupMemberArgs? Sender { get; set; }
        public string? Username { get; set; }
    }

    public class ReceiveGroupMemberEnterArgs
    {
        public GroupArgs? Group { get; set; }
        public string? GroupUsername { get; set; }
        public GroupMemberArgs? Inviter { get; set; }
        public string? InviterUsername { get; set; }
        public GroupMemberArgs? Member { get; set; }
        public string? MemberUsername { get; set; }
        /// <summary>
        /// True when the member joined by scanning a code shared by Inviter, false when invited
        /// directly.
        /// </summary>
        public bool IsQRCode { get; set; }
    }

    public class ReceiveGroupMemberQuitArgs
    {
        public GroupArgs? Group { get; set; }
        public string? GroupUsername { get; set; }
        public GroupMemberArgs? Member { get; set; }
        public string? MemberUsername { get; set; }
    }

    public class ReceiveQRCodePayArgs
    {
        public string? Username { get; set; }
        public string? Nickname { get; set; }
        public string? TransID { get; set; }
        public string? TradeNO { get; set; }
        public int Fee { get; set; }
        public int Type { get; set; }
        public int Status { get; set; }
    }
}
