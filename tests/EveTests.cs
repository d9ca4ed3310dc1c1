/*
 * Drives Eve end to end: each test builds AddMsg values and raises them through
 * Events.OnReceiveMsg as the client would. It then collects the Eve event it expects, while
 * WeClient.Directory answers the contact lookups. The static constructor fills that directory with
 * one friend and one group holding one member, then calls InitPluginEve once for the class. Events
 * arrive off the test's thread, so Collect waits until the expected count comes or ten seconds
 * pass, then unsubscribes so later tests don't see its handler. Two tests call Eve directly, for
 * the member-list merge and the log fan-out.
 */
using MG.WeCode;
using MG.WeCode.WeClients;
using Plugin;
using Plugin.EveEntitys;
using SuperWx;
using System.Collections.Concurrent;
using WeChat.Pb.Entites;

namespace Plugin.Tests
{
    // Eve's events are static: all of its tests stay in this one class, which xunit runs one test at a time.
    public class EveTests
    {
        /// <summary>
        /// Unix seconds stamped on every built message; the friend test expects them back as a
        /// local DateTime.
        /// </summary>
        private const uint Time = 1700000000;

        // A new login each test, so that each test starts with empty caches.
        private readonly TLS_BFClent client = new() { WX = { UserLogin = { Username = "wxid_me", NickName = "Me", OriginalId = "me" } } };

        /// <summary>
        /// Runs once before the first test, so InitPluginEve is called a single time. The group has
        /// Version 1 and one member, wxid_m1, with nickname M1 and display name Mem.
        /// </summary>
        static EveTests()
        {
            WeClient.Directory["wxid_friend"] = new ContactInfo { UserName = "wxid_friend", NickName = "Friend" };
            WeClient.Directory["g1@chatroom"] = new ContactInfo
            {
                UserName = "g1@chatroom",
                NickName = "Group One",
                Version = 1,
                ChatRoomMember = { new ContactInfo { UserName = "wxid_m1", NickName = "M1", DisplayName = "Mem" } }
            };
            Eve.InitPluginEve();
        }

        /// <summary>
        /// Every message gets ids 7 and 8 and the own account as recipient; only type, sender,
        /// content, push text and source vary.
        /// </summary>
        private static AddMsg Msg(int msgType, string from, string content, string? pushContent = null, string? msgSource = null)
        {
            return new AddMsg
            {
                MsgId = 7,
                NewMsgId = 8,
                MsgType = msgType,
                CreateTime = Time,
                FromUserName = { String_t = from },
                ToUserName = { String_t = "wxid_me" },
                Content = { String_t = content },
                PushContent = pushContent,
                MsgSource = msgSource
            };
        }

        // Raises the batch as the client does and waits for count events of one kind.
        private async Task<List<T>> Collect<T>(Action<EventHandler<T>> add, Action<EventHandler<T>> remove, int count, params AddMsg[] batch)
        {
            // A concurrent queue because events may arrive from several threads at once.
            var got = new ConcurrentQueue<T>();
            var done = new TaskCompletionSource();
            EventHandler<T> handler = (s, e) =>
            {
                got.Enqueue(e);
                // Completes at exactly count arrivals: with count 2, the second one sets the
                // result. Later events still queue until the handler is removed.
                if (got.Count == count)
                {
                    done.TrySetResult();
                }
            };
            add(handler);
            try
            {
                // Awaiting the raise does not wait for events handed to the thread pool, hence the
                // separate wait on done.
                await Events.OnReceiveMsg(client, batch.ToList());
                // Throws TimeoutException when fewer than count events come within ten seconds;
                // the finally block still unsubscribes.
                await done.Task.WaitAsync(TimeSpan.FromSeconds(10));
            }
            finally
            {
                remove(handler);
            }
            // Arrival order is not fixed, so the tests sort the results or pick them by content.
            return got.ToList();
        }

