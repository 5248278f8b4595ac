/*
 * Runs in the background, draining DataQueue in batches and uploading each subject result to the
 * center service's upsert-new-record endpoint. ExecuteAsync gathers up to _batchSize items, or
 * whatever arrives within three seconds. ProcessBatchAsync runs those items with at most
 * _maxConcurrentPushes uploads at once, and PushSubjectResultDataToCloudAsync posts one item. A
 * successful post records the pushed state in the local LiteDB database. A failed post is written
 * back to the same queue after a backoff, up to three attempts in all, and teacher clients are
 * notified once an item succeeds or runs out of attempts.
 */
using IXRARIX.ExamServer.Helper;
using IXRARIX.ExamServer.Models;
using LiteDB;
using System.Threading.Channels;
using IXRARIX.ExamServer.DI.SignalRHost;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.AspNetCore.SignalR;
using System.Threading;

namespace IXRARIX.ExamServer.DI
{
    public class SubjectPushService : BackgroundService
    {
        private readonly DataQueue _dataQueue;
        private readonly IHttpClientFactory _httpClientFactory;
        private readonly LiteDBFactory _liteDBFactory;
        private readonly CenterServiceConnectionService _connectionService;
        private readonly IConfiguration _configuration;
        private readonly ILogger<SubjectPushService> _logger;
        private readonly IHubContext<SignalRNotifyServerHub> _signalRNotifyServerHub;
        private readonly IMemoryCache _memoryCache;

        // 动态计算的优化参数
        private readonly int _maxConcurrentPushes;
        /// <summary>
        /// This is the most items taken from the queue before a batch is processed. A shorter batch
        /// is processed when the three-second collection window closes.
        /// </summary>
        private readonly int _batchSize;
        /// <summary>
        /// Each upload holds one slot from before its task starts until the upload method returns,
        /// including any retry backoff delay and re-enqueue inside it.
        /// </summary>
        private readonly SemaphoreSlim _concurrencyLimiter;

        public SubjectPushService(
            DataQueue dataQueue,
            IHttpClientFactory httpClientFactory,
            LiteDBFactory liteDBFactory,
            CenterServiceConnectionService connectionService,
            IConfiguration configuration,
            ILogger<SubjectPushService> logger,
            IHubContext<SignalRNotifyServerHub> signalRNotifyServerHub,
            IMemoryCache memoryCache)
        {
            _dataQueue = dataQueue;
            _httpClientFactory = httpClientFactory;
            _liteDBFactory = liteDBFactory;
            _connectionService = connectionService;
            _configuration = configuration;
            _logger = logger;
            _signalRNotifyServerHub = signalRNotifyServerHub;
            _memoryCache = memoryCache;

            // 根据硬件配置动态计算参数
            var processorCount = Environment.ProcessorCount;

            // 从配置读取或动态计算参数
            _maxConcurrentPushes = _configuration.GetValue<int?>("PushService:Subject:MaxConcurrent")
                ?? CalculateOptimalConcurrency(processorCount);

            // Configured values take precedence over computed ones. Concurrency must be positive,
            // because SemaphoreSlim rejects a maximum count of zero or less. A negative batch size
            // makes the List allocation in ExecuteAsync throw.
            _batchSize = _configuration.GetValue<int?>("PushService:Subject:BatchSize")
                ?? CalculateOptimalBatchSize(processorCount);

            _concurrencyLimiter = new SemaphoreSlim(_maxConcurrentPushes, _maxConcurrentPushes);

            _logger.LogInformation(
                $"SubjectPushService 初始化 - CPU核心数: {processorCount}, " +
                $"最大并发数: {_maxConcurrentPushes}, " +
                $"批次大小: {_batchSize}");
        }

        /// <summary>
        /// 动态计算最优并发数
        /// </summary> 
        private int CalculateOptimalConcurrency(int processorCount)
        {
            // Examples: 1 or 2 cores give 1, 3 or 4 give 2, 6 gives 3 and 8 gives 4. 10 cores give
            // min(7, 8) = 7 and 16 give min(12, 8) = 8, so concurrency never exceeds 8.
            return processorCount switch
            {
                <= 2 => 1,      // 双核：强制串行推送
                <= 4 => processorCount >= 3 ? 2 : 1,  // 4核：3核2并发，2核1并发
                <= 8 => processorCount / 2, // 6-8核：中等并发
                _ => Math.Min(processorCount * 3 / 4, 8) // 大于8核：保守并发
            };
        }

