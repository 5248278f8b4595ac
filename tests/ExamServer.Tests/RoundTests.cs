/*
 * Covers rounds, result views, exports and manual pushes on the RoundFixture shared with
 * RoundSignalRTests. Each test starts with SetRoundAsync, which deletes the evaluation's papers,
 * results and push records and the center's recorded uploads, so counts cannot include another
 * test's data. Answers are written straight into LiteDB, as a student's client would save them.
 * Pushing runs in the background: manual-push answers with the number of records queued, and the
 * tests poll Pushed until LiteDB marks them sent. Every request carries this test's token, and the
 * tests check that it reaches the center.
 */
using System.Text.Json.Nodes;
using ExamServer.Tests.Harness;
using IXRARIX.ExamServer.DI;
using IXRARIX.ExamServer.Models;
using Xunit;
using static ExamServer.Tests.PackageFixture;
using static ExamServer.Tests.RoundFixture;

namespace ExamServer.Tests
{
    /// <summary>
    /// Rounds, results and uploads on a downloaded package, with the answers a student's
    /// client would have saved, pushed to the center stand-in.
    /// </summary>
    [Collection("rounds")]
    public class RoundTests
    {
        private readonly RoundFixture _fx;
        /// <summary>
        /// xUnit builds a new instance for each test, so each test has its own token.
        /// </summary>
        private readonly string _token = ServerFixture.Token();

        public RoundTests(RoundFixture fx) => _fx = fx;

        private Task<JsonNode> Post(string route, object body) => _fx.PostAsync("/manage/" + route, body, _token);

        /// <summary>
        /// Serializes the optional filter, such as groupId, studentId or force, into a JSON object
        /// and adds the codes to it; a null filter sends only the codes.
        /// </summary>
        private Task<JsonNode> Push(object filter = null)
        {
            var body = JsonNode.Parse(System.Text.Json.JsonSerializer.Serialize(filter ?? new { })).AsObject();
            body["evaluationId"] = EvaluationId;
            body["openCode"] = OpenCode;
            return Post("manual-push", body);
        }

        private async Task<int> UnpushCount() => (int)(await Post("unpush-count", new { evaluationId = EvaluationId }))["unpushCount"];

        /// <summary>
        /// Each recorded body is a JSON string parsed for its studentId. Sorting removes arrival
        /// order but keeps duplicates, so a student pushed for two subjects appears twice.
        /// </summary>
        private List<string> ReceivedStudents(string route) =>
            _fx.Received(route).Select(r => $"{JsonNode.Parse($"{r["body"]}")["studentId"]}").OrderBy(s => s).ToList();

        private object Codes => new { evaluationId = EvaluationId, shortCode = ShortCode, openCode = OpenCode };

        [Fact]
        public async Task SettingEvaluationRound_SavesTheRoundAndCreatesEmptyResults()
        {
            var round = await _fx.SetRoundAsync("class-1");

            string settingId = $"{round["setting"]["id"]}";
            using var db = _fx.OpenDb();
            Assert.Equal(1, db.GetCollection<EvaluationRoundSetting>().FindById(settingId).activate);
            var students = round["students"].AsArray();
            Assert.Equal(new[] { "stu-1", "stu-2" }, students.Select(s => $"{s["studentId"]}").OrderBy(s => s));
            // Every subject result starts with finished 0.
            Assert.All(students, s => Assert.All(s["subjectResults"].AsArray(), r => Assert.Equal(0, (int)r["finished"])));
        }

        [Fact]
        public async Task ListEvaluationRound_ListsTheRound()
        {
            string settingId = $"{(await _fx.SetRoundAsync("class-1"))["setting"]["id"]}";

            var list = await Post("list-evaluation-round", Codes);

            Assert.Equal(200, (int)list["code"]);
            Assert.Contains(list["data"].AsArray(), s => $"{s["id"]}" == settingId);
        }

        [Fact]
        public async Task ViewEvaluationResults_ReturnsTheClassesResultsAndMarksWhoFinished()
        {
            await _fx.SetRoundAsync("class-1");
            // stu-2 finishes both subjects, so it is the one student expected to show finished 2.
            _fx.Answer("stu-2", 2);

            var view = await Post("view-evaluation-results", new { evaluationId = EvaluationId, shortCode = ShortCode, openCode = OpenCode, groupList = new[] { new { id = "class-1" } } });

            Assert.Equal(2, view["data"].AsArray().Count);
            Assert.Equal(2, (int)view["data"].AsArray().Single(s => $"{s["studentId"]}" == "stu-2")["finished"]);
        }

