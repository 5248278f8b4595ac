/*
 * Exposes HTTP endpoints under "speech" that turn WAV audio into text. Each endpoint resolves or
 * receives audio, decodes it through LoadWavFile into float samples scaled to the 16-bit PCM
 * range, and passes them to the injected recognizer service. It times each call to report a
 * real-time factor. Paths from requests go through WorkspacePath, which confines them to the
 * workspace folder held by the connection service. The upload endpoint also strips bracketed
 * markers from the text, can add punctuation through AddPunctuationAsync, and can copy the upload
 * to a workspace path.
 */
using IXRARIX.ExamASR.Services;
using IXRARIX.ExamServer.Controllers;
using IXRARIX.ExamServer.DI;
using IXRARIX.ExamServer.Services;
using Microsoft.AspNetCore.Mvc;
using NAudio.Wave;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;

namespace IXRARIX.ExamASR.Controllers
{
    [ApiController]
    [Route("speech")]
    public class SpeechVADPuntControllers : ControllerBase
    {
        private readonly ILogger<SpeechVADPuntControllers> _logger;
        private readonly IAsrRecognizerService _asrService;
        private readonly CenterServiceConnectionService _connectionService;
        /// <summary>
        /// The constructor defaults this to null, and AddPunctuationAsync then returns text
        /// unchanged.
        /// </summary>
        private readonly IPunctuationPredictionService? _punctuationService;

        public SpeechVADPuntControllers(
            ILogger<SpeechVADPuntControllers> logger,
            IAsrRecognizerService asrService,
            CenterServiceConnectionService connectionService,
            IPunctuationPredictionService? punctuationService = null)
        {
            _logger = logger;
            _asrService = asrService;
            _connectionService = connectionService;
            _punctuationService = punctuationService;
        }

        /// <summary>
        /// 为文本添加标点符号
        /// </summary>
        private async Task<string> AddPunctuationAsync(string text)
        {
            // Falls back to the input when no punctuation service was injected, when it is not
            // initialized, or when the text is blank, so callers never check these conditions
            // themselves.
            if (_punctuationService == null || !_punctuationService.IsInitialized || string.IsNullOrWhiteSpace(text))
            {
                return text;
            }

            try
            {
                return await _punctuationService.AddPunctuationAsync(text);
            }
            catch (Exception ex)
            {
                // A failed prediction is logged and swallowed, so recognition still returns its
                // unpunctuated text instead of a 500.
                _logger.LogWarning(ex, "标点符号预测失败，返回原始文本");
                return text;
            }
        }

