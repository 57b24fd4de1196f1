/*
 * Chat endpoint built on the shared user registry in GlobalWebsockt. After the base class
 * registers or unregisters a connection, it broadcasts an online or offline tip to every chat
 * session, and on close it also reports the offline time through ChatMsgOper. Incoming text is
 * parsed only to read the routing fields, and the original JSON string is what gets forwarded and
 * recorded. A singleChat message goes to every open session of toUserID, anything else is
 * broadcast to all sessions, and each routed message is recorded with ChatMsgOper.RecordMsg.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace CityPushConsole
{
    class Chat : GlobalWebsockt
    {

        protected override void OnOpen()
        {
            // base.OnOpen runs first, so the user's session ID is already in userSessionDic before
            // the online tip goes out.
            base.OnOpen();
            //广播上线通知
            OnlineBroad();
        }

        protected override void OnClose(CloseEventArgs e)
        {
            // The base call removes this session from the registry before the offline tip is
            // broadcast.
            base.OnClose(e);
            //广播下线通知
            OfflineBroad();
            string uid = this.Context.QueryString["name"];
            // The timestamp is local time in yyyy-MM-dd HH:mm:ss, the same format the tips use for
            // sendTime.
            ChatMsgOper.recordSocketOfflineTime(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), uid);
        }

        protected override void OnMessage(MessageEventArgs e)
        {
            // RecordMsg logs the connection's name query value as the sender, whatever fromUserID
            // the message body carries.
            string sender = this.Context.QueryString["name"];
            string data = e.Data;

            CityMsg content = null;
            try
            {
                // JObject.Parse throws on invalid JSON or on a non-object root such as an array,
                // and the catch logs it and drops the message. Only CityMsg's shared fields are
                // bound, so any content payload is ignored here.
                var json = JObject.Parse(data);
                content = json.ToObject<CityMsg>();
            }
            catch (Exception ex)
            {
                Console.WriteLine("\n" + ex.Message);
                Utils.WriteLog(ex.Message);
                return;
            }
            if (content==null)
            {
                string tip = "chat未知错误";
                Console.WriteLine("\n" + tip);
                Utils.WriteLog(tip);
                return;
            }
            // Any chatType other than exactly singleChat, including a missing one, falls through
            // to the broadcast branch.
            if (content.chatType == "singleChat")
            {
                if (string.IsNullOrWhiteSpace(content.toUserID))
                {
                    string tip = "单聊消息体缺少toUserID内容";
                    Console.WriteLine("\n" + tip);
                    Utils.WriteLog(tip);
                }
                else
                {
                    List<IWebSocketSession> sessionIds = Utils.GetSeesionsIdByUid(Sessions, userSessionDic, content.toUserID);
                    if (sessionIds != null)
                    {
                        foreach (var session in sessionIds)
                        {
                            if (session.State != WebSocketState.Open)
                            {
                                continue;
                            }
                            // The raw incoming string is forwarded unchanged. In single chat the
                            // sender gets no echo of their own message.
                            session.Context.WebSocket.Send(data);
                        }
                    }
                    // The message is recorded even when the recipient has no open session.
                    ChatMsgOper.RecordMsg(sender, content.toUserID, data);
                }
            }
            else
            {
                // Broadcast reaches every session of this service, including the sender.
                Sessions.Broadcast(data);
                ChatMsgOper.RecordMsg(sender, "ALL", data);
            }
        }

        private void OnlineBroad()
        {
            string uid = this.Context.QueryString["name"];
            string nickName = this.Context.QueryString["nickName"];
            // Arguments follow the TxtCityMsg constructor order: content, contenType, messageType,
            // name, nickName, sendTime, fromUserID, toUserID. chatType stays null.
            TxtCityMsg onlineTxtMsg = new TxtCityMsg(
                new TxtContent("上线")
                , "text"
                , "tip"
                , uid
                , nickName
                , DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                , uid
                , "ALL"
                );
            string msg = JsonConvert.SerializeObject(onlineTxtMsg);
            Sessions.Broadcast(msg);
        }

        private void OfflineBroad()
        {
            string uid = this.Context.QueryString["name"];
            string nickName = this.Context.QueryString["nickName"];
            TxtCityMsg offlineTxtMsg = new TxtCityMsg(
                new TxtContent("下线")
                , "text"
                , "tip"
                , uid
                , nickName
                , DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                , uid
                , "ALL"
                );
            string msg = JsonConvert.SerializeObject(offlineTxtMsg);
            Sessions.Broadcast(msg);
        }
    }
}
