/*
 * System-notification endpoint built on GlobalWebsockt's per-user session registry. Connections
 * whose sys value is the handheld-system label report the user online on open and offline on
 * close. When exit notices are enabled, such a close also produces an app-exit notification.
 * Clients can also send a JSON notification, which is dispatched by msgType to the app-exit or
 * GPS-lost handling, each behind its own Utils switch. Both paths first record the notification
 * through Utils to obtain its ID and then push it to users through the shared registry.
 */
using Newtonsoft.Json;
using System;
using WebSocketSharp;

namespace CityPushConsole
{
    class SysNotificationWS:GlobalWebsockt
    {
        protected override void OnOpen()
        {
            base.OnOpen();
            string uid = this.Context.QueryString["name"];
            string sys = this.Context.QueryString["sys"];
            // Only connections whose sys value matches the handheld-system label change the user's
            // online state on the server.
            if ("手持系统" == sys)
            {
                UpdateUserState(uid, "1");
            }
        }

        protected override void OnClose(CloseEventArgs e)
        {
            // The base close runs first, so this connection is already out of userSessionDic when
            // the exit notice is pushed.
            base.OnClose(e);
            string uid = this.Context.QueryString["name"];
            string head = this.Context.QueryString["head"];
            string senderName = this.Context.QueryString["senderName"];
            string sys = this.Context.QueryString["sys"];
            // Close code 4999, which lies in the WebSocket application range 4000-4999, marks a
            // deliberate exit sent as from the user. Any other code, including an abnormal
            // closure, produces a notice from sender -1 named system that still carries the user's
            // head value.
            ushort code = e.Code;
            string reason = e.Reason;
            if (Utils.IsAbleAppExitNotify())
            {
                if ("手持系统" == sys)
                {
                    if (code == 4999)
                    {
                        //用户手动退出APP
                        AppExit(new SysNotification("用户手动退出APP", "APP退出", uid, senderName, "ALL", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), head));
                    }
                    else
                    {
                        //用户非法退出APP
                        AppExit(new SysNotification("用户异常退出APP", "APP退出", "-1", "system", "ALL", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), head));
                    }
                }
            }
            // Going offline is reported whether or not exit notices are enabled.
            if ("手持系统" == sys)
            {
                UpdateUserState(uid, "0");
            }
            string tip = "[" + this.Context.RequestUri.OriginalString + ":" + uid + "]退出CODE:" + code + "Reason:" + reason;
            Console.WriteLine("\n" + tip);
            Utils.WriteLog(tip);
        }

        protected override void OnMessage(MessageEventArgs e)
        {
            base.OnMessage(e);
            string data = e.Data;
            Utils.WriteLog(data);
            SysNotification sysNotification;
            try
            {
                sysNotification = JsonConvert.DeserializeObject<SysNotification>(data);
            }
            catch (Exception ex)
            {
                Utils.WriteLog(ex.Message);
                return;
            }
            if (sysNotification==null)
            {
                return;
            }
            // The avatar always comes from the connection's head query value, replacing any
            // senderHead in the body.
            sysNotification.senderHead = Context.QueryString["head"];
            // Unknown or missing msgType values are ignored, apart from the raw text already
            // logged above.
            switch (sysNotification.msgType)
            {
                case "APP退出":
                    if (Utils.IsAbleAppExitNotify())
                    {
                        AppExit(sysNotification);
                    }
                    break;
                case "GPS断开":
                    if (Utils.IsAbleGPSLostNotify())
                    {
                        GPSLost(sysNotification);
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// The notification is recorded before it is pushed, so the stored ID travels with the
        /// pushed copy. GPSLost follows the same order.
        /// </summary>
        private void AppExit(SysNotification appExit)
        {
            appExit.msgId = Utils.RecordSysNotification(appExit);
            Utils.PushSysNotification2User(Sessions, userSessionDic, appExit);
        }

        private void UpdateUserState(string uid,string state)
        {
            // state is 1 on open and 0 on close, and a null uid is sent as empty.
            string url = Program.cityServer + "/CityInterface/rest/services/WebSocket.svc/WebSocket/UpdateUserState?uid=" + Uri.EscapeDataString(uid ?? "") + "&isOnline=" + state;
            Utils.RequestGetStatus(url);
        }

        private void GPSLost(SysNotification gpsLost)
        {
            gpsLost.msgId = Utils.RecordSysNotification(gpsLost);
            Utils.PushSysNotification2User(Sessions, userSessionDic, gpsLost);
        }
    }
}
