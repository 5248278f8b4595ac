/*
 * Starts the exam server: it resolves the workspace folder, registers MVC, SignalR, HTTP clients,
 * a LiteDB store, background queues and push services, and the speech recognition and punctuation
 * services, then builds the request pipeline. Requests go first to static folders under the
 * workspace, then to controllers and the two SignalR hubs, and anything left over that is not an
 * API, hub, index or music-player path is answered by the single-page app in wwwroot, with the
 * music player served as a second app. The workspace path must be known before registration
 * because several services and all static folders are built from it, and ServiceInitializer runs
 * to completion before the server starts listening.
 */
using IXRARIX.ExamASR.Services;
using IXRARIX.ExamServer;
using IXRARIX.ExamServer.DI;
using IXRARIX.ExamServer.DI.SignalRHost;
using IXRARIX.ExamServer.Filters;
using IXRARIX.ExamServer.Helpers;
using IXRARIX.ExamServer.Services;
using LiteDB;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.FileProviders;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Unicode;
using SkiaSharp.QrCode;

namespace IXRARIX.ExamServer.Server
{
    public class Program
    {
        public static async Task Main(string[] args)
        {
            // Set before any output so non-ASCII text, such as the Chinese messages here, prints
            // correctly on the console.
            Console.OutputEncoding = System.Text.Encoding.UTF8;
            var builder = WebApplication.CreateBuilder(args);
            // HTTPS defaults accept TLS 1.0 through 1.3, so a client offering only one of these
            // versions can still connect; the enum values are combined with bitwise OR.
            builder.WebHost.ConfigureKestrel(serverOptions =>
            {
                serverOptions.ConfigureHttpsDefaults(httpsOptions =>
                {
                    httpsOptions.SslProtocols = System.Security.Authentication.SslProtocols.Tls
                    | System.Security.Authentication.SslProtocols.Tls11
                    | System.Security.Authentication.SslProtocols.Tls12
                    | System.Security.Authentication.SslProtocols.Tls13;
                });
            });

            // The per-user local application data folder hosts the LiteDB files, apart from the
            // workspace.
            string specialFolderPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // Everything built from the workspace depends on this value, so an empty or whitespace
            // result throws and startup stops before any service is registered.
            var workspacePath = await IndexService.GetWorkspacePath();
            if (string.IsNullOrWhiteSpace(workspacePath))
            {
                throw new Exception("工作空间目录配置失败。");
            }

            // Order matters: the path has to be set before the model directories are created
            // beneath it.
            ModelPathHelper.SetWorkspacePath(workspacePath);
            ModelPathHelper.EnsureModelDirectories();

            // appsettings.json is optional and reloaded on change; a missing file leaves the other
            // configuration sources in place.
            builder.Configuration.SetBasePath(Directory.GetCurrentDirectory())
                       .AddJsonFile($"appsettings.json", optional: true, reloadOnChange: true);


            builder.Services.AddControllersWithViews().AddJsonOptions(options => options.JsonSerializerOptions.Encoder
                = JavaScriptEncoder.Create(UnicodeRanges.All));

            builder.Services.AddSpaStaticFiles(configuration =>
            {
                configuration.RootPath = "wwwroot";
            });

            //默认HTTP客户端（使用系统证书校验）
            builder.Services.AddHttpClient("").ConfigurePrimaryHttpMessageHandler(() =>
            {
                return new HttpClientHandler();
            });
            // Named client with a 30 second timeout; a request taking longer fails with a
            // TaskCanceledException.
            builder.Services.AddHttpClient("MusicApiClient", client =>
            {
                client.Timeout = TimeSpan.FromSeconds(30);
            }).ConfigurePrimaryHttpMessageHandler(() =>
            {
                return new HttpClientHandler();
            });
            builder.Services.AddSignalR();
            builder.Services.AddHttpContextAccessor();

            var liteDbRootPath = Path.Combine(specialFolderPath, "ExamServer", "LiteDB");
            if (!Directory.Exists(liteDbRootPath))
                Directory.CreateDirectory(liteDbRootPath);
            // Connection=shared lets more than one LiteDatabase instance open the same data.db;
            // the log file sits in the same folder.
            var liteDbConnectionString = $"Filename={liteDbRootPath}/data.db;Connection=shared;Log={liteDbRootPath}/LiteDatabase.Log";

            // A single store, named Master, is registered from this connection string.
            var optionsList = new List<LiteDBFactoryOptions>
            {
                new LiteDBFactoryOptions
                {
                    Name = "Master",
                    Connectionstring = liteDbConnectionString
                }
            };
            builder.Services.AddLiteDB(optionsList);

            builder.Services.AddMemoryCache();
            // Registered as a ready-made instance so it can receive the workspace path; TryAdd
            // keeps any earlier registration of the same type instead.
            builder.Services.TryAddSingleton(new CenterServiceConnectionService(workspacePath));
            builder.Services.AddSingleton<ServiceInitializer>();
            builder.Services.AddSingleton<DataQueue>();
            builder.Services.AddSingleton<MusicQueue>();
            builder.Services.AddSingleton<ActivityQueue>();
            // One SemaphoreSlim is shared by every consumer that resolves it, with initial and
            // maximum count 10: at most 10 holders run at once, an eleventh Wait blocks until a
            // Release, and releasing past 10 throws SemaphoreFullException.
            int maxParallelism = 10;
            builder.Services.AddSingleton(new SemaphoreSlim(maxParallelism, maxParallelism));
            // Hosted services start when the host runs, which is after ServiceInitializer has
            // finished below.
            builder.Services.AddHostedService<SubjectPushService>();
            builder.Services.AddHostedService<MusicPushService>();
            builder.Services.AddHostedService<ActivityPushService>();
            builder.Services.AddHostedService<ModelWarmupService>();

            // The any policy allows every origin, header and method; it is applied to the pipeline
            // and again on both hubs.
            builder.Services.AddCors(options =>
                 options.AddPolicy("any", fs => fs.AllowAnyOrigin().AllowAnyHeader().AllowAnyMethod()));

            builder.Services.AddMvcFilter<AuthTokenActionFilter>();

            //清除所有的日志设置  
            builder.Logging.ClearProviders();
            //控制台输出日志  
            builder.Logging.AddConsole();

            // The cloud client runs as a background service rather than as a mapped hub endpoint.
            builder.Services.AddHostedService<SignalRCloudClientHub>();

            // 注册标点符号预测服务（CT-Transformer 方案）
            builder.Services.AddSingleton<IPunctuationPredictionService, AliCTTransformerPuncService>();

        // 注册 SenseVoice ASR 服务（纯 ASR 模型）
            builder.Services.AddSingleton<IXRARIX.ExamASR.Services.IAsrRecognizerService, IXRARIX.ExamASR.Services.SenseVoiceAsrService>();

            // Registrations are fixed here; everything after this configures the request pipeline.
            var app = builder.Build();

            // 启用静态文件访问并设置相对虚拟目录

            app.UseDefaultFiles();

            // UseDefaultFiles above only rewrites a folder path such as / to its default file,
            // which the last UseStaticFiles then serves from wwwroot. Each folder is created
            // before its provider because PhysicalFileProvider needs an existing root.
            var uploadPath = Path.Combine(workspacePath, "upload");
            if (!Directory.Exists(uploadPath))
                Directory.CreateDirectory(uploadPath);
            app.UseStaticFiles(new StaticFileOptions
            {
                FileProvider = new PhysicalFileProvider(uploadPath),
                RequestPath = "/upload"
            });

            var downloadPath = Path.Combine(workspacePath, "download");
            if (!Directory.Exists(downloadPath))
                Directory.CreateDirectory(downloadPath);
            app.UseStaticFiles(new StaticFileOptions
            {
                FileProvider = new PhysicalFileProvider(downloadPath),
                RequestPath = "/download"
            });

            // music, package and zip lie inside download, so a file there is reachable both under
            // /download/music/... and under /music/....
            var musicDir = Path.Combine(downloadPath, "music");
            if (!Directory.Exists(musicDir))
                Directory.CreateDirectory(musicDir);
            app.UseStaticFiles(new StaticFileOptions
            {
                FileProvider = new PhysicalFileProvider(musicDir),
                RequestPath = "/music"
            });

            var packageDir = Path.Combine(downloadPath, "package");
            if (!Directory.Exists(packageDir))
                Directory.CreateDirectory(packageDir);
            app.UseStaticFiles(new StaticFileOptions
            {
                FileProvider = new PhysicalFileProvider(packageDir),
                RequestPath = "/package"
            });

            var zipDir = Path.Combine(downloadPath, "zip");
            if (!Directory.Exists(zipDir))
                Directory.CreateDirectory(zipDir);
            app.UseStaticFiles(new StaticFileOptions
            {
                FileProvider = new PhysicalFileProvider(zipDir),
                RequestPath = "/zip"
            });

            var answerPath = Path.Combine(workspacePath, "answer");
            if (!Directory.Exists(answerPath))
                Directory.CreateDirectory(answerPath);
            app.UseStaticFiles(new StaticFileOptions
            {
                FileProvider = new PhysicalFileProvider(answerPath),
                RequestPath = "/answer"
            });

            // Serves wwwroot itself, including the default file chosen by UseDefaultFiles.
            app.UseStaticFiles();
            app.UseHttpsRedirection();
            // CORS sits between routing and endpoints so the hubs' RequireCors policy takes
            // effect.
            app.UseRouting();
            app.UseCors("any");
            app.UseAuthorization();

            app.UseEndpoints(endpoints =>
            {
                endpoints.MapControllers();
                endpoints.MapHub<SignalRExamServerHub>("/signalr/exam").RequireCors("any");
                endpoints.MapHub<SignalRNotifyServerHub>("/signalr/notify").RequireCors("any");
            });

            //默认视图
            app.MapWhen(ctx => !ctx.Request.Path.Value.StartsWith("/api", StringComparison.OrdinalIgnoreCase)
                && !ctx.Request.Path.Value.StartsWith("/signalr", StringComparison.OrdinalIgnoreCase)
                && !ctx.Request.Path.Value.StartsWith("/index", StringComparison.OrdinalIgnoreCase)
                && !ctx.Request.Path.Value.StartsWith("/musicplay", StringComparison.OrdinalIgnoreCase)
                , appBuilder =>
                {
                    // Reached only when no endpoint matched and the path does not start with /api,
                    // /signalr, /index or /musicplay; the SPA then returns wwwroot's default page,
                    // so a client route like /exam/list loads the app, while an unknown /api path
                    // falls through to a 404.
                    appBuilder.UseSpa(spa =>
                    {
                        spa.Options.SourcePath = "wwwroot";

                        spa.Options.DefaultPageStaticFileOptions = new StaticFileOptions
                        {
                            FileProvider = new PhysicalFileProvider(Path.Combine(builder.Environment.ContentRootPath, "wwwroot"))
                        };
                    });
                });

            // Paths under /musicplay go to a second app whose default page comes from
            // wwwroot/musicplay, so /musicplay/anything returns that folder's index.html.
            app.MapWhen(ctx => ctx.Request.Path.Value.StartsWith("/musicplay", StringComparison.OrdinalIgnoreCase)
                , appBuilder =>
                {
                    appBuilder.UseSpa(spa =>
                    {
                        spa.Options.SourcePath = "wwwroot/musicplay";

                        spa.Options.DefaultPage = "/index.html";

                        spa.Options.DefaultPageStaticFileOptions = new StaticFileOptions
                        {
                            FileProvider = new PhysicalFileProvider(Path.Combine(builder.Environment.ContentRootPath, "wwwroot/musicplay"))
                        };
                    });
                });

            // Initialization is awaited before RunAsync, so hosted services and the listener start
            // only after it succeeds; an exception here ends Main without serving any request.
            var serviceInitializer = app.Services.GetRequiredService<ServiceInitializer>();
            await serviceInitializer.InitializeAsync();
            await app.RunAsync();
        }
    }
}
