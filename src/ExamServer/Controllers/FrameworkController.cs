/*
 * Exposes a small HTTP API: a health check, an echo of a JSON id, a download of files from the
 * music cache folder under the workspace, and an upload endpoint for recorded music answers. An
 * upload first takes a slot from the injected semaphore and splits the answer id into evaluation
 * and task ids. It then saves the audio under upload/music/record/{evaluationId}, writes a JSON
 * copy of the record under answer/music/record/{evaluationId}, and upserts the record into the
 * Master LiteDB database. IsInsideFolder checks every path built from request values, so those
 * values cannot point outside their folders.
 */
using IXRARIX.ExamLibrary.Models;
using IXRARIX.ExamServer.DI;
using IXRARIX.ExamServer.DI.SignalRHost;
using IXRARIX.ExamServer.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using System.Text.Json;
using System.Text.Json.Nodes;


namespace IXRARIX.ExamServer.Controllers
{
    /// <summary>
    /// 留空 不可删除
    /// </summary>
    [ApiController]
    [Route("controller/framework")]
    public class FrameworkController : BaseController
    {
        private readonly IConfiguration _configuration;
        private readonly IHttpClientFactory _httpClientFactory;

        private readonly IMemoryCache _memoryCache;

        private readonly ILogger<FrameworkController> _logger;
        private readonly LiteDBFactory _liteDBFactory;
        private readonly IXRARIX.ExamServer.DI.CenterServiceConnectionService _connectionService;
        private readonly IHubContext<SignalRExamServerHub> _signalRExamServerHub;
        private readonly MusicQueue _musicQueue;
        /// <summary>
        /// Injected semaphore that limits how many UploadFile calls run at the same time; each
        /// successful wait is paired with one Release.
        /// </summary>
        private readonly SemaphoreSlim _uploadLimiter;
        public FrameworkController(
            LiteDBFactory liteDBFactory, ILogger<FrameworkController> logger
            , IConfiguration configuration, IHttpClientFactory httpClientFactory
            , IMemoryCache memoryCache
            , IXRARIX.ExamServer.DI.CenterServiceConnectionService connectionService
            , IHubContext<SignalRExamServerHub> signalRExamServerHub
            , IXRARIX.ExamServer.DI.MusicQueue musicQueue
            , SemaphoreSlim uploadLimiter
            )
        {
            _logger = logger;
            _configuration = configuration;
            _httpClientFactory = httpClientFactory;
            _memoryCache = memoryCache;
            _liteDBFactory = liteDBFactory;
            _connectionService = connectionService;
            _signalRExamServerHub = signalRExamServerHub;
            _musicQueue = musicQueue;
            _uploadLimiter = uploadLimiter;
        }

        /// <summary>
        /// 获取静态文件-图片
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        [HttpGet("getCacheFile")]
        public async Task<IActionResult> GetCacheFile([FromQuery] string name)
        {
            string method = HttpContext.Request.Method;
            // The whole request body is read into memory only so that it can be logged together
            // with the method and the query.
            string body = await new StreamReader(HttpContext.Request.Body).ReadToEndAsync();

            var httpInfo = new
            {
                Method = method,
                QueryParams = new { name = name },
                Body = body
            };

            _logger.LogInformation("getCacheFile httpInfo: {@HttpInfo}", httpInfo);
            if (string.IsNullOrEmpty(name))
            {
                // A missing name is answered with 500, not 400.
                return StatusCode(500, "文件名获取失败");
            }
            string path = Path.Combine(_connectionService.workspacePath, "download", "music", "cache");
            // name comes straight from the query, so it may hold ../ segments or be rooted, in
            // which case Path.Combine returns it as is; the check below resolves both paths and
            // rejects anything outside the cache folder, e.g. name "../x.mp3".
            string file = Path.Combine(path, name);
            _logger.LogInformation("getCacheFile file: {path}", file);
            if (!IsInsideFolder(path, file))
            {
                return StatusCode(500, "文件获取失败");
            }
            try
            {
                var bytes = await System.IO.File.ReadAllBytesAsync(file);
                // The file is read fully into memory and sent as a generic binary download under
                // the requested name; a missing file throws and becomes the 500 below.
                return File(bytes, "application/octet-stream", name);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "文件获取失败");
                return StatusCode(500, "文件获取失败");

            }

        }

