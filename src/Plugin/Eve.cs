/*
 * Turns raw messages pushed by the client library into typed events for plugins. InitPluginEve
 * subscribes to Events.GetReceiveMsg, and each message in a pushed batch goes to ReceiveMsg
 * without being awaited. ReceiveMsg sorts a message by its type and sender id into one of these
 * kinds: system XML (revokes, renames, joins, kicks, payments), system notices, friend requests,
 * messages from the logged-in account, group messages or direct messages. It then builds the
 * matching args and raises one of the Receive events. The GetOrUpdate helpers fill in contact and
 * group data from the per-login lists in StaticData, or request it when it is missing. Each
 * Receive event runs on a thread-pool task, and its faults are written to the console.
 */
using MG.WeCode;
using MG.WeCode.WeClients;

using Plugin.EveEntitys;

using SuperWx;

using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Transactions;
using System.Xml;

namespace Plugin
{
    /// <summary>
    /// The class is static, so every client instance shares these events and handlers; subscribers
    /// tell the clients apart by the sender argument.
    /// </summary>
    public static class Eve
    {
        #region 事件

        /// <summary>
        /// Raised for friend-request messages whose attributes match the parsing pattern in
        /// ReceiveMsg.
        /// </summary>
        public static event EventHandler<ReceiveNewFriendArgs>? ReceiveNewFriend;

        /// <summary>
        /// Raised for direct messages from ids that are not the logged-in account, not group ids
        /// and not prefixed with gh_.
        /// </summary>
        public static event EventHandler<ReceiveFriendMessageArgs>? ReceiveFriendMessage;

        /// <summary>
        /// Raised only when the group content starts with a sender-id prefix; group messages
        /// without one produce no event.
        /// </summary>
        public static event EventHandler<ReceiveGroupMessageArgs>? ReceiveGroupMessage;

        /// <summary>
        /// Raised once per member listed under the kickoutname link of a removal notice.
        /// </summary>
        public static event EventHandler<ReceiveGroupMemberQuitArgs>? ReceiveGroupMemberQuit;

        /// <summary>
        /// Raised once per joined member, with the same inviter for all members of one notice.
        /// </summary>
        public static event EventHandler<ReceiveGroupMemberEnterArgs>? ReceiveGroupMemberEnter;

        public static event EventHandler<ReceiveGroupNameChangeArgs>? ReceiveGroupNameChange;

        /// <summary>
        /// Carries the raw content of System and SystemNotice messages, without any parsing.
        /// </summary>
        public static event EventHandler<ReceiveSystemMessageArgs>? ReceiveSystemMessage;

        /// <summary>
        /// Raised for messages whose sender is the logged-in account itself.
        /// </summary>
        public static event EventHandler<ReceiveOtherDeviceMessageArgs>? ReceiveOtherDeviceMessage;

        /// <summary>
        /// Reuses the group message args type; its Content holds the replacement text and the
        /// NewMsgID of the revoked message.
        /// </summary>
        public static event EventHandler<ReceiveGroupMessageArgs>? ReceiveGroupRevokeMsg;

        public static event EventHandler<ReceiveFriendMessageArgs>? ReceiveFriendRevokeMsg;

        /// <summary>
        /// Raised for paymsg system messages; if a numeric field fails to parse, this event is not
        /// raised.
        /// </summary>
        public static event EventHandler<ReceiveQRCodePayArgs>? ReceiveQRCodePay;

        /// <summary>
        /// Every On method follows this pattern. Task.Run queues the handlers on the thread pool
        /// and returns at once, so the caller does not wait, and handlers for events raised close
        /// together may run at the same time. The catch only sees failures while queuing the work;
        /// exceptions thrown by a handler end up in the task and are written by LogFaults.
        /// </summary>
        private static void OnNewFriend(this TLS_BFClent sender, ReceiveNewFriendArgs e)
        {
            try
            {
                Task.Run(() => ReceiveNewFriend?.Invoke(sender, e)).LogFaults();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
            }
        }

        private static void OnFriendMessage(this TLS_BFClent sender, ReceiveFriendMessageArgs e)
        {
            try
            {
                Task.Run(() => ReceiveFriendMessage?.Invoke(sender, e)).LogFaults();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
            }
        }