        [Fact]
        public async Task ExportEvaluationResult_ReturnsTheFinishedAnswersAndMusicResults()
        {
            await _fx.SetRoundAsync("class-1");
            _fx.Answer("stu-1", 2, music: true);

            var export = await Post("export-evaluation-result", Codes);

            Assert.Equal(2, (int)export["finished"]);
            // Answer stores the student's own id as the second answer, so every exported row must
            // come from stu-1.
            Assert.All(export["dataList"].AsArray(), d => Assert.Equal("stu-1", $"{d["answers"][1][0]}"));
            // The music result written by Answer is the only completed AI entry.
            Assert.Equal("task-1", $"{export["completedAIList"].AsArray().Single()["taskId"]}");
        }

        [Fact]
        public async Task ManualPush_SendsEachAnswerOnceAndMarksThemPushed()
        {
            await _fx.SetRoundAsync("class-1");
            _fx.Answer("stu-1", 2, survey: true);
            _fx.Answer("stu-2", 1);

            var push = await Push();

            // Four records are queued: stu-1's two subjects and survey plus stu-2's one subject.
            // Pushed(3, 1) then waits for three subject records and one activity record.
            Assert.Equal(4, (int)push["data"]);
            Assert.True(await Poll.UntilAsync(() => _fx.Pushed(3, 1), 30), "not marked pushed");
            Assert.Equal(new[] { "stu-1", "stu-1", "stu-2" }, ReceivedStudents(UploadRoute));
            var activity = _fx.Received(ActivityRoute).Single();
            Assert.Equal(_token, $"{activity["token"]}");
            Assert.Equal("like", $"{JsonNode.Parse($"{activity["body"]}")["papers"][0]["items"][0]["answer"][0]}");
            Assert.All(_fx.Received(UploadRoute), r => Assert.Equal(_token, $"{r["token"]}"));
            using (var db = _fx.OpenDb())
            {
                var pushed = db.GetCollection<EvaluationStudentResult>().Find(x => x.evaluationId == EvaluationId && x.pushed == 2);
                // Only stu-1, with every subject finished, is marked pushed as a whole; stu-2
                // finished one subject of two.
                Assert.Equal("stu-1", pushed.Single().studentId);
            }
            Assert.Equal(0, await UnpushCount());
        }

        [Fact]
        public async Task PapersAreAssignedPerSubject_ToEveryMemberOfTheChosenClassesOnly()
        {
            // class-2 holds stu-3 and stu-4, and each gets one paper per subject: paper-1 for
            // sub-1 and paper-2 for the sub-2 the fixture adds, four rows in all.
            await _fx.SetRoundAsync("class-2");

            using var db = _fx.OpenDb();
            var papers = db.GetCollection<EvaluationStudentPaper>().Find(x => x.evaluationId == EvaluationId).ToList();
            Assert.Equal(new[] { "stu-3/sub-1/paper-1", "stu-3/sub-2/paper-2", "stu-4/sub-1/paper-1", "stu-4/sub-2/paper-2" },
                papers.Select(p => $"{p.studentId}/{p.subjectId}/{p.paperId}").OrderBy(p => p));
            var results = db.GetCollection<EvaluationStudentResult>().Find(x => x.evaluationId == EvaluationId).ToList();
            Assert.Equal(new[] { "stu-3", "stu-4" }, results.Select(r => r.studentId).OrderBy(s => s));
            Assert.All(results, r => Assert.Equal(new[] { "sub-1", "sub-2" }, r.subjectResults.Select(s => s.subjectId).OrderBy(s => s)));
        }

        [Fact]
        public async Task AStudentIsMarkedFinished_OnlyWithEverySubjectFinished()
        {
            // Over both classes only stu-1 finishes both subjects; stu-2 and stu-3 finish one
            // each.
            string settingId = $"{(await _fx.SetRoundAsync("class-1", "class-2"))["setting"]["id"]}";
            _fx.Answer("stu-1", 2);
            _fx.Answer("stu-2", 1);
            _fx.Answer("stu-3", 1);

            var load = await _fx.PostAsync("/manage/load-evaluation-round", new { evaluationId = EvaluationId, shortCode = ShortCode, openCode = OpenCode, settingId }, _token);
            var view = await Post("view-evaluation-results", new { evaluationId = EvaluationId, shortCode = ShortCode, openCode = OpenCode, groupList = new[] { new { id = "class-2" } } });

            var finished = load["data"].AsArray().Where(s => (int)s["finished"] == 2).Select(s => $"{s["studentId"]}");
            Assert.Equal(new[] { "stu-1" }, finished);
            // No student in class-2 is finished, since stu-3 has only one of two subjects done.
            Assert.All(view["data"].AsArray(), s => Assert.NotEqual(2, (int)s["finished"]));
        }