        private static string SysTemplate(string template, string links)
        {
            // A group system message: the group id line, then a template whose $name$ placeholders
            // are filled from the link_list entries.
            return $"g1@chatroom:\n<sysmsg type=\"sysmsgtemplate\"><sysmsgtemplate><content_template><template><![CDATA[{template}]]></template><link_list>{links}</link_list></content_template></sysmsgtemplate></sysmsg>";
        }

        private static string Link(string name, params string[] members)
        {
            // Each member's nickname is its username plus -nick, which lets the tests tell link
            // data from directory data.
            return $"<link name=\"{name}\"><memberlist>" + string.Concat(members.Select(m => $"<member><username>{m}</username><nickname>{m}-nick</nickname></member>")) + "</memberlist></link>";
        }

        [Fact]
        public async Task Start_HandlesEveryMessageOfABatch()
        {
            var got = await Collect<ReceiveSystemMessageArgs>(h => Eve.ReceiveSystemMessage += h, h => Eve.ReceiveSystemMessage -= h, 2,
                Msg(10000, "wxid_friend", "first"), Msg(10000, "wxid_friend", "second"));

            Assert.Equal(new[] { "first", "second" }, got.Select(t => t.Content).Order());
        }

        [Fact]
        public async Task FriendMessage_CarriesSenderTimeAndContent()
        {
            var got = await Collect<ReceiveFriendMessageArgs>(h => Eve.ReceiveFriendMessage += h, h => Eve.ReceiveFriendMessage -= h, 2,
                Msg(1, "wxid_friend", "hi"), Msg(49, "wxid_friend", "<?xml version=\"1.0\"?>\n<msg>link</msg>\n", "[Link]"));

            var text = got.Single(t => t.Content.MsgType == MessageType.Text);
            Assert.Equal("Friend", text.Sender?.Nickname);
            Assert.Equal("wxid_friend", text.Username);
            Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(Time).LocalDateTime, text.CreateTime);
            Assert.Equal(("hi", 7ul, 8ul), (text.Content.Text, text.Content.MsgID, text.Content.NewMsgID));
            // Type 49 has no enum name; its Text comes from PushContent and its Xml loses the
            // declaration line and the trailing newline.
            var link = got.Single(t => (int)t.Content.MsgType == 49);
            Assert.Equal(("[Link]", "<msg>link</msg>"), (link.Content.Text, link.Content.Xml));
        }

        [Fact]
        public async Task GroupMessage_CarriesMemberGroupAndAtList()
        {
            // Text before the first colon-newline names the sender; the rest, later newlines
            // included, is the message text.
            var e = (await Collect<ReceiveGroupMessageArgs>(h => Eve.ReceiveGroupMessage += h, h => Eve.ReceiveGroupMessage -= h, 1,
                Msg(1, "g1@chatroom", "wxid_m1:\nhello\nall", msgSource: "<msgsource><atuserlist>wxid_a,wxid_b</atuserlist></msgsource>")))[0];

            Assert.Equal(("wxid_m1", "M1", "Mem"), (e.Username, e.Sender?.Nickname, e.Sender?.DisplayName));
            Assert.Equal(("g1@chatroom", "Group One"), (e.GroupUsername, e.Group?.Name));
            Assert.Equal("hello\nall", e.Content.Text);
            Assert.Equal(new[] { "wxid_a", "wxid_b" }, e.Content.AtUsernameList);
            // The sender is the same object as the member cached in this login's only group.
            var cached = Assert.Single(StaticData.GroupContacts[client.WX.UserLogin]);
            Assert.Same(e.Sender, cached.GroupMembers.Get("wxid_m1"));
        }