        /// <summary>
        /// 使用依赖注入的识别服务（推荐方式）
        /// </summary>
        [HttpPost("recognize-di")]
        public async Task<IActionResult> RecognizeWithDI([FromBody] RecognizeRequest request)
        {
            try
            {
                // WorkspacePath yields null for blank or rejected paths; File.Exists and
                // Directory.Exists both return false for null, so such requests end in the
                // BadRequest branch below.
                var wavFilePath = WorkspacePath(request?.WavFilePath);
                var language = request?.Language ?? "auto";
                var useTextNorm = request?.UseTextNorm ?? true;

                var samples = new List<float[]>();
                TimeSpan total_duration = TimeSpan.Zero;

                // A single file is decoded directly, while a directory contributes every *.wav
                // directly inside it in enumeration order; durations are summed for the RTF.
                if (System.IO.File.Exists(wavFilePath))
                {
                    var (sample, duration) = LoadWavFile(wavFilePath);
                    samples.Add(sample);
                    total_duration += duration;
                }
                else if (Directory.Exists(wavFilePath))
                {
                    int wavfilecount = 0;

                    // An empty directory leaves samples empty, which RecognizeAsync rejects with
                    // ArgumentException, so the request ends as a 500 from the catch below.
                    foreach (var wavFile in Directory.EnumerateFiles(wavFilePath, "*.wav"))
                    {
                        var (sample, duration) = LoadWavFile(wavFile);
                        samples.Add(sample);
                        total_duration += duration;
                        wavfilecount++;
                    }

                    _logger.LogInformation($"找到 {wavfilecount} 个 WAV 文件，总时长: {total_duration}");
                }
                else
                {
                    return BadRequest(new { error = "无效的音频路径: " + request?.WavFilePath });
                }

                var start_time = DateTime.Now;
                // The service feeds all samples into one recognition stream, so results holds a
                // single text even when several files were loaded.
                var recognizedTexts = await _asrService.RecognizeAsync(samples, language, useTextNorm);
                var end_time = DateTime.Now;
                double elapsed_ms = (end_time - start_time).TotalMilliseconds;
                // Real-time factor is processing time divided by audio time; for example, 500 ms
                // spent on 2000 ms of audio gives 0.25. Zero-length audio reports 0 instead of
                // dividing by zero.
                double rtf = total_duration.TotalMilliseconds > 0 ? elapsed_ms / total_duration.TotalMilliseconds : 0;

                _logger.LogInformation($"识别完成: 耗时 {elapsed_ms}ms, RTF: {rtf:F4}");

                return Ok(new
                {
                    success = true,
                    results = recognizedTexts,
                    rtf = rtf,
                    elapsed_ms = elapsed_ms,
                    total_duration_ms = total_duration.TotalMilliseconds,
                    language = language,
                    useTextNorm = useTextNorm
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "语音识别失败");
                // Any failure, including decode errors raised while loading the audio, becomes a
                // 500 carrying the exception message.
                return StatusCode(500, new { error = "语音识别失败", message = ex.Message });
            }
        }

        /// <summary>
        /// 并发测试 API - 在单次请求内部并发处理多个任务
        /// </summary>
        [HttpPost("recognize-concurrent-test")]
        public async Task<IActionResult> RecognizeConcurrentTest([FromBody] ConcurrentTestRequest request)
        {
            try
            {
                var wavFilePath = WorkspacePath(request?.WavFilePath);
                // When the count is omitted, the same file is recognized three times in parallel.
                var concurrentCount = request?.ConcurrentCount ?? 3;
                var language = request?.Language ?? "auto";
                var useTextNorm = request?.UseTextNorm ?? true;

                // Only a single file is accepted here; a directory or an unresolved path is
                // rejected.
                if (!System.IO.File.Exists(wavFilePath))
                {
                    return BadRequest(new { error = "文件不存在: " + request?.WavFilePath });
                }

                // 创建多个并发任务
                var start_time = DateTime.Now;
                var tasks = new List<Task<List<string>>>();

                for (int i = 0; i < concurrentCount; i++)
                {
                    int taskId = i + 1;
                    // Each task decodes the file itself and calls the service independently, so
                    // the service's semaphore and lock decide how much of the work actually
                    // overlaps.
                    var task = Task.Run(async () =>
                    {
                        _logger.LogInformation($"开始并发任务 {taskId}");
                        
                        // 加载音频数据
                        var (sample, duration) = LoadWavFile(wavFilePath);
                        var samples = new List<float[]> { sample };
                        
                        // 执行识别
                        var result = await _asrService.RecognizeAsync(samples, language, useTextNorm);
                        
                        _logger.LogInformation($"完成并发任务 {taskId}");
                        return result;
                    });
                    tasks.Add(task);
                }

                // 等待所有任务完成
                var results = await Task.WhenAll(tasks);
                
                var end_time = DateTime.Now;
                double total_elapsed_ms = (end_time - start_time).TotalMilliseconds;
                
                _logger.LogInformation($"并发测试完成: {concurrentCount} 个任务，总耗时 {total_elapsed_ms}ms");

                // Task.WhenAll keeps the order in which tasks were added, so idx + 1 matches the
                // taskId logged inside each task; the average is total wall-clock time divided by
                // the task count, not a per-task measurement.
                return Ok(new
                {
                    success = true,
                    total_tasks = concurrentCount,
                    total_elapsed_ms = total_elapsed_ms,
                    average_elapsed_ms = total_elapsed_ms / concurrentCount,
                    results = results.Select((r, idx) => new { 
                        taskId = idx + 1,
                        result = r
                    })
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "并发测试失败");
                return StatusCode(500, new { error = "并发测试失败", message = ex.Message });
            }
        }

        /// <summary>
        /// 处理上传的音频文件
        /// </summary>
        [HttpPost("recognize-stream")]
        public async Task<IActionResult> RecognizeFile(
            IFormFile file, 
            [FromForm] string path,
            [FromForm] bool usePunctuation = true)
        {
            // Missing or empty uploads are rejected before anything is written to disk.
            if (file == null || file.Length == 0)
            {
                return BadRequest(new { error = "请上传有效的音频文件" });
            }

            _logger.LogInformation("开始识别上传文件: {fileName}, 大小: {size} bytes, 保存路径: {path}", file.FileName, file.Length, path);

            string? savedFilePath = null;
            bool fileSaved = false;

            try
            {
                // 将上传文件保存到临时目录
                using (var stream = file.OpenReadStream())
                {
                    // 先读取文件内容到内存
                    byte[] fileBytes = new byte[stream.Length];
                    // Reading the whole upload into memory leaves the stream at its end, which is
                    // why it is rewound before the optional copy further down.
                    await stream.ReadExactlyAsync(fileBytes, 0, fileBytes.Length);

                    // 保存到临时文件（保留上传文件的扩展名，NAudio 按扩展名选择读取方式）
                    string tempPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + Path.GetExtension(file.FileName));
                    // A uniquely named temp file is needed because LoadWavFile opens audio by
                    // path.
                    await System.IO.File.WriteAllBytesAsync(tempPath, fileBytes);

                    try
                    {
                        // 加载并处理音频数据
                        var (sample, duration) = LoadWavFile(tempPath);
                        var samples = new List<float[]> { sample };

                        var startTime = DateTime.Now;
                        var recognizedTexts = await _asrService.RecognizeAsync(samples, "auto", true);
                        var endTime = DateTime.Now;
                        double elapsedMilliseconds = (endTime - startTime).TotalMilliseconds;
                        double rtf = duration.TotalMilliseconds > 0 ? elapsedMilliseconds / duration.TotalMilliseconds : 0;

                        // 清理临时文件
                        if (System.IO.File.Exists(tempPath))
                        {
                            // The temp file is deleted as soon as recognition is done; the finally
                            // block repeats the check for failures that happen earlier.
                            System.IO.File.Delete(tempPath);
                        }

                        // 清理识别结果中的标记符号
                        var rawText = recognizedTexts?.FirstOrDefault() ?? string.Empty;
                        
                        // 移除 SenseVoice 特殊标记 <|...|>
                        var cleanedText = rawText;
                        // Only the first result is used. For example, "<|zh|><|NEUTRAL|>你好"
                        // becomes "你好". An empty recognition yields "。" and skips punctuation
                        // entirely.
                        if (!string.IsNullOrEmpty(cleanedText))
                        {
                            // 使用正则表达式移除所有 <|...|> 格式的标记
                            cleanedText = Regex.Replace(cleanedText, @"<\|[^\|]*\|>", string.Empty).Trim();
                            
                            // 如果启用标点符号预测且标点符号服务可用
                            if (usePunctuation)
                            {
                                // Punctuation is still subject to AddPunctuationAsync's fallbacks,
                                // so usePunctuation=true does not guarantee that punctuation was
                                // added.
                                cleanedText = await AddPunctuationAsync(cleanedText);
                            }
                        }
                        else
                        {
                            cleanedText = "。";
                        }

                        // 如果提供了保存路径，直接保存文件
                        if (!string.IsNullOrWhiteSpace(path))
                        {
                            // Save errors are logged and reported through fileSaved=false, and the
                            // recognition result is returned either way.
                            try
                            {
                                // 重置流位置到开头
                                stream.Position = 0;
                                
                                // A path outside the workspace throws here and is handled by the
                                // catch below, so the copy is skipped.
                                savedFilePath = WorkspacePath(path) ?? throw new UnauthorizedAccessException("保存路径不在工作区内: " + path);
                                
                                // 确保目录存在
                                var directoryPath = Path.GetDirectoryName(savedFilePath);
                                if (!string.IsNullOrEmpty(directoryPath) && !Directory.Exists(directoryPath))
                                {
                                    Directory.CreateDirectory(directoryPath);
                                }

                                // 保存文件
                                using (var fileStream = new FileStream(savedFilePath, FileMode.Create))
                                {
                                    // Copies the original uploaded bytes, not the decoded samples.
                                    await stream.CopyToAsync(fileStream);
                                    fileSaved = true;
                                    _logger.LogInformation("文件已保存至: {filePath}", savedFilePath);
                                }
                            }
                            catch (Exception saveEx)
                            {
                                _logger.LogError(saveEx, "保存文件失败: {path}", savedFilePath);
                                fileSaved = false;
                            }
                        }

                        _logger.LogInformation("识别完成: 耗时 {elapsed_ms}ms, RTF: {rtf:F4}", elapsedMilliseconds, rtf);

                        // savedPath echoes the requested path, not the resolved savedFilePath;
                        // language and useTextNorm report the fixed values passed to the service.
                        return Ok(new
                        {
                            success = true,
                            text = cleanedText,
                            rtf = rtf,
                            elapsed_ms = elapsedMilliseconds,
                            total_duration_ms = duration.TotalMilliseconds,
                            language = "auto",
                            useTextNorm = true,
                            fileSaved = fileSaved,
                            savedPath = path
                        });
                    }
                    finally
                    {
                        // 确保临时文件被清理
                        if (System.IO.File.Exists(tempPath))
                        {
                            // Cleanup errors are ignored so they cannot replace the response
                            // already produced.
                            try { System.IO.File.Delete(tempPath); } catch { }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "处理上传文件失败: {fileName}", file.FileName);
                return StatusCode(500, new { error = "音频文件处理失败", message = ex.Message });
            }
        }

        /// <summary>
        /// 相对工作区的路径（或工作区内的绝对路径）的完整路径；工作区之外的路径返回 null
        /// </summary>
        private string WorkspacePath(string path)
        {
            // Blank input yields null rather than the workspace root.
            if (string.IsNullOrWhiteSpace(path))
            {
                return null;
            }
            // Normalizing after combining resolves ".." segments before the containment check, and
            // Path.Combine lets an absolute path replace the workspace part, so only
            // IsInsideFolder decides whether the result is returned.
            var fullPath = Path.GetFullPath(Path.Combine(_connectionService.workspacePath, path));
            return FrameworkController.IsInsideFolder(_connectionService.workspacePath, fullPath) ? fullPath : null;
        }

        /// <summary>
        /// 加载 WAV 文件，转换为标准化的 16 位 PCM 格式 float 数组
        /// </summary>
        private static (float[] Sample, TimeSpan Duration) LoadWavFile(string wavFilePath)
        {
            // AudioFileReader exposes audio as 32-bit IEEE floats, so Length counts float bytes,
            // four per sample value, interleaved per channel for multi-channel audio.
            using (var afr = new AudioFileReader(wavFilePath))
            {
                byte[] bytes = new byte[afr.Length];
                afr.Read(bytes, 0, bytes.Length);
                var totalTime = afr.TotalTime;

                // AudioFileReader 已经将音频转换为 32 位浮点格式
                // 所以直接读取为 float 数组
                float[] floatSample = new float[bytes.Length / 4];
                // Reinterprets the raw bytes as floats without conversion; for example, 64000
                // bytes become 16000 floats.
                Buffer.BlockCopy(bytes, 0, floatSample, 0, bytes.Length);

                // 将 [-1.0, 1.0] 转换为标准的 16 位 PCM 范围 [-32768, +32767]
                float[] sample = floatSample.Select(x => x * 32768.0f).ToArray();

                // Scaling multiplies by 32768, so 0.5 becomes 16384 and -1.0 becomes -32768; the
                // duration comes from the reader's TotalTime, not from the sample count.
                return (sample, totalTime);
            }
        }
    }
}
