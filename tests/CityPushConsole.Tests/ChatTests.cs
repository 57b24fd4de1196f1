/*
 * Runs the program against the stub and drives three chat connections. It checks that each join is
 * announced to everyone connected, that a single chat reaches only its target and a group chat
 * reaches everyone, and that each delivered message is recorded once on the stub as message,
 * sender and receiver. A message with no toUserID is neither delivered nor recorded, and closing
 * one connection announces its leaving and records an offline time only for that name.
 */
using Newtonsoft.Json.Linq;
using Xunit;

namespace CityPushConsole.Tests
{
    public class ChatTests
    {
        private static void AssertTip(string message, string uid, string text)
        {
            JObject tip = JObject.Parse(message);
            Assert.Equal(uid, (string)tip["name"]);
            Assert.Equal(text, (string)tip["content"]["text"]);
            Assert.Equal("ALL", (string)tip["toUserID"]);
        }

        [Fact]
        public void ChatJob()
        {
            using var run = new ProgramRun();
            using var alice = new Client("/Chat?name=alice&nickName=Alice");
            // A tip carries the user name, the text 上线 or 下线 and toUserID "ALL"; AssertTip checks
            // all three.
            AssertTip(alice.Next(), "alice", "上线");
            using var bob = new Client("/Chat?name=bob&nickName=Bob");
            AssertTip(alice.Next(), "bob", "上线");
            AssertTip(bob.Next(), "bob", "上线");
            // 名字带 & 也要原样记到城管服务器
            var carol = new Client("/Chat?name=carol%26co&nickName=Carol");
            AssertTip(alice.Next(), "carol&co", "上线");
            AssertTip(bob.Next(), "carol&co", "上线");
            AssertTip(carol.Next(), "carol&co", "上线");

            string single = "{\"chatType\":\"singleChat\",\"toUserID\":\"bob\",\"name\":\"alice\",\"content\":{\"text\":\"hi bob\"}}";
            alice.Send(single);
            Assert.Equal(single, bob.Next());
            // The stub gets the record over HTTP after delivery, so the test polls instead of
            // reading ChatMsgs at once.
            run.Until(() => run.CityServer.ChatMsgs.Count == 1);
            Assert.Equal(new[] { single, "alice", "bob" }, run.CityServer.ChatMsgs[0]);

            string group = "{\"chatType\":\"groupChat\",\"name\":\"carol\",\"content\":{\"text\":\"hi all\"}}";
            carol.Send(group);
            Assert.Equal(group, alice.Next());
            Assert.Equal(group, bob.Next());
            Assert.Equal(group, carol.Next());
            run.Until(() => run.CityServer.ChatMsgs.Count == 2);
            // The recorded sender is "carol&co", the connection's decoded name, not the message's
            // own "name" field "carol"; group chats are recorded with receiver "ALL".
            Assert.Equal(new[] { group, "carol&co", "ALL" }, run.CityServer.ChatMsgs[1]);

            alice.Send("{\"chatType\":\"singleChat\",\"name\":\"alice\",\"content\":{\"text\":\"to nobody\"}}");
            alice.NoMore();
            // Zero wait is enough here because alice.NoMore already slept a second.
            bob.NoMore(0);
            carol.NoMore(0);
            Assert.Equal(2, run.CityServer.ChatMsgs.Count);

            carol.Close();
            AssertTip(alice.Next(), "carol&co", "下线");
            AssertTip(bob.Next(), "carol&co", "下线");
            run.Until(() => run.CityServer.OffLineTimes.ContainsKey("carol&co"));
            // alice is still connected, so no offline time exists for her.
            Assert.False(run.CityServer.OffLineTimes.ContainsKey("alice"));
        }
    }
}