        private static void OnGroupMessage(this TLS_BFClent sender, ReceiveGroupMessageArgs e)
        {
            try
            {
                Task.Run(() => ReceiveGroupMessage?.Invoke(sender, e)).LogFaults();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
            }
        }

        private static void OnGroupMemberEnter(this TLS_BFClent sender, ReceiveGroupMemberEnterArgs e)
        {
            try
            {
                Task.Run(() => ReceiveGroupMemberEnter?.Invoke(sender, e)).LogFaults();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
            }
        }

        private static void OnGroupMemberQuit(this TLS_BFClent sender, ReceiveGroupMemberQuitArgs e)
        {
            try
            {
                Task.Run(() => ReceiveGroupMemberQuit?.Invoke(sender, e)).LogFaults();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
            }
        }

        private static void OnGroupNameChange(this TLS_BFClent sender, ReceiveGroupNameChangeArgs e)
        {
            try
            {
                Task.Run(() => ReceiveGroupNameChange?.Invoke(sender, e)).LogFaults();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
            }
        }

        private static void OnSystemMessage(this TLS_BFClent sender, ReceiveSystemMessageArgs e)
        {
            try
            {
                Task.Run(() => ReceiveSystemMessage?.Invoke(sender, e)).LogFaults();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
            }
        }

        private static void OnOtherDeviceMessage(this TLS_BFClent sender, ReceiveOtherDeviceMessageArgs e)
        {
            try
            {
                Task.Run(() => ReceiveOtherDeviceMessage?.Invoke(sender, e)).LogFaults();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
            }
        }

        private static void OnGroupRevokeMsg(this TLS_BFClent sender, ReceiveGroupMessageArgs e)
        {
            try
            {
                Task.Run(() => ReceiveGroupRevokeMsg?.Invoke(sender, e)).LogFaults();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
            }
        }

        private static void OnFriendRevokeMsg(this TLS_BFClent sender, ReceiveFriendMessageArgs e)
        {
            try
            {
                Task.Run(() => ReceiveFriendRevokeMsg?.Invoke(sender, e)).LogFaults();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
            }
        }

        private static void OnReceiveQRCodePay(this TLS_BFClent sender, ReceiveQRCodePayArgs e)
        {
            try
            {
                Task.Run(() => ReceiveQRCodePay?.Invoke(sender, e)).LogFaults();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
            }
        }

        /// <summary>
        /// Each call adds another subscription, so calling this twice dispatches every message
        /// twice.
        /// </summary>
        public static void InitPluginEve()
        {
            Events.GetReceiveMsg += Events_GetReceiveMsg;
        }

        /// <summary>
        /// Returns a completed task at once, before any message is handled, so the library does not
        /// wait for processing.
        /// </summary>
        private static Task Events_GetReceiveMsg(TLS_BFClent sender, List<WeChat.Pb.Entites.AddMsg> e)
        {
            foreach (var item in e)
            {
                // Not awaited, so the messages of one batch are handled at the same time and their
                // events may fire out of order. Exceptions escaping ReceiveMsg, such as a failed
                // contact request outside the SysMsg branch, are kept in its task and written by
                // LogFaults.
                ReceiveMsg(sender, item).LogFaults();
            }
            return Task.CompletedTask;
        }

