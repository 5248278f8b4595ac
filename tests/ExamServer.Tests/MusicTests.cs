/*
 * End-to-end tests of the server's music features: recording upload and push, the proxied third
 * routes, and the song cache's check, download, pause and cleanup. MusicFixture writes four
 * evaluations, the song list and tiny WAV files into the cloud's data, and seeds a school and
 * teacher into LiteDB. All tests share one server, database and cache folder, so each uses its own
 * evaluation id and song group. Results are read from the workspace, the database and the requests
 * the cloud recorded.
 */
using System.Net;
using System.Net.Http.Json;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using ExamServer.Tests.Harness;
using IXRARIX.ExamLibrary.Models;
using IXRARIX.ExamServer.Controllers;
using IXRARIX.ExamServer.Helpers;
using IXRARIX.ExamServer.Models;
using IXRARIX.ExamServer.Services;
using LiteDB;
using Xunit;

namespace ExamServer.Tests
{
    /// <summary>
    /// A school, its teacher, four music evaluations on the center (each singing one song group)
    /// and the music service's song list with a few tiny song files.
    /// </summary>
    public class MusicFixture : ServerFixture
    {
        /// <summary>
        /// Evaluation g, counted from 1, is E-{name} with short code Sg and must sing song group g;
        /// E-pause, for example, is S4 and sings group 4.
        /// </summary>
        public static readonly string[] Evaluations = { "check", "download", "cache", "pause" };

        protected override void PrepareCloud(string dataDir)
        {
            Directory.CreateDirectory(Path.Combine(dataDir, "evaluations"));
            Directory.CreateDirectory(Path.Combine(dataDir, "music", "files"));
            for (int g = 1; g <= Evaluations.Length; g++)
            {
                var evaluation = new JsonObject
                {
                    ["id"] = "E-" + Evaluations[g - 1],
                    ["shortCode"] = "S" + g,
                    ["name"] = "Music " + g,
                    ["music"] = new JsonObject { ["taskId"] = "T1", ["mustSong"] = new JsonArray(new JsonObject { ["songId"] = $"{g}" }) }
                };
                File.WriteAllText(Path.Combine(dataDir, "evaluations", $"E-{Evaluations[g - 1]}.json"), evaluation.ToJsonString());
            }
            // Every song name has four characters, so each file is Wav(4): 52 bytes, a 44-byte
            // header and four 2-byte samples.
            foreach (var song in new[] { "g1-a", "g2-a", "g2-b", "g3-a", "g3-b" }.Concat(Enumerable.Range(1, 6).Select(i => $"g4-{i}")))
            {
                File.WriteAllBytes(Path.Combine(dataDir, "music", "files", song + ".wav"), MusicTests.Wav(song.Length));
            }
            WriteSongs(dataDir, true);
        }

        /// <summary>The song list, with or without group 3's second song.</summary>
        public static void WriteSongs(string dataDir, bool withG3b)
        {
            // Row builds one song-list entry: id 10+group, one course scored under that group, and
            // one resource per path with id group*100+i, so group 2's second song gets 201.
            JsonObject Row(int group, params string[] paths) => new JsonObject
            {
                ["id"] = 10 + group,
                ["name"] = "Exam " + group,
                ["status"] = 1,
                ["courses"] = new JsonArray(new JsonObject
                {
                    ["schoolBookLessonCourseId"] = 100 + group,
                    ["schoolBookName"] = "Book",
                    ["schoolBookLessonName"] = "Lesson " + group,
                    ["schoolBookScoreGroupId"] = group,
                    ["schoolBookScoreGroupName"] = "Group " + group,
                    ["resources"] = new JsonArray(paths.Select((p, i) => (JsonNode)new JsonObject { ["id"] = group * 100 + i, ["name"] = p, ["resoucrcesPath"] = p }).ToArray())
                })
            };
            // Group 4 holds six songs, each path carrying a delayMs=1500 query, and only E-pause
            // sings it.
            var rows = new JsonArray(
                Row(1, "/files/g1-a.wav"),
                Row(2, "/files/g2-a.wav", "/files/g2-b.wav"),
                withG3b ? Row(3, "/files/g3-a.wav", "/files/g3-b.wav") : Row(3, "/files/g3-a.wav"),
                Row(4, Enumerable.Range(1, 6).Select(i => $"/files/g4-{i}.wav?delayMs=1500").ToArray()));
            // Rewriting songs.json between checks is how a test makes the cloud drop a song from
            // the list.
            File.WriteAllText(Path.Combine(dataDir, "music", "songs.json"), rows.ToJsonString());
        }

