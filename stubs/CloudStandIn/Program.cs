// Stand-in for the cloud servers the exam server calls, which cannot be had here: the center
// server, the notify server with its SignalR hub, the music scoring service and the object store.
// It answers on this machine from what it is sent and from the files in its data folder (setting
// DataPath, or --DataPath on the command line), and writes every request it receives, with the
// X-Auth-AuthToken header it got, to {data}/received/{route}/{n}.json.
using System.Text;
using System.Text.Json.Nodes;

namespace CloudStandIn
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            builder.Services.AddSignalR();
            var app = builder.Build();
            var data = new StandInData(Path.GetFullPath(app.Configuration["DataPath"] ?? "data"));

            app.Use(async (context, next) =>
            {
                await data.RecordAsync(context.Request);
                await next();
            });
            app.MapGet("/", () => "cloud stand-in");
            app.MapCenter(data);
            app.MapNotify();
            app.MapMusic(data);
            app.Run();
        }
    }

    /// <summary>
    /// The data folder, and the record of the requests received.
    /// </summary>
    public class StandInData
    {
        private static readonly string[] Unrecorded = { "/blob/", "/files/", "/oss/", "/signalr/" };
        private readonly object _lock = new();

        public StandInData(string root)
        {
            Root = root;
            Directory.CreateDirectory(root);
        }

        public string Root { get; }

        public string PathOf(params string[] parts) => Path.Combine(new[] { Root }.Concat(parts).ToArray());

        public async Task RecordAsync(HttpRequest request)
        {
            string path = request.Path.Value ?? "/";
            if (path == "/" || (Unrecorded.Any(path.StartsWith) && path != "/blob/sas-read"))
            {
                return;
            }
            request.EnableBuffering();
            string body = await new StreamReader(request.Body, Encoding.UTF8, leaveOpen: true).ReadToEndAsync();
            request.Body.Position = 0;
            var record = new JsonObject
            {
                ["method"] = request.Method,
                ["query"] = request.QueryString.Value,
                ["token"] = request.Headers["X-Auth-AuthToken"].ToString(),
                ["body"] = body
            };
            string folder = PathOf("received", path.Trim('/'));
            lock (_lock)
            {
                Directory.CreateDirectory(folder);
                int n = Directory.GetFiles(folder).Length + 1;
                File.WriteAllText(Path.Combine(folder, $"{n}.json"), record.ToJsonString());
            }
        }
    }
}
