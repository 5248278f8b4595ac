using System.Text.Json.Nodes;
using ExamServer.Tests.Harness;
using IXRARIX.ExamServer.DI;
using IXRARIX.ExamServer.Models;
using LiteDB;
using Xunit;

namespace ExamServer.Tests
{
    /// <summary>
    /// The package fixture with a second subject in the center's evaluation record, so that papers
    /// and completion are per subject. SetRoundAsync starts a round from scratch for the classes
    /// given; Answer writes what a student's client would save.
    /// </summary>
    public class RoundFixture : PackageFixture
    {
        public const string Subject2 = "sub-2";
        public const string UploadRoute = "common/exam/upsert-new-record";
        public const string ActivityRoute = "student/submit-activity-result";

        protected override void PrepareCloud(string dataDir)
        {
            base.PrepareCloud(dataDir);
            string record = Path.Combine(dataDir, "evaluations", EvaluationId + ".json");
            var evaluation = JsonNode.Parse(File.ReadAllText(record));
            evaluation["subjects"].AsArray().Add(new JsonObject
            {
                ["examId"] = "ex-2", ["examName"] = "Art", ["subjectId"] = Subject2, ["subjectName"] = "Art",
                ["papers"] = new JsonArray(new JsonObject { ["paperId"] = "paper-2", ["paperName"] = "Paper B", ["questionCount"] = 1 })
            });
            File.WriteAllText(record, evaluation.ToJsonString());
        }

        /// <summary>
        /// Removes the evaluation's papers, results and push records and what the stand-in received,
        /// brings the package onto the server if it is not there, and sets a round for the classes.
        /// </summary>
        public async Task<JsonNode> SetRoundAsync(params string[] classIds)
        {
            using (var db = OpenDb())
            {
                db.GetCollection<EvaluationStudentPaper>().DeleteMany(x => x.evaluationId == EvaluationId);
                db.GetCollection<EvaluationStudentResult>().DeleteMany(x => x.evaluationId == EvaluationId);
                db.GetCollection<SubjectPushData>().DeleteMany(x => x.evaluationId == EvaluationId);
                db.GetCollection<ActivityPushData>().DeleteMany(x => x.evaluationId == EvaluationId);
            }
            foreach (var route in new[] { UploadRoute, ActivityRoute })
            {
                string folder = Path.Combine(CloudData, "received", route);
                if (Directory.Exists(folder)) Directory.Delete(folder, true);
            }
            if (!File.Exists(Path.Combine(PackagePath, "data", "groupList.json")))
            {
                await DownloadAsync();
            }
            var round = await PostAsync("/manage/setting-evaluation-round", new
            {
                evaluationId = EvaluationId, shortCode = ShortCode, openCode = OpenCode, activate = 1,
                groupList = classIds.Select(id => new { id }).ToArray()
            });
            Assert.True(200 == (int)round["code"], round.ToJsonString());
            return round;
        }

        /// <summary>
        /// The student's client saved answers: the first `subjects` subjects (in subject order)
        /// finished, and optionally the survey and the music task.
        /// </summary>
        public void Answer(string studentId, int subjects, bool survey = false, bool music = false)
        {
            using var db = OpenDb();
            var results = db.GetCollection<EvaluationStudentResult>();
            var result = results.FindOne(x => x.evaluationId == EvaluationId && x.studentId == studentId);
            foreach (var subject in result.subjectResults.OrderBy(s => s.subjectId).Take(subjects))
            {
                subject.finished = 1;
                subject.answers = new List<List<string>> { new() { "A" }, new() { studentId } };
                subject.submitTime = 1700000100000;
                subject.costTime = 60;
            }
            if (survey)
            {
                result.activityResults.Add(new ExtendActivityResult
                {
                    id = "survey-" + studentId, evaluationId = EvaluationId, activityId = "act-1", originalId = "act-1", type = "survey", finished = 1,
                    papers = new List<ActivityPaper> { new() { paperId = "ap-1", items = new List<PaperItemResult> { new() { itemId = "i1", answer = new List<string> { "like" } } } } }
                });
            }
            if (music)
            {
                result.musicAIResult = new EvaluationMusicAIResult { id = "music-" + studentId, taskId = "task-1", questionId = "q-1", finished = 1 };
            }
            results.Update(result);
        }

        /// <summary>Subject and activity records of these students, all marked pushed in LiteDB.</summary>
        public bool Pushed(int subjects, int activities)
        {
            using var db = OpenDb();
            return db.GetCollection<SubjectPushData>().Count(x => x.evaluationId == EvaluationId && x.pushed == 2) == subjects
                && db.GetCollection<ActivityPushData>().Count(x => x.evaluationId == EvaluationId && x.pushed == 2) == activities;
        }
    }

    [CollectionDefinition("rounds")]
    public class RoundCollection : ICollectionFixture<RoundFixture>
    {
    }
}
