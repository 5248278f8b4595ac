using System.Net.Http.Json;
using System.Text.Json.Nodes;
using ExamServer.Tests.Harness;
using IXRARIX.ExamLibrary.Models;
using Xunit;

namespace ExamServer.Tests
{
    /// <summary>
    /// The exam and notify hubs, and the cloud client that forwards QR-login messages from the
    /// stand-in's notify hub to the local client waiting with that random code.
    /// </summary>
    public class SignalRTests : IClassFixture<ServerFixture>
    {
        private readonly ServerFixture _fx;

        public SignalRTests(ServerFixture fx) => _fx = fx;

        private Task<SignalRProbe> Connect(string hub, string grantType, string clientId) =>
            SignalRProbe.ConnectAsync(_fx.Server.BaseUrl, hub, grantType, clientId);

        /// <summary>A phone scans the code: the stand-in sends the QR-login message to the server.</summary>
        private async Task ScanAsync(string randomcode)
        {
            await CloudLinkedAsync();
            var response = await new HttpClient().PostAsJsonAsync($"{_fx.Cloud.BaseUrl}/qrcode-login", new { randomcode, token = "login-" + randomcode });
            response.EnsureSuccessStatusCode();
        }

        /// <summary>The server's cloud client was greeted by the stand-in's hub as this server's device.</summary>
        private async Task CloudLinkedAsync()
        {
            string deviceId;
            using (var db = _fx.OpenDb())
            {
                deviceId = db.GetCollection<ServerDevice>().FindAll().Single().deviceId;
            }
            Assert.True(await Poll.UntilAsync(() => _fx.ServerLog.Contains($"\"clientid\":\"{deviceId}\"")), "cloud client not connected");
        }

        [Fact]
        public async Task ExamHub_GreetsAListedClient()
        {
            await using var probe = await Connect("/signalr/exam", "download_file", "device-j29");

            var greeting = probe.Connections.Single();
            Assert.Equal("device-j29", $"{greeting["clientid"]}");
            Assert.Equal("download_file", $"{greeting["grant_type"]}");
            Assert.Equal(1, (int)greeting["status"]);
            Assert.False(string.IsNullOrEmpty($"{greeting["connid"]}"));
        }

        [Fact]
        public async Task NotifyHub_GreetsATeacherClient()
        {
            await using var teacher = await Connect("/signalr/notify", "exam_notify", "teacher-j30");

            var greeting = teacher.Connections.Single();
            Assert.Equal("teacher-j30", $"{greeting["clientid"]}");
            Assert.Equal("exam_notify", $"{greeting["grant_type"]}");
        }

        [Fact]
        public async Task QrLogin_FromTheCloud_ReachesTheClientWaitingWithThatCode()
        {
            await using var waiting = await Connect("/signalr/exam", "ixrarix_qrcode_login", "R-j31");

            await ScanAsync("R-j31");

            Assert.True(await Poll.UntilAsync(() => !waiting.Messages.IsEmpty, 15));
            var message = waiting.Messages.Single();
            Assert.Equal("ixrarix_qrcode_login", $"{message["grant_type"]}");
            Assert.Equal("R-j31", $"{message["clientid"]}");
            Assert.Equal(1, (int)message["status"]);
            var content = JsonNode.Parse($"{message["content"]}");
            Assert.Equal("R-j31", $"{content["randomcode"]}");
            Assert.Equal("login-R-j31", $"{content["token"]}");
        }

        [Fact]
        public async Task QrLogin_ForACodeNobodyWaitsFor_ReachesNoOne()
        {
            await using var other = await Connect("/signalr/exam", "ixrarix_qrcode_login", "R-other");

            await ScanAsync("R-nobody");
            await ScanAsync("R-other");

            // The cloud client handles messages in order: once the second arrived, the first went nowhere.
            Assert.True(await Poll.UntilAsync(() => !other.Messages.IsEmpty, 15));
            Assert.Equal("R-other", $"{JsonNode.Parse($"{other.Messages.Single()["content"]}")["randomcode"]}");
        }
    }
}
