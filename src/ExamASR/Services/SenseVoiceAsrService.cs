/*
 * Wraps a single OfflineRecognizer loaded from model files under the workspace's models/SenseVoice
 * folder, with file names read from the AsrModel:SenseVoice configuration section. Each
 * recognition call first takes a slot from a SemaphoreSlim sized by MaxConcurrency. It then runs
 * on the thread pool inside a lock, where it creates a stream, feeds it samples, reads the text
 * and disposes the stream. RecognizeAsync returns one text for all its samples, while
 * RecognizeBatchAsync returns one text per batch, ordered by batch start. Dispose releases the
 * semaphore and the recognizer.
 */
using ManySpeech.AliParaformerAsr;
using ManySpeech.AliParaformerAsr.Model;
using Microsoft.Extensions.Logging;
using IXRARIX.ExamServer.DI;
using Microsoft.Extensions.Configuration;

namespace IXRARIX.ExamASR.Services
{
    /// <summary>
    /// SenseVoice ASR 服务实现
    /// 注意：底层 native 库使用锁保护共享状态，同一实例上的并发调用会序列化执行
    /// </summary>
    public class SenseVoiceAsrService : IAsrRecognizerService, IDisposable
    {
        private readonly OfflineRecognizer _offlineRecognizer;
        private readonly ILogger<SenseVoiceAsrService> _logger;
        /// <summary>
        /// Limits how many calls may hold a slot at once; the lock below still lets only one of
        /// them use the recognizer at a time.
        /// </summary>
        private readonly SemaphoreSlim _semaphore;
        /// <summary>
        /// Guards the shared OfflineRecognizer, and every create/add/get/dispose sequence below
        /// runs under it.
        /// </summary>
        private readonly object _recognizerLock = new object();
        private bool _disposed;
        private readonly CenterServiceConnectionService _connectionService;

        public SenseVoiceAsrService(
            IConfiguration configuration,
            ILogger<SenseVoiceAsrService> logger,
            CenterServiceConnectionService connectionService)
        {
            _logger = logger;
            var section = configuration.GetSection("AsrModel:SenseVoice");
            // A missing key gives null here, and Path.Combine then throws ArgumentNullException
            // before the try block, so the constructor fails without the load-error log.
            string modelPath = Path.Combine(connectionService.workspacePath ?? "", "models", "SenseVoice", section["ModelPath"]!);
            string configPath = Path.Combine(connectionService.workspacePath ?? "", "models", "SenseVoice", section["ConfigPath"]!);
            string mvnPath = Path.Combine(connectionService.workspacePath ?? "", "models", "SenseVoice", section["MvnPath"]!);
            string tokensPath = Path.Combine(connectionService.workspacePath ?? "", "models", "SenseVoice", section["TokensPath"]!);
            // When these keys are not configured, the defaults are 2 inference threads and 4
            // semaphore slots.
            int threadsNum = section.GetValue("ThreadsNum", 2);
            int maxConcurrency = section.GetValue("MaxConcurrency", 4);
            
            // 记录传入的工作区路径
            _connectionService = connectionService;
            
            _logger.LogInformation("正在加载 SenseVoice 模型...");
            _logger.LogInformation("模型路径: {ModelPath}", modelPath);
            _logger.LogInformation("当前进程位数: {Is64Bit}", Environment.Is64BitProcess ? "64-bit" : "32-bit");
            
            try
            {
                if (!File.Exists(modelPath))
                {
                    throw new FileNotFoundException($"模型文件不存在: {modelPath}");
                }
                
                // 检查模型文件大小
                var fileInfo = new FileInfo(modelPath);
                _logger.LogInformation("模型文件大小: {Size} MB", fileInfo.Length / 1024.0 / 1024.0);
                
                // The 800 MB threshold only triggers a warning, and loading is still attempted.
                if (!Environment.Is64BitProcess && fileInfo.Length > 800 * 1024 * 1024)
                {
                    _logger.LogWarning("警告: 32 位进程加载大型模型 ({Size}MB) 可能导致内存不足，建议使用 64 位编译", 
                        fileInfo.Length / 1024.0 / 1024.0);
                }
                
                _offlineRecognizer = new OfflineRecognizer(modelPath, configPath, mvnPath, tokensPath, "", "", 1, threadsNum);
                _semaphore = new SemaphoreSlim(maxConcurrency, maxConcurrency);
                _logger.LogInformation("SenseVoice 模型加载成功");
                _logger.LogInformation("最大并发数: {MaxConcurrency} (注意: 由于底层 native 库使用锁保护，实际为串行处理)", maxConcurrency);
                _logger.LogInformation("推理线程数: {ThreadsNum}", threadsNum);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "加载 SenseVoice 模型失败");
                // Rethrowing makes a failed model load prevent construction of the service.
                throw;
            }
        }

