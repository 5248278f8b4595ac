/*
 * Drains the activity queue in batches on a background loop and posts each item to the center
 * service's activity-result endpoint, with only a fixed number of posts running at once.
 * ExecuteAsync collects up to the batch size, or whatever arrives within three seconds, and passes
 * the batch to ProcessBatchAsync, which gates each post with a semaphore. A successful post marks
 * the stored student result and the push record as pushed in LiteDB. A failed post is put back on
 * the same queue after a growing delay, for at most three attempts. Once an item succeeds or fails
 * for the last time, each connected teacher client is notified through SignalR.
 */
using IXRARIX.ExamServer.DI.SignalRHost;
using IXRARIX.ExamServer.Helper;
using IXRARIX.ExamServer.Models;
using LiteDB;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Caching.Memory;
using System.Net.Http.Json;

namespace IXRARIX.ExamServer.DI
{
    /// <summary>
    /// 活动推送服务
    /// </summary>
    public class ActivityPushService : BackgroundService
    {
        /// <summary>
        /// The same queue is both the source of work and the target of retries, so a retried item
        /// rejoins behind anything already waiting.
        /// </summary>
        private readonly ActivityQueue _activityQueue;
        private readonly IHttpClientFactory _httpClientFactory;
        private readonly LiteDBFactory _liteDBFactory;
        /// <summary>
        /// Supplies the connection flag, the center URL, the fallback token and the teacher
        /// connection IDs, all read on every push.
        /// </summary>
        private readonly CenterServiceConnectionService _connectionService;
        private readonly IConfiguration _configuration;
        private readonly ILogger<ActivityPushService> _logger;
        private readonly IHubContext<SignalRNotifyServerHub> _signalRNotifyServerHub;
        private readonly IMemoryCache _memoryCache;

        // 并发控制相关
        private readonly int _maxConcurrentPushes;
        /// <summary>
        /// The most items gathered per round; it is also the starting capacity of the batch buffer.
        /// </summary>
        private readonly int _batchSize;

        /// <summary> 最大连接数量 </summary>
        private readonly SemaphoreSlim _concurrencyLimiter; // 添加一个用于限制并发的信号量

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="activityQueue"></param>
        /// <param name="httpClientFactory"></param>
        /// <param name="liteDBFactory"></param>
        /// <param name="connectionService"></param>
        /// <param name="configuration"></param>
        /// <param name="logger"></param>
        /// <param name="signalRNotifyServerHub"></param>
        /// <param name="memoryCache"></param>
        public ActivityPushService(ActivityQueue activityQueue, IHttpClientFactory httpClientFactory, LiteDBFactory liteDBFactory, CenterServiceConnectionService connectionService, IConfiguration configuration,
            ILogger<ActivityPushService> logger, IHubContext<SignalRNotifyServerHub> signalRNotifyServerHub, IMemoryCache memoryCache)
        {
            _activityQueue = activityQueue;
            _httpClientFactory = httpClientFactory;
            _liteDBFactory = liteDBFactory;
            _connectionService = connectionService;
            _configuration = configuration;
            _logger = logger;
            _signalRNotifyServerHub = signalRNotifyServerHub;
            _memoryCache = memoryCache;

            // 初始化并发控制参数
            var processorCount = Environment.ProcessorCount;

            // 最大并发推送数 - 基于配置或自动计算
            _maxConcurrentPushes = _configuration.GetValue<int?>("PushService:Activity:MaxConcurrent") ?? CalculateOptimalConcurrency(processorCount);

            // 批处理大小 - 基于配置或自动计算
            _batchSize = _configuration.GetValue<int?>("PushService:Activity:BatchSize") ?? CalculateOptimalBatchSize(processorCount);

            // 初始化并发限制器
            _concurrencyLimiter = new SemaphoreSlim(_maxConcurrentPushes, _maxConcurrentPushes);

            // With no configured values, 6 cores give 6 / 2 = 3 concurrent pushes and batches of
            // 15, and 16 cores give Math.Min(16 * 3 / 4, 8) = 8 and batches of 20. Configured
            // values are used exactly as given.
            _logger.LogInformation($"ActivityPushService 初始化 - CPU核心数: {processorCount}, 最大并发数: {_maxConcurrentPushes}, 批次大小: {_batchSize}");
        }

