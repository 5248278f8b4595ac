/*
 * Runs as a hosted background loop that drains MusicQueue in small batches and handles each
 * singing-recording record in turn. For each record it first reports the record to the center
 * server, then uploads the local audio file to Aliyun OSS with cached STS credentials, and finally
 * submits an AES-encrypted copy of the record to the music AI service. Outcomes are saved to the
 * LiteDB "Master" database, where the record and its matching student result are marked as pushed
 * or as file missing. Failed attempts go back into the same channel after a growing delay until
 * pushedCount reaches its limit, and final outcomes are broadcast to teacher clients over SignalR.
 * The OSS credentials are fetched at startup and refreshed when missing or close to expiry.
 */
using System.Net.Http;
using System.Text.Json.Nodes;
using IXRARIX.ExamLibrary.Models;
using IXRARIX.ExamServer.DI.SignalRHost;
using IXRARIX.ExamServer.Helper;
using IXRARIX.ExamServer.Helpers;
using IXRARIX.ExamServer.Models;
using IXRARIX.ExamServer.Services;
using LiteDB;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Net.Http.Json;
using Microsoft.AspNetCore.SignalR;

namespace IXRARIX.ExamServer.DI;

/// <summary>
/// 音乐推送后台服务
/// 参考 PushService.cs 的实现模式
/// </summary>
public class MusicPushService : BackgroundService
{
    /// <summary>
    /// Shared channel: ExecuteAsync reads records from it, and PushSubjectResultDataToCloudAsync
    /// writes records back into it when they need another attempt.
    /// </summary>
    private readonly MusicQueue _musicQueue;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly LiteDBFactory _liteDBFactory;
    private readonly CenterServiceConnectionService _connectionService;
    private readonly IConfiguration _configuration;
    private readonly Microsoft.Extensions.Logging.ILogger<MusicPushService> _logger;
    /// <summary>
    /// Cached OSS STS credentials. They are set during startup warm-up and replaced in
    /// PushSubjectResultDataToCloudAsync when null or within five minutes of their expiration.
    /// </summary>
    private MusicAIAliyunOssSts? _aliyunOssSts;
    private readonly IHubContext<SignalRNotifyServerHub> _signalRNotifyServerHub;
    private readonly IMemoryCache _memoryCache;

    // 并发控制配置
    private readonly int _maxConcurrentPushes;
    /// <summary>
    /// Upper bound on how many records one iteration of the main loop collects before processing;
    /// also the initial capacity of the batch buffer.
    /// </summary>
    private readonly int _batchSize;
    /// <summary>
    /// Pause in milliseconds after each record that is pushed without throwing, which spaces out
    /// consecutive uploads.
    /// </summary>
    private readonly int _uploadDelayMs;

    // 信号量控制
    private readonly SemaphoreSlim _concurrencyLimiter;
    
    public MusicPushService(
        MusicQueue musicQueue,
        IHttpClientFactory httpClientFactory,
        LiteDBFactory liteDBFactory,
        CenterServiceConnectionService connectionService,
        IConfiguration configuration,
        Microsoft.Extensions.Logging.ILogger<MusicPushService> logger,
        IHubContext<SignalRNotifyServerHub> signalRNotifyServerHub,
        IMemoryCache memoryCache)
    {
        _musicQueue = musicQueue;
        _httpClientFactory = httpClientFactory;
        _liteDBFactory = liteDBFactory;
        _connectionService = connectionService;
        _configuration = configuration;
        _logger = logger;
        _signalRNotifyServerHub = signalRNotifyServerHub;
        _memoryCache = memoryCache;
        
        // 系统性能自适应配置
        var processorCount = Environment.ProcessorCount;
        // Each setting is read as a nullable int, so a missing key falls back to the CPU-based
        // default. For example, on a 6-core machine with no configuration, concurrency becomes 2
        // and batch size 8.
        _maxConcurrentPushes = _configuration.GetValue<int?>("PushService:Music:MaxConcurrent") ?? CalculateOptimalConcurrency(processorCount);
        _batchSize = _configuration.GetValue<int?>("PushService:Music:BatchSize") ?? CalculateOptimalBatchSize(processorCount);
        _uploadDelayMs = _configuration.GetValue<int?>("PushService:Music:UploadDelayMs") ?? 500; // 每个文件间隔500ms
        
        // 初始化信号量
        _concurrencyLimiter = new SemaphoreSlim(_maxConcurrentPushes, _maxConcurrentPushes);
        
        _logger.LogInformation($"MusicPushService 初始化 - CPU核心数: {processorCount}, 最大并发数: {_maxConcurrentPushes}, 批次大小: {_batchSize}, 上传延迟: {_uploadDelayMs}ms");
    }
    