        /// <summary>
        /// 识别音频数据
        /// </summary>
        /// <param name="samples">音频样本列表</param>
        /// <param name="language">语言代码 (auto, zh, en, ja, ko)</param>
        /// <param name="useTextNorm">是否启用文本规范化</param>
        /// <returns>识别结果列表</returns>
        public async Task<List<string>> RecognizeAsync(List<float[]> samples, string language = "auto", bool useTextNorm = true)
        {
            // Null or empty input is rejected before a semaphore slot is taken.
            if (samples == null || samples.Count == 0)
            {
                throw new ArgumentException("音频样本不能为空", nameof(samples));
            }

            // The slot is awaited, so queued requests do not hold threads, and Release sits in
            // finally so a failed recognition frees its slot.
            await _semaphore.WaitAsync();
            try
            {
                return await Task.Run(() =>
                {
                    // The lock is taken on a pool thread inside Task.Run, so contention blocks
                    // that thread rather than the caller.
                    lock (_recognizerLock)
                    {
                        var stream = _offlineRecognizer.CreateOfflineStream();
                        try
                        {
                            // All samples are appended to one stream and decoded together, so the
                            // list always holds exactly one text; three files, for example, give
                            // one combined result.
                            foreach (var sample in samples)
                            {
                                stream.AddSamples(sample);
                            }

                            var recognizerResult = _offlineRecognizer.GetResult(stream);
                            return new List<string> { recognizerResult.Text };
                        }
                        finally
                        {
                            // The stream is disposed in finally so its resources are released even
                            // if GetResult throws.
                            _offlineRecognizer.DisposeOfflineStream(stream);
                        }
                    }
                });
            }
            finally
            {
                _semaphore.Release();
            }
        }

        /// <summary>
        /// 批量识别音频数据
        /// </summary>
        /// <param name="samples">音频样本列表</param>
        /// <param name="batchSize">批处理大小</param>
        /// <param name="language">文本标签</param>
        /// <param name="useTextNorm">是否启用文本规范化</param>
        /// <returns>识别结果列表</returns>
        public async Task<List<string>> RecognizeBatchAsync(List<float[]> samples, int batchSize = 1,string language = "auto", bool useTextNorm = true)
        {
            if (samples == null || samples.Count == 0)
            {
                throw new ArgumentException("音频样本不能为空", nameof(samples));
            }

            var allResults = new System.Collections.Concurrent.ConcurrentBag<(int Index, string Text)>();
            var tasks = new List<Task>();

            // Batches start every batchSize samples; for example, 5 samples with batchSize 2 give
            // batches starting at 0, 2 and 4.
            for (int i = 0; i < samples.Count; i += batchSize)
            {
                int batchIndex = i;
                // Each batch is copied into its own list before its task starts, so the closure
                // does not depend on the loop variable.
                var batchSamples = samples.Skip(i).Take(batchSize).ToList();
                
                // All batch tasks start at once, and the semaphore and lock then admit them to the
                // recognizer one at a time.
                var task = Task.Run(async () =>
                {
                    await _semaphore.WaitAsync();
                    try
                    {
                        lock (_recognizerLock)
                        {
                            var stream = _offlineRecognizer.CreateOfflineStream();
                            try
                            {
                                foreach (var sample in batchSamples)
                                {
                                    stream.AddSamples(sample);
                                }

                                var recognizerResult = _offlineRecognizer.GetResult(stream);

                                // 为批处理结果添加索引
                                for (int j = 0; j < 1; j++)
                                {
                                    // Each batch yields one entry keyed by its starting sample
                                    // index, so the example above produces three results keyed 0,
                                    // 2 and 4.
                                    allResults.Add((batchIndex + j, recognizerResult.Text));
                                }
                            }
                            finally
                            {
                                _offlineRecognizer.DisposeOfflineStream(stream);
                            }
                        }
                    }
                    finally
                    {
                        _semaphore.Release();
                    }
                });
                
                tasks.Add(task);
            }

            // ConcurrentBag keeps no order, so results are sorted by batch start after all tasks
            // finish; an exception from any batch propagates out of this await.
            await Task.WhenAll(tasks);

            // 按索引排序返回结果
            return allResults.OrderBy(x => x.Index).Select(x => x.Text).ToList();
        }

        /// <summary>
        /// 释放模型加载的内存资源
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            // The flag makes repeated Dispose calls no-ops.
            if (!_disposed)
            {
                if (disposing)
                {
                    // The semaphore and recognizer are released only on the explicit Dispose path,
                    // where disposing is true.
                    _semaphore?.Dispose();
                    _offlineRecognizer?.Dispose();
                }
                _disposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