        protected override void Seed(LiteDatabase db)
        {
            db.GetCollection<ExamSchool>().Insert(new ExamSchool { id = "SCH1", name = "School One" });
            // The teacher's token equals the default Token() that PostAsync sends with each
            // request.
            db.GetCollection<Teacher>().Insert(new Teacher { id = "teacher-1", name = "Teacher One", x_auth_token = Token() });
        }
    }

    public class MusicTests : IClassFixture<MusicFixture>
    {
        private readonly MusicFixture _fx;

        public MusicTests(MusicFixture fx) => _fx = fx;

        /// <summary>
        /// Tests touch only files named after their own group, since they all share this folder.
        /// </summary>
        private string CacheDir => Path.Combine(_fx.Workspace, "download", "music", "cache");

        // ---- the jobs ----

        [Fact]
        public async Task UploadFile_StoresTheRecordingItsJsonAndTheRecord()
        {
            var wav = Wav(100);
            // A file of the same name in the server's own folder is none of the upload's.
            string sameName = Path.Combine(_fx.ContentRoot, "rec-u.wav");
            File.WriteAllText(sameName, "not the upload");
            // Wav(100) is 244 bytes, 200 of them sample data.
            await UploadAsync("EU::T1::Q1", "rec-u.wav", wav);

            // The upload lands under upload/music/record/{first part of the answer id}, and its
            // answer JSON is named after thirdStudentId S1 from UploadAsync.
            Assert.True(File.Exists(sameName));
            Assert.Equal(wav, File.ReadAllBytes(Path.Combine(_fx.Workspace, "upload", "music", "record", "EU", "rec-u.wav")));
            var json = JsonNode.Parse(File.ReadAllText(Path.Combine(_fx.Workspace, "answer", "music", "record", "EU", "S1.json")));
            Assert.Equal("EU::T1::Q1", $"{json["thirdAnswerId"]}");
            // Upload alone leaves pushed at 1; the push tests expect 2 once the cloud accepts the
            // record and 3 when its file is gone.
            var record = Record("EU::T1::Q1");
            Assert.Equal(("EU", "T1", 1), (record.evaluationId, record.taskId, record.pushed));
        }

        [Fact]
        public async Task GetCacheFile_ServesACachedSong()
        {
            Directory.CreateDirectory(CacheDir);
            File.WriteAllBytes(Path.Combine(CacheDir, "served.wav"), Wav(10));
            // The cached file is fetched by name only, and must come back byte for byte.
            Assert.Equal(Wav(10), await _fx.Http.GetByteArrayAsync("/controller/framework/getCacheFile?name=served.wav"));
        }

        [Fact]
        public async Task TestDecrypt_DecryptsRewritesTheDomainAndClearsTheCacheAddress()
        {
            // The payload is encrypted with the controller's own key; the answer shows it
            // decrypted, with the host swapped for the server's IP and schoolLocalCacheIp emptied.
            string plain = "{\"data\":{\"url\":\"https://exam.evlaria.local/x\",\"schoolLocalCacheIp\":\"https://a\"}}";
            var answer = await SendAsync(HttpMethod.Post, "/api/v1/third/teamModel/testDecrypt", new { data = ThirdEncrypt(plain) });

            Assert.Equal(200, (int)answer["code"]);
            Assert.Equal($"https://{ServerIp()}/x", $"{answer["decryptedFormatted"]["data"]["url"]}");
            Assert.Equal("", $"{answer["decryptedFormatted"]["data"]["schoolLocalCacheIp"]}");
        }

        [Fact]
        public async Task GetTeamModelInfo_ProxiesAndRewritesTheLocalAddressInEncryptedAnswers()
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, "/api/v1/third/teamModel/getTeamModelInfo") { Content = JsonContent.Create(new { teamId = "TM1" }) };
            // With encrypt set to 1 the answer's data is ciphertext, so it is decrypted before the
            // rewritten fields are checked; the request echoed inside shows body and thirdToken
            // reached the cloud.
            request.Headers.Add("encrypt", "1");
            request.Headers.Add("thirdToken", "tok-1");
            var answer = JsonNode.Parse(await (await _fx.Http.SendAsync(request)).Content.ReadAsStringAsync());