        /// <summary>
        /// 返回请求中的id
        /// </summary>
        /// <param name="json"></param>
        /// <returns></returns>
        [HttpGet("doHttpRequest")]
        public IActionResult DoHttpRequest(JsonNode json)
        {
            // A body with no id property gives an empty string.
            var id = $"{json["id"]}";
            return Ok(id);
        }


        /// <summary>
        /// 检查后台是否能用？
        /// </summary>
        /// <returns></returns>
        [HttpGet("check")]
        public IActionResult check()
        {
            return Ok(true);
        }

        /// <summary>
        /// Resolves both paths to absolute form and compares them by an ordinal, case-sensitive
        /// prefix. The trailing separator keeps a sibling folder such as cache2 from matching
        /// cache, and it also means the base folder itself does not count as inside:
        /// IsInsideFolder("/w/record", "/w/record/.") is false, so an evaluationId of "." is
        /// rejected.
        /// </summary>
        internal static bool IsInsideFolder(string baseFolder, string filePath)
        {
            var root = Path.GetFullPath(baseFolder);
            if (!root.EndsWith(Path.DirectorySeparatorChar))
            {
                root += Path.DirectorySeparatorChar;
            }
            return Path.GetFullPath(filePath).StartsWith(root, StringComparison.Ordinal);
        }


