/*
 * Keeps a fixed set of speech recognizers, created up front in the constructor from four model
 * files found under the workspace's "SenseVoice" folder, using the "AsrModel:SenseVoice"
 * configuration section. A semaphore whose count equals the pool size gates access. AcquireAsync
 * waits for a permit and then takes an instance from the bag, and Release puts the instance back
 * and returns the permit, so every Acquire must be matched by exactly one Release. If building any
 * instance fails, the constructor logs the error and rethrows. Dispose disposes the semaphore and
 * only the recognizers that are in the bag at that moment.
 */
using IXRARIX.ExamServer.DI;
using ManySpeech.AliParaformerAsr;
using Microsoft.Extensions.Configuration;
using System.Collections.Concurrent;

namespace IXRARIX.ExamASR.Services;

/// <summary>
/// ASR 识别器对象池
/// 用于管理多个识别器实例，支持并发请求处理
/// </summary>
public class AsrRecognizerPool : IDisposable
{
    private readonly ConcurrentBag<OfflineRecognizer> _recognizerPool;
    private readonly SemaphoreSlim _semaphore;
    private readonly ILogger<AsrRecognizerPool> _logger;
    private readonly string _modelFilePath;
    private readonly string _configFilePath;
    private readonly string _mvnFilePath;
    private readonly string _tokensFilePath;
    private readonly int _threadsNum;
    private bool _disposed;
    private readonly CenterServiceConnectionService _connectionService;

    public AsrRecognizerPool(
        IConfiguration configuration,
        ILogger<AsrRecognizerPool> logger,
        CenterServiceConnectionService connectionService)
    {
        _logger = logger;

        // 从配置加载模型文件路径
        var asrConfig = configuration.GetSection("AsrModel:SenseVoice");
        // A null workspace path becomes "", so the paths are relative to "SenseVoice". A missing
        // config key yields null, which makes Path.Combine throw ArgumentNullException.
        _modelFilePath = Path.Combine(connectionService.workspacePath ?? "", "SenseVoice", asrConfig["ModelPath"]);
        _configFilePath = Path.Combine(connectionService.workspacePath ?? "", "SenseVoice", asrConfig["ConfigPath"]);
        _mvnFilePath = Path.Combine(connectionService.workspacePath ?? "", "SenseVoice", asrConfig["MvnPath"]);
        _tokensFilePath = Path.Combine(connectionService.workspacePath ?? "", "SenseVoice", asrConfig["TokensPath"]);
        _threadsNum = asrConfig.GetValue<int>("ThreadsNum", 2);

        // 从配置获取对象池大小，默认为 3
        int poolSize = asrConfig.GetValue<int>("PoolSize", 3);
        _connectionService = connectionService;

        _logger.LogInformation("正在初始化 ASR 识别器对象池，池大小: {PoolSize}", poolSize);

        // 初始化对象池
        _recognizerPool = new ConcurrentBag<OfflineRecognizer>();
        // The initial and maximum counts are both poolSize, so at most poolSize callers can hold a
        // recognizer at once. A PoolSize of 0 or less makes SemaphoreSlim throw, and an unmatched
        // Release throws SemaphoreFullException.
        _semaphore = new SemaphoreSlim(poolSize, poolSize);

        // 预创建识别器实例
        for (int i = 0; i < poolSize; i++)
        {
            try
            {
                _logger.LogInformation("创建识别器实例 {Index}/{Total}", i + 1, poolSize);
                var recognizer = CreateRecognizer();
                _recognizerPool.Add(recognizer);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "创建识别器实例 {Index} 失败", i + 1);
                // Rethrowing means the service never starts with a partly filled pool.
                throw;
            }
        }

        _logger.LogInformation("ASR 识别器对象池初始化完成，支持 {PoolSize} 个并发请求", poolSize);
    }

    /// <summary>
    /// 创建新的识别器实例
    /// </summary>
    /// <returns>识别器实例</returns>
    private OfflineRecognizer CreateRecognizer()
    {
        return new OfflineRecognizer(
            _modelFilePath,
            _configFilePath,
            _mvnFilePath,
            _tokensFilePath,
            "",
            "",
            1,
            _threadsNum);
    }

    /// <summary>
    /// 异步获取识别器实例
    /// </summary>
    /// <returns>识别器实例</returns>
    public async Task<OfflineRecognizer> AcquireAsync()
    {
        // 使用信号量控制并发访问
        await _semaphore.WaitAsync();

        // The bag starts with poolSize instances and permits cap the number of holders, so TryTake
        // normally succeeds. The fallback below covers an empty bag while a permit is held, and
        // Release later adds that extra instance to the bag, which grows the pool.
        if (_recognizerPool.TryTake(out var recognizer))
        {
            return recognizer;
        }

        // 如果池为空，临时创建一个新实例
        _logger.LogWarning("对象池为空，创建临时识别器实例");
        return CreateRecognizer();
    }

    /// <summary>
    /// 释放识别器实例回池中
    /// </summary>
    /// <param name="recognizer">识别器实例</param>
    public void Release(OfflineRecognizer recognizer)
    {
        // A null argument neither adds to the bag nor returns a permit.
        if (recognizer != null)
        {
            _recognizerPool.Add(recognizer);
            _semaphore.Release();
        }
    }

    /// <summary>
    /// 释放资源
    /// </summary>
    public void Dispose()
    {
        // The flag makes any second call do nothing.
        if (!_disposed)
        {
            _semaphore?.Dispose();

            // 清空池中的所有识别器实例
            while (_recognizerPool.TryTake(out var recognizer))
            {
                recognizer.Dispose();
            }

            _disposed = true;
        }
    }
}