            var data = JsonNode.Parse(ThirdDecrypt($"{answer["data"]}"))["data"];
            Assert.Equal($"https://{ServerIp()}/musicplay/", $"{data["musicUrl"]}");
            Assert.Equal("", $"{data["schoolLocalCacheIp"]}");
            Assert.Contains("TM1", $"{data["request"]["body"]}");
            Assert.Equal("tok-1", $"{data["request"]["headers"]["thirdToken"]}");
        }

        [Fact]
        public async Task ThirdRoutes_ProxyQueryBodyAndForwardedHeaders()
        {
            // SendAsync adds thirdToken tok-2 and clientType 1; each answer is the cloud's echo,
            // so query, method, body and those headers are checked as they arrived there.
            var detail = await SendAsync(HttpMethod.Get, "/api/v1/third/music/question/detail?questionId=Q7", null);
            Assert.Equal("?questionId=Q7", $"{detail["data"]["query"]}");
            Assert.Equal("tok-2", $"{detail["data"]["headers"]["thirdToken"]}");

            var save = await SendAsync(HttpMethod.Put, "/api/v1/third/music/question/answer/student/thirdSaveAnswer", new { answer = "A1" });
            Assert.Equal(("PUT", "A1"), ($"{save["data"]["method"]}", $"{JsonNode.Parse($"{save["data"]["body"]}")["answer"]}"));

            var sts = await SendAsync(HttpMethod.Get, "/api/v1/third/oss/auth/sts?kind=record", null);
            Assert.Equal(("?kind=record", "1"), ($"{sts["data"]["query"]}", $"{sts["data"]["headers"]["clientType"]}"));
        }

        [Fact]
        public async Task PushAllMusicAi_StoresTheFileSubmitsTheRecordMarksItPushedAndSyncsTheCenter()
        {
            var wav = Wav(200);
            // A name with non-ASCII characters, a space and a plus must pass the form, the
            // encryption and the submission unchanged.
            await UploadAsync("EP::T1::Q1", "rec-p.wav", wav, "学生 一+二");
            var pushed = await _fx.PostAsync("/music-ai-manage/push-all-music-ai", new { evaluationId = "EP" });
            // Push-all answers with one entry for EP's single record while pushing goes on in the
            // background, hence the polling below.
            Assert.Single(pushed["data"].AsArray());

            // pushed 2 needs the stand-in's {success:1}, which it computes from the AES-decrypted record.
            Assert.True(await Poll.UntilAsync(() => Record("EP::T1::Q1").pushed == 2), "record not pushed");
            Assert.Equal("学生 一+二", $"{Submitted().Single(r => $"{r["thirdAnswerId"]}" == "EP::T1::Q1")["thirdStudentName"]}");
            // The recording reaches the cloud's OSS folder under exam/record, and the record keeps
            // a URL ending at that path.
            Assert.Equal(wav, File.ReadAllBytes(Path.Combine(_fx.CloudData, "oss", "exam-records", "exam", "record", "rec-p.wav")));
            Assert.EndsWith("/oss/exam/record/rec-p.wav", Record("EP::T1::Q1").ossUrl);
            // The center receives the record again once pushed reaches 2.
            Assert.True(await Poll.UntilAsync(() => CenterPushes("EP::T1::Q1").Any(r => (int)r["pushed"] == 2)), "center not synced");
        }

        [Fact]
        public async Task CheckMusicAi_SetsTheCacheAddressAndListsTheCloudSongsToDownload()
        {
            // Check-evaluation comes first; check-music-ai then compares group 1's one song with
            // the cache, giving 1 added and 0 invalid.
            await CheckEvaluationAsync("E-check", "S1");
            var check = await _fx.PostAsync("/music-ai-manage/check-music-ai", new { evaluationId = "E-check", shortCode = "S1" });

            Assert.Equal((200, 1, 0), ((int)check["code"], (int)check["cachedAdded"], (int)check["cachedInvalid"]));
            Assert.Equal("tokenAdded:SCH1:E-check", $"{check["tokenAdded"]}");
            // The server encrypts these request bodies with AESHelper, so they are decrypted
            // before comparing.
            var sent = _fx.Received("api/v1/musicLocalCache/thirdLocalCacheConfig").Select(r => AESHelper.Decrypt($"{r["body"]}")).ToList();
            Assert.Contains("{\"localCacheIp\":\"https://exam.evlaria.local:5000\"}", sent);
            Assert.Contains("{\"download\":\"1\"}", sent);
            Assert.True(File.Exists(Path.Combine(_fx.Workspace, "download", "music", "cache.json")));
        }

        [Fact]
        public async Task DownloadMusicCache_DownloadsTheMissingSongsIntoTheWorkspace()
        {
            // The probe connects as download_music with the deviceId the download passes, before
            // the download starts, so none of its progress messages is missed.
            await using var device = await SignalRProbe.ConnectAsync(_fx.Server.BaseUrl, "/signalr/exam", "download_music", "dev-1");
            // What an earlier, larger download left at a song's place is replaced whole.
            Directory.CreateDirectory(CacheDir);
            // At 4096 bytes this leftover is far longer than the 52-byte song, so any of it left
            // behind fails the byte comparison below.
            File.WriteAllBytes(Path.Combine(CacheDir, "g2-b.wav"), new byte[4096]);
            var download = await CheckAndDownloadAsync("E-download", "S2");

            Assert.Equal((2, 0), ((int)download["downloadCount"], (int)download["downloadErrorCount"]));
            Assert.True(await Poll.UntilAsync(() => device.Messages.Any(m => (int)m["finish"] == 1)), "no progress reached the device");
            // Two songs give two messages ending in the success text, besides the one carrying
            // finish 1.
            Assert.Equal(2, device.Messages.Count(m => $"{m["content"]}".EndsWith("文件下载成功。")));
            Assert.Equal(File.ReadAllBytes(Path.Combine(_fx.CloudData, "music", "files", "g2-b.wav")), File.ReadAllBytes(Path.Combine(CacheDir, "g2-b.wav")));
            using var db = _fx.OpenDb();
            // Both cache rows of E-download end at status 2 after the download.
            Assert.Equal(new[] { 2, 2 }, db.GetCollection<MusicAICache>().Find(c => c.evaluationId == "E-download").Select(c => c.status));
        }

        [Fact]
        public async Task PauseMusicCache_StopsADownload_AndTheNextRunFetchesTheRest()
        {
            // The pause must carry the same token as the download it stops, under an id no other
            // test uses.
            string pauser = ServerFixture.Token(id: "pauser");
            await CheckEvaluationAsync("E-pause", "S4");
            var check = await _fx.PostAsync("/music-ai-manage/check-music-ai", new { evaluationId = "E-pause", shortCode = "S4" });
            // Not awaited yet: the download runs while the poll below keeps asking to pause until
            // the server answers 200 or ten seconds pass.
            var download = _fx.PostAsync("/music-ai-manage/download-music-cache",
                new { evaluationId = "E-pause", shortCode = "S4", tokenAdded = $"{check["tokenAdded"]}", deviceId = "dev-1" }, pauser);

            Assert.True(await Poll.UntilAsync(() => Pause(pauser) == HttpStatusCode.OK, 10), "no download to pause");
            var result = await download;
            // Paused before the sixth song, so at most five are counted, fetched or failed, and
            // fewer than six g4 files exist.
            Assert.InRange((int)result["downloadCount"] + (int)result["downloadErrorCount"], 0, 5);
            int written = Directory.GetFiles(CacheDir, "g4-*").Length;
            Assert.True(written < 6);

            check = await _fx.PostAsync("/music-ai-manage/check-music-ai", new { evaluationId = "E-pause", shortCode = "S4" });
            // The next check adds only songs not yet cached: with 2 written it adds 4, and the
            // second download fetches exactly those to reach six.
            Assert.Equal(6 - written, (int)check["cachedAdded"]);
            var again = await _fx.PostAsync("/music-ai-manage/download-music-cache",
                new { evaluationId = "E-pause", shortCode = "S4", tokenAdded = $"{check["tokenAdded"]}", deviceId = "dev-1" }, pauser);
            Assert.Equal((6 - written, 0), ((int)again["downloadCount"], (int)again["downloadErrorCount"]));
            Assert.Equal(6, Directory.GetFiles(CacheDir, "g4-*").Length);
        }

        // ---- the rules they rest on ----

        [Fact]
        public async Task SongCache_KeepsACurrentSongAndRemovesOneTheCloudDropped()
        {
            // Group 3's two songs are both fetched on this first run.
            var first = await CheckAndDownloadAsync("E-cache", "S3");
            Assert.Equal(2, (int)first["downloadCount"]);
            // Marker text in g3-a shows later whether the cleanup run left a current song alone
            // instead of fetching it again.
            File.WriteAllText(Path.Combine(CacheDir, "g3-a.wav"), "kept");

            // Without g3-b in the cloud's list the cache holds one valid song, with none to add
            // and one invalid.
            MusicFixture.WriteSongs(_fx.CloudData, false);
            var check = await _fx.PostAsync("/music-ai-manage/check-music-ai", new { evaluationId = "E-cache", shortCode = "S3" });
            Assert.Equal((0, 1, 1), ((int)check["cachedAdded"], (int)check["cachedInvalid"], (int)check["cachedCount"]));
            var second = await _fx.PostAsync("/music-ai-manage/download-music-cache",
                new { evaluationId = "E-cache", shortCode = "S3", tokenAdded = $"{check["tokenAdded"]}", tokenInvalid = $"{check["tokenInvalid"]}", deviceId = "dev-1" });

            // The run deletes g3-b and, having nothing to add, reports downloadCount -1.
            Assert.Equal((1, -1), ((int)second["deleteCount"], (int)second["downloadCount"]));
            Assert.Equal("kept", File.ReadAllText(Path.Combine(CacheDir, "g3-a.wav")));
            Assert.False(File.Exists(Path.Combine(CacheDir, "g3-b.wav")));
            using var db = _fx.OpenDb();
            // Only g3-a remains as a cache row of E-cache.
            Assert.Equal(new[] { "g3-a.wav" }, db.GetCollection<MusicAICache>().Find(c => c.evaluationId == "E-cache").Select(c => c.name));
        }

        [Fact]
        public async Task Push_ARecordingWhoseFileIsMissing_IsMarkedSoAndNotSubmitted()
        {
            await UploadAsync("EM::T1::Q1", "rec-m.wav", Wav(20));
            // Deleting the stored upload leaves a record whose file the push cannot find.
            File.Delete(Path.Combine(_fx.Workspace, "upload", "music", "record", "EM", "rec-m.wav"));
            await _fx.PostAsync("/music-ai-manage/push-all-music-ai", new { evaluationId = "EM" });

            // The record ends at pushed 3 and never appears among the submissions the cloud
            // received.
            Assert.True(await Poll.UntilAsync(() => Record("EM::T1::Q1").pushed == 3), "record not marked missing");
            Assert.DoesNotContain(Submitted(), r => $"{r["thirdAnswerId"]}" == "EM::T1::Q1");
        }

        [Fact]
        public async Task UploadFile_WithAMalformedAnswerId_StoresNothing()
        {
            // EX::T1 lacks the question part; the server still answers 200, as UploadAsync
            // asserts, but writes no record and no folders.
            await UploadAsync("EX::T1", "rec-x.wav", Wav(20));

            Assert.Null(Record("EX::T1"));
            Assert.False(Directory.Exists(Path.Combine(_fx.Workspace, "upload", "music", "record", "EX")));
            Assert.False(Directory.Exists(Path.Combine(_fx.Workspace, "answer", "music", "record", "EX")));
        }

        // ---- helpers ----

        public static byte[] Wav(int samples)
        {
            // Builds a 16 kHz mono 16-bit PCM WAV: a 44-byte header whose RIFF size is 36 plus the
            // data bytes, then samples i*97 cut to 16 bits.
            var stream = new MemoryStream();
            var w = new BinaryWriter(stream);
            w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + samples * 2); w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            // Byte rate 32000 is 16000 samples a second times 2 bytes; block align 2 is one 16-bit
            // mono sample.
            w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(16000); w.Write(32000); w.Write((short)2); w.Write((short)16);
            w.Write(Encoding.ASCII.GetBytes("data")); w.Write(samples * 2);
            for (int i = 0; i < samples; i++) w.Write((short)(i * 97));
            return stream.ToArray();
        }

        private async Task UploadAsync(string answerId, string fileName, byte[] wav, string studentName = "Student One")
        {
            // Both id and thirdAnswerId carry the answer id; the file part is named file and
            // carries fileName.
            var form = new MultipartFormDataContent();
            foreach (var (key, value) in new Dictionary<string, string>
            {
                ["fileName"] = fileName, ["musicQuestionId"] = "MQ1", ["thirdAnswerId"] = answerId, ["thirdStudentName"] = studentName,
                ["thirdSchoolId"] = "SCH1", ["thirdStudentId"] = "S1", ["schoolUniCode"] = "U1", ["questionItemId"] = "QI1", ["id"] = answerId
            })
            {
                form.Add(new StringContent(value), key);
            }
            form.Add(new ByteArrayContent(wav), "file", fileName);
            var response = await _fx.Http.PostAsync("/controller/framework/uploadFile", form);
            // Only the status is asserted, since even an upload with a malformed id answers 200.
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        }

        private MusicAiRecord Record(string id)
        {
            using var db = _fx.OpenDb();
            // Records are keyed by the answer id; FindById yields null when none exists, as the
            // malformed-id test expects.
            return db.GetCollection<MusicAiRecord>().FindById(id);
        }

        /// <summary>
        /// The cloud stores each body as a JSON string, parsed a second time to reach data.id.
        /// </summary>
        private IEnumerable<JsonNode> CenterPushes(string id) =>
            _fx.Received("evaluation-sync/push-music").Select(r => JsonNode.Parse($"{r["body"]}")["data"]).Where(d => $"{d["id"]}" == id);

        /// <summary>
        /// Submissions arrive encrypted with the server's AESHelper, so each body is decrypted
        /// before parsing.
        /// </summary>
        private List<JsonNode> Submitted() =>
            _fx.Received("api/v1/musicLocalCache/submitSchoolCachedAudio").Select(r => JsonNode.Parse(AESHelper.Decrypt($"{r["body"]}"))).ToList();

        private async Task CheckEvaluationAsync(string evaluationId, string shortCode)
        {
            // Every music check in these tests is preceded by this call with checkCenter set to 1.
            await _fx.PostAsync("/manage/check-evaluation", new { evaluationId, shortCode, checkCenter = "1" });
        }

        private async Task<JsonNode> CheckAndDownloadAsync(string evaluationId, string shortCode)
        {
            await CheckEvaluationAsync(evaluationId, shortCode);
            var check = await _fx.PostAsync("/music-ai-manage/check-music-ai", new { evaluationId, shortCode });
            Assert.Equal(200, (int)check["code"]);
            // A tokenInvalid absent from the check's answer interpolates to an empty string.
            return await _fx.PostAsync("/music-ai-manage/download-music-cache",
                new { evaluationId, shortCode, tokenAdded = $"{check["tokenAdded"]}", tokenInvalid = $"{check["tokenInvalid"]}", deviceId = "dev-1" });
        }

        private HttpStatusCode Pause(string token)
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, "/music-ai-manage/pause-music-cache");
            request.Headers.Add("X-Auth-AuthToken", token);
            // Synchronous Send, because Poll.UntilAsync takes a plain Func<bool>.
            return _fx.Http.Send(request).StatusCode;
        }

        private async Task<JsonNode> SendAsync(HttpMethod method, string path, object body)
        {
            // GET calls pass a null body, so no content is sent.
            using var request = new HttpRequestMessage(method, path) { Content = body == null ? null : JsonContent.Create(body) };
            request.Headers.Add("thirdToken", "tok-2");
            request.Headers.Add("clientType", "1");
            var response = await _fx.Http.SendAsync(request);
            string text = await response.Content.ReadAsStringAsync();
            Assert.True(response.IsSuccessStatusCode, $"{path}: {(int)response.StatusCode} {text}");
            return JsonNode.Parse(text);
        }

        /// <summary>
        /// The fixture copies no start.json into wwwroot, so the ip read here is the one the server
        /// wrote.
        /// </summary>
        private string ServerIp() => $"{JsonNode.Parse(File.ReadAllText(Path.Combine(_fx.ContentRoot, "wwwroot", "start.json")))["ip"]}";

        // The proxy controller's own key and IV, for the /third/... answers it rewrites.
        private static Aes ThirdAes()
        {
            // The key and IV are private constants of MusicAIController, read by reflection; their
            // UTF-8 bytes must be 16, 24 or 32 long for the key and 16 for the IV, or setting them
            // throws.
            string Const(string name) => (string)typeof(MusicAIController).GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetRawConstantValue();
            var aes = Aes.Create();
            aes.Key = Encoding.UTF8.GetBytes(Const("AES_KEY"));
            aes.IV = Encoding.UTF8.GetBytes(Const("AES_IV"));
            return aes;
        }

        private static string ThirdEncrypt(string plain)
        {
            using var aes = ThirdAes();
            // CBC with the constant IV and the default PKCS7 padding, then Base64; ThirdDecrypt
            // reverses the same steps.
            return Convert.ToBase64String(aes.EncryptCbc(Encoding.UTF8.GetBytes(plain), aes.IV));
        }

        private static string ThirdDecrypt(string cipher)
        {
            using var aes = ThirdAes();
            return Encoding.UTF8.GetString(aes.DecryptCbc(Convert.FromBase64String(cipher), aes.IV));
        }
    }
}
