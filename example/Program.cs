// Example host: does the part of the bot program that loads this plug-in layer, and no more.
using MG.WeCode;
using MG.WeCode.WeClients;
using Newtonsoft.Json;
using Plugin;
using Plugin.EveEntitys;
using SuperWx;
using WeChat.Pb.Entites;

namespace Example
{
    /// <summary>
    /// Load and Save use a file under Plugins named after ConfigName, as ConfigTests checks with
    /// Plugins/ConfigTests.dat.
    /// </summary>
    public class ExampleConfig : BaseConfig
    {
        public override string ConfigName => "Example";
        public string Greeting { get; set; } = "hello";
        public int Runs { get; set; }
    }

    // What the sync file holds: the logged-in account, the contacts the server knows and the messages of a sync.
    public class SyncFile
    {
        public UserLogin Login { get; set; } = new();
        public List<ContactInfo> Contacts { get; set; } = new();
        public List<AddMsg> Messages { get; set; } = new();
    }

    public static class Program
    {
        /// <summary>
        /// Bumped from thread-pool threads, hence Interlocked; Main polls it to tell when events
        /// stop coming.
        /// </summary>
        private static int handled;

        /// <summary>
        /// One handler shape per event type: it logs the event name and its JSON through Eve.OnLog,
        /// which reaches the Console writer added in Main, then bumps the count.
        /// </summary>
        private static EventHandler<T> Print<T>(string name)
        {
            return (sender, e) =>
            {
                Eve.OnLog(sender!, name + " " + JsonConvert.SerializeObject(e));
                Interlocked.Increment(ref handled);
            };
        }

        public static async Task Main(string[] args)
        {
            // args[0] must name the sync file; a file holding just null gives null here, and the
            // next line then throws despite the null-forgiving operator.
            var sync = JsonConvert.DeserializeObject<SyncFile>(File.ReadAllText(args[0]))!;
            // The nested initializer sets UserLogin on the WX object the client already holds
            // instead of making a new WX.
            var client = new TLS_BFClent { WX = { UserLogin = sync.Login } };
            foreach (var contact in sync.Contacts)
            {
                // The indexer overwrites, so a later contact with the same UserName wins.
                WeClient.Directory[contact.UserName] = contact;
            }

            Eve.InitPluginEve();
            Eve.Log += (sender, text) => Console.WriteLine(text);
            Eve.ReceiveNewFriend += Print<ReceiveNewFriendArgs>(nameof(Eve.ReceiveNewFriend));
            Eve.ReceiveFriendMessage += Print<ReceiveFriendMessageArgs>(nameof(Eve.ReceiveFriendMessage));
            Eve.ReceiveGroupMessage += Print<ReceiveGroupMessageArgs>(nameof(Eve.ReceiveGroupMessage));
            Eve.ReceiveGroupMemberQuit += Print<ReceiveGroupMemberQuitArgs>(nameof(Eve.ReceiveGroupMemberQuit));
            Eve.ReceiveGroupMemberEnter += Print<ReceiveGroupMemberEnterArgs>(nameof(Eve.ReceiveGroupMemberEnter));
            Eve.ReceiveGroupNameChange += Print<ReceiveGroupNameChangeArgs>(nameof(Eve.ReceiveGroupNameChange));
            Eve.ReceiveSystemMessage += Print<ReceiveSystemMessageArgs>(nameof(Eve.ReceiveSystemMessage));
            Eve.ReceiveOtherDeviceMessage += Print<ReceiveOtherDeviceMessageArgs>(nameof(Eve.ReceiveOtherDeviceMessage));
            Eve.ReceiveGroupRevokeMsg += Print<ReceiveGroupMessageArgs>(nameof(Eve.ReceiveGroupRevokeMsg));
            Eve.ReceiveFriendRevokeMsg += Print<ReceiveFriendMessageArgs>(nameof(Eve.ReceiveFriendRevokeMsg));
            Eve.ReceiveQRCodePay += Print<ReceiveQRCodePayArgs>(nameof(Eve.ReceiveQRCodePay));

            await Events.OnReceiveMsg(client, sync.Messages);
            // Eve hands each event on to the thread pool: wait until no more come.
            int seen;
            // Stops once a whole 500 ms pass brings no new event: if handled goes from 0 to 11
            // during the first pass, a second pass runs and ends when it stays at 11.
            do
            {
                seen = handled;
                await Task.Delay(500);
            }
            while (seen != handled);

            Directory.CreateDirectory("Plugins");
            var config = new ExampleConfig();
            config.Load();
            config.Runs++;
            config.Save();
            Console.WriteLine("Config " + JsonConvert.SerializeObject(config));
        }
    }
}
