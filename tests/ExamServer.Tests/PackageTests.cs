/*
 * Drives the manage routes for one evaluation package against the PackageFixture server: checking
 * it with the center, downloading it, opening it, listing it, cleaning it up and starting a round
 * on it. All tests in the class share one fixture instance, so the server, its LiteDB file and the
 * center's recorded requests carry over from test to test. For that reason each test that needs a
 * package calls DownloadAsync itself instead of relying on another test having run first. Helpers
 * post to /manage/ routes and read LiteDB directly to see what a route stored or removed.
 */
using System.Text.Json.Nodes;
using ExamServer.Tests.Harness;
using IXRARIX.ExamServer.Helpers;
using IXRARIX.ExamServer.Models;
using Xunit;
using static ExamServer.Tests.PackageFixture;

namespace ExamServer.Tests
{
    public class PackageTests : IClassFixture<PackageFixture>
    {
        private readonly PackageFixture _fx;

        public PackageTests(PackageFixture fx) => _fx = fx;

        /// <summary>
        /// Paths relative to PackagePath that a complete download must contain. The same list is
        /// checked on disk after a download and compared byte for byte with the unzipped copy.
        /// </summary>
        private static readonly string[] PackageFiles =
        {
            "data/evaluation.json", "data/groupList.json", "papers/paper-1/q1.json", "papers/paper-1/a1_1.MP3", "survey/ap-1/index.json"
        };

        /// <summary>
        /// Posts without a token, unlike the helper in RoundTests.
        /// </summary>
        private Task<JsonNode> Post(string route, object body) => _fx.PostAsync("/manage/" + route, body);

        /// <summary>
        /// Defaults to the fixture's correct codes, so a test can spoil exactly one of them and
        /// expect a refusal.
        /// </summary>
        private Task<JsonNode> Open(string openCode = OpenCode, string shortCode = ShortCode) =>
            Post("open-evaluation", new { evaluationId = EvaluationId, openCode, shortCode, deviceId = DeviceId });

        /// <summary>
        /// Counts rows of any collection that has an evaluationId field, using a LiteDB string
        /// predicate with the id quoted inline.
        /// </summary>
        private int Count<T>()
        {
            using var db = _fx.OpenDb();
            return db.GetCollection<T>().Count($"evaluationId = '{EvaluationId}'");
        }

        /// <summary>
        /// True while the EvaluationClient record keyed by the evaluation id exists; both clean
        /// routes are expected to make this false.
        /// </summary>
        private bool Stored()
        {
            using var db = _fx.OpenDb();
            return db.GetCollection<EvaluationClient>().FindById(EvaluationId) != null;
        }

        [Fact]
        public async Task CheckEvaluation_WithTheCenter_ImportsTheEvaluationWithoutShowingItsOpenCode()
        {
            // start from a server that has not seen the evaluation
            await Post("clean-useless", new { evaluationId = EvaluationId, shortCode = ShortCode });

            // The first check after the clean is expected to answer status 4, and its data must
            // leave out openCode even though the record was imported.
            var check = await Post("check-evaluation", new { shortCode = ShortCode, evaluationId = EvaluationId, checkCenter = "1" });
            Assert.Equal(4, (int)check["checkResult"]["status"]);
            Assert.Equal(EvaluationId, $"{check["data"]["id"]}");
            Assert.Null(check["data"]["openCode"]);
            using (var db = _fx.OpenDb())
            {
                // The open code withheld from the answer is still stored locally, where
                // open-evaluation and the clean routes can compare against it.
                Assert.Equal(OpenCode, db.GetCollection<EvaluationClient>().FindById(EvaluationId).openCode);
            }

            // The same check repeated, with the record now stored locally, is expected to answer
            // status 2.
            check = await Post("check-evaluation", new { shortCode = ShortCode, evaluationId = EvaluationId, checkCenter = "1" });
            Assert.Equal(2, (int)check["checkResult"]["status"]);

            // A local copy without a data hash is told to update its data.
            using (var db = _fx.OpenDb())
            {
                var local = db.GetCollection<EvaluationClient>().FindById(EvaluationId);
                local.dataHash = null;
                db.GetCollection<EvaluationClient>().Update(local);
            }
            check = await Post("check-evaluation", new { shortCode = ShortCode, evaluationId = EvaluationId, checkCenter = "1" });
            // The message is matched exactly, not by prefix.
            Assert.Contains(check["checkResult"]["errorMsgs"].AsArray(), m => $"{m}" == "数据包校验失败，需要更新数据包！");
        }

