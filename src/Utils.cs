/*
 * Provides the helpers for a WebSocket push console: feature checks that decide whether kinds of
 * notification are enabled, GET and POST calls to the server at Program.cityServer, delivery of
 * serialized SysNotification objects to WebSocket sessions, and a daily log file. Delivery goes
 * from a user id, through userSessionDic's list of session IDs, to the live sessions held by the
 * WebSocketSessionManager. Each HTTP helper catches its own exceptions, prints and logs the
 * message, and returns an empty string or nothing. Because of this, callers see network failures
 * as empty results rather than exceptions.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Net;
using System.Text;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace CityPushConsole
{
    public class Utils
    {
        /// <summary>
        /// Setting OpenPush to "1" enables tips without asking the server; any other value,
        /// including a missing key (null), falls through to the server check. There, only a body
        /// exactly equal to "true" enables tips, so a failed request (which RequestGetStr turns
        /// into "") means false.
        /// </summary>
        public static bool IsAbleNewMessageTip()
        {
            // 推送开关
            string openPush = ConfigurationManager.AppSettings["OpenPush"];
            if (openPush == "1")
            {
                return true;
            }

            string url = Program.cityServer
                + "/CityInterface/rest/services/WebSocket.svc/WebSocket/IsAbleNewMessageTip";
            string result = RequestGetStr(url);
            if (result == "true")
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// This check and the three after it return true unconditionally, so none of those features
        /// is switched off by this class.
        /// </summary>
        public static bool IsAbleRoomChat()
        {
            return true;
        }

        public static bool IsAbleSysNotification()
        {
            return true;
        }

        public static bool IsAbleAppExitNotify()
        {
            return true;
        }

        public static bool IsAbleGPSLostNotify()
        {
            return true;
        }

        /// <summary>
        /// Sends the notification as a JSON POST and returns the server's Status.info. Any failure
        /// returns "": network errors, error status codes, unparsable JSON, or a body that
        /// deserializes to null.
        /// </summary>
        public static string RecordSysNotification(SysNotification sysNotification)
        {
            try
            {
                string url = Program.cityServer
                    + "/CityInterface/rest/services/WebSocket.svc/WebSocket/RecordSysNofication";
                var httpWebRequest = WebRequest.Create(url) as HttpWebRequest;

                httpWebRequest.Method = "POST";
                httpWebRequest.ContentType = "application/json";

                var data = JsonConvert.SerializeObject(sysNotification);
                var buffer = System.Text.Encoding.UTF8.GetBytes(data);
                // ContentLength must be the UTF-8 byte count, not the string length, because a
                // Chinese character takes three bytes; a two-character text is six bytes.
                httpWebRequest.ContentLength = buffer.Length;

                using (var requestStream = httpWebRequest.GetRequestStream())
                {
                    requestStream.Write(buffer, 0, buffer.Length);
                }

                string result = "";
                using (var response = httpWebRequest.GetResponse() as HttpWebResponse)
                {
                    var streamReader = new StreamReader(response.GetResponseStream());
                    result = streamReader.ReadToEnd();
                }

                string errMsg = "";
                // An empty body deserializes to null, which leaves errMsg empty and makes the
                // method return "".
                Status status = JsonConvert.DeserializeObject<Status>(result);
                if (status != null)
                {
                    errMsg = status.errMsg;
                }
                if (!string.IsNullOrWhiteSpace(errMsg))
                {
                    Console.WriteLine("\n" + errMsg);
                    WriteLog(errMsg);
                }

                // info itself may be null even when status is not.
                return status != null ? status.info : "";
            }
            catch (Exception ex)
            {
                Console.WriteLine("\n" + ex.Message);
                WriteLog(ex.Message);
            }

            return "";
        }

        /// <summary>
        /// Always returns ""; delivery is fire-and-forget, and sessions that are not open are
        /// skipped silently.
        /// </summary>
        public static string PushSysNotification2User(
            WebSocketSessionManager sessionManager,
            ConcurrentDictionary<string, List<string>> userSessionDic,
            SysNotification sysNotification)
        {
            // With no connected sessions there is nobody to deliver to, so serialization is
            // skipped entirely.
            if (sessionManager == null || sessionManager.Count == 0)
            {
                return "";
            }
            var text = JsonConvert.SerializeObject(sysNotification);

            string receiverId = sysNotification.receiver;
            // The literal "ALL" is the only receiver value that broadcasts; the comparison is
            // case-sensitive and a null receiver falls through to the per-user lookup, which finds no one.
            if ("ALL".Equals(receiverId))
            {
                sessionManager.Broadcast(text);
                return "";
            }

            List<IWebSocketSession> seesions = GetSeesionsIdByUid(sessionManager, userSessionDic
                , sysNotification.receiver);
            if (seesions != null && seesions.Count > 0)
            {
                foreach (var session in seesions)
                {
                    // IDs in userSessionDic can outlive their connections. TryGetSession drops
                    // those already removed from the manager, and this check drops ones still
                    // closing, since Send on them would not reach anyone.
                    if (session.State != WebSocketState.Open)
                    {
                        continue;
                    }
                    session.Context.WebSocket.Send(text);
                }
            }

            return "";
        }

        /// <summary>
        /// Returns a list that is never null, empty when the uid is unknown. Session IDs the
        /// manager no longer holds are left out, so the count can be smaller than the stored ID
        /// list.
        /// </summary>
        public static List<IWebSocketSession> GetSeesionsIdByUid(WebSocketSessionManager sessionManager
            , ConcurrentDictionary<string, List<string>> userSessionDic, string uid)
        {
            var seesions = new List<IWebSocketSession>();

            // ConcurrentDictionary rejects null keys, so a null uid finds no sessions.
            if (uid == null || !userSessionDic.ContainsKey(uid))
            {
                return seesions;
            }

            List<string> seesionIds;
            // Checked again because another thread can remove the entry between ContainsKey and
            // this lookup.
            if (!userSessionDic.TryGetValue(uid, out seesionIds))
            {
                return seesions;
            }

            if (seesionIds == null)
            {
                return seesions;
            }

            foreach (var item in seesionIds)
            {
                IWebSocketSession seesion = null;
                if (sessionManager.TryGetSession(item, out seesion))
                {
                    seesions.Add(seesion);
                }
            }

            return seesions;
        }

        /// <summary>
        /// 写日志
        /// </summary>
        public static void WriteLog(string strLog)
        {
            // The relative path puts the file in the working directory; the yyyyMMdd name starts a
            // new file each calendar day.
            string logFile = DateTime.Now.ToString("yyyyMMdd") + ".log";

            try
            {
                using (StreamWriter sw = File.AppendText(logFile))
                {
                    // The time part uses hyphens, for example 14-05-09, not colons.
                    sw.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss") + "   ---   " + strLog);
                    sw.Flush();
                    sw.Close();
                    sw.Dispose();
                }
            }
            catch (Exception ex)
            {
                // Logging failures only reach the console, so WriteLog never throws to its
                // callers.
                Console.WriteLine("\n" + ex.Message);
            }
        }

        /// <summary>
        /// 获取请求返回信息
        /// </summary>
        public static string RequestGetStr(string url)
        {
            // GetResponse throws a WebException for 4xx and 5xx replies. Those, like connection
            // failures, end in the catch and give "", which callers cannot tell apart from an
            // empty body.
            string result;
            try
            {
                var httpWebRequest = WebRequest.Create(url) as HttpWebRequest;

                httpWebRequest.Method = "GET";
                httpWebRequest.ContentType = "application/json";

                using (var response = httpWebRequest.GetResponse() as HttpWebResponse)
                {
                    var streamReader = new StreamReader(response.GetResponseStream());
                    result = streamReader.ReadToEnd();
                }

                return result;
            }
            catch (Exception ex)
            {
                Console.WriteLine("\n" + ex.Message);
                WriteLog(ex.Message);
            }

            return "";
        }

        /// <summary>
        /// 获取请求状态信息
        /// </summary>
        public static void RequestGetStatus(string url)
        {
            try
            {
                string result = RequestGetStr(url);
                string errMsg = "";
                Status status = JsonConvert.DeserializeObject<Status>(result);
                if (status != null)
                {
                    errMsg = status.errMsg;
                }
                if (!string.IsNullOrWhiteSpace(errMsg))
                {
                    Console.WriteLine("\n" + errMsg);
                    WriteLog(errMsg);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("\n" + ex.Message);
                WriteLog(ex.Message);
            }
        }
    }
}
