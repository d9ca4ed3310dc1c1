/*
 * Keeps one list of account usernames as a compile-time constant.
 */
namespace Plugin
{
    public class Conts
    {
        /// <summary>
        /// Names are separated by commas with no spaces.
        /// </summary>
        public const string BACK_USERNAME = "filehelper,newsapp,fmessage,weibo,qqmail,tmessage,qmessage,qqsync,floatbottle,lbsapp,shakeapp,medianote,qqfriend,readerapp,blogapp,facebookapp,masssendapp,meishiapp,feedsapp,voip,blogappweixin,weixin,brandsessionholder,weixinreminder,officialaccounts,notification_messages,wxitil,userexperience_alarm,notification_messages";
    }
}
