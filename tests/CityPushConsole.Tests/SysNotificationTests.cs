/*
 * Runs SysNotification traffic through the program. A handheld user's connection sets its online
 * state on the stub. A notification it sends is stored on the stub, given the stub's msgId and the
 * sender's head, and passed only to its receiver. Invalid JSON and the msgType 其他 are dropped, and
 * a notification to "ALL" reaches every connection. Closing with code 4999 or a plain close sends
 * different exit notices and sets the state to "0".
 */
using Newtonsoft.Json.Linq;
using Xunit;

namespace CityPushConsole.Tests
{
    public class SysNotificationTests
    {
        private const string Handheld = "&sys=%E6%89%8B%E6%8C%81%E7%B3%BB%E7%BB%9F"; // 手持系统

        [Fact]
        public void SysNotificationJob()
        {
            using var run = new ProgramRun();
            using var admin = new Client("/SysNotification?name=admin");
            using var other = new Client("/SysNotification?name=other");
            var h1 = new Client("/SysNotification?name=h1&senderName=H1&head=h1.png" + Handheld);
            // The state "1" comes through UpdateUserState, keyed by the decoded name.
            run.Until(() => run.CityServer.UserStates.GetValueOrDefault("h1") == "1");
            // OnOpen 在记下在线状态后还要解析城管服务器的回复（程序里头一次用 Json.NET），再多等一会
            Thread.Sleep(1000);

            h1.Send("{\"msgType\":\"GPS断开\",\"msgContent\":\"GPS信号丢失\",\"sender\":\"h1\",\"receiver\":\"admin\"}");
            JObject gpsLost = JObject.Parse(admin.Next());
            Assert.Equal("GPS信号丢失", (string)gpsLost["msgContent"]);
            Assert.Equal("h1.png", (string)gpsLost["senderHead"]);
            // The msgId the stub assigned on RecordSysNofication comes back in the forwarded
            // message.
            Assert.Equal((string)run.CityServer.SysNotifications.Single()["msgId"], (string)gpsLost["msgId"]);
            other.NoMore(0);
            h1.NoMore(0);

            h1.Send("不是JSON");
            h1.Send("{\"msgType\":\"其他\",\"receiver\":\"ALL\"}");
            admin.NoMore();
            other.NoMore(0);
            // Neither dropped message reached the stub.
            Assert.Single(run.CityServer.SysNotifications);

            h1.Send("{\"msgType\":\"APP退出\",\"msgContent\":\"退出\",\"sender\":\"h1\",\"receiver\":\"ALL\"}");
            foreach (var client in new[] { admin, other, h1 })
            {
                // A notification to "ALL" reaches the sender h1 too, and is stored, making two.
                Assert.Equal("退出", (string)JObject.Parse(client.Next())["msgContent"]);
            }
            Assert.Equal(2, run.CityServer.SysNotifications.Count);

            // Close code 4999 makes the program send 用户手动退出APP with sender h1 to the others.
            h1.Close(4999);
            foreach (var client in new[] { admin, other })
            {
                JObject exit = JObject.Parse(client.Next());
                Assert.Equal("用户手动退出APP", (string)exit["msgContent"]);
                Assert.Equal("h1", (string)exit["sender"]);
            }
            run.Until(() => run.CityServer.UserStates["h1"] == "0");

            // A handheld connection named "h&2", closed at once with the default code 1000, gives
            // 用户异常退出APP with sender "-1" and receiver "ALL", and its state is stored under the
            // decoded name.
            new Client("/SysNotification?name=h%262" + Handheld).Close();
            JObject abnormal = JObject.Parse(admin.Next());
            Assert.Equal("用户异常退出APP", (string)abnormal["msgContent"]);
            Assert.Equal("-1", (string)abnormal["sender"]);
            Assert.Equal("ALL", (string)abnormal["receiver"]);
            run.Until(() => run.CityServer.UserStates.GetValueOrDefault("h&2") == "0");
        }
    }
}