        [Fact]
        public async Task OtherDeviceMessage_IsRaisedForTheOwnAccount()
        {
            // A message whose sender is the own account counts as coming from another device.
            var e = (await Collect<ReceiveOtherDeviceMessageArgs>(h => Eve.ReceiveOtherDeviceMessage += h, h => Eve.ReceiveOtherDeviceMessage -= h, 1,
                Msg(1, "wxid_me", "from my phone")))[0];

            Assert.Equal(("wxid_me", "wxid_me", "from my phone"), (e.Username, e.ToUsername, e.Content.Text));
        }

        [Fact]
        public async Task FriendRequest_CarriesTheRequest()
        {
            var e = (await Collect<ReceiveNewFriendArgs>(h => Eve.ReceiveNewFriend += h, h => Eve.ReceiveNewFriend -= h, 1,
                Msg(37, "fmessage", "<msg fromusername=\"wxid_new\" encryptusername=\"v3_enc@stranger\" fromnickname=\"Newbie\" content=\"let me in\" scene=\"30\" ticket=\"v4_ticket\" />")))[0];

            Assert.Equal(("wxid_new", "Newbie", "v3_enc@stranger", "v4_ticket", "let me in"), (e.Username, e.Nickname, e.EncryptUsername, e.Ticket, e.Message));
        }

        [Fact]
        public async Task SystemMessage_IsRaisedFor10000And10003()
        {
            // Both 10000 and 10003 raise a system message, the first of them from a group.
            var got = await Collect<ReceiveSystemMessageArgs>(h => Eve.ReceiveSystemMessage += h, h => Eve.ReceiveSystemMessage -= h, 2,
                Msg(10000, "g1@chatroom", "joined"), Msg(10003, "wxid_friend", "notice"));

            var e = got.Single(t => t.Content == "notice");
            Assert.Equal(("wxid_me", "wxid_friend"), (e.ToUsername, e.FromeUsername));
        }

        [Fact]
        public async Task GroupRenamed_RenamesTheCachedGroup()
        {
            // The group message first puts the group in the cache, so the rename has a cached
            // group to update.
            await Collect<ReceiveGroupMessageArgs>(h => Eve.ReceiveGroupMessage += h, h => Eve.ReceiveGroupMessage -= h, 1, Msg(1, "g1@chatroom", "wxid_m1:\nhi"));
            // The username link names who renamed the group; the remark link carries the new name
            // as its nickname.
            var links = Link("username", "wxid_m1") + "<link name=\"remark\"><memberlist><member><nickname>New Name</nickname></member></memberlist></link>";

            var e = (await Collect<ReceiveGroupNameChangeArgs>(h => Eve.ReceiveGroupNameChange += h, h => Eve.ReceiveGroupNameChange -= h, 1,
                Msg(10002, "g1@chatroom", SysTemplate("\"$username$\"修改群名为“$remark$”", links))))[0];

            // The sender's nickname is M1 from the directory, not wxid_m1-nick from the link, so
            // the sender is looked up among the group's members.
            Assert.Equal(("Group One", "New Name", "wxid_m1", "M1"), (e.OldName, e.NewName, e.Username, e.Sender?.Nickname));
            Assert.Equal("New Name", StaticData.GroupContacts[client.WX.UserLogin].Single().Name);
        }

        [Fact]
        public async Task MembersJoined_OneEventEachWithInviter()
        {
            // The first template has the own account invite wxid_a and wxid_b, which gives two
            // events. In the second, wxid_q joins by a code that wxid_m1 shared, giving the third.
            var got = await Collect<ReceiveGroupMemberEnterArgs>(h => Eve.ReceiveGroupMemberEnter += h, h => Eve.ReceiveGroupMemberEnter -= h, 3,
                Msg(10002, "g1@chatroom", SysTemplate("你邀请\"$names$\"加入了群聊", Link("names", "wxid_a", "wxid_b"))),
                Msg(10002, "g1@chatroom", SysTemplate("\"$adder$\"通过扫描\"$from$\"分享的二维码加入群聊", Link("adder", "wxid_q") + Link("from", "wxid_m1"))));

            var invited = got.Where(t => t.MemberUsername != "wxid_q").OrderBy(t => t.MemberUsername).ToList();
            Assert.Equal(new[] { "wxid_a-nick", "wxid_b-nick" }, invited.Select(t => t.Member?.Nickname));
            // Invited members carry their link nicknames, and their inviter is the own account
            // with its login nickname.
            Assert.All(invited, t => Assert.Equal(("wxid_me", "Me", false, "g1@chatroom"), (t.InviterUsername, t.Inviter?.Nickname, t.IsQRCode, t.GroupUsername)));
            var scanned = got.Single(t => t.MemberUsername == "wxid_q");
            Assert.Equal(("wxid_m1", "Mem", true), (scanned.Inviter?.Username, scanned.Inviter?.DisplayName, scanned.IsQRCode));
        }