        /// <summary>
        /// 计算最佳并发数
        /// </summary>
        private int CalculateOptimalConcurrency(int processorCount)
        {
            // 基于CPU核心数动态调整并发数
            return processorCount switch
            {
                1 => 1, // 单核：最多1个并发
                2 => 1, // 双核：最多1个并发  
                >= 3 and <= 4 => 2, // 四核：最多2个并发
                > 4 and <= 8 => processorCount / 2, // 五到八核：核心数的一半
                > 8 => Math.Min(processorCount * 3 / 4, 8) // 八核以上：核心数的3/4，但最大8个
            };
        }

        /// <summary>
        /// 计算最佳批处理大小
        /// </summary>
        private int CalculateOptimalBatchSize(int processorCount)
        {
            // 基于CPU核心数动态调整批处理大小
            return processorCount switch
            {
                1 => 5,  // 单核：每批5条
                2 => 8,  // 双核：每批8条
                >= 3 and <= 4 => 10,  // 四核：每批10条
                > 4 and <= 8 => 15,  // 五到八核：每批15条
                > 8 => 20  // 八核以上：每批20条
            };
        }

        /// <summary>
        /// Runs until the host stops it. Each round collects a batch and finishes processing it
        /// before the next collection begins, so batches never overlap.
        /// </summary>
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // Declared outside the loop so that items collected when shutdown interrupts a round
            // survive to the final flush below.
            var batchBuffer = new List<ActivityPushData>(_batchSize);
            // Bounds each collection round: a round ends when the buffer is full, when the time
            // runs out, or when the channel is completed and empty.
            var batchTimeout = TimeSpan.FromSeconds(3);

            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    // A fresh linked source each round restarts the three-second clock while still
                    // reacting to the stop token. The timer also covers the wait for the first
                    // item, so an idle round simply loops.
                    using var cts = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
                    cts.CancelAfter(batchTimeout);

                    try
                    {
                        // 收集一批数据
                        while (batchBuffer.Count < _batchSize && await _activityQueue.Reader.WaitToReadAsync(cts.Token))
                        {
                            // Takes whatever is already buffered without waiting and stops at the
                            // batch size, so the rest stays in the channel for the next round.
                            while (batchBuffer.Count < _batchSize && _activityQueue.Reader.TryRead(out var data))
                            {
                                batchBuffer.Add(data);
                            }
                        }
                    }
                    catch (OperationCanceledException) when (cts.IsCancellationRequested && !stoppingToken.IsCancellationRequested)
                    {
                        // 超时但服务未停止，处理已收集的数据
                        _logger.LogDebug($"活动批次收集超时，处理现有 {batchBuffer.Count} 条数据");
                    }

                    // 处理收集到的一批数据
                    if (batchBuffer.Count > 0)
                    {
                        // Uses the stop token rather than the round's timed token, so the
                        // three-second limit applies only to collection and not to the pushes.
                        await ProcessBatchAsync(batchBuffer, stoppingToken);
                        // Cleared only after the batch has finished. If processing throws, the
                        // general handler below clears it instead.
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
                    // Any other failure discards the current batch, so those items are not retried
                    // here, and the loop pauses for one second before collecting again.
                    _logger.LogError(ex, "活动批量处理数据时发生错误");

                    // 清空缓冲区，避免重复处理问题数据
                    batchBuffer.Clear();

                    // 降频重试
                    await Task.Delay(1000, stoppingToken);
                }
            }