        [Fact]
        public async Task OnlyFinishedAnswers_AreExportedAndCounted()
        {
            await _fx.SetRoundAsync("class-1");
            _fx.Answer("stu-1", 1);
            using (var db = _fx.OpenDb())
            {
                // stu-2 has answered a subject without finishing it
                var results = db.GetCollection<EvaluationStudentResult>();
                var result = results.FindOne(x => x.evaluationId == EvaluationId && x.studentId == "stu-2");
                // Answers are set without setting finished, so this subject must count as
                // unfinished.
                result.subjectResults.First().answers = new List<List<string>> { new() { "B" } };
                results.Update(result);
            }

            var export = await Post("export-evaluation-result", Codes);

            // Two students with two subjects each give four subject results; one is finished
            // (stu-1's first subject), leaving three unfinished.
            Assert.Equal((1, 3), ((int)export["finished"], (int)export["unfinished"]));
            Assert.Equal("stu-1", $"{export["dataList"].AsArray().Single()["studentId"]}");
            // The one finished answer has not been pushed yet.
            Assert.Equal(1, await UnpushCount());
        }

        [Fact]
        public async Task APushForOneClassOrOneStudent_SendsOnlyTheirs()
        {
            await _fx.SetRoundAsync("class-1", "class-2");
            foreach (var student in new[] { "stu-1", "stu-2", "stu-3" }) _fx.Answer(student, 1);

            // Only stu-3 answered in class-2, so one record is queued.
            Assert.Equal(1, (int)(await Push(new { groupId = "class-2" }))["data"]);
            Assert.True(await Poll.UntilAsync(() => _fx.Pushed(1, 0), 30), "class not pushed");
            Assert.Equal(1, (int)(await Push(new { studentId = "stu-2" }))["data"]);
            Assert.True(await Poll.UntilAsync(() => _fx.Pushed(2, 0), 30), "student not pushed");

            Assert.Equal(new[] { "stu-2", "stu-3" }, ReceivedStudents(UploadRoute));
            // stu-1's answer was covered by neither filter and stays unpushed.
            Assert.Equal(1, await UnpushCount());
        }

        [Fact]
        public async Task APushedRecord_IsSentAgainOnlyWithForce()
        {
            await _fx.SetRoundAsync("class-1");
            _fx.Answer("stu-1", 1, survey: true);
            await Push();
            Assert.True(await Poll.UntilAsync(() => _fx.Pushed(1, 1), 30), "not pushed");

            // A plain push finds nothing left to send; force queues both the subject and the
            // survey again.
            Assert.Equal(0, (int)(await Push())["data"]);
            Assert.Equal(2, (int)(await Push(new { force = "1" }))["data"]);

            Assert.True(await Poll.UntilAsync(() => _fx.Received(UploadRoute).Count == 2 && _fx.Received(ActivityRoute).Count == 2, 30));
        }

        [Fact]
        public async Task APushThatCannotReachTheCenter_LeavesTheRecordUnpushed()
        {
            await _fx.SetRoundAsync("class-1");
            _fx.Answer("stu-1", 1);
            await using var teacher = await SignalRProbe.ConnectAsync(_fx.Server.BaseUrl, "/signalr/notify", "exam_notify", "teacher-down");
            // Stopping the center makes every push attempt fail.
            _fx.Cloud.Stop();
            try
            {
                await Push();

                // after its third try the push service tells the teacher it failed
                Assert.True(await Poll.UntilAsync(() => teacher.Messages.Any(m => $"{m["content"]}".Contains("\"pushedCount\":3")), 40), "no final failure");
                // The last notice reports pushed 0, and no record in LiteDB is marked pushed.
                Assert.Equal(0, (int)JsonNode.Parse($"{teacher.Messages.Last()["content"]}")["pushed"]);
                Assert.True(_fx.Pushed(0, 0));
                Assert.Equal(1, await UnpushCount());
            }
            finally
            {
                // Restarts the center and waits for it, so later tests in the collection can reach
                // it.
                _fx.StartCloud();
                await _fx.Cloud.WaitReadyAsync("/", TimeSpan.FromSeconds(60));
            }
        }
    }
}