        /// <summary>
        /// 动态计算优化批次大小
        /// </summary>
        private int CalculateOptimalBatchSize(int processorCount)
        {
            // Examples: 2 cores give 5, 4 give 10, 8 give 15 and 12 give 20.
            return processorCount switch
            {
                <= 2 => 5,      // 双核：小批次
                <= 4 => processorCount >= 3 ? 10 : 8,  // 4核：3核10，2核8
                <= 8 => 15,     // 6-8核：中等批次
                _ => 20         // 大于8核：大批次
            };
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // The buffer lives across loop iterations, so items gathered before a stop request are
            // still available to the final pass after the loop.
            var batchBuffer = new List<SubjectPushData>(_batchSize);
            var batchTimeout = TimeSpan.FromSeconds(3); // 批次收集超时

            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    // 等待批次数据可用或超时
                    using var cts = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
                    // A new linked source in each iteration gives each collection round its own
                    // three-second window. That window also ends early when the service stops.
                    cts.CancelAfter(batchTimeout);

                    try
                    {
                        // 如果批次未满，等待更多数据或超时
                        while (batchBuffer.Count < _batchSize && await _dataQueue.Reader.WaitToReadAsync(cts.Token))
                        {
                            // 收集批次数据
                            while (batchBuffer.Count < _batchSize && _dataQueue.Reader.TryRead(out var data))
                            {
                                // WaitToReadAsync returns once at least one item is readable.
                                // TryRead then takes what is already there without awaiting, and
                                // both loops stop as soon as the buffer reaches _batchSize. If no
                                // item arrives for three seconds, the wait is cancelled and the
                                // filter below treats it as a timeout. An empty buffer then skips
                                // processing.
                                batchBuffer.Add(data);
                            }
                        }
                    }
                    catch (OperationCanceledException) when (cts.IsCancellationRequested &&
                                                            !stoppingToken.IsCancellationRequested)
                    {
                        // 超时处理现有批次
                        _logger.LogDebug($"批次收集超时，处理现有 {batchBuffer.Count} 条数据");
                    }

                    // 处理批次数据
                    if (batchBuffer.Count > 0)
                    {
                        await ProcessBatchAsync(batchBuffer, stoppingToken);
                        // The buffer is cleared only after ProcessBatchAsync returns. If that call
                        // throws, the catches below either drop the batch (on a general error) or
                        // keep it for the final pass (when a stop was requested).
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
                    _logger.LogError(ex, "批量处理数据时发生错误");
                    // Items in the failed batch are discarded, not re-queued. The one-second pause
                    // keeps a repeating error from spinning the loop.
                    batchBuffer.Clear();
                    await Task.Delay(1000, stoppingToken);
                }
            }

