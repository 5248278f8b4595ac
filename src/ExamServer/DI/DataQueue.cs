/*
 * Holds items to push in a bounded in-memory channel of 1000 entries. Producers fill it through
 * TryAddAsync or WriteAsync, and a consumer drains it through Reader. Because FullMode is Wait,
 * writing to a full queue suspends until a reader frees a slot, so no data is dropped.
 */
using System.Threading.Channels;

namespace IXRARIX.ExamServer.DI
{
    public class DataQueue
    {
        private readonly Channel<SubjectPushData> _channel;
        private readonly ILogger<DataQueue>? _logger;

        // 构造函数，设置容量限制
        public DataQueue(ILogger<DataQueue>? logger = null)
        {
            _logger = logger;
            // 队列容量
            var options = new BoundedChannelOptions(1000)
            {
                FullMode = BoundedChannelFullMode.Wait
            };
            _channel = Channel.CreateBounded<SubjectPushData>(options);
        }

        public ChannelWriter<SubjectPushData> Writer => _channel.Writer;
        public ChannelReader<SubjectPushData> Reader => _channel.Reader;

        // 安全添加数据
        public async Task<bool> TryAddAsync(SubjectPushData pushData,
            CancellationToken cancellationToken = default)
        {
            // 检查队列接近容量时的警告
            if (_channel?.Reader.Count > 800) // 80%容量警告
            {
                // The warning fires once more than 800 items are unread, which is 80% of the
                // 1000-entry capacity, but the write still goes ahead.
                _logger?.LogWarning($"队列接近容量限制，当前数量: {_channel.Reader.Count}");
            }

            // WaitToWriteAsync returns false only once the writer has been completed. If another
            // writer takes the freed slot first, the following WriteAsync simply waits again.
            if (await _channel.Writer.WaitToWriteAsync(cancellationToken))
            {
                await _channel.Writer.WriteAsync(pushData, cancellationToken);
                return true;
            }
            return false;
        }

        public async Task WriteAsync(SubjectPushData data,
            CancellationToken cancellationToken = default)
        {
            await _channel.Writer.WriteAsync(data, cancellationToken);
        }

        public int GetPendingCount() => _channel.Reader.Count;
    }
}