        [Fact]
        public async Task QRCodePay_CarriesThePayment()
        {
            var pay = "<sysmsg type=\"paymsg\"><paymsg><PayMsgType>9</PayMsgType><username>wxid_payer</username><displayname>Payer</displayname><transid>T100</transid><outtradeno>O200</outtradeno><fee>1234</fee><status>1</status></paymsg></sysmsg>";

            // PayMsgType becomes Type, outtradeno becomes TradeNO and fee stays the raw integer
            // 1234.
            var e = (await Collect<ReceiveQRCodePayArgs>(h => Eve.ReceiveQRCodePay += h, h => Eve.ReceiveQRCodePay -= h, 1, Msg(10002, "notifymessage", pay)))[0];

            Assert.Equal(("wxid_payer", "Payer", "T100", "O200", 1234, 9, 1), (e.Username, e.Nickname, e.TransID, e.TradeNO, e.Fee, e.Type, e.Status));
        }

        [Fact]
        public async Task Revoke_IsRaisedForGroupOrFriend()
        {
            var revoke = "<sysmsg type=\"revokemsg\"><revokemsg><newmsgid>555</newmsgid><replacemsg><![CDATA[\"M1\" recalled a message]]></replacemsg></revokemsg></sysmsg>";

            // The same revoke goes to the group or the friend event by its sender; the group copy
            // starts with a sender line.
            var inGroup = (await Collect<ReceiveGroupMessageArgs>(h => Eve.ReceiveGroupRevokeMsg += h, h => Eve.ReceiveGroupRevokeMsg -= h, 1, Msg(10002, "g1@chatroom", "wxid_m1:\n" + revoke)))[0];
            var fromFriend = (await Collect<ReceiveFriendMessageArgs>(h => Eve.ReceiveFriendRevokeMsg += h, h => Eve.ReceiveFriendRevokeMsg -= h, 1, Msg(10002, "wxid_friend", revoke)))[0];

            Assert.Equal(("Group One", 555ul, "\"M1\" recalled a message"), (inGroup.Group?.Name, inGroup.Content.NewMsgID, inGroup.Content.Text));
            Assert.Equal(("Friend", "wxid_friend", 555ul), (fromFriend.Sender?.Nickname, fromFriend.Username, fromFriend.Content.NewMsgID));
        }

        [Fact]
        public async Task MembersRemoved_OneEventEach()
        {
            // One message listing two removed members gives one event each.
            var got = await Collect<ReceiveGroupMemberQuitArgs>(h => Eve.ReceiveGroupMemberQuit += h, h => Eve.ReceiveGroupMemberQuit -= h, 2,
                Msg(10002, "g1@chatroom", SysTemplate("你将\"$kickoutname$\"移出了群聊", Link("kickoutname", "wxid_a", "wxid_b"))));

            Assert.Equal(new[] { "wxid_a-nick", "wxid_b-nick" }, got.Select(t => t.Member?.Nickname).Order());
            Assert.All(got, t => Assert.Equal(("g1@chatroom", "Group One"), (t.GroupUsername, t.Group?.Name)));
        }