        [Fact]
        public async Task DownloadPackage_FetchesEveryFile_WritesTheZipWithTheOpenCode_AndTellsTheCenter()
        {
            var download = await _fx.DownloadAsync();

            // The full answer is put into the failure message, so a refused download shows why.
            Assert.True(200 == (int)download["code"], download.ToJsonString());
            foreach (var file in PackageFiles)
            {
                Assert.True(File.Exists(Path.Combine(_fx.PackagePath, file)), file);
            }
            // The center's read-grant request must carry the center token the fixture seeded for
            // the teacher. Last() picks the newest request, because earlier tests on the shared
            // fixture may have made more.
            Assert.Equal(TeacherCenterToken, $"{_fx.Received("blob/sas-read").Last()["token"]}");
            // The recorded request keeps its body as a JSON string, hence the second parse.
            var status = JsonNode.Parse($"{_fx.Received("evaluation-sync/change-device-status").Last()["body"]}");
            Assert.Equal(EvaluationId, $"{status["evaluationId"]}");

            string extracted = Path.Combine(_fx.Dir, "extracted");
            // Item1 is the extraction's success flag; succeeding with OpenCode as the password
            // shows the zip was written with it.
            Assert.True(ZipHelper.ExtractPasswordProtectedZip(_fx.ZipPath, extracted, OpenCode).Item1);
            foreach (var file in PackageFiles)
            {
                Assert.Equal(File.ReadAllBytes(Path.Combine(_fx.PackagePath, file)), File.ReadAllBytes(Path.Combine(extracted, file)));
            }

            // Without a read grant from the center the downloaded package stays as it is.
            string container = Path.Combine(_fx.CloudData, "blob", SchoolId);
            // Moving the school's blob folder aside leaves the center with nothing to grant. The
            // finally block moves it back so later tests on the shared fixture still find it.
            Directory.Move(container, container + "-away");
            try
            {
                var refused = await _fx.PostAsync("/manage/download-package", new { evaluationId = EvaluationId, shortCode = ShortCode, deviceId = DeviceId });
                // A refused download answers code 1, and the files from the earlier download must
                // still be there.
                Assert.Equal(1, (int)refused["code"]);
                Assert.All(PackageFiles, file => Assert.True(File.Exists(Path.Combine(_fx.PackagePath, file)), file));
            }
            finally
            {
                Directory.Move(container + "-away", container);
            }
        }

        [Fact]
        public async Task OpenEvaluation_ReportsADownloadedPackageComplete_KeepsIt_AndSendsTheCheckToTheDevice()
        {
            await _fx.DownloadAsync();
            // The probe connects as the download device with grant type check_file, so only
            // messages addressed to that client reach it.
            await using var device = await SignalRProbe.ConnectAsync(_fx.Server.BaseUrl, "/signalr/exam", "check_file", DeviceId);

            var open = await Open();

            Assert.True(200 == (int)open["code"], open.ToJsonString());
            Assert.All(PackageFiles, file => Assert.True(File.Exists(Path.Combine(_fx.PackagePath, file)), file));
            // At least two messages are needed: the start notice, then at least one progress
            // message.
            Assert.True(await Poll.UntilAsync(() => device.Messages.Count > 1, 15), "no check progress reached the device");
            Assert.Equal("开始检查评测信息文件..", $"{device.Messages.First()["content"]}");
            // Every message after the first reports step 0.
            Assert.All(device.Messages.Skip(1), m => Assert.Equal(0, (int)m["step"]));
            Assert.All(device.Messages, m => Assert.Equal((DeviceId, "check_file"), ($"{m["clientid"]}", $"{m["grant_type"]}")));
        }

        [Fact]
        public async Task ListLocalEvaluation_ListsTheSchoolsEvaluationWithoutItsOpenCode()
        {
            await _fx.DownloadAsync();

            var list = await Post("list-local-evaluation", new { });

            // Single also asserts that the list holds exactly one evaluation.
            var evaluation = Assert.Single(list["data"].AsArray());
            Assert.Equal(EvaluationId, $"{evaluation["id"]}");
            Assert.Null(evaluation["openCode"]);
        }

        [Fact]
        public async Task CleanCache_RemovesThePackageAndTheRecord_KeepsTheRoundsResults()
        {
            await _fx.DownloadAsync();
            // The round gives the two class-1 students a result each, and clean-cache is expected
            // to leave those two results in place.
            await StartRoundAsync();

            var clean = await Post("clean-cache", new { evaluationId = EvaluationId, shortCode = ShortCode, openCode = OpenCode });

            Assert.Equal(200, (int)clean["code"]);
            Assert.False(Directory.Exists(_fx.PackagePath));
            Assert.False(Stored());
            Assert.Equal(2, Count<EvaluationStudentResult>());
        }

