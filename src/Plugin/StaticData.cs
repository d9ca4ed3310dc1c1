/*
 * Per-login caches of friends and groups, in concurrent dictionaries keyed by UserLogin; the lists
 * inside are ordinary List<T>.
 */
using Plugin.EveEntitys;
using SuperWx;
using System.Collections.Concurrent;

namespace Plugin
{
    // Contacts kept for each logged-in account.
    public static class StaticData
    {
        public static ConcurrentDictionary<UserLogin, List<ContactArgs>> FriendContacts { get; set; } = new();

        public static ConcurrentDictionary<UserLogin, List<GroupArgs>> GroupContacts { get; set; } = new();
    }
}
