/*
 * Entry point. It refuses to start until the CityServer app setting is present. It then hosts up
 * to three WebSocket services on one HTTP server, each enabled by its own Utils switch, and runs
 * until Enter is pressed.
 */
using System;
using System.Configuration;
using WebSocketSharp.Server;

namespace CityPushConsole
{
    public class Program
    {
        /// <summary>
        /// 城管服务器地址
        /// </summary>
        public static string cityServer;

        public static void Main(string[] args)
        {
            // The value is kept in a static field that Push and SysNotificationWS read.
            // ChatMsgOper rereads the setting itself.
            cityServer = ConfigurationManager.AppSettings["CityServer"];
            if (string.IsNullOrWhiteSpace(cityServer))
            {
                Console.WriteLine("请先配置服务地址CityServer!");
                Console.ReadLine();
                return;
            }


            // The port is fixed at 4649, and Trace level logs every server event.
            var httpsv = new HttpServer(4649);
            httpsv.Log.Level = WebSocketSharp.LogLevel.Trace;

            if (Utils.IsAbleNewMessageTip())
            {
                httpsv.AddWebSocketService<Push>("/Push");
            }
            if (Utils.IsAbleRoomChat())
            {
                httpsv.AddWebSocketService<Chat>("/Chat");
            }
            if (Utils.IsAbleSysNotification())
            {
                httpsv.AddWebSocketService<SysNotificationWS>("/SysNotification");
            }
            httpsv.Start();
            if (httpsv.IsListening)
            {
                Console.WriteLine("Listening on address {0} port {1}, and providing WebSocket services:", httpsv.Address, httpsv.Port);
                foreach (var path in httpsv.WebSocketServices.Paths)
                    Console.WriteLine("- {0}", path);
            }
            // This runs after the listener has started. Any failure is only printed, so the server
            // keeps running.
            ChatMsgOper.CreateMsgLog();
            Console.WriteLine("\n 请保持运行框常开!");
            // Blocking on console input keeps Main alive. Pressing Enter stops the server.
            Console.ReadLine();
            httpsv.Stop();
        }
    }
}