        [Fact]
        public async Task CleanUseless_RemovesThePackageTheRecordAndTheRoundsStudentsAndResults()
        {
            await _fx.DownloadAsync();
            await StartRoundAsync();

            // Unlike clean-cache, this route takes no open code, and it also removes the round's
            // members, settings and results.
            var clean = await Post("clean-useless", new { evaluationId = EvaluationId, shortCode = ShortCode });

            Assert.Equal(200, (int)clean["code"]);
            Assert.False(Directory.Exists(_fx.PackagePath));
            Assert.False(Stored());
            Assert.Equal(0, Count<EvaluationStudentResult>());
            Assert.Equal(0, Count<EvaluationMember>());
            Assert.Equal(0, Count<EvaluationRoundSetting>());
        }

        private async Task StartRoundAsync()
        {
            // Activates a round for class-1. The test data has two students in that class, which
            // later tests rely on when they count results.
            var round = await Post("setting-evaluation-round", new
            {
                evaluationId = EvaluationId, shortCode = ShortCode, openCode = OpenCode, activate = 1,
                groupList = new[] { new { id = "class-1", name = "Class 1" } }
            });
            Assert.Equal(2, round["students"].AsArray().Count);
        }

        [Fact]
        public async Task AWrongOpenCodeOrShortCode_IsRefused()
        {
            await _fx.DownloadAsync();

            Assert.Equal(1, (int)(await Open(openCode: "wrong"))["code"]);
            Assert.Equal(1, (int)(await Open(shortCode: "000000"))["code"]);
            var download = await _fx.PostAsync("/manage/download-package", new { evaluationId = EvaluationId, shortCode = "000000", deviceId = DeviceId });
            Assert.Equal(1, (int)download["code"]);
            var clean = await Post("clean-cache", new { evaluationId = EvaluationId, shortCode = ShortCode, openCode = "wrong" });
            // A wrong open code on clean-cache answers 404 rather than 1, and the package folder
            // must survive it.
            Assert.Equal(404, (int)clean["code"]);
            Assert.True(Directory.Exists(_fx.PackagePath));
        }

        [Fact]
        public async Task APackageWithAPaperFileMissingOrItsDataChanged_FailsTheCheck()
        {
            await _fx.DownloadAsync();
            File.Delete(Path.Combine(_fx.PackagePath, "papers", "paper-1", "q1.json"));

            var open = await Open();
            Assert.Equal(1, (int)open["code"]);
            var errors = open["data"]["errorMsgs"].AsArray().Select(m => $"{m}").ToList();
            // The error names the file by a paper/ex-1/... path, not by the local papers/... path.
            // The audio file is still present, so it must not be reported.
            Assert.Contains(errors, m => m.EndsWith("paper/ex-1/paper-1/q1.json"));
            Assert.DoesNotContain(errors, m => m.EndsWith("a1.MP3"));

            // Downloading again restores the deleted file before the second case.
            await _fx.DownloadAsync();
            string evaluationJson = Path.Combine(_fx.PackagePath, "data", "evaluation.json");
            // Turning blobSize 40 into 41 changes the data without removing any file, so only the
            // evaluation-information check is expected to fail.
            File.WriteAllText(evaluationJson, File.ReadAllText(evaluationJson).Replace("\"blobSize\":40", "\"blobSize\":41"));

            open = await Open();
            Assert.Equal(1, (int)open["code"]);
            Assert.Contains(open["data"]["errorMsgs"].AsArray(), m => $"{m}".Contains("校验评测基本信息,检测结果：失败"));
        }

        [Fact]
        public async Task ThePackageZip_DoesNotOpenWithoutTheOpenCode()
        {
            await _fx.DownloadAsync();
            Assert.True(File.Exists(_fx.ZipPath));

            // The short code used as the password must not open the zip.
            Assert.False(ZipHelper.ExtractPasswordProtectedZip(_fx.ZipPath, Path.Combine(_fx.Dir, "refused"), ShortCode).Item1);
        }

        [Fact]
        public async Task CheckEvaluation_ForAnEvaluationTheCenterDoesNotHave_SaysSo()
        {
            var check = await Post("check-evaluation", new { shortCode = "999999", evaluationId = "eval-unknown", checkCenter = "1" });

            Assert.Null(check["data"]);
            Assert.Equal(1, (int)check["checkResult"]["status"]);
            // The center's answer for an unknown evaluation is reported through an error message
            // ending in its 404 status.
            Assert.Contains(check["checkResult"]["errorMsgs"].AsArray(), m => $"{m}".EndsWith("状态：404"));
        }
    }
}