            // 处理剩余数据
            if (batchBuffer.Count > 0)
            {
                // Reached only when a stop request broke the loop while items were still buffered.
                _logger.LogInformation($"服务停止，处理剩余活动数据 {batchBuffer.Count} 条");
                try
                {
                    // CancellationToken.None lets these last pushes, their semaphore waits and any
                    // retry delays run to the end even though the host is stopping.
                    await ProcessBatchAsync(batchBuffer, CancellationToken.None);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "处理剩余活动数据时发生错误");
                }
            }
        }

        /// <summary>
        /// 处理一批数据
        /// </summary>
        private async Task ProcessBatchAsync(List<ActivityPushData> batch, CancellationToken cancellationToken)
        {
            // 使用并发控制，避免同时创建过多任务
            var tasks = new List<Task>();
            // Items start in buffer order, but the posts run in parallel and may finish in any
            // order.
            foreach (var data in batch)
            {
                // Waiting here, before Task.Run, keeps the number of running pushes at or below
                // the limit. With a limit of 3 and 15 items, the fourth item waits until one of
                // the first three releases its permit.
                await _concurrencyLimiter.WaitAsync(cancellationToken);

                var task = Task.Run(async () =>
                {
                    try
                    {
                        // A retry delay inside this call also holds the permit, so a failing item
                        // keeps one slot busy for up to two extra seconds.
                        await PushActivityResultDataToCloudAsync(data, cancellationToken);
                    }
                    finally
                    {
                        // Released in finally so that a push that throws still frees its permit;
                        // otherwise each failure would shrink the limiter by one.
                        _concurrencyLimiter.Release();
                    }
                });

                tasks.Add(task);
            }

            // 等待当前批次完成
            await Task.WhenAll(tasks);
        }

        /// <summary>
        /// Posts one item and settles the result. Success marks the item as pushed. Failure raises
        /// pushedCount and requeues the item while fewer than three attempts have been made. The
        /// finally block notifies teachers once the item is settled.
        /// </summary>
        private async Task PushActivityResultDataToCloudAsync(ActivityPushData data, CancellationToken cancellationToken)
        {
            // When the center is not connected, the method returns without posting, counting,
            // requeuing or notifying, so the item leaves the pipeline.
            if (_connectionService.centerIsConnected)
            {
                // Stays 0 unless the post succeeds. It decides whether the notification below is
                // sent and is passed to teachers as the pushed value.
                int status = 0;

                try
                {
                    var client = _httpClientFactory.CreateClient();

                    // Set before any request is sent. It affects this post only, because the
                    // factory hands out a new client on each call.
                    client.Timeout = TimeSpan.FromSeconds(30); // 批量推送使用较长超时

                    var url = $"{_connectionService.centerUrl}/student/submit-activity-result";

                    //移除旧的令牌头
                    if (client.DefaultRequestHeaders.Contains("X-Auth-AuthToken"))
                    {
                        // Removing the header before adding it leaves only one value under that
                        // name.
                        client.DefaultRequestHeaders.Remove("X-Auth-AuthToken");
                    }

                    // Logged only before the first attempt, so retries of the same item skip this
                    // line. The auth header below takes the item's own token when it has one,
                    // otherwise the service-wide token.
                    if (data.pushedCount == 0)
                    {
                        _logger.LogInformation($"推送活动数据准备推送=>>序号：{data.order}--学号：{data.studentId}--姓名：{data.studentName}--活动类型：{data.type}");
                    }
                    //添加请求标头
                    client.DefaultRequestHeaders.Add("X-Auth-AuthToken", data.loginToken ?? _connectionService.loginToken);

                    // Serialized as JSON with the literal client value. originalId is sent three
                    // times, under its own name and as surveyId and voteId, and papers keeps its
                    // property name.
                    using var response = await client.PostAsJsonAsync(url, new
                    {
                        client = "client",
                        costTime = data.costTime,
                        settingId = data.settingId,
                        studentId = data.studentId,
                        school = data.school,
                        evaluationId = data.evaluationId,
                        activityId = data.activityId,
                        type = data.type,
                        originalId = data.originalId,
                        surveyId = data.originalId, // 兼容问卷旧字段
                        voteId = data.originalId, // 兼容投票旧字段
                        data.papers
                    }, cancellationToken);

                    // Any 2xx status counts as success. Other statuses take the retry path below
                    // without throwing.
                    if (response.IsSuccessStatusCode)
                    {
                        // 标记为已推送
                        MarkDataAsPushed(data);

                        // Set after MarkDataAsPushed, which logs its own errors, so a failure to
                        // record the push locally still counts as a successful push.
                        status = 1;
                        // Counts attempts, including the successful one.
                        data.pushedCount++;
                        _logger.LogInformation($"推送活动数据推送成功=>>序号：{data.order}--学号：{data.studentId}--姓名：{data.studentName}--活动类型：{data.type}");
                    }
                    else
                    {
                        _logger.LogWarning($"推送活动数据失败 {data.activityId}, 学生 {data.studentId}, 状态码: {response.StatusCode}");

                        // This attempt counter is shared with the exception path; the item is
                        // requeued only while the count stays below three.
                        data.pushedCount++;

                        if (data.pushedCount < 3)
                        {
                            //指数退避重试
                            var retryDelay = (int)Math.Pow(2, data.pushedCount - 1);
                            // Exponential backoff from pushedCount: after attempt 1 the delay is
                            // 2^0 = 1 second, after attempt 2 it is 2^1 = 2 seconds, and after
                            // attempt 3 there is no retry, so each item is tried at most three
                            // times.
                            await Task.Delay(TimeSpan.FromSeconds(retryDelay), cancellationToken);
                            // Writes straight to the channel writer, so this waits when the
                            // bounded queue is full and skips the near-capacity warning in
                            // TryAddAsync.
                            await _activityQueue.Writer.WriteAsync(data, cancellationToken);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Covers transport errors, timeouts and cancellation, and handles them the
                    // same way as a non-success status.
                    _logger.LogError(ex, "推送活动数据异常 " + data.activityId + ", 学生 " + data.studentId);
                    data.pushedCount++;

                    if (data.pushedCount < 3)
                    {
                        //指数退避重试
                        var retryDelay = (int)Math.Pow(2, data.pushedCount - 1);
                        // Same delays as above. If the token is already canceled, this delay
                        // throws and the item is not requeued.
                        await Task.Delay(TimeSpan.FromSeconds(retryDelay), cancellationToken);
                        await _activityQueue.Writer.WriteAsync(data, cancellationToken);
                    }
                }
                finally
                {
                    // Any type other than exactly "survey", including null, gets the vote label.
                    var activityType = data.type != null && data.type.Equals("survey") ? "问卷" : "投票";

                    // Teachers hear about an item only once it is settled: after a success, or
                    // after the third failed attempt. Failures before that stay silent.
                    if (status == 1 || data.pushedCount >= 3)
                    {  
                        // One message is sent per teacher connection ID; with no teacher
                        // connected, nothing is sent.
                        var ids = _connectionService.teacherClients;

                        foreach (var signalRConnectionId in ids)
                        {
                            // The message uses the evaluation ID as its dataId and carries the
                            // push outcome (pushed 0 or 1) and the attempt count as serialized
                            // JSON content.
                            await _signalRNotifyServerHub.SendMessage(_memoryCache, _logger, signalRConnectionId, Constant._Message_grant_type_exam_notify,
                           new MessageContent
                           {
                               dataId = data.evaluationId,
                               messageType = Constant._Message_type_message,
                               status = Constant._Message_status_success,
                               content = (new NotifyContent
                               {
                                   studentId = data.studentId,
                                   studentName = data.studentName,
                                   subjectName = $"{activityType}活动",
                                   subjectId = data.activityId,
                                   evaluationId = data.evaluationId,
                                   pushed = status,
                                   pushedCount = data.pushedCount
                               }).ToJsonString()
                           }, true);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 标记数据为已推送
        /// </summary>
        private void MarkDataAsPushed(ActivityPushData data)
        {
            // All reads and writes below share one transaction on the database the factory returns
            // for this name.
            var litedb = _liteDBFactory.GetLiteDatabase("Master");

            try
            {
                litedb.BeginTrans();

                // Finds the parent student result by the ID that was copied into the push item
                // when it was built.
                var studentResult = litedb.GetCollection<EvaluationStudentResult>().FindOne(x => x.id.Equals(data.studentResultId));

                if (studentResult != null)
                {
                    // Entries with blank IDs are skipped before the comparison, and only the first
                    // match is updated.
                    var activityResult = studentResult.activityResults.Where(x => !string.IsNullOrWhiteSpace(x.id) && x.id.Equals(data.id)).FirstOrDefault();

                    if (activityResult != null)
                    {
                        activityResult.pushed = 2;
                    }

                    // The whole student result is written back even when no matching activity
                    // entry was found.
                    litedb.GetCollection<EvaluationStudentResult>().Upsert(studentResult);
                }
                if (data != null)
                {
                    // 2 is the pushed value, written both on the embedded activity result and on
                    // the queued item's own record.
                    data.pushed = 2;

                    // Upsert inserts the item's record if it is absent and replaces it otherwise.
                    litedb.GetCollection<ActivityPushData>().Upsert(data);
                }

                // Both writes become visible together; a failure before this point leaves neither
                // of them applied.
                litedb.Commit();
            }
            catch (Exception ex) 
            {
                _logger.LogError(ex, "Error marking activity data as pushed: " + ex.Message);
                // The exception is logged and swallowed, so the caller cannot tell that marking
                // failed.
                litedb.Rollback();
            }
        }
    }
}