    /// <summary>
    /// 计算最优并发数 - 基于CPU核心数
    /// </summary>
    private int CalculateOptimalConcurrency(int processorCount)
    {
        // Arms are tested top-down, so 1 to 4 cores give 1, 5 to 8 cores give 2, and anything
        // above 8 gives 3; for example, 12 cores yields 3.
        return processorCount switch
        {
            <= 2 => 1,      // 2核: 音乐文件较大，控制并发
            <= 4 => 1,      // 4核: 仍然保守处理
            <= 8 => 2,      // 8核: 适度并发
            _ => 3          // 16核+: 较高并发但不过激
        };
    }
    
    /// <summary>
    /// 计算最优批次大小
    /// </summary>
    private int CalculateOptimalBatchSize(int processorCount)
    {
        // Arms are tested top-down: 1 to 2 cores give 3, 3 to 4 give 5, 5 to 8 give 8, and more
        // than 8 give 10.
        return processorCount switch
        {
            <= 2 => 3,      // 2核: 小批次
            <= 4 => 5,      // 4核: 中等批次
            <= 8 => 8,      // 8核: 较大批次
            _ => 10         // 16核+: 大批次
        };
    }

    /// <summary>
    /// Performs a one-time warm-up, then repeats collect-and-process cycles until the host stops.
    /// Whatever is still buffered at shutdown is pushed once more without a cancellation token.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // 启动预热：提前获取OSS Token并预热连接，避免第一个音乐推送因Token获取和网络预热而延迟
        try
        {
            _logger.LogInformation("MusicPushService: 正在进行启动预热...");

            // 预热OSS Token获取（30秒超时保护）
            if (_connectionService.centerIsConnected)
            {
                using var warmupCts = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
                warmupCts.CancelAfter(TimeSpan.FromSeconds(30));

                try
                {
                    // If the code is not 200, _aliyunOssSts stays null, so the first real push
                    // requests credentials itself.
                    var (ossToken, code, errMsg) = await MusicAIManageService.GetALiYunOSSSTS(_httpClientFactory, _connectionService);
                    if (code == 200)
                    {
                        _aliyunOssSts = ossToken;
                        _logger.LogInformation("MusicPushService: 启动预热成功 - OSS Token已获取");

                        // 执行OSS连接预热（上传小测试文件）
                        try
                        {
                            var testFilePath = Path.Combine(_connectionService.workspacePath, "models", "SenseVoice", "test.wav");

                            if (File.Exists(testFilePath))
                            {
                                _logger.LogInformation("MusicPushService: 正在进行OSS文件上传预热...");
                                // The warm-up upload goes through the same UploadFileToOSS call as
                                // real uploads, and uses the same rule: an empty or whitespace
                                // result counts as failure.
                                var uploadResult = MusicAIManageService.UploadFileToOSS(_aliyunOssSts, testFilePath, "warmup_test.wav");
                                if (!string.IsNullOrWhiteSpace(uploadResult))
                                {
                                    _logger.LogInformation("MusicPushService: 启动预热成功 - OSS文件上传已完成");
                                }
                                else
                                {
                                    _logger.LogWarning("MusicPushService: OSS文件上传预热返回空URL");
                                }
                            }
                            else
                            {
                                _logger.LogWarning($"MusicPushService: 测试文件不存在，跳过OSS上传预热: {testFilePath}");
                            }
                        }
                        catch (Exception uploadEx)
                        {
                            _logger.LogWarning(uploadEx, "MusicPushService: OSS文件上传预热失败，将继续正常启动");
                        }
                    }
                    else
                    {
                        _logger.LogWarning("MusicPushService: 启动预热时获取OSS Token失败");
                    }
                }
                catch (OperationCanceledException)
                {
                    _logger.LogWarning("MusicPushService: 启动预热超时（30秒），将继续正常启动");
                }
            }
        }
        catch (Exception ex)
        {
            // Every warm-up failure is only logged, so the main loop starts regardless of the
            // center or OSS state.
            _logger.LogWarning(ex, "MusicPushService: 启动预热出错，将继续正常启动");
        }

