/*
 * Checks the startup output and the stub's message table: OpenPush "1" lists /Push and "0" leaves
 * it out, and an empty CityServer makes the program open no port and create no table.
 */
using System.Net.Sockets;
using Xunit;

namespace CityPushConsole.Tests
{
    public class StartTests
    {
        [Fact]
        public void ListensWithThreeServicesAndCreatesMsgTable()
        {
            using var run = new ProgramRun();
            Assert.Contains("port 4649", run.Output);
            // Output joins lines with "\n", so this matches the three services listed in order.
            Assert.Contains("- /Push\n- /Chat\n- /SysNotification", run.Output);
            run.Until(() => run.CityServer.ChatMsgs != null);
            Assert.True(run.Enter());
        }

        [Theory]
        [InlineData("1", true)]
        [InlineData("0", false)]
        public void OpenPushOverridesCityServerOnlyWhenOne(string openPush, bool listed)
        {
            using var run = new ProgramRun(tip: false, openPush: openPush);
            Assert.Equal(listed, run.Output.Contains("- /Push"));
            Assert.Contains("- /Chat\n- /SysNotification", run.Output);
        }

        [Fact]
        public void EmptyCityServerServesNothing()
        {
            using var run = new ProgramRun(configured: false);
            Assert.Contains("请先配置服务地址CityServer!", run.Output);
            // No listener on 4649 means the connection is refused and the TcpClient constructor
            // throws.
            Assert.Throws<SocketException>(() => new TcpClient("localhost", 4649));
            // Null means CreateMsgTable was never called.
            Assert.Null(run.CityServer.ChatMsgs);
        }
    }
}
