/*
 * Adds punctuation to plain text with a CTTransformer model when one can be loaded, and otherwise
 * returns the text unchanged. The constructor tries to load the model only in a 64-bit process and
 * only when the model, config and tokens files all exist. Any load failure leaves the transformer
 * null, which IsInitialized reports. AddPunctuationAsync serializes calls through a semaphore and
 * logs errors instead of throwing them, falling back to the input.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using ManySpeech.AliCTTransformerPunc;
using IXRARIX.ExamServer.Helpers;

namespace IXRARIX.ExamServer.Services
{
    public class AliCTTransformerPuncService : IPunctuationPredictionService, IDisposable
    {
        private readonly CTTransformer _punctuationTransformer;
        private readonly ILogger<AliCTTransformerPuncService> _logger;
        /// <summary>
        /// The field is static, so its single permit is shared by every instance. At most one
        /// GetResults call runs in the process at a time, and other callers wait.
        /// </summary>
        private static readonly SemaphoreSlim _punctuationSemaphore = new(1, 1); // 限制并发数量为1
        private bool _disposed = false;

        public bool IsInitialized => _punctuationTransformer != null;

        public AliCTTransformerPuncService(ILogger<AliCTTransformerPuncService> logger)
        {
            _logger = logger;

            if (Environment.Is64BitProcess)
            {
                try
                {
                    var modelPath = ModelPathHelper.GetAliCTTransformerPuncModelPath();
                    var configPath = ModelPathHelper.GetAliCTTransformerPuncConfigPath();
                    var tokensPath = ModelPathHelper.GetAliCTTransformerPuncTokensPath();

                    if (File.Exists(modelPath) && File.Exists(configPath) && File.Exists(tokensPath))
                    {
                        _punctuationTransformer = new CTTransformer(modelPath, configPath, tokensPath, 1, 1);
                        _logger.LogInformation("标点符号模型 AliCTTransformerPunc 初始化成功 (x64 版本)");
                    }
                    else
                    {
                        _logger.LogWarning("标点符号模型文件不整或不存在，会跳过标点符号预测");
                        _punctuationTransformer = null;
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "标点符号模型初始化失败");
                    _punctuationTransformer = null;
                }
            }
            else
            {
                _logger.LogInformation("当前运行于 x86 版本，跳过标点符号预测模型加载");
                _punctuationTransformer = null;
            }
        }

        public async Task<string> AddPunctuationAsync(string text)
        {
            // Blank input or an unloaded model returns the input as is, without taking the
            // semaphore.
            if (_punctuationTransformer == null || string.IsNullOrWhiteSpace(text)) return text;

            try
            {
                // The wait sits outside the inner try, so Release runs only after a successful
                // wait and the count never goes above one.
                await _punctuationSemaphore.WaitAsync();
                try
                {
                    return _punctuationTransformer.GetResults(text, 10);
                }
                finally
                {
                    _punctuationSemaphore.Release();
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "使用 AliCTTransformerPunc 添加标点符号失败，返回原始文本");
                return text;
            }
        }

        public void Dispose()
        {
            // The flag makes repeated Dispose calls do nothing.
            if (!_disposed)
            {
                _punctuationTransformer?.Dispose();
                _disposed = true;
            }
        }
    }
}
