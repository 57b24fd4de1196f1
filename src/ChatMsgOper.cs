/*
 * Persistence helpers for chat, plus the JSON message shapes. Three methods make a blocking HTTP
 * GET to a path under the CityServer app setting, which is reread from configuration on every
 * call. Each reads the whole response, prints it unless it is empty or a JSON empty string, and
 * prints and swallows any exception, so a missing setting or an unreachable server never reaches
 * the WebSocket handlers. GetHistoryMsg instead parses a query-style string and slices the current
 * month's local log file, newest lines first. The message classes are public-field types
 * serialized by Newtonsoft.Json, with field names as JSON keys.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Net;
using WebSocketSharp.Server;

namespace CityPushConsole
{
    public class ChatMsgOper
    {
        /// <summary>
        /// Called once from Main after the server starts. It returns quietly when CityServer is
        /// unset.
        /// </summary>
        internal static void CreateMsgLog()
        {
            try
            {
                string cityServer = ConfigurationManager.AppSettings["CityServer"];
                if (string.IsNullOrWhiteSpace(cityServer))
                {
                    return;
                }
                string cityServiceUrl = cityServer + "/CityInterface/Services/Peldavia_MapGISCitySvr_MobileBusiness/REST/ThreePartREST.svc/WebSocket/CreateMsgTable";
                HttpWebRequest webRequest = WebRequest.Create(cityServiceUrl) as HttpWebRequest;
                webRequest.Method = "GET";
                webRequest.ContentType = "application/json";
                string res;
                using (HttpWebResponse webResponse = webRequest.GetResponse() as HttpWebResponse)
                {
                    StreamReader streamReader = new StreamReader(webResponse.GetResponseStream());
                    res = streamReader.ReadToEnd();
                }
                // A body of exactly two quote characters is treated as an empty JSON string and is
                // not printed.
                if (!string.IsNullOrEmpty(res) && res != "\"\"")
                {
                    Console.WriteLine("\n" + res);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("\n" + ex.Message);
            }
        }
        internal static void RecordMsg(string sender, string receiver, string data)
        {
            try
            {
                string cityServer = ConfigurationManager.AppSettings["CityServer"];
                if (string.IsNullOrWhiteSpace(cityServer))
                {
                    return;
                }
                // The whole message JSON is percent-encoded into the msg query value, and a null
                // message becomes an empty value.
                string msg = data == null ? "" : Uri.EscapeDataString(data);
                // receiver is escaped with no null fallback, so a null receiver throws and the
                // catch below prints it. Chat always passes either ALL or a non-blank toUserID.
                string cityServiceUrl = cityServer + "/CityInterface/Services/Peldavia_MapGISCitySvr_MobileBusiness/REST/ThreePartREST.svc/WebSocket/RecordChatMsg?msg=" + msg + "&sender=" + Uri.EscapeDataString(sender ?? "") + "&receiver=" + Uri.EscapeDataString(receiver);
                HttpWebRequest webRequest = WebRequest.Create(cityServiceUrl) as HttpWebRequest;
                webRequest.Method = "GET";
                webRequest.ContentType = "application/json";
                string res;
                using (HttpWebResponse webResponse = webRequest.GetResponse() as HttpWebResponse)
                {
                    StreamReader streamReader = new StreamReader(webResponse.GetResponseStream());
                    res = streamReader.ReadToEnd();
                }
                if (!string.IsNullOrEmpty(res) && res != "\"\"")
                {
                    Console.WriteLine("\n" + res);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("\n" + ex.Message);
            }
        }

        /// <summary>
        /// Parses a string such as history?page=2&amp;pageNum=20&amp;key=x. Unless it contains
        /// exactly one '?', the defaults apply: page -1, which means the whole file, and pageNum
        /// 20.
        /// </summary>
        internal static void GetHistoryMsg(string msgStr,WebSocketSessionManager sessions)
        {
            //解析历史消息参数
            string[] msgQueryStrs = msgStr.Split('?');
            int page = -1;
            int pageNum = 20;
            string key = "";
            if (msgQueryStrs.Length == 2)
            {
                string queryStr = msgQueryStrs[1];
                string[] queryKVs = queryStr.Split('&');
                foreach (var queryKV in queryKVs)
                {
                    string[] kv = queryKV.Split('=');
                    // Pairs that do not split into exactly two parts, such as a value that itself
                    // contains '=', are skipped.
                    if (kv.Length != 2)
                    {
                        continue;
                    }
                    string k = kv[0];
                    string v = kv[1];
                    switch (k)
                    {
                        case "page":
                            // int.TryParse writes 0 on failure, so a bad page value becomes 0 and
                            // is handled like no paging.
                            int.TryParse(v, out page);
                            break;
                        case "pageNum":
                            // A bad pageNum becomes 0. With page above 0 this leaves endLine above
                            // startLine after the flip below, so no lines are collected.
                            int.TryParse(v, out pageNum);
                            break;
                        case "key":
                            key = v;
                            break;
                    }
                }
            }

            //根据当前时间，获取应该读取的文件名
            string date = DateTime.Now.ToString("yyyyMM");
            // The file is chosen by the current month alone, relative to the working directory.
            // File.ReadAllLines throws if the file does not exist, and this method has no catch.
            string path = "msgLogs/" + date + ".txt";

            //读取消息文件
            if (string.IsNullOrWhiteSpace(key))
            {
                string[] allMsg= File.ReadAllLines(path);
                List<string> lastMsg = new List<string>();
                int startLine = 0;
                int endLine = allMsg.Length;
                // Page N is the N-th block of pageNum lines counted back from the end of the file,
                // so page 1 holds the newest messages.
                if (page > 0)
                {
                    startLine = (page-1) * pageNum;
                    endLine = startLine + pageNum - 1;
                }
                startLine = allMsg.Length - startLine -1;
                endLine = Math.Max(allMsg.Length- endLine- 1, 0);
                for (int i = startLine; i >= endLine; i--)
                {
                    lastMsg.Add(allMsg[i]);
                }
            }
        }

        /// <summary>
        /// Called from Chat.OnClose with a local yyyy-MM-dd HH:mm:ss time. datetime is appended as
        /// given, while username is escaped and a null username becomes empty.
        /// </summary>
        internal static void recordSocketOfflineTime(string datetime,string username)
        {
            try
            {
                string cityServer = ConfigurationManager.AppSettings["CityServer"];
                if (string.IsNullOrWhiteSpace(cityServer))
                {
                    return;
                }
                string cityServiceUrl = cityServer + "/CityInterface/Services/Peldavia_MapGISCitySvr_MobileBusiness/REST/ThreePartREST.svc/Websocket/RecordUserOffLineTime?datetime=" + datetime + "&username=" + Uri.EscapeDataString(username ?? "");
                HttpWebRequest webRequest = WebRequest.Create(cityServiceUrl) as HttpWebRequest;
                webRequest.Method = "GET";
                webRequest.ContentType = "application/json";
                string res;
                using (HttpWebResponse webResponse = webRequest.GetResponse() as HttpWebResponse)
                {
                    StreamReader streamReader = new StreamReader(webResponse.GetResponseStream());
                    res = streamReader.ReadToEnd();
                }
                if (!string.IsNullOrEmpty(res) && res != "\"\"")
                {
                    Console.WriteLine("\n" + res);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("\n" + ex.Message);
            }
        }
    }

    class AudioContent
    {
        public float seconds;
        public string fileName;
    }

    /// <summary>
    /// Each content-specific subclass adds one typed content object to the shared fields. In the
    /// code shown, only TxtCityMsg is ever constructed, for the online and offline tips.
    /// </summary>
    class AudioCityMsg : CityMsg
    {
        public AudioContent content;
    }

    /// <summary>
    /// These are the fields every chat message shares. Chat binds incoming JSON to this base type
    /// to read chatType and toUserID for routing.
    /// </summary>
    public class CityMsg
    {
        public string name;//用户标识
        public string nickName;//昵称
        public string messageType;//消息类型
        public string sendTime;//发送时间
        public string headImg;//头像
        public string contenType;//内容类型
        public string chatType;//聊天类型
        public string toUserID;//接收方
        public string fromUserID;//发送方
    }

    class FileContent
    {
        public string type;
        public float size;
        public string fileName;
    }

    class FileCityMsg : CityMsg
    {
        public FileContent content;
    }

    class ImgContent
    {
        public float picWidth;
        public string bigPicAdress;
        public float picHeight;
    }

    class ImgCityMsg : CityMsg
    {
        public ImgContent content;
    }

    public class TxtContent
    {
        public string text;
        /// <summary>
        /// The parameterless constructor lets the type be created without arguments, for example by
        /// a deserializer.
        /// </summary>
        public TxtContent() { }
        public TxtContent(string text)
        {
            this.text = text;
        }
    }

    public class TxtCityMsg : CityMsg
    {
        public TxtContent content;

        public TxtCityMsg()
        {

        }

        /// <summary>
        /// Parameters come in a different order from the field declarations. headImg and chatType
        /// are never set and serialize as null.
        /// </summary>
        public TxtCityMsg(TxtContent content, string contenType, string messageType, string name, string nickName, string sendTime, string fromUserID, string toUserID)
        {
            this.content = content;
            this.contenType = contenType;
            this.messageType = messageType;
            this.name = name;
            this.nickName = nickName;
            this.sendTime = sendTime;
            this.fromUserID = fromUserID;
            this.toUserID = toUserID;
        }
    }

    class VideoContent
    {
        public float seconds;
        public string fileName;
        public string posterImg;
    }

    class VideoCityMsg : CityMsg
    {
        public VideoContent content;
    }
}
