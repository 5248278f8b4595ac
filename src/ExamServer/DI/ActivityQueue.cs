/*
 * Wraps a bounded channel of activity push items. Producers enqueue results into it, and the
 * background push service reads through Reader and writes retries back through Writer. TryAddAsync
 * adds a near-capacity warning and returns false once the channel stops accepting writes, while
 * WriteAsync and the raw Writer simply wait for space. ActivityPushData carries one activity
 * result together with the student details and token that the push needs.
 */
using System.Threading.Channels;
using IXRARIX.ExamServer.Models;

namespace IXRARIX.ExamServer.DI
{
    /// <summary>
    /// 活动推送队列
    /// 用于管理活动推送数据的队列
    /// </summary>
    public class ActivityQueue
    {
        /// <summary>
        /// Holds up to 1000 items. When it is full, writers wait for space rather than dropping
        /// items.
        /// </summary>
        private readonly Channel<ActivityPushData> _channel;
        private readonly ILogger<ActivityQueue> _logger;

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="logger">日志记录器</param>
        public ActivityQueue(ILogger<ActivityQueue> logger = null)
        {
            // May be null, which is why every call on it is null-conditional.
            _logger = logger;
            var options = new BoundedChannelOptions(1000) // 增加容量以应对高并发
            {
                FullMode = BoundedChannelFullMode.Wait // 队列满时等待
            };
            _channel = Channel.CreateBounded<ActivityPushData>(options);
        }

        /// <summary>
        /// 以背压方式添加数据到队列
        /// </summary>
        /// <param name="pushData">要推送的数据</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>是否成功添加</returns>
        public async Task<bool> TryAddAsync(ActivityPushData pushData, CancellationToken cancellationToken = default)
        {
            // 检查队列是否接近容量限制
            if (_channel.Reader.Count > 800) // 80% 容量
            {
                // Only a warning: the check never blocks, and the count may change before the
                // write below.
                _logger?.LogWarning($"活动队列接近容量限制，当前数量: {_channel.Reader.Count}");
            }

            // 使用WaitToWriteAsync等待空间可用
            if (await _channel.Writer.WaitToWriteAsync(cancellationToken))
            {
                // WaitToWriteAsync only signals that space existed. Another writer can take that
                // space first, in which case this write waits again.
                await _channel.Writer.WriteAsync(pushData, cancellationToken);
                return true;
            }

            // Reached when WaitToWriteAsync returns false, which happens once the writer has been
            // completed.
            return false;
        }

        // 获取队列的写入器和读取器
        public ChannelWriter<ActivityPushData> Writer => _channel.Writer;                       // 可用于添加数据
        /// <summary>
        /// With more than one consumer reading through this, items are split between them and each
        /// item is delivered only once.
        /// </summary>
        public ChannelReader<ActivityPushData> Reader => _channel.Reader;                       // 可用于消费数据   

        /// <summary>
        /// Unlike TryAddAsync, this gives no capacity warning and no completion check, so writing
        /// after completion throws ChannelClosedException.
        /// </summary>
        public async Task WriteAsync(ActivityPushData data, CancellationToken cancellationToken = default)
        {
            await _channel.Writer.WriteAsync(data, cancellationToken);
        }

        // 获取当前队列中的数据数量
        public int GetPendingCount() => _channel.Reader.Count;
    }

    /// <summary>
    /// 活动推送数据
    /// </summary>
    public class ActivityPushData : ExtendActivityResult
    {
        /// <summary>
        /// 构造函数
        /// </summary>
        public ActivityPushData()
        {

        }

        /// <summary>
        /// Copies the activity fields and the student fields from the two sources. order,
        /// settingId, surveyId, voteId, loginToken and pushedCount keep their defaults, so
        /// pushedCount starts at 0 and the first push is logged as new.
        /// </summary>
        public ActivityPushData(ExtendActivityResult activityResult, EvaluationStudentResult studentResult)
        {
            this.id = activityResult.id;
            this.evaluationId = activityResult.evaluationId;
            this.activityId = activityResult.activityId;
            this.type = activityResult.type;
            this.originalId = activityResult.originalId;
            this.papers = activityResult.papers;
            this.costTime = activityResult.costTime;
            this.submitTime = activityResult.submitTime;
            this.createTime= activityResult.createTime;
            this.finished = activityResult.finished;
            this.pushed = activityResult.pushed;

            // MarkDataAsPushed uses studentResultId to find the stored student result.
            this.studentResultId = studentResult.id;
            this.studentId = studentResult.studentId;
            this.studentName = studentResult.studentName;
            this.schoolId = studentResult.schoolId;
            // school gets the same school ID as schoolId, and school is the field sent in the push
            // body.
            this.school = studentResult.schoolId;
            this.pid = studentResult.pid;
            this.classId = studentResult.classId;
            this.className = studentResult.className;
            this.ownerId = studentResult.ownerId;
            this.scope = studentResult.scope;
        }

        /// <summary>
        /// 序号
        /// </summary>
        public int order { get; set; }

        /// <summary>
        /// 学生成绩评价ID
        /// </summary>
        public string studentResultId { get; set; }

        /// <summary>
        /// 学生ID
        /// </summary>
        public string studentId { get; set; }

        /// <summary>
        /// 学生姓名
        /// </summary>
        public string studentName { get; set; }

        /// <summary>
        /// 学校ID
        /// </summary>
        public string schoolId { get; set; }

        /// <summary>
        /// 学校玄素
        /// </summary>
        public string school { get; set; }

        /// <summary>
        /// 设置ID
        /// </summary>
        public string settingId { get; set; }

        /// <summary>
        /// 问卷ID
        /// </summary>
        public string surveyId { get; set; }

        /// <summary>
        /// 投票ID
        /// </summary>
        public string voteId { get; set; }

        /// <summary>
        /// 学生登录PID
        /// </summary>
        public string pid { get; set; }

        /// <summary>
        /// 学生班级ID
        /// </summary>
        public string classId { get; set; }

        /// <summary>
        /// 学生班级名称
        /// </summary>
        public string className { get; set; }

        /// <summary>
        /// 学生拥有者ID
        /// </summary>
        public string ownerId { get; set; }

        /// <summary>
        /// 范围服务端IES_EXAM-服务端,STAND-离线客户端,STUDENT-学生端
        /// </summary>
        public string scope { get; set; }

        /// <summary>
        /// 已推送次数
        /// </summary>
        public int pushedCount { get; set; }

        /// <summary>
        /// 登陆Token
        /// </summary>
        public string loginToken { get; set; }
    }
}
