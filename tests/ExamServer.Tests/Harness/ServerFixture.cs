using System.Net.Http.Json;
using System.Text.Json.Nodes;
using IXRARIX.ExamLibrary.Models;
using IXRARIX.ExamServer;
using LiteDB;
using Xunit;

namespace ExamServer.Tests.Harness
{
    /// <summary>
    /// The stand-in cloud and the exam server, each in its own process, started as the README
    /// starts them, with a folder of their own for this run: the stand-in's data, the server's
    /// content root (wwwroot, Configs, appsettings.json pointed at the stand-in), its settings
    /// folder with config.json and the LiteDB file, and its workspace.
    /// </summary>
    public class ServerFixture : IAsyncLifetime
    {
        private static readonly string ServerProject = Path.Combine("src", "ExamServer");

        public string Dir { get; } = Directory.CreateTempSubdirectory("examserver-test-").FullName;
        public string CloudData => Path.Combine(Dir, "cloud");
        public string ContentRoot => Path.Combine(Dir, "content");
        public string SettingsDir => Path.Combine(Dir, "home", "ExamServer");
        public string DbPath => Path.Combine(SettingsDir, "LiteDB", "data.db");
        public string Workspace => Path.Combine(Dir, "workspace");

        public TestProcess Cloud { get; private set; }
        public TestProcess Server { get; private set; }
        public HttpClient Http { get; private set; }

        /// <summary>Files the stand-in's data folder starts with.</summary>
        protected virtual void PrepareCloud(string dataDir) { }

        /// <summary>What sign-in or the student client would have written before the start.</summary>
        protected virtual void Seed(LiteDatabase db) { }

        /// <summary>Files the workspace starts with, beside the stand-in recognizer's model files.</summary>
        protected virtual void PrepareWorkspace(string workspace) { }

        public async Task InitializeAsync()
        {
            Directory.CreateDirectory(CloudData);
            PrepareCloud(CloudData);
            StartCloud();
            await Cloud.WaitReadyAsync("/", TimeSpan.FromSeconds(60));

            foreach (var shipped in new[] { "index.html", "schools.json" })
                CopyFolder(Path.Combine(Repo.Root, ServerProject, "wwwroot"), Path.Combine(ContentRoot, "wwwroot"), shipped);
            CopyFolder(Path.Combine(Repo.Root, ServerProject, "Configs"), Path.Combine(ContentRoot, "Configs"), "*");
            string settings = File.ReadAllText(Path.Combine(Repo.Root, ServerProject, "appsettings.json"));
            File.WriteAllText(Path.Combine(ContentRoot, "appsettings.json"), settings.Replace("http://127.0.0.1:5100", Cloud.BaseUrl));

            string models = Path.Combine(Workspace, "models", "SenseVoice");
            CopyFolder(Path.Combine(Repo.Root, "stubs", "ManySpeech.AliParaformerAsr", "models"), models, "*");
            PrepareWorkspace(Workspace);
            Directory.CreateDirectory(Path.GetDirectoryName(DbPath));
            File.WriteAllText(Path.Combine(SettingsDir, "config.json"), new JsonObject { ["workspacePath"] = Workspace }.ToJsonString());
            using (var db = OpenDb())
            {
                Seed(db);
            }

            Server = new TestProcess(ServerProject, "ExamServer", ContentRoot, Path.Combine(Dir, "server.log"),
                new Dictionary<string, string> { ["XDG_DATA_HOME"] = Path.Combine(Dir, "home") }, 0);
            await Server.WaitReadyAsync("/controller/framework/check", TimeSpan.FromSeconds(90));
            Http = new HttpClient { BaseAddress = new Uri(Server.BaseUrl), Timeout = TimeSpan.FromSeconds(100) };
        }

        /// <summary>Starts the stand-in, or restarts it on the port it had, which the server's settings name.</summary>
        public void StartCloud()
        {
            int port = Cloud?.Port ?? 0;
            Cloud?.Dispose();
            Cloud = new TestProcess(Path.Combine("stubs", "CloudStandIn"), "CloudStandIn", CloudData, Path.Combine(Dir, "cloud.log"),
                new Dictionary<string, string>(), port, $"--DataPath={CloudData}");
        }

        /// <summary>The server's LiteDB file, with a mapper of its own: the global one is not safe for fixtures starting side by side.</summary>
        public LiteDatabase OpenDb() => new LiteDatabase($"Filename={DbPath};Connection=shared", new BsonMapper());

        public string ServerLog => File.ReadAllText(Path.Combine(Dir, "server.log"));

        /// <summary>A token as the center issues it, signed with the server's key.</summary>
        public static string Token(string role = "teacher", string scope = "teacher", string id = "teacher-1", string salt = null)
        {
            return JwtAuthExtension.CreateAuthToken("stand-in", id, "Teacher One", "", salt ?? ExamConstant.JwtSecretKey, scope, 8, "school-1", new[] { role });
        }

        /// <summary>POST a JSON body with a teacher's token and read the JSON answer.</summary>
        public async Task<JsonNode> PostAsync(string path, object body, string token = null)
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, path) { Content = JsonContent.Create(body) };
            request.Headers.Add("X-Auth-AuthToken", token ?? Token());
            using var response = await Http.SendAsync(request);
            string text = await response.Content.ReadAsStringAsync();
            Assert.True(response.IsSuccessStatusCode, $"{path}: {(int)response.StatusCode} {text}");
            return JsonNode.Parse(text);
        }

        /// <summary>The requests the stand-in received on a route, oldest first.</summary>
        public List<JsonNode> Received(string route)
        {
            string folder = Path.Combine(CloudData, "received", route);
            if (!Directory.Exists(folder)) return new List<JsonNode>();
            return Directory.GetFiles(folder)
                .OrderBy(f => int.Parse(Path.GetFileNameWithoutExtension(f)))
                .Select(f => JsonNode.Parse(File.ReadAllText(f)))
                .ToList();
        }

        public Task DisposeAsync()
        {
            Http?.Dispose();
            Server?.Dispose();
            Cloud?.Dispose();
            try
            {
                Directory.Delete(Dir, true);
            }
            catch (IOException)
            {
            }
            return Task.CompletedTask;
        }

        public static void CopyFolder(string from, string to, string pattern)
        {
            foreach (var file in Directory.GetFiles(from, pattern, SearchOption.AllDirectories))
            {
                string target = Path.Combine(to, Path.GetRelativePath(from, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target, true);
            }
        }
    }
}
