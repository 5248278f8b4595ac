/*
 * Downloads a user's music files in parallel, reports each outcome to a device over SignalR, and
 * stores each attempted task in the local LiteDB. DownloadTaskManager keeps one
 * MusicAIDownloadManager per user id, so repeated calls share an instance and its cancellation
 * source. StartDownloadAsync fetches each task's URL over HTTP into the save folder, sends a
 * per-file message and then a summary, and upserts the task. The status field drives the flow: 0
 * means waiting or failed, 1 means running and 2 means downloaded.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using LiteDB;
using Microsoft.AspNetCore.SignalR;
using Aliyun.OSS;
using System.Collections.Generic;
using System.Collections.Concurrent;
using IXRARIX.ExamServer.DI.SignalRHost;
using IXRARIX.ExamServer.DI;
using IXRARIX.ExamServer.Models;
using static IXRARIX.ExamServer.Helper.Constant;
using System.Threading;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Caching.Memory;

namespace IXRARIX.ExamServer.Services;

/// <summary>
/// Handles the music downloads for one user. A pause stops the run in progress; a run that starts
/// after it gets a fresh token source.
/// </summary>
public class MusicAIDownloadManager
{
    /// <summary>
    /// Holds the tasks that are in flight, keyed by task id. An entry is added when a task starts
    /// and removed once its result is stored.
    /// </summary>
    private readonly ConcurrentDictionary<string, MusicAICache> _downloadTasks = new();
    /// <summary>
    /// PauseDownload cancels this source, and StartDownloadAsync replaces it only once it has been
    /// cancelled.
    /// </summary>
    private CancellationTokenSource _cts = new CancellationTokenSource();
    private string _userId;
    private LiteDBFactory _liteDBFactory;
    private readonly MusicAIAliyunOssSts? _ossConfig = null;

    private readonly IHubContext<SignalRExamServerHub>? _signalRExamServerHub = null;
    private readonly IMemoryCache _memoryCache;
    private readonly ILogger _logger;
    private readonly IHttpClientFactory _httpClientFactory;

    public MusicAIDownloadManager(string userId, LiteDBFactory liteDBFactory, MusicAIAliyunOssSts ossConfig, IHubContext<SignalRExamServerHub> signalRExamServerHub, IMemoryCache memoryCache, ILogger logger, IHttpClientFactory httpClientFactory)
    {
        _userId = userId;
        _liteDBFactory = liteDBFactory;
        _ossConfig = ossConfig;
        _signalRExamServerHub = signalRExamServerHub;
        _memoryCache = memoryCache;
        _logger = logger;
        _httpClientFactory = httpClientFactory;
    }

    public async Task<(int downloadCount, int downloadErrorCount)> StartDownloadAsync(List<MusicAICache> tasks, string savePath, string deviceId, EvaluationClient evaluationClient)
    {
        // Without this swap, a run started after a pause would throw OperationCanceledException at
        // once and return (0, 0).
        if (_cts.IsCancellationRequested) _cts = new CancellationTokenSource();
        int downloadCount = 0;
        int downloadErrorCount = 0;
        var parallelOptions = new ParallelOptions
        {
            MaxDegreeOfParallelism = 5,
            CancellationToken = _cts.Token
        };

        // With 4 tasks, total is 5, while the message text counts progress out of 4.
        int tasksCount = tasks.Count;
        // This starts at 1 and is bumped after each message, so the first file reports 1/N.
        int currCount = 1;
        // 总步骤，强制把1个生成degray资源的过程计算在内
        long total = 1 + tasksCount;

        var httpClient = _httpClientFactory.CreateClient();

        try
        {
            await Parallel.ForEachAsync(tasks, parallelOptions,
                async (task, ct) =>
                {
                    // Only waiting or previously failed tasks run. Tasks already marked 1 or 2 are
                    // skipped, sending no message and making no database write.
                    if (task.status != 0)
                        return;

                    task.status = 1;
                    // TryAdd ignores a duplicate id, which leaves the earlier entry in place.
                    _downloadTasks.TryAdd(task.id, task);

                    // The HttpClient overload is the one chosen here. It sets status to 2 or 0
                    // itself and never throws, so one bad file does not stop the loop.
                    await DownloadFromOssAsync(task, httpClient, savePath);
                    if (task.status == 2)
                    {
                        await _signalRExamServerHub.SendMessage(_memoryCache, _logger, deviceId, _Message_grant_type_download_music, new MessageContent
                        {
                            dataId = evaluationClient.id,
                            dataName = evaluationClient.name,
                            messageType = _Message_type_download,
                            step = 1,
                            status = _Message_status_success,
                            total = total,
                            content = $"[进度：{currCount}/{tasksCount}]{task.lessonName},{task.groupName},{task.name}...文件下载成功。"
                        });
                        // Interlocked is used because up to five bodies update these counters at
                        // the same time.
                        Interlocked.Increment(ref downloadCount);
                    }
                    else
                    {
                        await _signalRExamServerHub.SendMessage(_memoryCache, _logger, deviceId, _Message_grant_type_download_music, new MessageContent
                        {
                            dataId = evaluationClient.id,
                            dataName = evaluationClient.name,
                            messageType = _Message_type_download,
                            step = 1,
                            total = total,
                            status = _Message_status_error,
                            content = $"[进度：{currCount}/{tasksCount}]{task.lessonName},{task.groupName},{task.name}...文件下载失败。"
                        });
                        Interlocked.Increment(ref downloadErrorCount);
                    }

                    Interlocked.Increment(ref currCount);
                    // The task is persisted whether it succeeded or not. A failed task is stored
                    // with status 0, so a later run picks it up again.
                    UpdateCacheStatus(task);
                    _downloadTasks.TryRemove(task.id, out _);
                });

            await _signalRExamServerHub.SendMessage(_memoryCache, _logger, deviceId, _Message_grant_type_download_music, new MessageContent
            {
                dataId = evaluationClient.id,
                dataName = evaluationClient.name,
                messageType = _Message_type_message,
                step = 1,
                finish = 1,
                status = _Message_status_info,
                total = total,
                content = $"音乐文件下载完成，共{tasksCount}个文件，成功{downloadCount}个，失败{downloadErrorCount}个。"
            });
        }
        catch (OperationCanceledException) { }

        // When the run is cancelled, the summary message is skipped and the counts reached so far
        // are returned.
        return (downloadCount, downloadErrorCount);

    }

    public async Task DownloadFromOssAsync(MusicAICache task, HttpClient httpClient, string savePath)
    {
        try
        {
            // A non-success status code, a network error or a file name rejected by
            // GetSaveFilePath all end in the catch or else branch with status 0.
            using var response = await httpClient.GetAsync(task.url);

            // 检查HTTP响应是否成功
            if (response.IsSuccessStatusCode)
            {
                // 获取内容流并立即复制
                using (Stream sourceStream = await response.Content.ReadAsStreamAsync())
                {
                    // 构建保存路径并创建文件
                    string fullPath = GetSaveFilePath(savePath, task.name);
                    // File.Create truncates any existing file of the same name, so a retry
                    // overwrites the earlier copy.
                    using (var fs = File.Create(fullPath))
                    {
                        await sourceStream.CopyToAsync(fs);

                        // 下载完成，状态更新为成功
                        task.status = 2;
                    }
                }
            }
            else
            {
                // 下载完成，状态更新为失败
                task.status = 0;
            }
        }
        catch (Exception)
        {
            // 下载完成，状态更新为失败
            task.status = 0;
        }
    }

    /// <summary>
    /// This builds an OSS client from the STS credentials for each call, then reads the object
    /// named by the URL's path from the configured bucket.
    /// </summary>
    private async Task DownloadFromOssAsync(MusicAICache task, CancellationToken ct, string savePath)
    {
        try
        {
            // 创建OSS客户端并执行下载
            var client = new OssClient(
                _ossConfig.ossEndpoint,
                _ossConfig.accessKeyId,
                _ossConfig.accessKeySecret,
                _ossConfig.securityToken);

            // 获取Object Key
            string objectKey = GetObjectKeyFromUrl(task.url);

            // 构建保存路径
            string fullPath = GetSaveFilePath(savePath, task.name);
            // 下载文件
            var ossObject = client.GetObject(_ossConfig.bucket, objectKey);
            using (var fs = File.OpenWrite(fullPath))
            {
                await ossObject.Content.CopyToAsync(fs);
                // 下载完成，状态更新为成功
                task.status = 2;
            }
        }
        catch (Exception)
        {
            // 下载完成，状态更新为失败
            task.status = 0;
        }
    }

    /// <summary>
    /// Upsert keys on the task's id, so repeated runs update one record per task rather than adding
    /// copies.
    /// </summary>
    private void UpdateCacheStatus(MusicAICache task)
    {
        var _db = _liteDBFactory.GetLiteDatabase("Master");
        ILiteCollection<MusicAICache> cacheCol = _db.GetCollection<MusicAICache>();
        // 缓存音乐下载信息到本地数据库
        cacheCol.Upsert(task);
    }

    // 构建保存路径，并确认其位于保存目录之内
    private static string GetSaveFilePath(string savePath, string fileName)
    {
        // An empty savePath means the current directory. For a base of C:\music, the name a.mp3
        // gives a relative path of a.mp3, which passes.
        string baseDir = Path.GetFullPath(string.IsNullOrEmpty(savePath) ? "." : savePath);
        string fullPath = Path.GetFullPath(Path.Combine(baseDir, fileName));
        string relative = Path.GetRelativePath(baseDir, fullPath);
        // For example, ..\x.mp3 resolves to ..\x.mp3 relative to the base and is rejected. An
        // empty name resolves to "." and is also rejected. A rooted name on another drive stays
        // rooted, which the last check catches.
        if (relative == "." || relative == ".."
            || relative.StartsWith(".." + Path.DirectorySeparatorChar)
            || Path.IsPathRooted(relative))
        {
            throw new IOException("File name resolves outside the save folder.");
        }
        return fullPath;
    }

    // 使用Uri解析URL并获取PathAndQuery
    private string GetObjectKeyFromUrl(string url)
    {
        Uri uri = new Uri(url);
        // For a path of /dir/a.mp3 with query ?v=1, the key is dir/a.mp3?v=1, so the query stays
        // in the key. A malformed URL throws UriFormatException, which the caller's catch turns
        // into status 0.
        return uri.PathAndQuery.TrimStart('/');
    }

    public void PauseDownload()
    {
        _cts.Cancel();
    }
}

public class DownloadTaskManager
{
    /// <summary>
    /// This is static, so every caller in the process shares one manager per user id.
    /// </summary>
    private static ConcurrentDictionary<string, MusicAIDownloadManager> _userTasks = new();

    public static MusicAIDownloadManager GetOrCreateTask(
        string userId, LiteDBFactory liteDBFactory, MusicAIAliyunOssSts ossConfig,            
        IHubContext<SignalRExamServerHub> signalRExamServerHub,IMemoryCache memoryCache, ILogger logger, IHttpClientFactory httpClientFactory)
    {
        // GetOrAdd only uses the supplied dependencies on a user's first call. Later calls get the
        // existing manager built with the first call's values.
        return _userTasks.GetOrAdd(userId, id => new MusicAIDownloadManager(id, liteDBFactory, ossConfig, signalRExamServerHub, memoryCache, logger, httpClientFactory));
    }

    public static bool TryGetTask(string userId, out MusicAIDownloadManager manager)
    {
        return _userTasks.TryGetValue(userId, out manager);
    }
}