        [Fact]
        public async Task Ignored_SystemAccountsOfficialAccountsStatusAndMalformedRaiseNothing()
        {
            var stray = 0;
            EventHandler<ReceiveFriendMessageArgs> friend = (s, e) => Interlocked.Increment(ref stray);
            EventHandler<ReceiveGroupMessageArgs> group = (s, e) => Interlocked.Increment(ref stray);
            EventHandler<ReceiveQRCodePayArgs> pay = (s, e) => Interlocked.Increment(ref stray);
            Eve.ReceiveFriendMessage += friend;
            Eve.ReceiveGroupMessage += group;
            Eve.ReceiveQRCodePay += pay;
            try
            {
                // None of the first five may raise a friend, group or pay event. They are a
                // filehelper note, a gh_ account, a type 51 status notify, a pay message with only
                // a username and a group message with no sender line. The last message shows that
                // handling goes on past them.
                var got = await Collect<ReceiveSystemMessageArgs>(h => Eve.ReceiveSystemMessage += h, h => Eve.ReceiveSystemMessage -= h, 1,
                    Msg(1, "filehelper", "note"), Msg(1, "gh_news", "article"), Msg(51, "wxid_friend", "<msg/>"),
                    Msg(10002, "notifymessage", "<sysmsg type=\"paymsg\"><paymsg><username>x</username></paymsg></sysmsg>"),
                    Msg(1, "g1@chatroom", "no sender line"), Msg(10000, "wxid_friend", "still handled"));
                // Stray events would come off this thread, so they get a short time to show up
                // before stray is checked.
                await Task.Delay(300);

                // Collect stops at the first system message, so any other one arriving first would
                // fail here.
                Assert.Equal("still handled", got[0].Content);
                Assert.Equal(0, stray);
            }
            finally
            {
                Eve.ReceiveFriendMessage -= friend;
                Eve.ReceiveGroupMessage -= group;
                Eve.ReceiveQRCodePay -= pay;
            }
        }

        [Fact]
        public void AddOrUpdateGroupMember_MergesOnlyANewerNonEmptyList()
        {
            var group = new GroupArgs();
            group.GroupMembers["a"] = new GroupMemberArgs { Username = "a", Nickname = "old" };

            // Version 0 is not above the current 0, so this list is ignored.
            Eve.AddOrUpdateGroupMember(group, new GroupMemberCollection { ["a"] = new GroupMemberArgs { Username = "a", Nickname = "unversioned" } });
            // Version 3 is higher but the list is empty, so this is ignored too.
            Eve.AddOrUpdateGroupMember(group, new GroupMemberCollection { ClientVersion = 3 });
            Assert.Equal((0u, "old"), (group.GroupMembers.ClientVersion, group.GroupMembers.Get("a")?.Nickname));

            Eve.AddOrUpdateGroupMember(group, new GroupMemberCollection
            {
                ClientVersion = 2,
                ["a"] = new GroupMemberArgs { Username = "a", Nickname = "new" },
                ["b"] = new GroupMemberArgs { Username = "b" }
            });
            // Version 2 beats 0 and the list is non-empty, so its entries and version are taken.
            Assert.Equal((2u, "new", 2), (group.GroupMembers.ClientVersion, group.GroupMembers.Get("a")?.Nickname, group.GroupMembers.Count));
        }

        [Fact]
        public void OnLog_ReachesEverySubscriber()
        {
            var lines = new List<string>();
            Action<object, string> first = (s, text) => lines.Add("1:" + text);
            Action<object, string> second = (s, text) => lines.Add("2:" + text);
            // Log is a multicast delegate, so subscribers run in the order they were added.
            Eve.Log += first;
            Eve.Log += second;
            Eve.OnLog(this, "hello");
            Eve.Log -= first;
            Eve.Log -= second;

            Assert.Equal(new[] { "1:hello", "2:hello" }, lines);
        }
    }
}
