/*
 * Notification push endpoint. Each connection is registered under a uid-platform key built from
 * its name and platform query values. On open it sends the user's current notifications at once
 * and makes sure a single background polling thread is running. That thread walks every key about
 * once a second and hands each one to a thread-pool worker. The worker calls the notification
 * service and sends the result to the key's open sessions only when it differs from the last
 * result cached for that key. isRequestingList marks keys with a request in flight so they are not
 * fetched twice at once, and MsgDic holds the last result per key.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using WebSocketSharp;
using WebSocketSharp.Server;
namespace CityPushConsole
{
    /// <summary>
    /// 推送消息到客户端
    /// </summary>
    public class PushCallBack
    {
        /// <summary>
        /// Carries one poll job to the thread pool, which accepts a single state object: the user,
        /// the platform, and the list of that key's sessions taken on the polling thread.
        /// </summary>
        public string uid;
        public string platform;
        public List<IWebSocketSession> sessions;

        public PushCallBack()
        {

        }

        public PushCallBack(string uid, string platform, List<IWebSocketSession> sessions)
        {
            this.uid = uid;
            this.platform = platform;
            this.sessions = sessions;
        }
    }

    class Push : WebSocketBehavior
    {
        /// <summary>
        /// 用户上下线状态管理
        /// </summary>
        private static ConcurrentDictionary<string, List<string>> userPlatformSessionIdsDic = new ConcurrentDictionary<string, List<string>>();

        /// <summary>
        /// 消息保留管理
        /// </summary>
        private static ConcurrentDictionary<string, string> MsgDic = new ConcurrentDictionary<string, string>();

        /// <summary>
        /// 正在请求的集合
        /// </summary>
        private static ConcurrentDictionary<string, bool> isRequestingList = new ConcurrentDictionary<string, bool>();

        /// <summary>
        /// One poller serves every Push connection. It is created by the first open and then runs
        /// as a background thread for the life of the process.
        /// </summary>
        private static Thread ListenThread;

        protected override void OnOpen()
        {
            base.OnOpen();
            string uid = this.Context.QueryString["name"];
            string platform = this.Context.QueryString["platform"];
            // A null platform gives the key uid- and a null name gives -platform, and both keys
            // are registered.
            string key = uid + "-" + platform;
            AddSession(key);
            // Echo sends the current notifications synchronously before the poller is touched, so
            // a new client does not wait for the next poll cycle.
            Echo();
            StartWork();

            string tip = "[" + this.Context.RequestUri.OriginalString + ":" + uid + "]上线";
            Console.WriteLine("\n" + tip);
            Utils.WriteLog(tip);
        }

        protected override void OnClose(CloseEventArgs e)
        {
            base.OnClose(e);
            try
            {
                string uid = this.Context.QueryString["name"];
                string platform = this.Context.QueryString["platform"];
                string key = uid + "-" + platform;
                RemoveSession(key);
                string tip = "[" + this.Context.RequestUri.OriginalString + ":" + uid + "]下线";
                Console.WriteLine("\n" + tip);
                Utils.WriteLog(tip);
            }
            catch (Exception ex)
            {
                string str = "[PUSH]:" + ex.Message;
                Console.WriteLine("\n" + str);
                Utils.WriteLog(str);
            }
        }

        protected override void OnError(WebSocketSharp.ErrorEventArgs e)
        {
            base.OnError(e);
            try
            {
                string uid = this.Context.QueryString["name"];
                string platform = this.Context.QueryString["platform"];
                string key = uid + "-" + platform;
                RemoveSession(key);
                string tip = "[" + this.Context.RequestUri.OriginalString + ":" + uid + "]" + e.Message;
                Console.WriteLine("\n" + tip);
                Utils.WriteLog(tip);
            }
            catch (Exception ex)
            {
                string str = "[PUSH]:" + ex.Message;
                Console.WriteLine("\n" + str);
                Utils.WriteLog(str);
            }
        }

        /// <summary>
        /// Follows the same rules as the chat registry: blank keys are skipped and duplicate IDs
        /// are ignored.
        /// </summary>
        private void AddSession(string key)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                return;
            }
            if (!userPlatformSessionIdsDic.ContainsKey(key))
            {
                userPlatformSessionIdsDic.TryAdd(key, new List<string>() { ID });
            }
            else
            {
                List<string> sessionIds = userPlatformSessionIdsDic[key];
                if (sessionIds == null)
                {
                    sessionIds = new List<string>();
                }
                if (sessionIds.Contains(ID))
                {
                    return;
                }
                sessionIds.Add(ID);
                userPlatformSessionIdsDic.TryUpdate(key, sessionIds, sessionIds);
            }
        }

        /// <summary>
        /// Removing the last ID drops the key, which takes the user out of the poll loop on its
        /// next pass.
        /// </summary>
        private void RemoveSession(string key)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                return;
            }
            if (!userPlatformSessionIdsDic.ContainsKey(key))
            {
                return;
            }
            List<string> sessionIds = userPlatformSessionIdsDic[key];

            if (sessionIds == null || !sessionIds.Contains(ID))
            {
                return;
            }
            sessionIds.Remove(ID);
            if (sessionIds.Count == 0)
            {
                List<string> existSessionIds;
                userPlatformSessionIdsDic.TryRemove(key, out existSessionIds);
            }
        }

        /// <summary>
        /// Only the first call starts the thread. The thread runs on this instance and reads its
        /// Sessions, the service-wide session manager, for every key.
        /// </summary>
        public void StartWork()
        {
            if (ListenThread != null)
            {
                return;
            }
            ListenThread = new Thread(GetNotificationThread);
            ListenThread.IsBackground = true;
            ListenThread.Start();
        }

        private void GetNotificationThread()
        {
            // This caps the process-wide thread pool at 5 worker and 5 I/O threads, which also
            // limits any other pool work in the process. The call has no effect if 5 is below the
            // processor count.
            ThreadPool.SetMaxThreads(5, 5);
            while (true)
            {
                try
                {
                    // The keys are copied first, so connections can open and close during the
                    // pass.
                    List<string> keys = new List<string>(userPlatformSessionIdsDic.Keys);
                    foreach (string key in keys)
                    {
                        // The platform is the text after the last '-' and the uid is everything
                        // before it, so the key zhang-san-ios splits into uid zhang-san and
                        // platform ios.
                        string[] kArr = key.Split('-');
                        string platform = kArr[kArr.Length - 1];
                        string uid = key.Substring(0, key.Length - platform.Length - 1);

                        List<string> sessionIds = new List<string>();
                        if (userPlatformSessionIdsDic.ContainsKey(key))
                        {
                            sessionIds = userPlatformSessionIdsDic[key];
                        }
                        if (sessionIds == null || sessionIds.Count == 0)
                        {
                            continue;
                        }
                        List<IWebSocketSession> sessions = new List<IWebSocketSession>();
                        // A key whose IDs match no live session is skipped without a pause.
                        sessions.AddRange(Utils.GetSeesionsIdByUid(Sessions, userPlatformSessionIdsDic, key));
                        if (sessions.Count == 0)
                        {
                            continue;
                        }
                        // While a request for this key is still running, the loop waits a second
                        // and moves on instead of queueing a duplicate.
                        if (isRequestingList.ContainsKey(key))
                        {
                            Thread.Sleep(1000);
                            continue;
                        }
                        PushCallBack callback = new PushCallBack(uid, platform, sessions);
                        ThreadPool.QueueUserWorkItem(CallBackGetNotification, callback);
                        // Pacing is one second per queued or busy key plus one second per pass.
                        // With three active keys, each one is polled about every four seconds.
                        Thread.Sleep(1000);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("\n" + ex.Message);
                    Utils.WriteLog(ex.Message);
                }
                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// 轮询获取用户的推送信息
        /// </summary>
        /// <param name="stateInfo"></param>
        private static void CallBackGetNotification(Object stateInfo)
        {
            try
            {
                PushCallBack callback = stateInfo as PushCallBack;

                string key = callback.uid + "-" + callback.platform;
                // This is checked again here because the loop may have queued the key before an
                // earlier request marked it as in flight.
                if (isRequestingList.ContainsKey(key))
                {
                    return;
                }
                List<IWebSocketSession> sessions = callback.sessions;
                if (sessions == null || sessions.Count == 0)
                {
                    return;
                }
                List<IWebSocketSession> openedSessions = new List<IWebSocketSession>();
                foreach (var session in sessions)
                {
                    if (session.State != WebSocketState.Open)
                    {
                        continue;
                    }
                    openedSessions.Add(session);
                }
                if (openedSessions.Count == 0)
                {
                    return;
                }
                // The in-flight marker covers only the HTTP call.
                isRequestingList.TryAdd(key, true);
                string result = GetMyNotifications(callback.uid, callback.platform);
                // If the marker was already gone, the result is dropped without being cached or
                // sent.
                bool isDone = isRequestingList.TryRemove(key, out _);
                if (!isDone)
                {
                    return;
                }
                if (string.IsNullOrWhiteSpace(result))
                {
                    return;
                }
                // The first result for a key is only cached, not sent. A connection gets its first
                // copy from Echo when it opens.
                if (!MsgDic.ContainsKey(key))
                {
                    MsgDic[key] = result;
                    return;
                }
                string preMsg = MsgDic[key];
                foreach (var session in openedSessions)
                {
                    if (session.State != WebSocketState.Open)
                    {
                        continue;
                    }
                    // The comparison is an exact string match, so any change in the body is sent
                    // to every open session, and an unchanged result is not resent.
                    if (!preMsg.Equals(result))
                    {
                        session.Context.WebSocket.Send(result);
                    }
                }
                // This is a compare-and-swap against the value read above. If another worker
                // changed the entry in the meantime, this update is skipped.
                MsgDic.TryUpdate(key, result, preMsg);
            }
            catch (Exception ex)
            {
                string str = "push:CallBackGetNotification:" + ex.Message;
                Console.WriteLine("\n" + str);
                Utils.WriteLog(str);
            }
        }

        /// <summary>
        /// 调用城管接口获取通知信息
        /// </summary>
        /// <param name="uid"></param>
        /// <returns></returns>
        private static string GetMyNotifications(string uid,string platform)
        {
            try
            {
                // uid is escaped with no fallback, so a null uid throws, is caught below and
                // yields an empty string. tag is always sent empty.
                string url = Program.cityServer+ "/CityInterface/Services/Peldavia_MapGISCitySvr_NewNotification/REST/NewNotificationREST.svc/GetMyNotifications?userID=" + Uri.EscapeDataString(uid) + "&subSystem="+ Uri.EscapeDataString(platform ?? "") + "&tag=";
                HttpWebRequest hwr = WebRequest.Create(url) as HttpWebRequest;
                hwr.Method = "GET";
                hwr.ContentType = "application/json";
                string result = "";
                using (HttpWebResponse webResponse = hwr.GetResponse() as HttpWebResponse)
                {
                    StreamReader sr = new StreamReader(webResponse.GetResponseStream());
                    result = sr.ReadToEnd();
                }
                return result;
            }
            catch (Exception ex)
            {
                Console.WriteLine("\n" + ex.Message);
                Utils.WriteLog(ex.Message);

                // An empty string stands for failure, and both callers skip blank results.
                return "";
            }
        }

        /// <summary>
        /// 连接建立后，立刻发送一次消息通知
        /// </summary>
        private void Echo()
        {
            // Send below reaches only this connection, not the other sessions under the same key.
            string uid = this.Context.QueryString["name"];
            // Without a name, no request is made and nothing is sent.
            if (string.IsNullOrWhiteSpace(uid))
            {
                return;
            }
            string platform = this.Context.QueryString["platform"];
            string result = GetMyNotifications(uid,platform);
            if (string.IsNullOrWhiteSpace(result))
            {
                return;
            }
            Send(result);
        }
    }
}