        // The buffer lives across iterations. It is cleared after a processed batch or an
        // unexpected error, but kept on shutdown so the tail code below can still push it.
        var batchBuffer = new List<MusicAiRecord>(_batchSize);

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // 渐进式批量收集 - 使用短超时确保及时处理
                using var batchCts = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
                // The 3-second budget covers the whole collection phase of one iteration, not each
                // single wait. Example: with batch size 5, if two records arrive in the first
                // second, the timer fires at 3 s and those two are processed as a batch.
                var batchTimeout = TimeSpan.FromSeconds(3); // 音乐文件较大，给更多收集时间
                batchCts.CancelAfter(batchTimeout);

                try
                {
                    // 收集批次数据直到达到批量大小
                    while (batchBuffer.Count < _batchSize)
                    {
                        // TryRead takes records that are already queued without awaiting; the loop
                        // waits only when the channel is empty.
                        if (_musicQueue.Reader.TryRead(out var pushData))
                        {
                            batchBuffer.Add(pushData);
                        }
                        else
                        {
                            // 等待新数据或超时立即处理
                            if (!await _musicQueue.Reader.WaitToReadAsync(batchCts.Token))
                            {
                                // WaitToReadAsync returns false only once the channel writer has
                                // been completed, which ends collection with what has been
                                // gathered so far.
                                break;
                            }
                        }
                    }
                }
                catch (OperationCanceledException) when (batchCts.IsCancellationRequested && !stoppingToken.IsCancellationRequested)
                {
                    // 超时但有数据，继续处理现有批次
                    _logger.LogDebug($"音乐批次收集超时，处理现有 {batchBuffer.Count} 条数据");
                }

