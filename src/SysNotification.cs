/*
 * Plain data type for a system notification. It is read from client JSON in SysNotificationWS and
 * handed to Utils for recording and pushing. A new instance starts with isReaded 0 and isExisted
 * 1.
 */
using WebSocketSharp;

namespace CityPushConsole
{
    public class SysNotification
    {
        public string msgId;
        public string msgContent;
        public string msgType;
        public string sender;
        public string senderName;
        public string senderHead;
        public string receiver;
        public string sendTime;
        public int isReaded = 0;
        public int isExisted = 1;

        public SysNotification() { }


        /// <summary>
        /// The parameters run in a different order from the fields, with senderHead last. msgId
        /// stays null until SysNotificationWS assigns the ID returned by
        /// Utils.RecordSysNotification.
        /// </summary>
        public SysNotification(string msgContent, string msgType, string sender, string senderName, string receiver, string sendTime, string senderHead)
        {
            this.msgContent = msgContent;
            this.msgType = msgType;
            this.sender = sender;
            this.receiver = receiver;
            this.sendTime = sendTime;
            this.senderHead = senderHead;
            this.senderName = senderName;
        }
    }
}
