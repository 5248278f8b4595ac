/*
 * Runs recognition on a recognizer borrowed from AsrRecognizerPool. It acquires an instance, does
 * the blocking recognition on a thread-pool thread, and returns the instance to the pool in a
 * finally block, so the permit comes back even when recognition throws. The language and
 * text-normalisation arguments are accepted but never passed on, and the batch method simply
 * forwards to the single call.
 */
using ManySpeech.AliParaformerAsr;

namespace IXRARIX.ExamASR.Services;

/// <summary>
/// 使用对象池的 ASR 识别服务
/// 通过对象池管理识别器实例，支持真正的并发请求处理
/// </summary>
public class PooledAsrService : IAsrRecognizerService
{
    private readonly AsrRecognizerPool _pool;
    private readonly ILogger<PooledAsrService> _logger;

    public PooledAsrService(AsrRecognizerPool pool, ILogger<PooledAsrService> logger)
    {
        _pool = pool;
        _logger = logger;
    }

    /// <summary>
    /// 识别单个音频样本
    /// </summary>
    /// <param name="samples">音频样本列表</param>
    /// <param name="language">语言标识符（auto/zh/en），当前实现中忽略</param>
    /// <param name="useTextNorm">是否使用文本规范化，当前实现中忽略</param>
    /// <returns>识别结果列表</returns>
    public async Task<List<string>> RecognizeAsync(List<float[]> samples, string language = "auto", bool useTextNorm = true)
    {
        // Checked before acquiring, so invalid input never takes a pool permit.
        if (samples == null || samples.Count == 0)
        {
            throw new ArgumentException("音频样本不能为空", nameof(samples));
        }

        // Starting at null lets the finally block release only when AcquireAsync actually returned
        // an instance.
        OfflineRecognizer recognizer = null;
        try
        {
            // 从对象池获取识别器实例
            recognizer = await _pool.AcquireAsync();

            // 执行识别（在后台线程运行，避免阻塞异步上下文）
            return await Task.Run(() =>
            {
                // A new stream is made per call and every array is appended to it in order, so all
                // arrays form one continuous input. For example, three arrays produce a list
                // holding a single string.
                var stream = recognizer.CreateOfflineStream();
                try
                {
                    foreach (var sample in samples)
                    {
                        stream.AddSamples(sample);
                    }
                    var recognizerResult = recognizer.GetResult(stream);
                    return new List<string> { recognizerResult.Text };
                }
                finally
                {
                    // Runs even if GetResult throws, so the stream is always disposed before the
                    // recognizer goes back to the pool.
                    recognizer.DisposeOfflineStream(stream);
                }
            });
        }
        finally
        {
            // 释放识别器实例回池中
            if (recognizer != null)
            {
                // This runs only after the Task.Run work has been awaited, so an instance is never
                // returned while still in use.
                _pool.Release(recognizer);
            }
        }
    }

    /// <summary>
    /// 批量识别多个音频样本
    /// </summary>
    /// <param name="samples">音频样本列表</param>
    /// <param name="batchSize">批处理大小</param>
    /// <param name="language">语言标识符（auto/zh/en），当前实现中忽略</param>
    /// <param name="useTextNorm">是否使用文本规范化，当前实现中忽略</param>
    /// <returns>识别结果列表</returns>
    public async Task<List<string>> RecognizeBatchAsync(List<float[]> samples, int batchSize = 1, string language = "auto", bool useTextNorm = true)
    {
        // 这里采用单个处理的方式，但保持接口兼容性
        return await RecognizeAsync(samples, language, useTextNorm);
    }
}
