// 测试辅助：在测试进程内启动城管服务器替身，再把 CityPushConsole 作为独立进程启动（4649 端口固定，故测试不并行）
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using CityServerStub;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CityPushConsole.Tests
{
    /// <summary>
    /// Each instance is one full run. It picks a free port for an in-process stub, copies the build
    /// output into a temporary folder with its own config, starts the program there with dotnet,
    /// and waits for its startup line. Dispose undoes all of this.
    /// </summary>
    public sealed class ProgramRun : IDisposable
    {
        public readonly CityServer CityServer;
        private readonly Process process;
        /// <summary>
        /// A fresh folder per run keeps the config written below from touching the shared build
        /// output or another run.
        /// </summary>
        private readonly string folder = Directory.CreateTempSubdirectory("CityPushConsole").FullName;
        /// <summary>
        /// Lines are added on the process's output event thread and read by tests, so both sides
        /// lock this list.
        /// </summary>
        private readonly List<string> output = new List<string>();

        /// <summary>
        /// tip goes to the stub, openPush is written as the OpenPush setting, and configured false
        /// writes an empty CityServer value.
        /// </summary>
        public ProgramRun(bool tip = true, string openPush = "0", bool configured = true)
        {
            // Port 0 makes the OS pick a free loopback port; the listener is stopped again so the
            // stub's HttpListener can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            string cityServer = "http://localhost:" + ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            CityServer = new CityServer(cityServer + "/", tip);
            CityServer.Start();

            // Copies every dll and the CityPushConsole json files, so the program can start with
            // dotnet from the new folder.
            foreach (string file in Directory.GetFiles(AppContext.BaseDirectory, "*.dll").Concat(Directory.GetFiles(AppContext.BaseDirectory, "CityPushConsole.*json")))
            {
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
            }
            File.WriteAllText(Path.Combine(folder, "CityPushConsole.dll.config"),
                "<configuration><appSettings><add key=\"CityServer\" value=\"" + (configured ? cityServer : "")
                + "\" /><add key=\"OpenPush\" value=\"" + openPush + "\" /></appSettings></configuration>");
            // Standard input is redirected for Enter, and standard output feeds Output and Until.
            process = Process.Start(new ProcessStartInfo("dotnet", "CityPushConsole.dll")
            {
                WorkingDirectory = folder,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            });
            process.OutputDataReceived += (s, e) => { lock (output) output.Add(e.Data); };
            process.BeginOutputReadLine();
            // Startup ends with either the running message or the missing-config message, so both
            // are awaited, for up to 30 seconds.
            Until(() => Output.Contains("请保持运行框常开") || Output.Contains("请先配置服务地址CityServer!"), 30000);
        }

        /// <summary>
        /// Lines are joined with "\n", so tests can match text that spans lines, such as the list
        /// of services.
        /// </summary>
        public string Output
        {
            get { lock (output) return string.Join("\n", output); }
        }

        /// <summary>
        /// 等到条件成立（条件在替身的锁内求值），超时则失败
        /// </summary>
        public void Until(Func<bool> condition, int timeout = 5000)
        {
            var watch = Stopwatch.StartNew();
            while (true)
            {
                // The stub's Serve locks the same object around each request, so a condition never
                // reads its lists while a request is changing them.
                lock (CityServer)
                {
                    if (condition())
                    {
                        return;
                    }
                }
                // The condition is tried before the time is checked, so one that already holds
                // passes even after the limit; a failure message carries the program's output.
                Assert.True(watch.ElapsedMilliseconds < timeout, "条件未在时限内成立，程序输出：\n" + Output);
                // Polls every 50 ms.
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// 在标准输入写一行，返回程序是否随之退出
        /// </summary>
        public bool Enter()
        {
            // Sends an empty line; true means the process exited within 10 seconds.
            process.StandardInput.WriteLine();
            return process.WaitForExit(10000);
        }

        public void Dispose()
        {
            if (!process.HasExited)
            {
                // Kill(true) also ends child processes of the program.
                process.Kill(true);
            }
            // Waits for exit before the folder is deleted, so the program no longer has its files
            // open.
            process.WaitForExit();
            CityServer.Stop();
            Directory.Delete(folder, true);
        }
    }

    /// <summary>
    /// WebSocket 客户端，收下的消息排队待查。
    /// 不用 websocket-sharp 的客户端：它在 .NET 上若于打开连接时就收到消息，会以 Delegate.BeginInvoke 抛出 PlatformNotSupportedException。
    /// </summary>
    public sealed class Client : IDisposable
    {
        private readonly ClientWebSocket socket = new ClientWebSocket();
        /// <summary>
        /// Filled by Receive in the background and drained by Next, which blocks until a message
        /// arrives or its timeout runs out.
        /// </summary>
        private readonly BlockingCollection<string> received = new BlockingCollection<string>();

        public Client(string path)
        {
            // Every client connects to the program's fixed port 4649, plus the service path and
            // query.
            socket.ConnectAsync(new Uri("ws://localhost:4649" + path), CancellationToken.None).Wait();
            // Receive runs on its own and is not awaited; it stops when the server sends a close
            // frame.
            Task.Run(Receive);
            // websocket-sharp 在 .NET 上同样会断开服务端 OnOpen 结束前就发来消息的连接，先等 OnOpen 收尾
            Thread.Sleep(300);
        }

        private async Task Receive()
        {
            // A message longer than 64 KB arrives over several reads and is collected in message
            // until EndOfMessage.
            var buffer = new byte[65536];
            var message = new MemoryStream();
            while (true)
            {
                WebSocketReceiveResult result = await socket.ReceiveAsync(buffer, CancellationToken.None);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    return;
                }
                message.Write(buffer, 0, result.Count);
                if (result.EndOfMessage)
                {
                    received.Add(Encoding.UTF8.GetString(message.ToArray()));
                    // Resetting the length reuses the stream for the next message.
                    message.SetLength(0);
                }
            }
        }

        public void Send(string text)
        {
            socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
        }

        public void Close(int code = 1000)
        {
            // Sends only this side's close frame with the given code; tests pass custom codes such
            // as 4999.
            socket.CloseOutputAsync((WebSocketCloseStatus)code, "", CancellationToken.None).Wait();
        }

        public string Next(int timeout = 5000)
        {
            // Fails if nothing arrives within timeout ms.
            Assert.True(received.TryTake(out string message, timeout), "未收到消息");
            return message;
        }

        public void NoMore(int wait = 1000)
        {
            Thread.Sleep(wait);
            // Sleeps first so late messages have time to arrive; passing 0 is for clients checked
            // right after another one has waited.
            Assert.True(received.Count == 0, "多收到：" + string.Join("\n", received));
        }

        public void Dispose()
        {
            socket.Dispose();
        }
    }
}
