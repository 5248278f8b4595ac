/*
 * Exposes HTTP endpoints that keep the local music-AI song cache in step with the cloud for one
 * evaluation, working as a two-step handshake. CheckMusicAI collects the evaluation's song ids,
 * compares local MusicAICache records with the cloud list and stores the resulting added and
 * invalid lists in IMemoryCache under token keys it returns. DownloadMusicCache must be called
 * afterwards with those tokens: it deletes invalid files and records, then hands additions to a
 * per-caller DownloadTaskManager. PauseDownload reaches that same manager through the auth token's
 * first item, and GetMusicAIPushAll feeds stored MusicAiRecord rows into the injected MusicQueue.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using IXRARIX.ExamLibrary.Models;
using IXRARIX.ExamServer.DI;
using IXRARIX.ExamServer.DI.SignalRHost;
using IXRARIX.ExamServer.Filters;
using IXRARIX.ExamServer.Helpers;
using IXRARIX.ExamServer.Models;
using IXRARIX.ExamServer.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace IXRARIX.ExamServer.Controllers
{

    [ApiController]
    [Route("music-ai-manage")]
    public class MusicAIManageController : BaseController
    {
        private readonly IConfiguration _configuration;
        private readonly IHttpClientFactory _httpClientFactory;
        private readonly IMemoryCache _memoryCache;
        private readonly ILogger<FrameworkController> _logger;
        private readonly LiteDBFactory _liteDBFactory;
        private readonly CenterServiceConnectionService _connectionService;
        private readonly IHubContext<SignalRExamServerHub> _signalRExamServerHub;

        private readonly MusicQueue _musicQueue;

        public MusicAIManageController(
            LiteDBFactory liteDBFactory,
            ILogger<FrameworkController> logger,
            IConfiguration configuration,
            IHttpClientFactory httpClientFactory,
            IMemoryCache memoryCache,
            CenterServiceConnectionService connectionService,
            IHubContext<SignalRExamServerHub> signalRExamServerHub,
            MusicQueue musicQueue
        )
        {
            _logger = logger;
            _configuration = configuration;
            _httpClientFactory = httpClientFactory;
            _memoryCache = memoryCache;
            _liteDBFactory = liteDBFactory;
            _connectionService = connectionService;
            _signalRExamServerHub = signalRExamServerHub;
            _musicQueue = musicQueue;
        }

        // Push to Queue
        [HttpPost("push-all-music-ai")]
        [AuthToken(["admin","teacher","visitor"])]
        public async Task<IActionResult> GetMusicAIPushAll(JsonNode json)
        {
            // A missing key interpolates as an empty string, so the query below then simply
            // matches records whose evaluationId is empty.
            string evaluationId = $"{json["evaluationId"]}";
            // Every MusicAiRecord of the evaluation is enqueued through TryAddAsync one by one,
            // and the same records are echoed back in the response.
            var musicAiRecords = _liteDBFactory.GetLiteDatabase("Master").GetCollection<MusicAiRecord>().Find(x=>x.evaluationId.Equals(evaluationId));
            foreach (var r in musicAiRecords)
            {
                await _musicQueue.TryAddAsync(r);
            }
            return Ok(new {data=musicAiRecords});
        }
        
        // Check song caches status.
        [HttpPost("check-music-ai")]
        [AuthToken(["admin","teacher","visitor"])]
        public async Task<IActionResult> CheckMusicAI(JsonNode json)
        {
            string evaluationId = $"{json["evaluationId"]}";
            string shortCode    = $"{json["shortCode"]}";

            // Local cache
            var cachesLocal = new List<MusicAICache>();
            // Cloud cache
            var cachesCloud = new List<MusicAICache>();
            MusicAIStatus status = null;

            HashSet<string> songIds = new();

            // The evaluation is located by both id and shortCode; without a match, or without a
            // music section, the request ends with code 400.
            var evaluationMain = _liteDBFactory.GetLiteDatabase("Master").GetCollection<EvaluationClient>().FindOne(x=>x.id.Equals(evaluationId)&&x.shortCode.Equals(shortCode));
            if (evaluationMain?.music != null)
            {
                // Required and optional songs are merged into one set, so blank ids are skipped
                // and a song listed in both counts once.
                foreach (var ms in evaluationMain.music.mustSong)
                {
                    if (!string.IsNullOrWhiteSpace(ms.songId))
                    {
                        songIds.Add(ms.songId);
                    }
                }
                foreach (var os in evaluationMain.music.optionSong)
                {
                    if (!string.IsNullOrWhiteSpace(os.songId))
                    {
                        songIds.Add(os.songId);
                    }
                }
                // Local cache rows are scoped to this server's school and the evaluation; a null
                // school id matches only rows whose school is null.
                var schoolCode = _connectionService.serverDevice?.school?.id;
                var cacheLocal = _liteDBFactory.GetLiteDatabase("Master").GetCollection<MusicAICache>().Find(x => x.school.Equals(schoolCode) && x.evaluationId.Equals(evaluationId));
                if (cacheLocal.IsNotEmpty())
                {
                    cachesLocal = cacheLocal.ToList();
                }
                // Sending "{}" reads the third-party local cache service's current config, and a
                // non-200 code aborts with code 2.
                var(statusInfo,code,msg) = await MusicAIManageService.ThirdLocalCacheConfig(_httpClientFactory, _connectionService, "{}");
                if (code == 200)
                {
                    // The service must point at this server's own https domain and port; if it
                    // does not, the address is written, read back and checked, returning code 1
                    // when the read-back still differs.
                    string localCacheIp = $"https://{_connectionService.domain}:{_connectionService.port}";
                    if (statusInfo==null || !localCacheIp.Equals(statusInfo.localCacheIp))
                    {
                        var (writeStatus, writeCode, writeMsg) = await MusicAIManageService.ThirdLocalCacheConfig(_httpClientFactory, _connectionService, new{localCacheIp}.ToJsonString());
                        var (readBackStatus, readBackCode, readBackMsg) = await MusicAIManageService.ThirdLocalCacheConfig(_httpClientFactory, _connectionService, "{}");
                        if (readBackStatus==null || !localCacheIp.Equals(readBackStatus.localCacheIp))
                        {
                            code = 1;
                            msg = "本地服用设置失败！";
                            return Ok(new { code, msg});
                        }
                        status = readBackStatus;
                    }

                    // The cloud list is fetched only after the service is reachable, and a non-200
                    // code or an empty list is returned to the caller as-is.
                    var (songCaches, exams, songCacheCode, songCacheMsg) = await MusicAIManageService.GetSongCacheConfig(_httpClientFactory, _connectionService, evaluationId);
                    if (songCacheCode == 200 && songCaches.IsNotEmpty())
                    {
                        cachesCloud = songCaches;
                    }
                    else
                    {
                        return Ok(new { code=songCacheCode, msg=songCacheMsg});
                    }
                }
                else
                {
                    code = 2;
                    msg = "未连接到AI音乐评测服务！";
                    return Ok(new { code, msg });
                }
            }
            else
            {
                int code = 400;
                string msg = "该评测没有音乐演唱环节！";
                return Ok(new { code, msg });
            }
            // Filter by songIds
            if (cachesCloud != null)
            {
                // Cloud entries are matched by groupId against the song ids; when nothing matches,
                // the unfiltered cloud list is kept rather than emptied.
                var cachesCloudMatched = cachesCloud.Where(cache => songIds.Contains(cache.groupId.ToString()));
                if (cachesCloudMatched.IsNotEmpty())
                {
                    cachesCloud = cachesCloudMatched.ToList();
                }
            }

            // Compare local and cloud data list.
            string musicSavePath = Path.Combine(_connectionService.workspacePath, "download", cachePath);
            // The comparison splits the data into entries to download, local entries to remove and
            // cloud entries already cached, resolved against the shared download folder.
            var compareResult = MusicAIManageService.CompareLocalCloud(cachesLocal, cachesCloud, musicSavePath);
            string tokenAdded=string.Empty;
            // Update local cache service config.
            if (compareResult.cachedAdded.IsNotEmpty())
            {
                // With school "S1" and evaluation "E9" the key is "tokenAdded:S1:E9"; it lives 30
                // minutes, so DownloadMusicCache must run within that window.
                tokenAdded = "tokenAdded:"+_connectionService.serverDevice?.school?.id+":"+evaluationId;
                _memoryCache.Set(tokenAdded, compareResult.cachedAdded, TimeSpan.FromMinutes(30));
                // The service config is sent download "1" when there is something new to fetch;
                // its reply replaces any status read earlier.
                var (statusInfo, code, msg) = await MusicAIManageService.ThirdLocalCacheConfig(_httpClientFactory, _connectionService, new { download = "1" }.ToJsonString());
                status = statusInfo;
            }
            string tokenInvalid  = string.Empty;
            if (compareResult.cachedInvalid.IsNotEmpty())
            {
                tokenInvalid = "tokenInvalid:" + _connectionService.serverDevice?.school?.id+":"+evaluationId;
                // Cache data for removing local cache files.
                _memoryCache.Set(tokenInvalid, compareResult.cachedInvalid, TimeSpan.FromMinutes(30));

            }
            // Download "2" is sent only when nothing is added or removed; when only removals exist
            // neither call is made and status stays as set above, possibly null.
            if (compareResult.cachedInvalid.Count() == 0 && compareResult.cachedAdded.Count() == 0)
            {
                var (statusInfo, code, msg) = await MusicAIManageService.ThirdLocalCacheConfig(_httpClientFactory, _connectionService, new { download = "2" }.ToJsonString());
                status = statusInfo;
            }
            // cachedCount reports cloud entries already present locally, and the two tokens are
            // empty strings when their lists were empty.
            return Ok(new{code=200, serviceStatus = status, cachedAdded=compareResult.cachedAdded.Count(), cachedInvalid=compareResult.cachedInvalid.Count(),cachedCount=compareResult.cloudToKeep.Count(),tokenAdded,tokenInvalid});
        }
        
        /// <summary>
        /// Relative folder under the workspace's download directory, shared by the comparison and
        /// the download endpoint so both resolve the same files.
        /// </summary>
        private readonly string cachePath = "music/cache";
        
        [HttpPost("download-music-cache")]
        [AuthToken(["admin","teacher","visitor"])]
        public async Task<IActionResult> DownloadMusicCache(JsonNode json)
        {
            string evaluationId= $"{json["evaluationId"]}";
            string shortCode   = $"{json["shortCode"]}";
            string? tokenAdded = json["tokenAdded"]?.ToString();
            string? tokenInvalid = json["tokenInvalid"]?.ToString();
            string deviceId = $"{json["deviceId"]}";

            // The first item of this auth info keys the DownloadTaskManager, which is how
            // PauseDownload later finds the same task.
            var token = GetAuthTokenInfo(null);
            
            string savePath = Path.Combine(_connectionService.workspacePath, "download", cachePath);
            // The folder is created on demand so deletes and downloads never fail on a missing
            // path.
            if (!Directory.Exists(savePath))
            {
                Directory.CreateDirectory(savePath);
            }

            // A value of -1 tells the caller no delete pass ran, because the token was absent or
            // its cache entry had expired.
            int deleteCount = -1;
            if (!string.IsNullOrWhiteSpace(tokenInvalid))
            {
                var cachesInvalid = _memoryCache.Get<List<MusicAICache>>(tokenInvalid);
                if (cachesInvalid!=null)
                {
                    deleteCount = 0;
                    foreach (var cache in cachesInvalid)
                    {
                        // Each file name is resolved under the shared cache folder; File.Delete
                        // does not throw when the file is already gone, so the LiteDB row is still
                        // removed.
                        string filePath = Path.Combine(savePath, cache.name);
                        System.IO.File.Delete(filePath);
                        _liteDBFactory.GetLiteDatabase("Master").GetCollection<MusicAICache>().Delete(cache.id);
                        deleteCount++;
                    }
                    // The token is single-use; a second call with it finds nothing and leaves
                    // deleteCount at -1.
                    _memoryCache.Remove(tokenInvalid);
                }
            }
            // Both counts stay -1 when no download starts, including when the STS request fails.
            int downloadCount = -1, downloadErrorCount = -1;
            
            if (!string.IsNullOrWhiteSpace(tokenAdded))
            {
                var cachesAdded = _memoryCache.Get<List<MusicAICache>>(tokenAdded);
                if (cachesAdded.IsNotEmpty())
                {
                    EvaluationClient evaluationClient = _liteDBFactory.GetLiteDatabase("Master").GetCollection<EvaluationClient>().FindOne(x => x.id.Equals(evaluationId)&&x.shortCode.Equals(shortCode));
               
                    MusicAIAliyunOssSts? aliyunOssSts = null;
                    // Storage credentials come from this call; a non-200 code leaves aliyunOssSts
                    // null and skips the download entirely.
                    var (aliyunOssStsInfo, code, msg) = await MusicAIManageService.GetALiYunOSSSTS(_httpClientFactory, _connectionService);
                    _logger.LogInformation(JsonSerializer.Serialize((aliyunOssStsInfo, code,msg)));
                    if (code == 200)
                    {
                        aliyunOssSts = aliyunOssStsInfo;
                    }
                    if (aliyunOssSts != null)
                    {
                        // GetOrCreateTask receives the caller's token key, so repeated calls from
                        // one caller can reuse one manager; StartDownloadAsync returns success and
                        // error counts.
                        var downloadManager = DownloadTaskManager.GetOrCreateTask(token.Item1, _liteDBFactory, aliyunOssSts, _signalRExamServerHub, _memoryCache, _logger, _httpClientFactory);
                        (downloadCount, downloadErrorCount) = await downloadManager.StartDownloadAsync(cachesAdded, savePath, deviceId, evaluationClient);
                    }

                    // The added list is dropped even when no download started, so a new check call
                    // is needed to retry.
                    _memoryCache.Remove(tokenAdded);
                }
            }

            return Ok(new {deleteCount,downloadCount,downloadErrorCount,code=200});
        }
        
        // 暂停下载
        [HttpPost("pause-music-cache")]
        [AuthToken(["admin","teacher","visitor"])]
        public IActionResult PauseDownload()
        {
            var token = GetAuthTokenInfo(null);
            // Only a task registered under the caller's own token key can be paused; otherwise the
            // response is 404.
            if (DownloadTaskManager.TryGetTask(token.Item1, out var manager))
            {
                manager.PauseDownload();
                return Ok();
            }
            return NotFound("No active download task found");
        }
    }
}
