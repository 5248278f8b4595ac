using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace CloudStandIn
{
    /// <summary>
    /// The music scoring service under /api/v1, the song files it names under /files, the object
    /// store under /oss, and the center's push-music. The service's bodies and answers are AES
    /// ciphertext in Base64 (key and IV from this app's appsettings.json), written as plain text.
    /// </summary>
    public static class Music
    {
        private static readonly string[] PathFields = { "resoucrcesPath", "fullResoucrcesPath", "resourcesPath", "otherPath" };

        public static void MapMusic(this WebApplication app, StandInData data)
        {
            var settings = new ConfigurationBuilder()
                .AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appsettings.json"))
                .Build().GetSection("Music");
            // The server encrypts /musicLocalCache/... with one key and IV and the /third/...
            // answers it rewrites with another.
            var aes = new AesText(settings["AesKey"], settings["AesIv"]);
            var thirdAes = new AesText(settings["ThirdAesKey"], settings["ThirdAesIv"]);
            string bucket = settings["Bucket"];
            var localCache = new JsonObject();

            app.MapGet("/api/v1/musicLocalCache/auth/sts", (HttpContext context) => Results.Text(aes.Encrypt(new JsonObject
            {
                ["code"] = 200,
                ["data"] = new JsonObject
                {
                    ["accessKeyId"] = $"key-{context.Request.Headers["schoolCode"]}",
                    ["accessKeySecret"] = Convert.ToHexString(RandomNumberGenerator.GetBytes(8)),
                    ["securityToken"] = Convert.ToHexString(RandomNumberGenerator.GetBytes(8)),
                    ["expiration"] = DateTime.UtcNow.AddHours(1).ToString("o"),
                    ["bucket"] = bucket,
                    ["ossEndpoint"] = $"{context.Request.Host}/oss",
                    ["region"] = "local",
                    ["routeType"] = "public"
                }
            }.ToJsonString())));

            // Remembers the last localCacheIp and download flag it was sent.
            app.MapPut("/api/v1/musicLocalCache/thirdLocalCacheConfig", async (HttpContext context) =>
            {
                var sent = JsonNode.Parse(aes.Decrypt(await ReadAsync(context.Request)));
                lock (localCache)
                {
                    foreach (var key in new[] { "localCacheIp", "download" })
                    {
                        if (sent?[key] != null) localCache[key] = $"{sent[key]}";
                    }
                    return Results.Text(aes.Encrypt(new JsonObject
                    {
                        ["code"] = 200,
                        ["data"] = new JsonObject
                        {
                            ["id"] = 1,
                            ["code"] = context.Request.Headers["schoolCode"].ToString(),
                            ["name"] = "stand-in school",
                            ["localCacheIp"] = localCache["localCacheIp"]?.ToString(),
                            ["cacheStatus"] = int.Parse($"{localCache["download"] ?? "0"}")
                        }
                    }.ToJsonString()));
                }
            });

            // The rows of {data}/music/songs.json, their /files/... paths made absolute URLs here.
            app.MapGet("/api/v1/musicLocalCache/getSongCacheConfig", (HttpContext context) =>
            {
                string file = data.PathOf("music", "songs.json");
                var rows = File.Exists(file) ? JsonNode.Parse(File.ReadAllText(file)) : new JsonArray();
                AbsoluteUrls(rows, $"{context.Request.Scheme}://{context.Request.Host}");
                return Results.Text(aes.Encrypt(new JsonObject { ["code"] = 200, ["data"] = new JsonObject { ["rows"] = rows } }.ToJsonString()));
            });

            // delayMs in the query stands in for a slow line.
            app.MapGet("/files/{**path}", async (string path, int? delayMs) =>
            {
                string file = data.PathOf("music", "files", path);
                if (!File.Exists(file)) return Results.NotFound();
                await Task.Delay(delayMs ?? 0);
                return Results.File(file, "application/octet-stream");
            });

            // Accepted when the record's ossUrl (http://{bucket}.{endpoint}/{key}) names a stored object.
            app.MapPut("/api/v1/musicLocalCache/submitSchoolCachedAudio", async (HttpContext context) =>
            {
                var record = JsonNode.Parse(aes.Decrypt(await ReadAsync(context.Request)));
                int success = 0;
                if (Uri.TryCreate($"{record?["ossUrl"]}", UriKind.Absolute, out var url))
                {
                    string key = Uri.UnescapeDataString(url.AbsolutePath).Substring("/oss/".Length);
                    success = File.Exists(data.PathOf("oss", url.Host.Split('.')[0], key)) ? 1 : 0;
                }
                return Results.Text(aes.Encrypt(new JsonObject { ["success"] = success }.ToJsonString()));
            });

            // getTeamModelInfo answers an encrypted request with the school's addresses under the
            // students' domain name; otherwise these four echo what they were sent.
            app.MapPost("/api/v1/third/teamModel/getTeamModelInfo", async (HttpContext context) =>
            {
                var echo = await EchoAsync(context.Request);
                if (context.Request.Headers["encrypt"] != "1") return Results.Text(echo.ToJsonString(), "application/json");
                string plain = new JsonObject
                {
                    ["code"] = 200,
                    ["data"] = new JsonObject
                    {
                        ["musicUrl"] = "https://exam.evlaria.local/musicplay/",
                        ["schoolLocalCacheIp"] = localCache["localCacheIp"]?.ToString() ?? "https://exam.evlaria.local",
                        ["request"] = echo["data"]!.DeepClone()
                    }
                }.ToJsonString();
                return Results.Text($"{{\"code\":200,\"msg\":\"ok\",\"data\":\"{thirdAes.Encrypt(plain)}\"}}", "application/json");
            });
            Func<HttpContext, Task<IResult>> echo = async context => Results.Text((await EchoAsync(context.Request)).ToJsonString(), "application/json");
            app.MapGet("/api/v1/third/music/question/detail", echo);
            app.MapPut("/api/v1/third/music/question/answer/student/thirdSaveAnswer", echo);
            app.MapGet("/api/v1/third/oss/auth/sts", echo);

            app.MapPut("/oss/{bucketName}/{**key}", async (string bucketName, string key, HttpContext context) =>
            {
                string file = data.PathOf("oss", bucketName, key);
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                using (var stream = File.Create(file))
                {
                    await context.Request.Body.CopyToAsync(stream);
                }
                return Results.Ok();
            });
            app.MapGet("/oss/{bucketName}/{**key}", (string bucketName, string key) =>
            {
                string file = data.PathOf("oss", bucketName, key);
                return File.Exists(file) ? Results.File(file, "application/octet-stream") : Results.NotFound();
            });

            app.MapPost("/evaluation-sync/push-music", () => new JsonObject { ["code"] = 200, ["msg"] = "OK" });
        }

        private static async Task<string> ReadAsync(HttpRequest request)
        {
            using var reader = new StreamReader(request.Body, Encoding.UTF8);
            return await reader.ReadToEndAsync();
        }

        private static async Task<JsonObject> EchoAsync(HttpRequest request)
        {
            var headers = new JsonObject();
            foreach (var header in request.Headers)
            {
                headers[header.Key] = header.Value.ToString();
            }
            return new JsonObject
            {
                ["code"] = 200,
                ["msg"] = "ok",
                ["data"] = new JsonObject
                {
                    ["method"] = request.Method,
                    ["query"] = request.QueryString.Value,
                    ["body"] = await ReadAsync(request),
                    ["headers"] = headers
                }
            };
        }

        private static void AbsoluteUrls(JsonNode node, string root)
        {
            if (node is JsonArray array)
            {
                foreach (var item in array) AbsoluteUrls(item, root);
            }
            else if (node is JsonObject obj)
            {
                foreach (var (key, value) in obj.ToList())
                {
                    if (PathFields.Contains(key) && $"{value}".StartsWith("/files/")) obj[key] = root + value;
                    else AbsoluteUrls(value, root);
                }
            }
        }
    }

    /// <summary>
    /// AES-CBC/PKCS7 of UTF-8 text as Base64.
    /// </summary>
    public class AesText
    {
        private readonly byte[] _key;
        private readonly byte[] _iv;

        public AesText(string key, string iv)
        {
            _key = Encoding.UTF8.GetBytes(key);
            _iv = Encoding.UTF8.GetBytes(iv);
        }

        public string Encrypt(string plain)
        {
            using var aes = Aes.Create();
            aes.Key = _key;
            return Convert.ToBase64String(aes.EncryptCbc(Encoding.UTF8.GetBytes(plain), _iv));
        }

        public string Decrypt(string cipher)
        {
            using var aes = Aes.Create();
            aes.Key = _key;
            return Encoding.UTF8.GetString(aes.DecryptCbc(Convert.FromBase64String(cipher.Replace("\"", "")), _iv));
        }
    }
}
