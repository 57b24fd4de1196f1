/*
 * Base behavior for the chat and system-notification endpoints. It tracks which WebSocket session
 * IDs belong to each user, keyed by the name query value. Open adds this session's ID, while close
 * and error both remove it and delete the user's entry once no IDs remain. Each event is then
 * logged to the console and through Utils.WriteLog. The dictionary is a static field of this
 * non-generic base, so Chat and SysNotificationWS connections share one map, and one user's list
 * can hold IDs from both services.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace CityPushConsole
{
    class GlobalWebsockt : WebSocketBehavior
    {
        /// <summary>
        /// 用户上下线状态管理
        /// </summary>
        protected static ConcurrentDictionary<string, List<string>> userSessionDic = new ConcurrentDictionary<string, List<string>>();

        protected override void OnClose(CloseEventArgs e)
        {
            base.OnClose(e);

            string uid = this.Context.QueryString["name"];
            RemoveSession(uid);

            string tip = "[" + this.Context.RequestUri.OriginalString + ":" + uid + "]下线";
            Console.WriteLine("\n" + tip);
            Utils.WriteLog(tip);
        }

        protected override void OnError(ErrorEventArgs e)
        {
            // An error unregisters the session too. The close that follows then finds the ID gone,
            // and RemoveSession returns early.
            base.OnError(e);
            string uid = this.Context.QueryString["name"];
            RemoveSession(uid);
            string tip = "[" + this.Context.RequestUri.OriginalString + ":" + uid + "]" + e.Message;
            Console.WriteLine("\n" + tip);
            Utils.WriteLog(tip);
        }

        protected override void OnOpen()
        {
            base.OnOpen();
            string uid = this.Context.QueryString["name"];
            AddSession(uid);
            string tip = "[" + this.Context.RequestUri.OriginalString + ":" + uid + "]上线";
            Console.WriteLine("\n" + tip);
            Utils.WriteLog(tip);
        }

        /// <summary>
        /// A blank uid, an unknown uid or an ID not in the list each make this a no-op, so calling
        /// it twice for one session is harmless.
        /// </summary>
        private void RemoveSession(string uid)
        {
            if (string.IsNullOrWhiteSpace(uid))
            {
                return;
            }
            if (!userSessionDic.ContainsKey(uid))
            {
                return;
            }
            List<string> sessionIds = userSessionDic[uid];

            if (sessionIds == null || !sessionIds.Contains(ID))
            {
                return;
            }
            sessionIds.Remove(ID);
            if (sessionIds.Count == 0)
            {
                List<string> existSessionIds;
                userSessionDic.TryRemove(uid, out existSessionIds);
            }
        }

        /// <summary>
        /// Connections without a name are never registered. A repeat open with the same ID is
        /// ignored, so each ID appears at most once per user.
        /// </summary>
        private void AddSession(string uid)
        {
            if (string.IsNullOrWhiteSpace(uid))
            {
                return;
            }
            if (!userSessionDic.ContainsKey(uid))
            {
                userSessionDic.TryAdd(uid, new List<string>() { ID });
            }
            else
            {
                List<string> sessionIds = userSessionDic[uid];
                if (sessionIds == null)
                {
                    sessionIds = new List<string>();
                }
                if (sessionIds.Contains(ID))
                {
                    return;
                }
                sessionIds.Add(ID);
                userSessionDic.TryUpdate(uid, sessionIds, sessionIds);
            }
        }
    }
}
