/*
 * Connects SignalR probes to the server's /signalr/exam and /signalr/notify hubs and checks what
 * download-package and manual-push send to them, plus the per-evaluation data log under
 * ContentRoot/Logs/DataLogs. The class is in the "rounds" collection, so it shares one
 * RoundFixture with RoundTests and xUnit does not run the two classes in parallel. Each probe
 * connects with a grant type and a client id, and the tests check that every message carries both
 * back. A stopped probe stands for a client that left, so the tests can check it is neither sent
 * to nor named in the log.
 */
using System.Text.Json.Nodes;
using ExamServer.Tests.Harness;
using Xunit;
using static ExamServer.Tests.PackageFixture;

namespace ExamServer.Tests
{
    /// <summary>
    /// The progress messages of download-package on /signalr/exam (open-evaluation's are in
    /// PackageTests), and the push services' notices to teachers on /signalr/notify.
    /// </summary>
    [Collection("rounds")]
    public class RoundSignalRTests
    {
        private readonly RoundFixture _fx;

        public RoundSignalRTests(RoundFixture fx) => _fx = fx;

        private Task<SignalRProbe> Connect(string hub, string grantType, string clientId) =>
            SignalRProbe.ConnectAsync(_fx.Server.BaseUrl, hub, grantType, clientId);

        [Fact]
        public async Task DownloadPackage_SendsItsProgressToTheDevice()
        {
            // A device id used only by this test keeps its messages apart from those of other
            // tests on the shared server.
            await using var device = await Connect("/signalr/exam", "download_file", "device-j29");

            await _fx.PostAsync("/manage/download-package", new { evaluationId = EvaluationId, shortCode = ShortCode, deviceId = "device-j29" });

            Assert.True(await Poll.UntilAsync(() => device.Messages.Any(m => $"{m["content"]}" == "评测数据压缩包创建成功！"), 15));
            // Each of steps 1 through 6 must appear at least once; Distinct and Order ignore
            // repeats and arrival order.
            Assert.Equal(new[] { 1, 2, 3, 4, 5, 6 }, device.Messages.Select(m => (int)m["step"]).Distinct().Order());
            Assert.All(device.Messages, m => Assert.Equal(("device-j29", "download_file"), ($"{m["clientid"]}", $"{m["grant_type"]}")));
        }

        [Fact]
        public async Task ADeviceThatDisconnected_IsForgotten()
        {
            var left = await Connect("/signalr/exam", "download_file", "device-left");
            // The probe is stopped before the download, so the hub has already seen it disconnect.
            await left.StopAsync();

            await _fx.PostAsync("/manage/download-package", new { evaluationId = EvaluationId, shortCode = ShortCode, deviceId = "device-left" });

            // A send to a client the hub still listed would be logged as sent (code 200).
            string log = Path.Combine(_fx.ContentRoot, "Logs", "DataLogs", EvaluationId + ".log");
            // Collects log lines addressed to the departed device; an empty array while the log
            // file does not exist yet.
            Func<string[]> sends = () => File.Exists(log) ? File.ReadAllLines(log).Where(l => l.Contains("\"clientid\":\"device-left\"")).ToArray() : Array.Empty<string>();
            Assert.True(await Poll.UntilAsync(() => sends().Length > 0, 10), "nothing logged for the device");
            // The send is still logged, but every such line must carry code 400, and the probe
            // must have received nothing.
            Assert.All(sends(), l => Assert.Contains("\"code\":400", l));
            Assert.Empty(left.Messages);
            await left.DisposeAsync();
        }

        [Fact]
        public async Task ThePushServices_NotifyAConnectedTeacher_AndNotOneWhoLeft()
        {
            await _fx.SetRoundAsync("class-1");
            // stu-1 finishes the first subject and the survey, giving one subject record and one
            // activity record to push.
            _fx.Answer("stu-1", 1, survey: true);
            var left = await Connect("/signalr/notify", "exam_notify", "teacher-left");
            await left.StopAsync();
            // The teacher's page is reloaded: the new connection comes before the old one closes.
            var reloaded = await Connect("/signalr/notify", "exam_notify", "teacher-1");
            await using var teacher = await Connect("/signalr/notify", "exam_notify", "teacher-1");
            await reloaded.DisposeAsync();

            await _fx.PostAsync("/manage/manual-push", new { evaluationId = EvaluationId, openCode = OpenCode });

            // One notice per pushed record: the music subject and the survey activity.
            Assert.True(await Poll.UntilAsync(() => teacher.Messages.Count == 2, 20), "no notices");
            var notices = teacher.Messages.Select(m => JsonNode.Parse($"{m["content"]}")).ToList();
            Assert.Equal(new[] { "Music", "问卷活动" }, notices.Select(n => $"{n["subjectName"]}").Order());
            Assert.All(notices, n => Assert.Equal(("stu-1", 1, EvaluationId), ($"{n["studentId"]}", (int)n["pushed"], $"{n["evaluationId"]}")));
            Assert.All(teacher.Messages, m => Assert.Equal(("teacher-1", "exam_notify"), ($"{m["clientid"]}", $"{m["grant_type"]}")));

            // Every notice is logged, also one to a client that is not connected; none names the teacher who left.
            string log = Path.Combine(_fx.ContentRoot, "Logs", "DataLogs", EvaluationId + ".log");
            // More than two pieces after the split means teacher-1's client id occurs at least
            // twice in the log.
            Assert.True(await Poll.UntilAsync(() => File.Exists(log) && File.ReadAllText(log).Split("\"clientid\":\"teacher-1\"").Length > 2, 10));
            Assert.DoesNotContain("\"clientid\":\"teacher-left\"", File.ReadAllText(log));
            await left.DisposeAsync();
        }
    }
}
