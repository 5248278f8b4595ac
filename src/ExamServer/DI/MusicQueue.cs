/*
 * Wraps a bounded channel of MusicAiRecord that producers fill and MusicPushService drains; that
 * service also writes failed records back into it.
 */
using IXRARIX.ExamLibrary.Models;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Threading.Channels;
namespace IXRARIX.ExamServer.DI;

/// <summary>
/// 音乐推送队列 - 参考 PushQueue 设计
/// </summary>
public class MusicQueue
{
    private readonly Channel<MusicAiRecord> _channel;
    private readonly ILogger<MusicQueue>? _logger;
    
    public MusicQueue(ILogger<MusicQueue>? logger = null)
    {
        _logger = logger;
        // Capacity is 500. In Wait mode a writer awaits a free slot instead of dropping records
        // when the channel is full.
        var options = new BoundedChannelOptions(500) // 音乐文件较大，队列容量小一些
        {
            FullMode = BoundedChannelFullMode.Wait
        };
        _channel = Channel.CreateBounded<MusicAiRecord>(options);
    }

    public ChannelWriter<MusicAiRecord> Writer => _channel.Writer;
    public ChannelReader<MusicAiRecord> Reader => _channel.Reader;
    
    public async Task WriteAsync(MusicAiRecord data, CancellationToken cancellationToken = default)
    {
        await _channel.Writer.WriteAsync(data, cancellationToken);
    }
    
    public async Task<bool> TryAddAsync(MusicAiRecord pushData, CancellationToken cancellationToken = default)
    {
        // 检查队列容量警告
        if (_channel.Reader.Count > 400)
        {
            _logger?.LogWarning($"音乐队列接近容量限制，当前数量: {_channel.Reader.Count}");
        }

        // This returns false only once the channel is completed; the following WriteAsync can
        // still wait if another writer took the free slot.
        if (await _channel.Writer.WaitToWriteAsync(cancellationToken))
        {
            await _channel.Writer.WriteAsync(pushData, cancellationToken);
            return true;
        }
        return false;
    }
    
    public int GetPendingCount() => _channel.Reader.Count;
}
