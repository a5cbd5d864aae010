using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace Tests
{
    // Runs the program beside the platform stand-in as the manager host and the platform would.
    public class ServiceTests : IDisposable
    {
        static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory + "/";
        readonly string dir = Directory.CreateDirectory(Bin + Guid.NewGuid()).FullName + "/";
        static int port = new Random().Next(20000, 30000);
        readonly string api = "127.0.0.1:" + ++port, host = "http://127.0.0.1:" + ++port + "/wx/";
        /// <summary>
        /// Port 0 lets the system pick a free port, which Run reads back from LocalEndpoint.
        /// </summary>
        readonly TcpListener manager = new TcpListener(IPAddress.Loopback, 0);
        readonly Process wxApi;
        Process service;

        public ServiceTests()
        {
            manager.Start();
            wxApi = Start("WXApi.exe http://" + api + "/");
            wxApi.StandardOutput.ReadLine();
            Configure("secret");
        }

        public void Dispose()
        {
            // The service is null when a test never called Run, and the null check keeps that case
            // and already exited processes from being killed.
            foreach (var process in new[] { wxApi, service }.Where(p => p?.HasExited == false))
                process.Kill();
        }

        Process Start(string args)
        {
            return Process.Start(new ProcessStartInfo("mono", Bin + args)
            {
                WorkingDirectory = dir, UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true
            });
        }

        void Configure(string secret)
        {
            File.WriteAllText(dir + "setting.cfg", File.ReadAllText(Bin + "../../../../stubs/setting.cfg").Replace("127.0.0.1:8081", api).Replace("YOUR_APP_SECRET", secret));
        }

        // Connects, types, runs during once Launch serves, exits: the log and the manager's lines.
        string Run(string commands, Action during = null)
        {
            service = Start("wxTokenService.exe");
            // The connect line goes first in the same write, with the listener's picked port and
            // session s1, so that login precedes the test's commands.
            service.StandardInput.WriteLine("ConnectServiceManager 127.0.0.1 " + ((IPEndPoint)manager.LocalEndpoint).Port + " s1\n" + commands);
            var log = "";
            // With a during action, reads lines until UpdateToken... shows that Launch is serving;
            // if the output ends first, it throws with the log so far.
            while (during != null && !log.Contains("UpdateToken..."))
                log += service.StandardOutput.ReadLine() ?? throw new Exception(log);
            during?.Invoke();
            service.StandardInput.WriteLine("exit");
            // Waits up to 20 s for the exit so that ReadToEnd below can finish.
            Assert.True(service.WaitForExit(20000));
            log += service.StandardOutput.ReadToEnd();
            // Pending is true only if the service connected; reading to the end returns once the
            // service has closed that socket.
            return log + (manager.Pending() ? new StreamReader(manager.AcceptTcpClient().GetStream()).ReadToEnd() : "");
        }

        // The pairs shared as info and broadcast, as the stand-in issued them.
        string[][] Pairs(string output)
        {
            wxApi.Kill();
            var issued = wxApi.StandardOutput.ReadToEnd();
            return output.Split('\n').Where(l => l.StartsWith("info ")).Select(l =>
            {
                // Each info payload must also have been broadcast, unchanged, as ticketUpdate.
                Assert.Contains("broadcast ticketUpdate " + l.Substring(5), output);
                // Splitting on quotes puts the string values at every fourth index: info
                // {"a":"X","b":"Y"} gives X at index 3 and Y at index 7.
                var pair = l.Split('"').Where((part, i) => i % 4 == 3).ToArray();
                Assert.All(pair, value => Assert.Contains("\"" + value + "\"", issued));
                return pair;
            }).ToArray();
        }

        string Request(bool signed, string xml = null)
        {
            // Signed: the SHA-1 of timestamp, nonce and the token setting, sorted and joined.
            var url = host + "event?timestamp=1700000000&nonce=42&echostr=hello&signature=" + (signed ? "fa44bf294706e9af593b403b81b09dabf8a7a36a" : "bad");
            // A GET performs the server check, and a POST carrying the XML stands for an event
            // push.
            return xml == null ? new WebClient().DownloadString(url) : new WebClient().UploadString(url, xml);
        }

        [Fact]
        public void StartWritesDefaultsTakesCommandsAndCloses()
        {
            // Starting without a settings file makes the service write one with the default
            // platform host.
            File.Delete(dir + "setting.cfg");
            var output = Run("NoSuchCommand 1");
            Assert.Contains("unknown command: NoSuchCommand 1", output);
            Assert.Contains("close the service.", output);
            Assert.Contains("api.weixin.qq.com", File.ReadAllText(dir + "setting.cfg"));
        }

        [Fact]
        public void ConnectSendsLoginAndRunning()
        {
            Assert.Contains("login s1\nstatus RUNNING\n", Run(""));
        }

        [Fact]
        public void LaunchProvidesMonitorsAndSharesIssuedPair()
        {
            // The sleep gives the service time to send a monitor line before the exit.
            var output = Run("Launch " + host, () => Thread.Sleep(1500));
            Assert.Contains("status PROVIDING\n", output);
            Assert.Contains("\nmonitor ", output);
            Assert.Single(Pairs(output));
        }

        [Fact]
        public void UpdateTokenSharesNewPair()
        {
            var pairs = Pairs(Run("UpdateToken\nUpdateToken"));
            Assert.Equal(2, pairs.Length);
            // Sharing no value shows that the second UpdateToken renewed both the token and the
            // ticket.
            Assert.Empty(pairs[0].Intersect(pairs[1]));
        }

        [Fact]
        public void CreateMenuPostsFileWithToken()
        {
            File.WriteAllText(dir + "menu.json", "{\"button\":[{\"type\":\"click\",\"name\":\"Hi\",\"key\":\"hi\"}]}");
            Assert.Contains("CreateMenu result: {\"errcode\":0", Run("UpdateToken\nCreateMenu menu.json"));
        }

        [Fact]
        public void TokenReplyWithoutAccessTokenIsLoggedAndNotShared()
        {
            // With the empty secret the token reply lacks access_token, so no pair may be shared.
            Configure("");
            var output = Run("UpdateToken");
            Assert.Contains("KeyNotFoundException", output);
            Assert.Contains("close the service.", output);
            Assert.DoesNotContain("\ninfo ", output);
        }

        [Fact]
        public void ServerCheckEchoesOnlyWhenSigned()
        {
            Run("Launch " + host, () =>
            {
                Assert.Equal("hello", Request(true));
                // An unsigned check gets an empty body instead of the echo.
                Assert.Equal("", Request(false));
            });
        }

        [Fact]
        public void EventPushAnswersOnlyWhenSigned()
        {
            Run("Launch " + host, () =>
            {
                Assert.Equal("", Request(true, "<xml><MsgType>event</MsgType></xml>"));
                // An unsigned push is refused with 403, which WebClient raises as a WebException.
                var error = Assert.Throws<WebException>(() => Request(false, "<xml/>"));
                Assert.Equal(HttpStatusCode.Forbidden, ((HttpWebResponse)error.Response).StatusCode);
            });
        }
    }
}