            // 处理剩余数据
            if (batchBuffer.Count > 0)
            {
                _logger.LogInformation($"服务停止，处理剩余 {batchBuffer.Count} 条数据");

                try
                {
                    // CancellationToken.None lets this last batch run to completion even though
                    // the stop token is already cancelled.
                    await ProcessBatchAsync(batchBuffer, CancellationToken.None);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "处理剩余数据时发生错误");
                }
            }
        }
        /// <summary>
        /// 处理批次数据
        /// </summary>
        private async Task ProcessBatchAsync(List<SubjectPushData> batch, CancellationToken cancellationToken)
        {
            // Taking a slot before Task.Run makes the foreach itself wait while all slots are in
            // use, so no more than _maxConcurrentPushes uploads run at once. Releasing the slot in
            // finally returns it even if the upload throws.
            var tasks = new List<Task>();

            // 并发处理批次中的每个数据项
            foreach (var data in batch)
            {
                // 等待并发限制许可
                await _concurrencyLimiter.WaitAsync(cancellationToken);

                var task = Task.Run(async () =>
                {
                    try
                    {
                        await PushSubjectResultDataToCloudAsync(data, cancellationToken);
                    }
                    finally
                    {
                        _concurrencyLimiter.Release();
                    }
                });

                // If WaitAsync is cancelled partway through, the exception leaves the method
                // before WhenAll, and the tasks already started are not awaited here.
                tasks.Add(task);
            }

            // 等待批次中所有任务完成
            await Task.WhenAll(tasks);
        }

        /// <summary>
        /// 推送到云端
        /// </summary>
        private async Task PushSubjectResultDataToCloudAsync(SubjectPushData data, CancellationToken cancellationToken)
        {
            // When the center service is not connected, the item is dropped: nothing is posted,
            // re-queued or sent to teachers.
            if (_connectionService.centerIsConnected)
            {
                int status = 0;
                try
                {
                    var httpClient = _httpClientFactory.CreateClient();
                    httpClient.Timeout = TimeSpan.FromSeconds(30);
                    string recordUrl = _connectionService.centerUrl + "/common/exam/upsert-new-record";

                    // 确保每次请求都携带最新令牌
                    if (httpClient.DefaultRequestHeaders.Contains("X-Auth-AuthToken"))
                    {
                        httpClient.DefaultRequestHeaders.Remove("X-Auth-AuthToken");
                    }

                    if (data.pushedCount == 0)
                    {
                        _logger.LogInformation(
                            $"推送数据准备推送=>>序号：{data.order}--学号：{data.studentId}--姓名：{data.studentName}--科目：{data.subjectName}");
                    }

                    // The item's own token takes precedence. The connection service's token is
                    // used only when the item carries none.
                    httpClient.DefaultRequestHeaders.Add("X-Auth-AuthToken",
                        data.loginToken ?? _connectionService.loginToken);

                    // The posted body is a subset of the item's fields plus the server device id.
                    // That id is null when no server device is known.
                    using var response = await httpClient.PostAsJsonAsync(recordUrl, new
                    {
                        examId = data.examId,
                        answers = data.answers,
                        subjectId = data.subjectId, //科目Id
                        classId = data.classId,
                        ownerId = data.ownerId,
                        paperId = data.paperId,
                        studentId = data.studentId,
                        studentName = data.studentName,
                        evaluationId = data.evaluationId,
                        pid = data.pid,
                        deviceId = _connectionService.serverDevice?.id
                    }, cancellationToken);


                    if (response.IsSuccessStatusCode)
                    {
                        // Storage errors inside MarkDataAsPushed are logged and rolled back there,
                        // so the upload still counts as a success here.
                        MarkDataAsPushed(data);
                        status = 1;
                        // This attempt is counted too, so a success on the first try leaves
                        // pushedCount at 1.
                        data.pushedCount++;
                        _logger.LogInformation(
                            $"推送数据推送成功=>>序号：{data.order}--学号：{data.studentId}--姓名：{data.studentName}--科目：{data.subjectName}");
                    }
                    else
                    {
                        _logger.LogWarning(
                            $"推送失败 {data.studentResultId}{data.subjectResultId}, 状态码: {response.StatusCode}");
                        data.pushedCount++;
                        // Backoff trace: the first failure sets pushedCount to 1 and waits 2^0 = 1
                        // second, and the second sets 2 and waits 2 seconds. The third sets 3 and
                        // is not re-queued, so an item gets at most three attempts.
                        if (data.pushedCount < 3)
                        {
                            // 指数退避重试
                            int retrySeconds = (int)Math.Pow(2, (data.pushedCount - 1));
                            await Task.Delay(TimeSpan.FromSeconds(retrySeconds), cancellationToken);
                            // The retry goes back through the shared queue to be collected in a
                            // later batch, while this task still holds its concurrency slot.
                            await _dataQueue.Writer.WriteAsync(data, cancellationToken);
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "推送数据异常 " + data.studentResultId + data.subjectResultId);
                    // Exceptions, including request timeouts, follow the same counting and backoff
                    // as an unsuccessful status code.
                    data.pushedCount++;
                    if (data.pushedCount < 3)
                    {
                        // 指数退避重试
                        int retrySeconds = (int)Math.Pow(2, (data.pushedCount - 1));
                        await Task.Delay(TimeSpan.FromSeconds(retrySeconds), cancellationToken);
                        await _dataQueue.Writer.WriteAsync(data, cancellationToken);
                    }
                }
                finally
                {
                    // Teachers hear only the final outcome: success (status 1) or a third failed
                    // attempt (status 0). A failure that was re-queued sends nothing.
                    if (status == 1 || data.pushedCount >= 3)
                    {
                        var teacherClients = _connectionService.teacherClients;
                        foreach (var teacherClient in teacherClients)
                        {
                            // The message status is always success. The real outcome travels in
                            // the content's pushed and pushedCount fields, and each send is logged
                            // under evaluationId.
                            await _signalRNotifyServerHub.SendMessage(_memoryCache,
                                _logger,
                                teacherClient,
                                Constant._Message_grant_type_exam_notify,
                                new MessageContent
                                {
                                    dataId = data.evaluationId,
                                    messageType = Constant._Message_type_message,
                                    status = Constant._Message_status_success,
                                    content = new NotifyContent
                                    {
                                        studentId = data.studentId,
                                        studentName = data.studentName,
                                        subjectName = data.subjectName,
                                        subjectId = data.subjectId,
                                        evaluationId = data.evaluationId,
                                        pushed = status,
                                        pushedCount = data.pushedCount
                                    }.ToJsonString()
                                }, true);
                        }
                    }
                }
            }
        }


        private void MarkDataAsPushed(SubjectPushData data)
        {
            // Both upserts below run in one transaction on the Master database, so the student
            // result and the queue item change together or not at all.
            var liteDatabase = _liteDBFactory.GetLiteDatabase("Master");
            try
            {
                liteDatabase.BeginTrans();

                var studentResult = liteDatabase.GetCollection<EvaluationStudentResult>()
                    .FindOne(x => x.id.Equals(data.studentResultId));
                if (studentResult != null)
                {
                    // This matches the first subject result whose non-blank subjectId equals the
                    // item's. If none matches, the student result is still re-checked and
                    // upserted.
                    var subjectResult = studentResult.subjectResults
                        .Where(x => !string.IsNullOrWhiteSpace(x.subjectId) && x.subjectId.Equals(data.subjectId))
                        .FirstOrDefault();
                    if (subjectResult != null)
                    {
                        subjectResult.pushed = 2;
                    }

                    int notPushedCount = studentResult.subjectResults.Where(x => x.pushed != 2).Count();
                    int pushedCount = studentResult.subjectResults.Where(x => x.pushed == 2).Count();
                    // Example: subject states [2, 2, 0] give one not pushed, so the student result
                    // is left as it was. Once the last becomes 2, the counts are 3 and 0 and the
                    // student result is marked 2. A student with no subject results is never
                    // marked.
                    if (pushedCount > 0 && notPushedCount == 0)
                    {
                        studentResult.pushed = 2;
                    }

                    liteDatabase.GetCollection<EvaluationStudentResult>().Upsert(studentResult);
                }

                if (data != null)
                {
                    data.pushed = 2;
                    liteDatabase.GetCollection<SubjectPushData>().Upsert(data);
                }

                liteDatabase.Commit();
            }
            catch (Exception ex)
            {
                // Any failure undoes both upserts; it is logged, not raised.
                _logger.LogError(ex, "推送状态保存失败");
                liteDatabase.Rollback();
            }
        }
    }

    /// <summary>
    /// This is the JSON payload of a teacher notification. pushed is 1 for a successful upload and
    /// 0 after the final failed attempt, and pushedCount is the number of attempts made.
    /// </summary>
    public class NotifyContent
    {
        public string studentId { get; set; }
        public string studentName { get; set; }
        public string subjectName { get; set; }
        public string subjectId { get; set; }
        public int pushed { get; set; }
        public int pushedCount { get; set; }
        public string evaluationId { get; set; }
    }
}
