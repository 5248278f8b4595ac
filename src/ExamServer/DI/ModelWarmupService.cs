/*
 * Warms up speech recognition and, when available, punctuation by running one real request through
 * each shortly after the host starts. ExecuteAsync waits, reads a test WAV from the workspace
 * models folder, converts it with LoadWavFile into float samples scaled to the 16-bit range,
 * passes them to the recognizer, and feeds the first recognized text to the punctuation service.
 * Every failure, including a missing file or cancellation, is logged and never stops the host.
 */
using IXRARIX.ExamASR.Services;
using IXRARIX.ExamServer.Services;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using NAudio.Wave;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace IXRARIX.ExamServer.DI
{
    /// <summary>
    /// 模型预热服务，在服务启动后自动加载ASR和标点符号预测模型
    /// 通过在后台运行真实的识别任务来完成预热，确保模型在第一次用户请求时已经加载完毕
    /// </summary>
    public class ModelWarmupService : BackgroundService
    {
        private readonly ILogger<ModelWarmupService> _logger;
        private readonly IAsrRecognizerService _asrService;
        private readonly IPunctuationPredictionService? _punctuationService;
        private readonly CenterServiceConnectionService _connectionService;

        /// <summary>
        /// The punctuation service defaults to null, so the service can still be constructed when
        /// no punctuation service is registered.
        /// </summary>
        public ModelWarmupService(
            ILogger<ModelWarmupService> logger,
            IAsrRecognizerService asrService,
            CenterServiceConnectionService connectionService,
            IPunctuationPredictionService? punctuationService = null)
        {
            _logger = logger;
            _asrService = asrService;
            _connectionService = connectionService;
            _punctuationService = punctuationService;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            try
            {
                // Cancelling during this delay throws TaskCanceledException, which the outer catch
                // logs as a warmup failure.
                await Task.Delay(10000, stoppingToken);
                _logger.LogInformation("开始模型预热...");

                // 构建测试音频文件路径
                string wavFilePath = Path.Combine(_connectionService.workspacePath, "models", "SenseVoice", "test.wav");

                if (!File.Exists(wavFilePath))
                {
                    _logger.LogWarning("测试音频文件不存在: {path}，跳过模型预热", wavFilePath);
                    return;
                }

                var warmupStartTime = DateTime.Now;

                // 加载测试音频
                var (floatSamples, duration) = LoadWavFile(wavFilePath);
                var samples = new List<float[]> { floatSamples };

                // 执行ASR识别进行预热（使用真实任务触发模型加载）
                _logger.LogInformation("正在加载语音识别模型...");
                var asrStartTime = DateTime.Now;
                // The whole clip is passed as a single-element list, so the recognizer handles the
                // complete test file in one call.
                var result = await _asrService.RecognizeAsync(samples, "auto", true);
                var asrElapsed = (DateTime.Now - asrStartTime).TotalMilliseconds;
                _logger.LogInformation("语音识别模型加载完成，耗时: {elapsed}ms", asrElapsed);

                // 如果启用了标点符号预测服务，也进行预热
                if (_punctuationService != null && _punctuationService.IsInitialized)
                {
                    try
                    {
                        _logger.LogInformation("正在加载标点符号预测模型...");
                        var puncStartTime = DateTime.Now;
                        // Falls back to a fixed sample sentence when recognition returns null or
                        // no text.
                        var testText = result?.FirstOrDefault() ?? "这是一个测试文本";
                        var puncResult = await _punctuationService.AddPunctuationAsync(testText);
                        var puncElapsed = (DateTime.Now - puncStartTime).TotalMilliseconds;
                        _logger.LogInformation("标点符号预测模型加载完成，耗时: {elapsed}ms,结果：{testText}", puncElapsed,puncResult);
                    }
                    catch (Exception ex)
                    {
                        // 标点符号预测失败不影响整体系统运行
                        _logger.LogWarning(ex, "标点符号预测模型预热失败，但不影响语音识别功能");
                    }
                }
                else
                {
                    _logger.LogInformation("标点符号预测服务未启用，跳过预热");
                }

                // Measured from before the file load, so the total includes reading the WAV as
                // well as both model calls.
                var warmupElapsed = (DateTime.Now - warmupStartTime).TotalMilliseconds;
                _logger.LogInformation("模型预热完成！总耗时: {elapsed}ms，系统已就绪", warmupElapsed);
            }
            catch (Exception ex)
            {
                // 预热失败不影响服务启动
                _logger.LogError(ex, "模型预热失败，但服务仍会继续运行");
            }
        }

        /// <summary>
        /// 加载WAV音频文件并转换为float数组
        /// </summary>
        private static (float[] floatSamples, TimeSpan duration) LoadWavFile(string wavFilePath)
        {
            using var audioFileReader = new AudioFileReader(wavFilePath);
            // AudioFileReader exposes samples as 32-bit IEEE floats, so Length is in bytes and
            // every 4 bytes hold one sample; a stereo file keeps its channels interleaved.
            var buffer = new byte[audioFileReader.Length];
            audioFileReader.Read(buffer, 0, buffer.Length);
            var totalTime = audioFileReader.TotalTime;

            // 将字节数组转换为float数组
            var floatArray = new float[buffer.Length / 4];
            // Reinterprets the raw bytes as floats rather than converting values.
            Buffer.BlockCopy(buffer, 0, floatArray, 0, buffer.Length);

            // Scales from the -1..1 float range to the 16-bit integer range, e.g. 0.5 becomes
            // 16384 and -1 becomes -32768.
            return (floatArray.Select(x => x * 32768).ToArray(), totalTime);
        }
    }
}