        [HttpPost("uploadFile")]
        public async Task<IActionResult> UploadFile([FromForm] MusicAiRecordDto dto)
        {
            // The wait sits outside the try, so the outer finally releases only a slot that was
            // actually taken.
            await _uploadLimiter.WaitAsync();
            try
            {
                var file = dto?.file;
                var fileName = dto?.fileName;
                // Both a file name and a file part are required; anything else returns 400 without
                // touching the disk.
                if (!string.IsNullOrWhiteSpace(fileName) && file != null && dto != null)
                {
                    try
                    {
                        var musicAiRecord = new MusicAiRecord()
                        {
                            createTime = DateTimeOffset.Now.ToUnixTimeMilliseconds(),
                            fileName = dto.fileName,
                            musicQuestionId = dto.musicQuestionId,
                            thirdAnswerId = dto.thirdAnswerId,
                            thirdStudentName = dto.thirdStudentName,
                            thirdSchoolId = dto.thirdSchoolId,
                            thirdStudentId = dto.thirdStudentId,
                            schoolUniCode = dto.schoolUniCode,
                            questionItemId = dto.questionItemId,
                            status = 0,
                            name = dto.fileName,
                        };
                        var evaluationId = string.Empty;
                        if (!string.IsNullOrWhiteSpace(musicAiRecord.thirdAnswerId))
                        {
                            // The answer id must split on "::" into exactly three parts, e.g.
                            // "E1::T7::X" gives evaluationId E1 and taskId T7. Any other shape
                            // leaves evaluationId empty, so nothing is saved below, yet the
                            // request still returns OK with the file name.
                            var ids = musicAiRecord.thirdAnswerId.Split("::");
                            if (ids.Length == 3)
                            {
                                musicAiRecord.evaluationId = ids[0];
                                musicAiRecord.taskId = ids[1];
                                evaluationId = ids[0];
                            }
                        }
                        // The record id is the full answer id, so the same answer id sent again
                        // produces a record with the same id.
                        musicAiRecord.id = musicAiRecord.thirdAnswerId;
                        musicAiRecord.pushed = 1;

                        if (!string.IsNullOrWhiteSpace(evaluationId))
                        {
                            var recordRoot = Path.Combine(_connectionService.workspacePath, "upload", "music", "record");
                            var recordDirectory = Path.Combine(recordRoot, evaluationId);
                            string recordFilePath = Path.Combine(recordDirectory, fileName);
                            var dataRoot = Path.Combine(_connectionService.workspacePath, "answer", "music", "record");
                            var dataDirectory = Path.Combine(dataRoot, evaluationId);
                            var jsonFilePath = Path.Combine(dataDirectory, musicAiRecord.thirdStudentId + ".json");
                            // evaluationId, fileName and thirdStudentId all come from the form, so
                            // each path level is checked before anything is created or written.
                            if (!IsInsideFolder(recordRoot, recordDirectory) || !IsInsideFolder(recordDirectory, recordFilePath)
                                || !IsInsideFolder(dataRoot, dataDirectory) || !IsInsideFolder(dataDirectory, jsonFilePath))
                            {
                                return BadRequest("文件名无效");
                            }
                            // An IOException here is ignored; if the folder really is missing, the
                            // FileStream below fails and the outer catch returns 500.
                            try { Directory.CreateDirectory(recordDirectory); } catch (IOException) { }
                            // FileMode.Create overwrites an earlier upload with the same file name
                            // in the same evaluation.
                            using (var stream = new FileStream(recordFilePath, FileMode.Create))
                            {
                                await file.CopyToAsync(stream);
                            }
                            musicAiRecord.savePath = recordFilePath;

                            try { Directory.CreateDirectory(dataDirectory); } catch (IOException) { }

                            // Written after savePath is set, so the JSON copy holds the final
                            // audio path; an existing file for the same student is replaced.
                            await System.IO.File.WriteAllTextAsync(jsonFilePath, musicAiRecord.ToJsonString());

                            try
                            {
                                _liteDBFactory.GetLiteDatabase("Master").GetCollection<MusicAiRecord>().Upsert(musicAiRecord);
                            }
                            catch (Exception ex)
                            {
                                _logger.LogError(ex, "LiteDB写入失败: {fileName}", fileName);
                                // Rethrowing hands the error to the catch below, which answers
                                // 500; the audio and JSON files already written stay on disk.
                                throw; // 触发外层catch返回500
                            }
                        }

                        return Ok(new ResResult<string>(fileName));
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "文件上传失败: {fileName}", fileName);
                        Console.WriteLine($"学生提交失败: {ex}");
                        return StatusCode(500, "文件上传失败");
                    }
                    finally
                    {
                        // 清理临时文件（只在临时目录中按上传文件名查找）
                        var tempFile = Path.Combine(Path.GetTempPath(), Path.GetFileName(file.FileName));
                        if (System.IO.File.Exists(tempFile))
                        {
                            try
                            {
                                System.IO.File.Delete(tempFile);
                            }
                            catch { }
                        }
                    }
                }
                else
                {
                    return BadRequest("未接收到文件");
                }
            }
            finally
            {
                // Releases the slot taken above on every exit, including the 400 for a missing
                // file.
                _uploadLimiter.Release();
            }
        }
    }

    /// <summary>
    /// Form-bound upload request; UploadFile copies these fields into a MusicAiRecord and expects
    /// thirdAnswerId as three parts joined by "::".
    /// </summary>
    public class MusicAiRecordDto
    {
        public string fileName { get; set; }
        public string musicQuestionId { get; set; } //试题Id
        public string? thirdAnswerId { get; set; } //评测ID::任务的ID（教师发送的评测任务）
        public string? thirdStudentName { get; set; }//考生名称
        public string? thirdSchoolId { get; set; }//学校ID
        public string? thirdStudentId { get; set; } //考生 ID              
        public string? schoolUniCode { get; set; }  //校验码              
        public string questionItemId { get; set; }  //当前题的子项ID
        public string id { get; set; }
        /// <summary>
        /// 文件流
        /// </summary>
        public IFormFile file { get; set; }    //文件流


    }
}
