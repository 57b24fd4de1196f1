/*
 * Posts a notification for u-1 from a SysNotification connection, then opens two Push connections
 * for u-1. Each connection at once gets an array of that user's current notifications. After a
 * second notification, each gets the full array again, and nothing more follows. Pressing Enter
 * then ends the program.
 */
using Newtonsoft.Json.Linq;
using Xunit;

namespace CityPushConsole.Tests
{
    public class PushTests
    {
        private static string GpsLost(string text)
        {
            return "{\"msgType\":\"GPS断开\",\"msgContent\":\"" + text + "\",\"sender\":\"admin\",\"receiver\":\"u-1\"}";
        }

        [Fact]
        public void PushJob()
        {
            using var run = new ProgramRun();
            using var sender = new Client("/SysNotification?name=admin");
            sender.Send(GpsLost("第一条"));
            run.Until(() => run.CityServer.SysNotifications.Count == 1);

            // 名字带连字符也要轮询
            using var first = new Client("/Push?name=u-1&platform=app");
            // Single asserts that the array holds exactly one notification.
            Assert.Equal("第一条", (string)JArray.Parse(first.Next()).Single()["msgContent"]);
            using var second = new Client("/Push?name=u-1&platform=app");
            Assert.Equal("第一条", (string)JArray.Parse(second.Next()).Single()["msgContent"]);
            // 轮询先记下现有通知，之后的变化才会推送
            Thread.Sleep(3000);

            sender.Send(GpsLost("第二条"));
            foreach (var client in new[] { first, second })
            {
                // Pushes come from polling, so more time is allowed than the default five seconds.
                JArray notifications = JArray.Parse(client.Next(8000));
                Assert.Equal(new[] { "第一条", "第二条" }, notifications.Select(n => (string)n["msgContent"]));
            }
            first.NoMore(5000);
            second.NoMore(0);

            Assert.True(run.Enter());
        }
    }
}