                // 处理批次数据
                if (batchBuffer.Count > 0)
                {
                    // Processing runs on the loop's own task, so nothing new is collected until
                    // the whole batch, including upload spacing and retry back-off delays, has
                    // finished.
                    await ProcessBatchSeriallyAsync(batchBuffer, stoppingToken);
                    batchBuffer.Clear();
                }
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                // 服务停止：保留已收集的数据，由下方剩余数据处理推送
                break;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "音乐批量处理数据时发生错误");
                batchBuffer.Clear(); // 清空缓冲区避免重复处理
                // Waits one second before the next collection cycle so a repeating error does not
                // spin the loop.
                await Task.Delay(1000, stoppingToken);
            }
        }
        
        // 服务停止时处理剩余数据
        if (batchBuffer.Count > 0)
        {
            _logger.LogInformation($"服务停止，处理剩余音乐数据 {batchBuffer.Count} 条");
            try
            {
                // CancellationToken.None lets the remaining records, including their delays, still
                // run after shutdown was requested.
                await ProcessBatchSeriallyAsync(batchBuffer, CancellationToken.None);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "处理剩余音乐数据时发生错误");
            }
        }
    }
    
    /// <summary>
    /// 串行处理批量音乐数据 - 稳定处理模式
    /// </summary>
    private async Task ProcessBatchSeriallyAsync(List<MusicAiRecord> batch, CancellationToken cancellationToken)
    {
        // Records are handled strictly one after another. An exception from one record, including
        // a cancelled delay, is logged, and the rest of the batch continues.
        foreach (var data in batch)
        {
            try
            {
                await PushSubjectResultDataToCloudAsync(data, cancellationToken);
                // The delay runs only after a push returns without throwing. With the default 500
                // ms, a batch of 8 adds 4 s of spacing.
                await Task.Delay(_uploadDelayMs, cancellationToken);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"处理音乐数据失败: {data.fileName}");
            }
        }
    }
    
    /// <summary>
    /// 推送音乐数据到中心服务器
    /// </summary>
    public async Task PushMusicToCenterAsync(MusicAiRecord data, CancellationToken cancellationToken)
    {
        // Does nothing unless the center connection flag is set; the status starts at -1 until a
        // response or an exception replaces it.
        int centerStatus = -1;
        string centerMsg = string.Empty;
        var centerIsConnected = _connectionService.centerIsConnected;
        if (centerIsConnected)
        {
            try
            {
                var httpClient = _httpClientFactory.CreateClient();
                var pushUrl = _connectionService.centerUrl + "/evaluation-sync/push-music";

                if (httpClient.DefaultRequestHeaders.Contains("X-Auth-AuthToken"))
                {
                    httpClient.DefaultRequestHeaders.Remove("X-Auth-AuthToken");
                }
                // Removing the header first keeps a single X-Auth-AuthToken value, which carries
                // the current login token.
                httpClient.DefaultRequestHeaders.Add("X-Auth-AuthToken", _connectionService.loginToken);

                // The record is wrapped in ResResult and posted as JSON to the center's push-music
                // endpoint.
                using var response = await httpClient.PostAsJsonAsync(pushUrl, new ResResult<MusicAiRecord>(data), cancellationToken);
                if (response.IsSuccessStatusCode)
                {
                    var responseContent = await response.Content.ReadAsStringAsync();

                    // The status and message come from the body's "code" and "msg" fields. A body
                    // that does not parse to a node with "code" gives status 204, with the raw
                    // body kept in the message.
                    JsonNode? jsonNode = responseContent.ToObject<JsonNode>();
                    if (jsonNode != null && jsonNode["code"] != null)
                    {
                        centerStatus = jsonNode["code"]!.GetValue<int>();
                        centerMsg = jsonNode["msg"]!.GetValue<string>();
                    }
                    else
                    {
                        centerStatus = 204;
                        centerMsg = $"返回数据为:{responseContent}";
                    }
                }
                else
                {
                    //请求异常 直接表示中心服务器是异常的
                    centerStatus = (int)response.StatusCode;
                    // For a non-success HTTP response, the status is the numeric HTTP status code,
                    // for example 502.
                    centerMsg = "接口推送返回数据异常";
                }
            }
            catch (Exception ex)
            {
                //请求异常 直接表示中心服务器是异常的
                centerStatus = 500;
                // Any exception here, including cancellation, is reduced to status 500 with the
                // exception message.
                centerMsg = ex.Message;
            }
        }
    }
    
    /// <summary>
    /// 推送数据到云端
    /// </summary>
    private async Task PushSubjectResultDataToCloudAsync(MusicAiRecord data, CancellationToken cancellationToken)
    {
        // These carry an exception from the upload-and-submit block out of its inner catch, so the
        // retry logic after that block can handle it.
        Exception? innerException = default;
        var taskfailure = 0;
        // When the center is not connected, the record is neither uploaded nor written back to the
        // queue in this call.
        var centerIsConnected = _connectionService.centerIsConnected;
        if (centerIsConnected)
        {
            // serverId becomes null when no server device is known.
            data.serverId = _connectionService.serverDevice?.id;
            // 0 means still pending, 1 means pushed, -1 means file missing; the finally block
            // picks the notification label from this value.
            var status = 0;
            await PushMusicToCenterAsync(data, cancellationToken);//先同步到中心服务器 因为中心如果连接不上数据库就一定会直接提示 再做本地上传逻辑 云端本地音频量很大 会浪费资源 麻烦
            try
            {
                //（2）判断当前已有的Token是否即将过期（少于5分钟过期），就更新以免一直用不同的Token导致认证失败
                var now = DateTime.Now;
                var tokenIsValid = false;
                // Credentials are refreshed when none are cached or when the parsed expiration is
                // less than five minutes away. Example: an expiration of 10:03 checked at 10:00
                // leaves 3 minutes, so new credentials are fetched. If that fetch is not 200,
                // tokenIsValid stays false and the upload steps are skipped.
                if (_aliyunOssSts == null || DateTime.TryParse(_aliyunOssSts.expiration, out var expirationTime) && (expirationTime - now).TotalMinutes < 5)
                {
                    var (result, code, errMsg) = await MusicAIManageService.GetALiYunOSSSTS(_httpClientFactory, _connectionService);
                    if (code == 200)
                    {
                        _aliyunOssSts = result;
                        tokenIsValid = true;
                    }
                }
                else
                {
                    tokenIsValid = true;
                }
                
                // 确认Token有效后，进行文件上传
                if (tokenIsValid)
                {
                    // 1.检查本地音频文件是否存在
                    var localRecordPath = Path.Combine(_connectionService.workspacePath, "upload", "music", "record", data.evaluationId);
                    // The expected file is
                    // workspace/upload/music/record/{evaluationId}/{fileName}.
                    var localRecordFilePath = Path.Combine(localRecordPath, data.fileName);
                    if (File.Exists(localRecordFilePath))
                    {
                        // 2.检查文件大小并记录日志
                        var fileInfo = new FileInfo(localRecordFilePath);
                        // Large files only produce a warning, and the upload still proceeds. The
                        // size uses integer division, so 15,000,000 bytes is logged as 14 MB.
                        if (fileInfo.Length > 10 * 1024 * 1024) // 10MB
                        {
                            _logger.LogWarning($"音乐文件过大: {data.fileName}, 大小: {fileInfo.Length / 1024 / 1024}MB");
                        }
                        
                        //3.上传到阿里云OSS
                        try
                        {
                            // The null-forgiving operator relies on tokenIsValid being true only
                            // after _aliyunOssSts was set or found non-null.
                            string recordOssUrl = MusicAIManageService.UploadFileToOSS(_aliyunOssSts!, localRecordFilePath, data.fileName);

                            if (!string.IsNullOrWhiteSpace(recordOssUrl))
                            {
                                // 4. 记录上传到OSS成功的 OSS路径到数据实例
                                data.ossUrl = recordOssUrl;
                                data.recordUrl = recordOssUrl;
                                // 为什么不本地直接发送给推送事件，因为需要步骤4
                                var uploadData = data.ToJsonString().ToObject<MusicAiRecord>();
                                if (uploadData != null)
                                {
                                    uploadData.id = null;
                                    uploadData.createTime = null;
                                    // 清除本地状态字段，服务器默认保存为"待推送"状态
                                    uploadData.status = null;
                                    var pkg = uploadData.ToJsonString();

                                    // The whole JSON payload is encrypted, and the "encrypt"
                                    // header set to "1" below accompanies it.
                                    var encryptStr = AESHelper.Encrypt(pkg); // 增加 AES 加密
                                    var httpClient = _httpClientFactory.CreateClient();
                                    // TrimEnd plus "/" ensures exactly one trailing slash, so a
                                    // musicUrl ending in "/api" becomes ".../api/". The relative
                                    // path is then appended after "api" instead of replacing that
                                    // segment.
                                    httpClient.BaseAddress = new Uri(_connectionService.musicUrl.TrimEnd('/') + "/");
                                    // 根据是否为首次推送调整超时时间：首次推送给足够时间[OSS->MusicAIService音乐分析->反馈到云端MusicAIService数据库->拉取到本地Master数据库->同步到中心服务器数据库]，重试时使用60秒
                                    int timeoutSeconds = (data.pushedCount == 0) ? 120 : 60;
                                    httpClient.Timeout = TimeSpan.FromSeconds(timeoutSeconds);

                                    var request = new HttpRequestMessage(HttpMethod.Put, "musicLocalCache/submitSchoolCachedAudio")
                                    {
                                        Content = new StringContent(encryptStr, System.Text.Encoding.UTF8, "application/json")
                                    };
                                    request.Headers.Add("appId", Constant._MusicAIServerAppId);
                                    // thirdSchoolId is asserted non-null; a null value would make
                                    // Headers.Add throw, which the inner catch turns into a retry.
                                    request.Headers.Add("schoolCode", data.thirdSchoolId!);
                                    request.Headers.Add("encrypt", "1");
                                    using var response = await httpClient.SendAsync(request, cancellationToken);
                                    if (response.IsSuccessStatusCode)
                                    {
                                        var responseContent = await response.Content.ReadAsStringAsync();

                                        var responseContentJsonStr = responseContent;
                                        // The response body is treated as cipher text, with every
                                        // double quote removed first, such as the quotes around a
                                        // JSON string value.
                                        responseContentJsonStr = AESHelper.Decrypt(responseContentJsonStr.Replace("\"", "")); //因为MusicAI的响应数据是加密的返回来
                                        var customResponse = responseContentJsonStr.ToObject<JsonNode>();
                                        // String interpolation turns the node into text, so only a
                                        // value whose text is exactly "1" counts as success. A
                                        // missing "success" field becomes an empty string and
                                        // takes the retry path.
                                        if ($"{customResponse?["success"]}".Equals("1"))
                                        {
                                            // MarkDataAsPushed runs before the increment, so the
                                            // stored record keeps the pushedCount it had before
                                            // this attempt.
                                            MarkDataAsPushed(data);
                                            data.pushedCount++; //防止以防万一又重新入队列推送
                                            status = 1;
                                        }
                                        else
                                        {
                                            // 我们需要重试推送
                                            data.pushedCount++;

                                            // 重新放回队列等待下次重试
                                            if (data.pushedCount < 3)
                                            {
                                                // 指数退避: 1s, 2s
                                                var delaySeconds = (int)Math.Pow(2, data.pushedCount - 1);
                                                // The back-off doubles with each attempt: after the
                                                // increment, pushedCount 1 waits 2^0 = 1 s and
                                                // pushedCount 2 waits 2 s. At 3 nothing is requeued,
                                                // and the finally block reports the record as
                                                // failed.
                                                await Task.Delay(TimeSpan.FromSeconds(delaySeconds), cancellationToken);
                                                // The record goes back into the same channel and is
                                                // picked up by a later batch, after any records
                                                // already waiting.
                                                await _musicQueue.Writer.WriteAsync(data, cancellationToken);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        _logger.LogWarning($"音乐推送失败, 状态码: {response.StatusCode}, 文件: {data.fileName}");
                                        // An HTTP failure status follows the same
                                        // count-and-requeue rule as a reply without success "1":
                                        // at most two requeues.
                                        data.pushedCount++;

                                        //(5)重新放回队列等待下次重试
                                        if (data.pushedCount < 3)
                                        {
                                            // 指数退避: 1s, 2s
                                            var delaySeconds = (int)Math.Pow(2, data.pushedCount - 1);
                                            await Task.Delay(TimeSpan.FromSeconds(delaySeconds), cancellationToken);
                                            await _musicQueue.Writer.WriteAsync(data, cancellationToken);
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // An empty URL is logged without changing pushedCount or the
                                // queue.
                                _logger.LogError($"OSS上传失败: {data.fileName}");
                            }
                        }
                        catch (Exception ex)
                        {
                            innerException = ex;
                            taskfailure = 1;
                        }
                        // This path allows up to three requeues: pushedCount 1, 2 and 3 wait 1 s,
                        // 2 s and 4 s. Only at 4 is the record no longer requeued.
                        if (taskfailure == 1)
                        {
                            _logger.LogError($"音乐推送失败: {innerException!.Message}{innerException.StackTrace}, 文件: {data.fileName}");
                            data.pushedCount++;
                            // 重新放回队列等待下次重试
                            if (data.pushedCount <= 3)
                            {
                                // 指数退避: 1s, 2s, 4s
                                var delaySeconds = (int)Math.Pow(2, data.pushedCount - 1);
                                await Task.Delay(TimeSpan.FromSeconds(delaySeconds), cancellationToken);
                                await _musicQueue.Writer.WriteAsync(data, cancellationToken);
                            }
                        }
                    }
                    else
                    {
                        // If the local file is gone, the outcome depends only on whether an
                        // earlier attempt already stored an OSS URL in the record.
                        _logger.LogWarning($"音乐文件不存在: {localRecordFilePath}, 学生: {data.thirdStudentName}, 视为已上传");
                        
                        // 文件不存在时，检查是否已经有OSS链接
                        if (!string.IsNullOrWhiteSpace(data.ossUrl))
                        {
                            _logger.LogInformation($"检测到已有OSS链接: {data.ossUrl}，直接标记为已上传");
                            MarkDataAsPushed(data);
                            status = 1;
                        }
                        else
                        {
                            _logger.LogWarning($"文件不存在且无OSS链接，将标记为文件丢失状态");
                            MarkDataAsFileMissing(data);
                            status = -1;
                            // Setting pushedCount to 3 also satisfies the finally condition, so
                            // teachers are notified with the file-missing label.
                            data.pushedCount = 3; // 设为最大重试次数，停止推送
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The outer catch handles exceptions thrown outside the inner catch, such as the
                // credential request, file checks, back-off delays and writes back into the queue.
                _logger.LogError(ex, $"推送音乐数据异常: {data.fileName}, 第{data.pushedCount}次尝试, 异常类型: {ex.GetType().Name}");
                
                switch (ex)
                {
                    // 根据不同的异常类型输入不同的诊断信息
                    case HttpRequestException httpEx when httpEx.InnerException is TimeoutException:
                        _logger.LogWarning($"音乐推送超时: {data.fileName}, 网络迟迟或服务器延迟。正在设置为最大重试次数以探索问题。");
                        // A timeout wrapped in HttpRequestException is not requeued; pushedCount
                        // jumps to 3, and the finally block reports the record as failed.
                        data.pushedCount = 3; // 设为最大重试次数
                        break;
                    default:
                        data.pushedCount++;
                        // Other exceptions get up to three requeues with the 1 s, 2 s, 4 s
                        // back-off.
                        if (data.pushedCount <= 3)
                        {
                            // 指数退避: 1s, 2s, 4s
                            var delaySeconds = (int)Math.Pow(2, data.pushedCount - 1);
                            _logger.LogInformation($"音乐推送将在{delaySeconds}秒后重试: {data.fileName}");
                            await Task.Delay(TimeSpan.FromSeconds(delaySeconds), cancellationToken);
                            // 重新放回队列
                            await _musicQueue.Writer.WriteAsync(data, cancellationToken);
                        }
                        break;
                }
            }
           
            finally
            {
                // 成功或最终失败都发送通知
                if (status == 1 || status == -1 || data.pushedCount >= 3)
                {
                    // The finally block also runs when an exception escapes the catch. Every
                    // connection listed in teacherClients gets a message; status 0 with
                    // pushedCount of 3 or more gets the failed-push label.
                    var connections = _connectionService.teacherClients;
                    foreach (var connection in connections)
                    {
                        var subjectName = status switch
                        {
                            -1 => "音乐演唱(文件丢失)",
                            1 => "音乐演唱",
                            _ => "音乐演唱(推送失败)"
                        };
                        // The notify content is serialized to a JSON string inside MessageContent,
                        // and its pushed field carries -1, 0 or 1 from status.
                        await _signalRNotifyServerHub.SendMessage(_memoryCache, _logger, connection, Constant._Message_grant_type_exam_notify, new MessageContent
                        {
                            dataId = data.evaluationId,
                            messageType = Constant._Message_type_message,
                            status = Constant._Message_status_success,
                            content = new NotifyContent
                            {
                                studentId = data.thirdStudentId,
                                studentName = data.thirdStudentName,
                                subjectName = subjectName,
                                subjectId = "music_ai",
                                evaluationId = data.evaluationId,
                                pushed = status,
                                pushedCount = data.pushedCount
                            }.ToJsonString()
                        }, true);
                    }
                }
            }
            // The second center push sends the record as it stands after this attempt, including
            // ossUrl, pushed and pushedCount changes. It runs even when the record was requeued,
            // but not when an exception escapes the finally block.
            await PushMusicToCenterAsync(data, cancellationToken);
        }
    }
    
    /// <summary>
    /// 标记数据为已推送
    /// </summary>
    private void MarkDataAsPushed(MusicAiRecord data)
    {
        // The update to the record and the update to the matching student result share one
        // transaction, so a failure rolls both back. The exception is logged, not raised.
        var db = _liteDBFactory.GetLiteDatabase("Master");
        try
        {
            db.BeginTrans();
            
            if (data != null)
            {
                // In this file, pushed = 2 marks a successful upload and 3 a missing file; the
                // matching student result gets the same value.
                data.pushed = 2;
                db.GetCollection<MusicAiRecord>().Upsert(data);

                // 新增/修改对应正式数据表对应的状态信息为AI演唱已经推送到了云服务中心
                var esr = db.GetCollection<EvaluationStudentResult>()
                    .Find(x => !string.IsNullOrWhiteSpace(x.evaluationId) && x.evaluationId.Equals(data.evaluationId)
                    && x.musicAIResult != null  && !string.IsNullOrWhiteSpace(x.musicAIResult.taskId) && x.musicAIResult.taskId.Equals(data.taskId)
                    && !string.IsNullOrWhiteSpace(x.studentId) && x.studentId.Equals(data.thirdStudentId)).FirstOrDefault();
                // Only the first student result matching evaluationId, taskId and student id is
                // updated. If none matches, only the record itself is saved.
                if (esr != null && esr.musicAIResult != null)
                {
                    esr.musicAIResult.pushed = 2;
                    db.GetCollection<EvaluationStudentResult>().Update(esr);
                }
            }
            
            // The commit is reached only when both writes succeed; a null data commits an empty
            // transaction.
            db.Commit();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "音乐推送状态保存失败");
            db.Rollback();
        }
    }
    
    /// <summary>
    /// 标记数据为文件缺失状态
    /// </summary>
    private void MarkDataAsFileMissing(MusicAiRecord data)
    {
        // Uses the same transaction pattern as MarkDataAsPushed. Upsert inserts the record when
        // its id is not yet stored and updates it otherwise.
        var db = _liteDBFactory.GetLiteDatabase("Master");
        try
        {
            db.BeginTrans();
            
            if (data != null)
            {
                data.pushed = 3; // 3表文件丢失
                db.GetCollection<MusicAiRecord>().Upsert(data);

                var esr = db.GetCollection<EvaluationStudentResult>()
                    .Find(x => !string.IsNullOrWhiteSpace(x.evaluationId) && x.evaluationId.Equals(data.evaluationId)
                    && x.musicAIResult != null  && !string.IsNullOrWhiteSpace(x.musicAIResult.taskId) && x.musicAIResult.taskId.Equals(data.taskId)
                    && !string.IsNullOrWhiteSpace(x.studentId) && x.studentId.Equals(data.thirdStudentId)).FirstOrDefault();
                if (esr != null && esr.musicAIResult != null)
                {
                    esr.musicAIResult.pushed = 3;
                    db.GetCollection<EvaluationStudentResult>().Update(esr);
                }
            }
            
            db.Commit();
        }
        catch (Exception ex)
        {
            // The null-conditional operator keeps the error log itself from throwing when data is
            // null.
            _logger.LogError(ex, $"标记文件丢失状态失败: {data?.fileName}");
            db.Rollback();
        }
    }
}