        private static async Task ReceiveMsg(this TLS_BFClent sender, WeChat.Pb.Entites.AddMsg message)
        {
            if (message is not null)
            {
                // CreateTime is a count of seconds since the Unix epoch; GetTime turns it into
                // local time.
                DateTime createTime = message.CreateTime.GetTime();
                string content = message.Content.String_t;
                string toUsername = message.ToUserName.String_t;
                string fromUsername = message.FromUserName.String_t;
                // The whole SysMsg branch sits inside one try: a parse error, a missing node or a
                // failed lookup writes the exception to the console and drops the message with no
                // event.
                if (message.MsgType == (int)MessageType.SysMsg)
                {
                    try
                    {
                        // Removes a first-line prefix before the XML so that it parses. For
                        // example, "room@chatroom:\n<sysmsg type=...>" becomes "<sysmsg
                        // type=...>". Without Singleline the lazy group cannot span newlines, so
                        // only a one-line prefix is removed.
                        content = System.Text.RegularExpressions.Regex.Replace(content, @"^(.*?)\n<sysmsg", "<sysmsg", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                        XmlDocument xmlDoc = new XmlDocument();
                        xmlDoc.InnerXml = content;
                        // Selects the root element only when it is named sysmsg; otherwise the
                        // cast yields null and the GetAttribute call below throws into the catch.
                        XmlElement sysmsg = (XmlElement)xmlDoc.SelectSingleNode("sysmsg");

                        if (sysmsg.GetAttribute("type") == "NewXmlOpenIMChatRoomAddChatRoomMemberApplication")
                        {
                            var node_Ticket = xmlDoc.SelectSingleNode("sysmsg/NewXmlOpenIMChatRoomAddChatRoomMemberApplication/link/ticket");
                            var node_Text = xmlDoc.SelectSingleNode("sysmsg/NewXmlOpenIMChatRoomAddChatRoomMemberApplication/text");
                            var node_Username = xmlDoc.SelectSingleNode("sysmsg/NewXmlOpenIMChatRoomAddChatRoomMemberApplication/inviter/username");
                            var node_MemberList = xmlDoc.SelectSingleNode("sysmsg/NewXmlOpenIMChatRoomAddChatRoomMemberApplication/memberlist");
                        }
                        // 撤回消息
                        if (sysmsg.GetAttribute("type") == "revokemsg")
                        {
                            // ulong.Parse throws when newmsgid is missing or not numeric, and the
                            // catch then skips the revoke event.
                            var revokemsgNode_NewMsgId = ulong.Parse(xmlDoc.SelectSingleNode("sysmsg/revokemsg/newmsgid").InnerText);
                            var revoked = new ContentArgs
                            {
                                MsgType = (EveEntitys.MessageType)message.MsgType,
                                Text = xmlDoc.SelectSingleNode("sysmsg/revokemsg/replacemsg")?.InnerText ?? "",
                                NewMsgID = revokemsgNode_NewMsgId
                            };
                            // The sender id suffix alone decides between a group revoke and a
                            // friend revoke.
                            if (fromUsername.EndsWith("@chatroom") || fromUsername.EndsWith("@im.chatroom"))
                            {
                                sender.OnGroupRevokeMsg(new ReceiveGroupMessageArgs
                                {
                                    Group = await sender.GetOrUpdateGroup(fromUsername),
                                    GroupUsername = fromUsername,
                                    CreateTime = createTime,
                                    Content = revoked
                                });
                            }
                            else
                            {
                                sender.OnFriendRevokeMsg(new ReceiveFriendMessageArgs
                                {
                                    Sender = await sender.GetOrUpdateFriend(fromUsername),
                                    Username = fromUsername,
                                    CreateTime = createTime,
                                    Content = revoked
                                });
                            }
                        }

                        if (sysmsg.GetAttribute("type") == "sysmsgtemplate")
                        {
                            // The two rename phrasings are matched against the template text by
                            // substring.
                            var templateContents = new List<string>
                        {
                           "修改群名为","修改群名為"
                        };

                            var node_Template = xmlDoc.SelectSingleNode("sysmsg/sysmsgtemplate/content_template/template");
                            // The return ends the handling of the whole message, not just this
                            // branch, and no event is raised.
                            if (node_Template == null)
                            {
                                return;
                            }

                            if (templateContents.Any(c => node_Template.InnerText.Contains(c)))
                            {
                                var node_LinkList = xmlDoc.SelectSingleNode("sysmsg/sysmsgtemplate/content_template/link_list");
                                // The code relies on the order of link_list children: the first
                                // child's member is the one who renamed the group, and the second
                                // child's nickname field holds the new name. With fewer children,
                                // the indexing throws into the catch.
                                var username = node_LinkList.ChildNodes[0].SelectSingleNode("memberlist/member/username").InnerText;
                                var nickname = node_LinkList.ChildNodes[0].SelectSingleNode("memberlist/member/nickname").InnerText;
                                var newName = node_LinkList.ChildNodes[1].SelectSingleNode("memberlist/member/nickname").InnerText;

                                // Read before the name is assigned below, so OldName is the name
                                // from before this change.
                                var group = await sender.GetOrUpdateGroup(fromUsername);
                                // Group is requested again with cache set to false, so it comes
                                // from the server, while OldName comes from the cached lookup
                                // above.
                                ReceiveGroupNameChangeArgs args = new ReceiveGroupNameChangeArgs
                                {
                                    NewName = newName,
                                    OldName = group?.Name,
                                    Group = await sender.GetOrUpdateGroup(fromUsername, false),
                                    GroupUsername = fromUsername,
                                    Sender = await sender.GetOrUpdateGroupMember(fromUsername, username),
                                    Username = username,
                                };
                                if (group != null)
                                {
                                    // Renames the object returned by the lookup, which is the
                                    // cached entry when the group was already in StaticData, so
                                    // later lookups see the new name without a request.
                                    group.Name = newName;
                                }
                                sender.OnGroupNameChange(args);
                                // A rename notice never reaches the join and removal checks below.
                                return;
                            }

                            // The pattern allows an optional repeated particle and either final
                            // character, so several phrasings of the join notice match.
                            if (System.Text.RegularExpressions.Regex.IsMatch(node_Template.InnerText, @"加入(了)*群(聊|組)"))
                            {
                                List<GroupMemberArgs> members = new List<GroupMemberArgs>();
                                GroupMemberArgs? inviter = null;
                                // Links named adder or names list the members who joined; links
                                // named username or from name the inviter, and only the first
                                // member of that list is used.
                                foreach (XmlElement item in sysmsg.SelectSingleNode("sysmsgtemplate/content_template/link_list").SelectNodes("link"))
                                {
                                    var name = item.GetAttribute("name");
                                    if (name == "adder" || name == "names")
                                    {
                                        foreach (XmlElement link in item.SelectSingleNode("memberlist").SelectNodes("member"))
                                        {
                                            members.Add(new GroupMemberArgs
                                            {
                                                Username = link.SelectSingleNode("username").InnerText,
                                                Nickname = link.SelectSingleNode("nickname").InnerText
                                            });
                                        }
                                    }
                                    else if (name == "username" || name == "from")
                                    {
                                        var node = item.SelectSingleNode("memberlist").SelectNodes("member");
                                        inviter = new GroupMemberArgs
                                        {
                                            Username = node[0].SelectSingleNode("username").InnerText,
                                            Nickname = node[0].SelectSingleNode("nickname").InnerText
                                        };
                                    }
                                }

                                // When the template names no inviter, the logged-in account is
                                // reported as the inviter.
                                if (inviter == null)
                                {
                                    inviter = new GroupMemberArgs
                                    {
                                        Username = sender.WX.UserLogin.Username,
                                        Nickname = sender.WX.UserLogin.NickName
                                    };
                                }

                                var group = await sender.GetOrUpdateGroup(fromUsername);
                                // With cache left true, this requests the member list only when
                                // the cached collection is empty, so newly joined members may be
                                // missing from it. The lookups below therefore pass the nickname
                                // from the notice as the second argument to GetOrDefault. A null
                                // group throws here into the catch.
                                var groupMembers = await sender.GetOrUpdateGroupMembers(fromUsername, group.GroupMembers.ClientVersion);
                                var isQRCodeMode = false;
                                // Either wording makes IsQRCode true for every member of this
                                // notice.
                                if (node_Template.InnerText.Contains("二维码") || node_Template.InnerText.Contains("QR Code"))
                                {
                                    isQRCodeMode = true;
                                }
                                foreach (var item in members)
                                {
                                    sender.OnGroupMemberEnter(new ReceiveGroupMemberEnterArgs
                                    {
                                        Group = group,
                                        GroupUsername = fromUsername,
                                        Inviter = groupMembers.GetOrDefault(inviter.Username, inviter.Nickname),
                                        InviterUsername = inviter.Username,
                                        Member = groupMembers.GetOrDefault(item.Username, item.Nickname),
                                        MemberUsername = item.Username,
                                        IsQRCode = isQRCodeMode
                                    });
                                }

                            }

                            if (System.Text.RegularExpressions.Regex.IsMatch(node_Template.InnerText, @"移出(了)*群(聊|組)"))
                            {
                                var group = await sender.GetOrUpdateGroup(fromUsername);
                                // The XPath keeps only members under the link whose name attribute
                                // is kickoutname; if there is none, no event is raised.
                                foreach (XmlElement member in sysmsg.SelectNodes("sysmsgtemplate/content_template/link_list/link[@name='kickoutname']/memberlist/member"))
                                {
                                    var username = member.SelectSingleNode("username").InnerText;
                                    sender.OnGroupMemberQuit(new ReceiveGroupMemberQuitArgs
                                    {
                                        Group = group,
                                        GroupUsername = fromUsername,
                                        Member = group.GroupMembers.GetOrDefault(username, member.SelectSingleNode("nickname")?.InnerText),
                                        MemberUsername = username
                                    });
                                }
                            }
                        }

                        if (sysmsg.GetAttribute("type") == "paymsg")
                        {
                            // The optional text fields become null when their node is absent,
                            // while the int.Parse calls below throw into the catch when fee,
                            // PayMsgType or status is missing.
                            var paymsg = sysmsg.SelectSingleNode("paymsg");
                            sender.OnReceiveQRCodePay(new ReceiveQRCodePayArgs()
                            {
                                Username = paymsg.SelectSingleNode("username")?.InnerText,
                                Nickname = paymsg.SelectSingleNode("displayname")?.InnerText,
                                TransID = paymsg.SelectSingleNode("transid")?.InnerText,
                                TradeNO = paymsg.SelectSingleNode("outtradeno")?.InnerText,
                                Fee = int.Parse(paymsg.SelectSingleNode("fee").InnerText),
                                Type = int.Parse(paymsg.SelectSingleNode("PayMsgType").InnerText),
                                Status = int.Parse(paymsg.SelectSingleNode("status").InnerText),
                            });
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.ToString());
                    }
                    // Every SysMsg returns here, so system XML never reaches the generic sender
                    // checks below.
                    return;
                }
                else if (message.MsgType == (int)MessageType.System || message.MsgType == (int)MessageType.SystemNotice)
                {
                    // The field name FromeUsername is used as it stands in the args type.
                    var args = new ReceiveSystemMessageArgs
                    {
                        ToUsername = toUsername,
                        FromeUsername = fromUsername,
                        Content = content,
                    };
                    sender.OnSystemMessage(args);
                    return;
                }
                else if (message.MsgType == (int)MessageType.FriendRequest)// 添加好友请求
                {
                    // The attributes must appear in this order: fromusername, encryptusername,
                    // fromnickname, content, ticket. Singleline lets the gaps between them span
                    // newlines. If they are missing or come in another order, the match fails, and
                    // the message falls through to the generic checks below instead of returning.
                    Match xmlmatch = System.Text.RegularExpressions.Regex.Match(message.Content.String_t, @"fromusername=""(?<UserName>.*?)""(?:.*?)encryptusername=""(?<encryptusername>.*?)""(?:.*?)fromnickname=""(?<nick>.*?)""(?:.*?)content=""(?<content>.*?)""(?:.*?)ticket=""(?<ticket>.*?)""", System.Text.RegularExpressions.RegexOptions.Singleline);
                    if (xmlmatch.Success)
                    {
                        var encryptusername = xmlmatch.Groups["encryptusername"].Value;
                        var ticket = xmlmatch.Groups["ticket"].Value;
                        var nick = xmlmatch.Groups["nick"].Value;
                        var msgcontent = xmlmatch.Groups["content"].Value;
                        var friend = xmlmatch.Groups["UserName"].Value;
                        var args = new ReceiveNewFriendArgs
                        {
                            EncryptUsername = encryptusername,
                            Message = msgcontent,
                            Nickname = nick,
                            Ticket = ticket,
                            Username = friend,
                        };
                        sender.OnNewFriend(args);
                        return;
                    }
                }
                // The empty branches drop status notifications and senders listed in
                // Conts.BACK_USERNAME. They come before the other checks, so such messages never
                // raise an event.
                if (message.MsgType == (int)MessageType.StatusNotify)
                {
                }
                else if (Conts.BACK_USERNAME.Contains(fromUsername))
                {
                }
                else if (fromUsername == sender.WX.UserLogin.Username)
                {
                    // For a message the account sent from elsewhere, Username is the account
                    // itself and ToUsername is the real recipient.
                    var args = new ReceiveOtherDeviceMessageArgs
                    {
                        CreateTime = createTime,
                        ToUsername = toUsername,
                        Username = fromUsername,
                        Content = new()
                        {
                            MsgType = (EveEntitys.MessageType)message.MsgType,
                            Text = content,
                            Buffer = message.ImgBuf.Buffer,
                            MsgID = message.MsgId,
                            NewMsgID = message.NewMsgId,
                        }
                    };
                    // For non-text types, Text holds the push summary and Xml holds the body,
                    // because the raw content is markup rather than readable text.
                    if (message.MsgType != (int)MessageType.Text)
                    {
                        args.Content.Text = message.PushContent;
                        // Strips a leading XML declaration and surrounding newlines. For example,
                        // "<?xml version=\"1.0\"?>\n<msg>..</msg>\n" becomes "<msg>..</msg>".
                        args.Content.Xml = System.Text.RegularExpressions.Regex.Replace(content, @"^(<\?xml version=""1.0""\?>)", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase).TrimStart('\n').TrimEnd('\n');
                    }
                    sender.OnOtherDeviceMessage(args);
                }
                else if (fromUsername.EndsWith("@chatroom") || fromUsername.EndsWith("@im.chatroom"))
                {
                    // Group content carries the member id as a prefix. For example,
                    // "wxid_a:\nhello" gives username "wxid_a" and content "hello". Singleline
                    // lets the content span several lines.
                    Match match = System.Text.RegularExpressions.Regex.Match(content, @"^(?<username>[\d\w-@]+):\n(?<content>.*?)$", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Singleline);
                    if (match.Success)
                    {
                        var username = match.Groups["username"].Value;
                        ReceiveGroupMessageArgs args = new()
                        {
                            Sender = await sender.GetOrUpdateGroupMember(fromUsername, username),

                            Username = username,
                            Group = await sender.GetOrUpdateGroup(fromUsername),
                            GroupUsername = fromUsername,
                            CreateTime = createTime,
                            Content = new()
                            {
                                MsgType = (EveEntitys.MessageType)message.MsgType,
                                Text = match.Groups["content"].Value ?? "",
                                Buffer = message.ImgBuf.Buffer,
                                MsgID = message.MsgId,
                                NewMsgID = message.NewMsgId
                            }
                        };
                        if (message.MsgType != (int)MessageType.Text)
                        {
                            args.Content.Text = message.PushContent ?? "";
                            // The same declaration stripping as for other-device messages, applied
                            // only to the body after the sender prefix.
                            args.Content.Xml = System.Text.RegularExpressions.Regex.Replace(match.Groups["content"].Value, @"^(<\?xml version=""1.0""\?>)", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase).TrimStart('\n').TrimEnd('\n');
                        }
                        // The substring check avoids parsing MsgSource when it has no mention
                        // list. A parse failure here is not caught in this method and ends up
                        // logged by LogFaults.
                        if (!string.IsNullOrEmpty(message.MsgSource) && message.MsgSource.Contains("atuserlist"))
                        {
                            var xmlDocument = new System.Xml.XmlDocument();
                            xmlDocument.LoadXml(message.MsgSource);
                            var atUserList = xmlDocument.SelectSingleNode("msgsource").SelectSingleNode("atuserlist");
                            // The comma-separated list becomes the mention list. For example,
                            // "wxid_a,wxid_b" becomes ["wxid_a", "wxid_b"].
                            args.Content.AtUsernameList = atUserList.InnerText.Split(",").ToList();
                        }
                        sender.OnGroupMessage(args);
                    }
                }
                else if (!fromUsername.StartsWith("gh_"))
                {
                    // Reached only for ids that do not start with gh_; messages from those ids are
                    // dropped with no event.
                    ReceiveFriendMessageArgs args = new()
                    {
                        Sender = await sender.GetOrUpdateFriend(fromUsername),
                        Username = fromUsername,
                        CreateTime = createTime,
                        Content = new()
                        {
                            MsgType = (EveEntitys.MessageType)message.MsgType,
                            Text = content ?? "",
                            Buffer = message.ImgBuf.Buffer,
                            MsgID = message.MsgId,
                            NewMsgID = message.NewMsgId
                        }
                    };
                    if (message.MsgType != (int)MessageType.Text)
                    {
                        args.Content.Text = message.PushContent ?? "";
                        args.Content.Xml = System.Text.RegularExpressions.Regex.Replace(content, @"^(<\?xml version=""1.0""\?>)", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase).TrimStart('\n').TrimEnd('\n');
                    }
                    sender.OnFriendMessage(args);
                }
            }
        }

        /// <summary>
        /// Looks in the cached friend list for this login. On a miss, or when cache is false, it
        /// requests just this one contact, and the lookup then runs on that fetched list without
        /// storing it in StaticData. The result is null when neither source has the id.
        /// </summary>
        private static async Task<ContactArgs?> GetOrUpdateFriend(this TLS_BFClent sender, string fromUsername, bool cache = true)
        {
            if (!StaticData.FriendContacts.TryGetValue(sender.WX.UserLogin, out var friends) || !friends.Any(t => t.Username == fromUsername) || !cache)
            {
                var people = await WeClient.Contact.BatchGetContact(sender.WX.UserLogin.OriginalId, new List<string> { fromUsername });
                friends = people.ContactList.Select(t => new ContactArgs(t.Contact)).ToList();
            }
            return friends.FirstOrDefault(t => t.Username == fromUsername);
        }

        /// <summary>
        /// Finds a member through its group. A group missing from the cache is requested and added
        /// to this login's list, which makes this the path that fills StaticData.GroupContacts. The
        /// member itself is requested when it is absent, has no nickname, or cache is false.
        /// </summary>
        private static async Task<GroupMemberArgs?> GetOrUpdateGroupMember(this TLS_BFClent sender, string groupUsername, string username, bool cache = true)
        {
            // This placeholder is always replaced in one of the two branches below.
            GroupArgs? group = new();

            if (!StaticData.GroupContacts.TryGetValue(sender.WX.UserLogin, out var groups))
            {
                groups = new();
                // Registers the new empty list for this login so that later lookups share it.
                StaticData.GroupContacts.TryAdd(sender.WX.UserLogin, groups);
            }

            if (!groups.Any(t => t.Username == groupUsername))
            {
                group = await sender.GetOrUpdateGroup(groupUsername);
                if (group != null)
                {
                    groups.Add(group);
                }
            }
            else
            {
                group = groups.FirstOrDefault(t => t.Username == groupUsername);
            }
            var person = group?.GroupMembers?.Get(username);

            // A cached member with a null nickname counts as incomplete and is requested again.
            if (person == null || person.Nickname == null || !cache)
            {
                // Passes the group id with the contact id so that the request is scoped to that
                // group.
                var people = await WeClient.Contact.GetContact(sender.WX.UserLogin.OriginalId, new List<string>() { username }, groupUsername);
                var contact = people.ContactList.FirstOrDefault();
                person = new GroupMemberArgs(contact);
                // TryAdd stores the fetched member only when no entry with that username exists,
                // so a refreshed member is returned but does not replace an existing entry. A null
                // group skips storing.
                group?.GroupMembers.TryAdd(person.Username, person);
            }
            return person;
        }

        /// <summary>
        /// Requests the full member list only when the group's collection is empty or cache is
        /// false, then merges it into the group and returns the group's own collection rather than
        /// the fetched one.
        /// </summary>
        private static async Task<GroupMemberCollection?> GetOrUpdateGroupMembers(this TLS_BFClent sender, string fromUsername, uint clientVersion, bool cache = true)
        {
            var group = await sender.GetOrUpdateGroup(fromUsername);
            if (group.GroupMembers.IsEmpty || !cache)
            {
                // The client version is sent with the request, and the server version from the
                // response becomes the new collection's version.
                var response = await WeClient.Group.GetGroupMembersDetial(sender.WX.UserLogin.OriginalId, fromUsername, clientVersion);
                var members = new GroupMemberCollection()
                {
                    ClientVersion = response.ServerVersion
                };
                // The lifted comparison is false when any part is null, so a response without
                // chatroom data adds no members.
                if (response?.NewChatroomData?.MemberCount > 0)
                {
                    foreach (var item in response?.NewChatroomData?.ChatRoomMember)
                    {
                        // IsAdmin is set when the member flag is above 2000.
                        GroupMemberArgs member = new()
                        {
                            Username = item.UserName,
                            Nickname = item.NickName,
                            DisplayName = item.DisplayName,
                            Icon = new() { Big = item.BigHeadImgUrl, Small = item.SmallHeadImgUrl },
                            IsAdmin = item.ChatroomMemberFlag > 2000,
                            InviterUsername = item.InviterUserName
                        };
                        members.TryAdd(member.Username, member);
                    }
                }
                // The merge is skipped when the server version is 0 or no members came back, so
                // the group keeps its old collection.
                AddOrUpdateGroupMember(group, members);
            }
            return group.GroupMembers;
        }

        /// <summary>
        /// Merges by username: entries in the new collection overwrite or add, and cached members
        /// missing from it stay. For example, cached {a, b} merged with {b', c} at version 5 gives
        /// {a, b', c} at version 5. Nothing happens when either argument is null.
        /// </summary>
        public static void AddOrUpdateGroupMember(GroupArgs group, GroupMemberCollection members)
        {
            // Any exception during the merge is swallowed with no output, which can leave a partly
            // merged collection.
            try
            {
                if (group != null && members != null)
                {
                    if (members.ClientVersion > 0 && members?.Count > 0)
                    {
                        group.GroupMembers.ClientVersion = members.ClientVersion;
                        foreach (var item in members)
                        {
                            if (group.GroupMembers.ContainsKey(item.Key))
                            {
                                group.GroupMembers[item.Key] = item.Value;
                            }
                            else
                            {
                                group.GroupMembers.TryAdd(item.Key, item.Value);
                            }
                        }
                    }
                }
            }
            catch
            { }
        }

        private static async Task<GroupArgs?> GetOrUpdateGroup(this TLS_BFClent sender, string fromUsername, bool cache = true)
        {
            // Uses the cached group only when this login has a list containing the id and cache is
            // true; otherwise it requests the contact and searches only that response, without
            // storing it.
            if (!StaticData.GroupContacts.TryGetValue(sender.WX.UserLogin, out var groups) || !groups.Any(t => t.Username == fromUsername) || !cache)
            {
                var response = await WeClient.Contact.BatchGetContact(sender.WX.UserLogin.OriginalId, new List<string> { fromUsername });
                groups = response.ContactList.Select(t => new GroupArgs(t.Contact)).ToList();
            }
            return groups.FirstOrDefault(t => t.Username == fromUsername);
        }

        public static event Action<object, string>? Log;

        /// <summary>
        /// Unlike the Receive events, Log runs its handlers on the caller's thread, and a handler
        /// exception reaches the caller.
        /// </summary>
        public static void OnLog(object sender, string msg)
        {
            Log?.Invoke(sender, msg);
        }
        #endregion
        #region 方法
        /// <summary>
        /// Adds the seconds to the epoch in local time. For example, in a UTC+8 zone, 60 gives
        /// 1970-01-01 08:01.
        /// </summary>
        public static DateTime GetTime(this uint timestamp)
        {
            DateTime dtStart = DateTime.UnixEpoch.ToLocalTime();
            dtStart = dtStart.AddSeconds(timestamp);
            return dtStart;
        }

        // Writes the exception of a task that fails, as the catch blocks here do.
        private static void LogFaults(this Task task)
        {
            // OnlyOnFaulted skips the continuation for tasks that complete or are cancelled.
            // Exception is an AggregateException that wraps the error thrown inside the task.
            task.ContinueWith(t => Console.WriteLine(t.Exception!.ToString()), TaskContinuationOptions.OnlyOnFaulted);
        }

        #endregion
    }
}
