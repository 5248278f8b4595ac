/*
 * Checks what a started server exposes through a shared ServerFixture: the index page, the
 * start.json it writes with its IPv4 address, the device record in the database and its single
 * register-device call, and the student script zip carrying that address. It also checks files
 * served from upload/, the check and echo routes, and the token checks on a manage route.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using ExamServer.Tests.Harness;
using IXRARIX.ExamLibrary.Models;
using Xunit;

namespace ExamServer.Tests
{
    /// <summary>
    /// One ServerFixture instance is shared by all three tests of this class.
    /// </summary>
    public class StartTests : IClassFixture<ServerFixture>
    {
        private readonly ServerFixture _fx;

        public StartTests(ServerFixture fx) => _fx = fx;

        [Fact]
        public async Task Start_ServesIndexWritesStartJsonStoresDeviceRegistersAndZipsStudentScripts()
        {
            Assert.Contains("Exam Server", await _fx.Http.GetStringAsync("/"));

            var start = JsonNode.Parse(File.ReadAllText(Path.Combine(_fx.ContentRoot, "wwwroot", "start.json")));
            // This address is the one later checked in the device record and in the batch scripts.
            string ip = $"{start["ip"]}";
            Assert.Matches(@"^\d+\.\d+\.\d+\.\d+$", ip);

            using (var db = _fx.OpenDb())
            {
                var device = db.GetCollection<ServerDevice>().FindAll().Single();
                Assert.Contains(device.networks, n => n.ip == ip);
            }
            // Polled until exactly one register-device request has been received.
            Assert.True(await Poll.UntilAsync(() => _fx.Received("evaluation-sync/register-device").Count == 1));

            var zip = new ZipArchive(new MemoryStream(await _fx.Http.GetByteArrayAsync("/script/student_script.zip")));
            foreach (var script in new[] { "modify_hosts.bat", "student_manual.bat" })
            {
                string text = new StreamReader(zip.GetEntry(script).Open()).ReadToEnd();
                // Each of the two batch scripts must set IP to the same address.
                Assert.Contains($"set IP={ip}", text);
            }
            Assert.NotNull(zip.GetEntry("certificate.cer"));
            Assert.NotNull(zip.GetEntry("install_certificate.bat"));

            // A file written straight into workspace/upload is served under /upload/ without any
            // upload request.
            File.WriteAllText(Path.Combine(_fx.Workspace, "upload", "hello.txt"), "uploaded");
            Assert.Equal("uploaded", await _fx.Http.GetStringAsync("/upload/hello.txt"));
        }

        [Fact]
        public async Task Check_AnswersTrue_AndDoHttpRequestEchoesTheId()
        {
            Assert.Equal("true", await _fx.Http.GetStringAsync("/controller/framework/check"));

            // A GET that carries a JSON body; the route answers with the id as plain text.
            using var request = new HttpRequestMessage(HttpMethod.Get, "/controller/framework/doHttpRequest")
            {
                Content = JsonContent.Create(new { id = "echo-42" })
            };
            var response = await _fx.Http.SendAsync(request);
            Assert.Equal("echo-42", await response.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task ManageEndpoints_NeedATokenSignedWithTheKeyAndAnAllowedRole()
        {
            async Task<HttpStatusCode> CleanCache(string token)
            {
                using var request = new HttpRequestMessage(HttpMethod.Post, "/manage/clean-cache")
                {
                    Content = JsonContent.Create(new { evaluationId = "none", shortCode = "none", openCode = "none" })
                };
                // With null the X-Auth-AuthToken header is left out entirely.
                if (token != null) request.Headers.Add("X-Auth-AuthToken", token);
                return (await _fx.Http.SendAsync(request)).StatusCode;
            }

            // Refused in turn: no token, a token signed with another key, and a visitor role and
            // scope; only the default token passes.
            Assert.Equal(HttpStatusCode.Unauthorized, await CleanCache(null));
            Assert.Equal(HttpStatusCode.Unauthorized, await CleanCache(ServerFixture.Token(salt: "ANOTHER_KEY_OF_AT_LEAST_32_BYTES_LONG")));
            Assert.Equal(HttpStatusCode.Unauthorized, await CleanCache(ServerFixture.Token(role: "visitor", scope: "visitor")));
            Assert.Equal(HttpStatusCode.OK, await CleanCache(ServerFixture.Token()));
        }
    }
}
