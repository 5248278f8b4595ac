using System.Text.Json.Nodes;
using ExamServer.Tests.Harness;
using IXRARIX.ExamLibrary.Models;
using IXRARIX.ExamServer.Models;
using LiteDB;

namespace ExamServer.Tests
{
    /// <summary>
    /// The server and the stand-in with one evaluation at the center (Data/Package: its record in
    /// evaluations/, its package and paper files in blob/{school}/), and the school and teacher that
    /// sign-in would have stored. DownloadAsync brings the package onto the server as a teacher would.
    /// </summary>
    public class PackageFixture : ServerFixture
    {
        public const string EvaluationId = "eval-pkg-1";
        public const string ShortCode = "246810";
        public const string OpenCode = "open-1357";
        public const string BlobHash = "bh-1";
        public const string SchoolId = "school-1";
        public const string TeacherId = "teacher-1";
        public const string TeacherCenterToken = "center-token-of-teacher-1";
        public const string DeviceId = "device-1";

        public string PackagePath => Path.Combine(Workspace, "download", "package", EvaluationId);
        public string ZipPath => Path.Combine(Workspace, "download", "zip", $"{EvaluationId}-{BlobHash}.zip");

        protected override void PrepareCloud(string dataDir) => CopyFolder(Repo.TestData("Package"), dataDir, "*");

        protected override void Seed(LiteDatabase db)
        {
            db.GetCollection<ExamSchool>().Upsert(new ExamSchool { id = SchoolId, name = "School One" });
            db.GetCollection<Teacher>().Upsert(new Teacher { id = TeacherId, name = "Teacher One", x_auth_token = TeacherCenterToken });
        }

        /// <summary>check-evaluation with the center, then download-package; the download's answer.</summary>
        public async Task<JsonNode> DownloadAsync()
        {
            await PostAsync("/manage/check-evaluation", new { shortCode = ShortCode, evaluationId = EvaluationId, checkCenter = "1" });
            return await PostAsync("/manage/download-package", new { evaluationId = EvaluationId, shortCode = ShortCode, deviceId = DeviceId });
        }
    }
}
