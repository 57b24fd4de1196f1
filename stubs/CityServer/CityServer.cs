// 城管服务器的替身（stand-in）：不是真正的城管服务器。
// 它只回答 CityPushConsole 由 CityServer 设置拼出的七个接口，所收到的内容都保存在内存中，供本机运行与测试使用。
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace CityServerStub
{
    public class CityServer
    {
        private const string ThreePart = "/CityInterface/Services/Peldavia_MapGISCitySvr_MobileBusiness/REST/ThreePartREST.svc/";
        private const string WebSocketSvc = "/CityInterface/rest/services/WebSocket.svc/WebSocket/";
        private const string Notification = "/CityInterface/Services/Peldavia_MapGISCitySvr_NewNotification/REST/NewNotificationREST.svc/";

        private readonly HttpListener listener = new HttpListener();
        private readonly bool tip;
        private int lastMsgId;

        /// <summary>
        /// 聊天消息表，null 表示尚未建表；每行为 msg、sender、receiver
        /// </summary>
        public List<string[]> ChatMsgs;
        public readonly Dictionary<string, string> OffLineTimes = new Dictionary<string, string>();
        public readonly Dictionary<string, string> UserStates = new Dictionary<string, string>();
        public readonly List<JObject> SysNotifications = new List<JObject>();

        public static void Main(string[] args)
        {
            // 与 src/App.config 中的 CityServer 一致
            string prefix = "http://localhost:8089/";
            new CityServer(prefix, !args.Contains("--no-tip")).Start();
            Console.WriteLine("城管服务器替身 listening on " + prefix);
            Thread.Sleep(Timeout.Infinite);
        }

        public CityServer(string prefix, bool tip)
        {
            listener.Prefixes.Add(prefix);
            this.tip = tip;
        }

        public void Start()
        {
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                string reply;
                lock (this)
                {
                    reply = Answer(context.Request);
                }
                context.Response.StatusCode = reply == null ? 404 : 200;
                context.Response.ContentType = "application/json";
                byte[] buffer = Encoding.UTF8.GetBytes(reply ?? "");
                context.Response.OutputStream.Write(buffer, 0, buffer.Length);
                context.Response.Close();
            }
        }

        private string Answer(HttpListenerRequest request)
        {
            var query = request.QueryString;
            switch (request.Url.AbsolutePath)
            {
                case ThreePart + "WebSocket/CreateMsgTable":
                    ChatMsgs = ChatMsgs ?? new List<string[]>();
                    return "\"\"";
                case ThreePart + "WebSocket/RecordChatMsg":
                    if (ChatMsgs == null)
                    {
                        return "\"聊天消息表不存在\"";
                    }
                    ChatMsgs.Add(new[] { query["msg"], query["sender"], query["receiver"] });
                    return "\"\"";
                case ThreePart + "Websocket/RecordUserOffLineTime":
                    OffLineTimes[query["username"]] = query["datetime"];
                    return "\"\"";
                case WebSocketSvc + "IsAbleNewMessageTip":
                    return tip ? "true" : "false";
                case WebSocketSvc + "RecordSysNofication":
                    JObject sysNotification = JObject.Parse(new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd());
                    sysNotification["msgId"] = (++lastMsgId).ToString();
                    SysNotifications.Add(sysNotification);
                    return Status((string)sysNotification["msgId"]);
                case WebSocketSvc + "UpdateUserState":
                    UserStates[query["uid"]] = query["isOnline"];
                    return Status("");
                case Notification + "GetMyNotifications":
                    string userID = query["userID"];
                    return JsonConvert.SerializeObject(SysNotifications.Where(n => (string)n["receiver"] == userID || (string)n["receiver"] == "ALL"));
            }
            return null;
        }

        private static string Status(string info)
        {
            return JsonConvert.SerializeObject(new { statusCode = "0000", errMsg = "", info = info });
        }
    }
}
