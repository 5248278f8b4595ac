/*
 * Drives the speech/ endpoints of a running server over HTTP and checks the warm-up through the
 * server log. SpeechTests uses a fixture that adds an 8000-sample test.wav and a tiny punctuation
 * model, which knows only "samples" and "seconds", to the workspace. SpeechWithoutModelsTests uses
 * the plain fixture without them. Every test writes silent 16 kHz WAV files whose sample count
 * fixes the expected text, e.g. 4000 samples give "samples 4000 seconds 0.25". PostAsync returns
 * the status with the parsed JSON body, and UploadAsync builds the multipart form for
 * recognize-stream on top of it.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using ExamServer.Tests.Harness;
using NAudio.Wave;
using Xunit;

namespace ExamServer.Tests.Speech
{
    /// <summary>
    /// The speech/ endpoints and the warm-up through the running server, with the stand-in
    /// recognizer, a test.wav and a tiny punctuation model in the workspace.
    /// </summary>
    public class SpeechTests : IClassFixture<SpeechTests.Fixture>
    {
        /// <summary>
        /// Same server fixture with extra files from PrepareWorkspace; test.wav holds 8000 samples,
        /// so the warm-up text carries 8000 and 0.50 seconds.
        /// </summary>
        public class Fixture : ServerFixture
        {
            protected override void PrepareWorkspace(string workspace)
            {
                WriteWav(Path.Combine(workspace, "models", "SenseVoice", "test.wav"), 8000);
                // Only three tokens are known: "samples" and "seconds" map to "_", which adds no
                // mark, and every other word falls to <unk> and gets "，".
                TinyPuncModel.Write(Path.Combine(workspace, "models", "AliCTTransformerPunc"), TinyPuncModel.PuncList,
                    ("<unk>", "，"), ("samples", "_"), ("seconds", "_"));
            }
        }

        private readonly ServerFixture _fx;

        public SpeechTests(Fixture fx) => _fx = fx;

        /// <summary>A WAV file of 16 kHz 16-bit mono silence with the given number of samples.</summary>
        public static byte[] WriteWav(string path, int samples)
        {
            // WaveFileWriter needs the folder to exist; this also creates nested folders such as
            // upload/di.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // 16-bit mono is two bytes per sample, hence samples * 2 zero bytes: 4000 samples make
            // 8000 bytes, 0.25 s at 16 kHz.
            using (var writer = new WaveFileWriter(path, new WaveFormat(16000, 16, 1)))
                writer.Write(new byte[samples * 2], 0, samples * 2);
            // Returns the whole file with its header, so a test can upload it and compare the
            // saved copy byte for byte.
            return File.ReadAllBytes(path);
        }

        private async Task<(HttpStatusCode, JsonNode)> PostAsync(string route, HttpContent content)
        {
            using var response = await _fx.Http.PostAsync(route, content);
            string text = await response.Content.ReadAsStringAsync();
            // An empty body yields null instead of a parse error, so calls that only check the
            // status work on bodiless replies.
            return (response.StatusCode, text.Length > 0 ? JsonNode.Parse(text) : null);
        }

        private Task<(HttpStatusCode, JsonNode)> UploadAsync(byte[] wav, string path = null, bool? usePunctuation = null)
        {
            var form = new MultipartFormDataContent { { new ByteArrayContent(wav), "file", "speech.wav" } };
            if (path != null) form.Add(new StringContent(path), "path");
            // bool.ToString gives "True" or "False", lowered here; a null argument leaves the
            // field out of the form.
            if (usePunctuation != null) form.Add(new StringContent(usePunctuation.ToString().ToLowerInvariant()), "usePunctuation");
            return PostAsync("/speech/recognize-stream", form);
        }

        [Fact]
        public async Task RecognizeDi_RecognizesAFileOrAFolderOfWavFiles_AndRejectsAnyOtherPath()
        {
            string folder = Path.Combine(_fx.Workspace, "upload", "di");
            WriteWav(Path.Combine(folder, "one.wav"), 4000);
            WriteWav(Path.Combine(folder, "two.wav"), 8000);

            var (status, file) = await PostAsync("/speech/recognize-di", JsonContent.Create(new { wavFilePath = Path.Combine(folder, "one.wav") }));
            Assert.Equal(HttpStatusCode.OK, status);
            // 4000 samples at 16 kHz are 0.25 s; this route returns the recognizer text with its
            // tags still in front.
            Assert.Equal("<|en|><|NEUTRAL|><|Speech|><|woitn|>samples 4000 seconds 0.25", $"{file["results"][0]}");
            Assert.Equal(250, (double)file["total_duration_ms"]);
            Assert.True((double)file["rtf"] >= 0 && (double)file["elapsed_ms"] >= 0);

            var (_, all) = await PostAsync("/speech/recognize-di", JsonContent.Create(new { wavFilePath = folder }));
            // A folder comes back as one result: 4000 + 8000 samples give 12000 and 0.75 s, and
            // EndsWith ignores the leading tags.
            Assert.EndsWith("samples 12000 seconds 0.75", $"{all["results"][0]}");
            Assert.Equal(750, (double)all["total_duration_ms"]);

            var (bad, _) = await PostAsync("/speech/recognize-di", JsonContent.Create(new { wavFilePath = Path.Combine(folder, "none") }));
            // A path that is neither a file nor a folder gets 400.
            Assert.Equal(HttpStatusCode.BadRequest, bad);

            // A path relative to the workspace is read; a file outside the workspace is not.
            var (relative, _) = await PostAsync("/speech/recognize-di", JsonContent.Create(new { wavFilePath = "upload/di/one.wav" }));
            Assert.Equal(HttpStatusCode.OK, relative);
            // _fx.Dir lies outside the workspace, so an existing WAV there is still refused.
            string outside = Path.Combine(_fx.Dir, "outside.wav");
            WriteWav(outside, 4000);
            var (refused, _) = await PostAsync("/speech/recognize-di", JsonContent.Create(new { wavFilePath = outside }));
            Assert.Equal(HttpStatusCode.BadRequest, refused);
        }

        [Fact]
        public async Task RecognizeConcurrentTest_RunsTheRequestedNumberOfRecognitions()
        {
            string wav = Path.Combine(_fx.Workspace, "upload", "concurrent.wav");
            WriteWav(wav, 4000);

            var (status, body) = await PostAsync("/speech/recognize-concurrent-test", JsonContent.Create(new { wavFilePath = wav, concurrentCount = 4 }));

            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Equal(4, (int)body["total_tasks"]);
            var results = body["results"].AsArray();
            // Task ids are sorted first, as the tasks may finish in any order; 4 tasks must give
            // ids 1 to 4.
            Assert.Equal(new[] { 1, 2, 3, 4 }, results.Select(r => (int)r["taskId"]).Order());
            Assert.All(results, r => Assert.EndsWith("samples 4000 seconds 0.25", $"{r["result"][0]}"));

            string outside = Path.Combine(_fx.Dir, "concurrent.wav");
            WriteWav(outside, 4000);
            var (refused, _) = await PostAsync("/speech/recognize-concurrent-test", JsonContent.Create(new { wavFilePath = outside, concurrentCount = 1 }));
            Assert.Equal(HttpStatusCode.BadRequest, refused);
        }

        [Fact]
        public async Task RecognizeStream_StripsTheTags_PunctuatesWithTheModel_AndSavesTheUpload()
        {
            // Written outside the workspace only to get the bytes; it is sent as an upload, not
            // read by path.
            byte[] wav = WriteWav(Path.Combine(_fx.Dir, "upload.wav"), 4000);

            // The relative save path lands under the workspace, as the ReadAllBytes check below
            // shows.
            var (status, body) = await UploadAsync(wav, "upload/speech/saved.wav");

            Assert.Equal(HttpStatusCode.OK, status);
            // "4000" and "0.25" are not in the tokens file: <unk>, whose class is "，".
            Assert.Equal("samples 4000， seconds 0.25，", $"{body["text"]}");
            Assert.True((bool)body["fileSaved"]);
            Assert.Equal(wav, File.ReadAllBytes(Path.Combine(_fx.Workspace, "upload", "speech", "saved.wav")));

            // A save path outside the workspace is not written; the text still comes back.
            string outside = Path.Combine(_fx.Dir, "saved-outside.wav");
            var (kept, refused) = await UploadAsync(wav, outside);
            Assert.Equal(HttpStatusCode.OK, kept);
            Assert.False((bool)refused["fileSaved"]);
            Assert.False(File.Exists(outside));
        }

        [Fact]
        public async Task RecognizeStream_EmptyUploadIs400_AndWithoutPunctuationTheTextIsBare()
        {
            var (empty, _) = await UploadAsync(Array.Empty<byte>());
            Assert.Equal(HttpStatusCode.BadRequest, empty);

            // No save path is sent, so fileSaved is false; with punctuation off the tags are still
            // stripped.
            var (status, body) = await UploadAsync(WriteWav(Path.Combine(_fx.Dir, "bare.wav"), 4000), usePunctuation: false);
            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Equal("samples 4000 seconds 0.25", $"{body["text"]}");
            Assert.False((bool)body["fileSaved"]);
        }

        [Fact]
        public async Task Warmup_RecognizesTestWavAndPunctuatesOnceAfterStart()
        {
            // Polls the server log for up to 60 seconds and shows the whole log on failure.
            Assert.True(await Poll.UntilAsync(() => _fx.ServerLog.Contains("模型预热完成"), 60), _fx.ServerLog);

            // The warm-up hands the recognizer's text on with its tags; the tagged first word is unknown.
            string log = _fx.ServerLog;
            // Trace: 8000 samples are 0.50 s; the tagged first word, "8000" and "0.50" are unknown
            // and get "，", while "seconds" gets "_" and nothing.
            Assert.True(log.Contains("结果：<|en|><|NEUTRAL|><|Speech|><|woitn|>samples， 8000， seconds 0.50，"), log);
        }
    }

    /// <summary>
    /// A start with neither test.wav nor a punctuation model in the workspace.
    /// </summary>
    public class SpeechWithoutModelsTests : IClassFixture<ServerFixture>
    {
        private readonly ServerFixture _fx;

        public SpeechWithoutModelsTests(ServerFixture fx) => _fx = fx;

        [Fact]
        public async Task RecognizeStream_ReturnsUnpunctuatedText_AndWarmupIsSkipped()
        {
            // Plain ServerFixture: the workspace has neither test.wav nor a punctuation model, so
            // asking for punctuation still gives bare text.
            byte[] wav = SpeechTests.WriteWav(Path.Combine(_fx.Dir, "upload.wav"), 4000);
            var form = new MultipartFormDataContent { { new ByteArrayContent(wav), "file", "speech.wav" }, { new StringContent("true"), "usePunctuation" } };

            using var response = await _fx.Http.PostAsync("/speech/recognize-stream", form);

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal("samples 4000 seconds 0.25", $"{JsonNode.Parse(await response.Content.ReadAsStringAsync())["text"]}");
            // Waits up to 60 seconds for the skip line, then checks that the completion line never
            // appeared.
            Assert.True(await Poll.UntilAsync(() => _fx.ServerLog.Contains("跳过模型预热"), 60), _fx.ServerLog);
            Assert.DoesNotContain("模型预热完成", _fx.ServerLog);
        }
    }
}
