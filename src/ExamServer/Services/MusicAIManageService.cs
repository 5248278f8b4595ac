/*
 * Static helpers that fetch music-evaluation data from a remote service, build and reconcile a
 * local cache of music files, and upload files to Aliyun OSS. The three HTTP methods work the same
 * way: they create a client from the factory, add the appId, schoolCode and encrypt headers, call
 * an endpoint under musicUrl, strip quotes from the body, AES-decrypt it and read its "data" node.
 * Instead of throwing, those methods report failure through the returned code and message, and any
 * caught exception becomes code 500. GetSongCacheConfig flattens the exam/course/resource tree
 * into MusicAICache entries with SHA1 ids, and CompareLocalCloud sorts local and cloud entry lists
 * by id and by whether each file exists under a cache folder. UploadFileToOSS takes STS
 * credentials, the kind GetALiYunOSSSTS returns, and unlike the others it throws on failure.
 */
using IXRARIX.ExamServer.DI;
using IXRARIX.ExamServer.Helpers;
using IXRARIX.ExamServer.Helper;
using Microsoft.AspNetCore.Mvc;
using IXRARIX.ExamServer.Models;
using Aliyun.OSS;
using YamlDotNet.Core;
using System.Text.Json.Nodes;
using static Microsoft.AspNetCore.Http.StatusCodes;
using NAudio.Wave;

namespace IXRARIX.ExamServer.Services
{
    /// <summary>
    /// 音乐AI管理服务类 - 处理音乐AI相关缓存、OSS等操作
    /// </summary>
    public static class MusicAIManageService
    {
        /// <summary>
        /// 获取阿里云OSS相关配置
        /// </summary>
        /// <param name="_httpClientFactory">Http客服端</param>
        /// <param name="_connectionService">中心服务连接服务</param>
        /// <returns></returns>
        public static async Task<(MusicAIAliyunOssSts ossSts, int code, string message)> GetALiYunOSSSTS(IHttpClientFactory _httpClientFactory, CenterServiceConnectionService _connectionService)
        {
            // The three results start as null, 0 and empty. Every path below overwrites code, so
            // callers get 200, the HTTP status code, or 500.
            MusicAIAliyunOssSts ossSts = null;
            int code = 0;
            string message = string.Empty;
            try
            {
                // 初始化请求Client
                HttpClient httpClient = _httpClientFactory.CreateClient();
                // 设置请求头
                httpClient.DefaultRequestHeaders.Add("appId", Constant._MusicAIServerAppId);
                // The school id is read through null-conditionals, so the header value is null
                // when the connection service has no server device or school yet.
                httpClient.DefaultRequestHeaders.Add("schoolCode", _connectionService.serverDevice?.school?.id);
                // The success branch always runs the response body through AESHelper.Decrypt,
                // which goes with this header.
                httpClient.DefaultRequestHeaders.Add("encrypt", "1");

                // 请求获取阿里云OSS相关信息
                HttpResponseMessage responseMessage = await httpClient.GetAsync($"{_connectionService.musicUrl}/musicLocalCache/auth/sts");
                // 处理返回数据
                if (responseMessage.IsSuccessStatusCode)
                {
                    // The body comes back as a quoted JSON string. Replace removes every double
                    // quote, not only the outer pair, so "\"abc\"" becomes abc before decryption.
                    string read = await responseMessage.Content.ReadAsStringAsync();

                    // 解密响应数据
                    read = read.Replace("\"", "");
                    read = AESHelper.Decrypt(read);

                    // 解析返回数据
                    JsonNode? jsonNode = read?.ToObject<JsonNode>();
                    // If parsing yields null or the "data" node is missing, ossSts stays null, but
                    // the HTTP success still sets code to 200 below.
                    if (jsonNode != null)
                    {
                        // 获取阿里云OSS相关数据
                        ossSts = jsonNode["data"]?.ToObject<MusicAIAliyunOssSts>();
                    }
                    // Here code only reflects the HTTP status. Callers must check ossSts for null
                    // themselves, because a missing "data" node is not reported as an error.
                    code = 200;
                    var resultJson = ossSts.ToJsonString();
                    message = "获取成功";
                }
                else
                {
                    // On a non-success response the HTTP status becomes the code, for example 403
                    // for a forbidden request.
                    code = Convert.ToInt32(responseMessage.StatusCode);
                    string read = await responseMessage.Content.ReadAsStringAsync();
                    // The error body may or may not be encrypted. A failed decryption is
                    // swallowed, so the message falls back to the raw body text, and the quotes
                    // are not stripped on this path.
                    try
                    {
                        read = AESHelper.Decrypt(read);
                    }
                    catch (Exception) { }
                    message = read;
                }
            }
            catch (Exception ex)
            {
                // Network errors, timeouts, decryption failures and parse failures all end here,
                // with the exception message as the message.
                code = 500;
                message = ex.Message;
            }
            // ossSts is returned as it stands, so a null value can come with code 200 or with an
            // error code.
            return (ossSts, code, message);
        }


        /// <summary>
        /// 比较本地和云端的 MusicAICache 数据
        /// </summary>
        /// <param name="cachesLocal">本地缓存数据</param>
        /// <param name="cachesCloud">云端缓存数据</param>
        /// <returns>返回本地独有、云端独有和公共缓存的数据</returns>
        public static (List<MusicAICache> cachedInvalid, List<MusicAICache> cachedAdded, List<MusicAICache> cloudToKeep) CompareLocalCloud(
            List<MusicAICache> cachesLocal,
            List<MusicAICache> cachesCloud,
            string cachePath)
        {
            // Sorts entries into three lists: local-only, cloud-only (to download) and shared with
            // the file present. Null input lists become empty sets. MusicAICacheComparer decides
            // which entries count as duplicates when the sets are built. cachePath is the folder
            // where each entry's file is expected, under its name.
            var localSet = cachesLocal?.ToHashSet(new MusicAICacheComparer()) ?? new HashSet<MusicAICache>();
            // ExceptBy and IntersectBy below match on id only, and each yields at most one entry
            // per id. Two entries that the comparer keeps apart but that share an id therefore
            // collapse into one.
            var cloudSet = cachesCloud?.ToHashSet(new MusicAICacheComparer()) ?? new HashSet<MusicAICache>();

            // 本地有、云没有
            var localOnly = localSet.ExceptBy(cloudSet.Select(x => x.id), x => x.id)
                                    .ToList();

            // 云端有、本地还没下载(需要下载的)
            var cloudOnly = cloudSet.ExceptBy(localSet.Select(x => x.id), x => x.id)
                                    .ToList();

            // （1）本地有、云也有, 但本地没有实际文件(需要下载的)
            // （2）本地有、云也有 (直接添加，不需要其余操作) 
            var sharedItems = localSet.IntersectBy(cloudSet.Select(x => x.id), x => x.id).ToList();
            // keep collects shared entries whose file exists; it replaces sharedItems once the
            // loop ends.
            var keep = new List<MusicAICache>();
            // Each shared id goes into exactly one of three places. Example: local {A,B}, cloud
            // {B,C}, B's file missing and B equal under the comparer, which gives localOnly [A],
            // cloudOnly [C,B] and keep [].
            foreach (var item in sharedItems)
            {
                // 检查本地文件是否存在
                var filePath = Path.Combine(cachePath, item.name);
                // The file path is cachePath joined with the entry's name, which
                // GetSongCacheConfig takes from the last segment of the URL path.
                if (!File.Exists(filePath))
                {
                    // 如果本地文件不存在，添加到 cloudOnly 或 localOnly
                    if (cloudSet.Contains(item))
                    {
                        // The entry added is the local object, not the cloud one. Its status is
                        // set to 0, the same value GetSongCacheConfig gives every new entry, so it
                        // joins cloudOnly like a fresh download.
                        item.status = 0;
                        // This mutates an object that is also in cachesLocal, so the caller's list
                        // sees the status change too.
                        cloudOnly.Add(item);
                    }
                    else
                    {
                        // Reached when ids match but the comparer finds the local and cloud
                        // entries unequal. Such an entry counts as local-only even though the
                        // cloud has its id.
                        localOnly.Add(item);
                    }
                }
                else
                {
                    // 否则，添加到公共资源
                    keep.Add(item);
                }
            }
            // From here on sharedItems holds only the shared entries whose files exist. That is the
            // Common result, and it is also what the count check below uses.
            sharedItems = keep;

            // （3）检查总数是否匹配
            int totalCountBeforeClassification = localSet.Union(cloudSet).DistinctBy(x => x.id).Count();
            // The three result lists must together hold as many entries as there are distinct ids
            // across both sets, where the left side counts the Union of the two sets after
            // DistinctBy on id.
            int totalAfterClassification = localOnly.Count + cloudOnly.Count + sharedItems.Count;

            // Because each id is placed in exactly one list, the two counts are expected to agree,
            // and a mismatch stops the method.
            if (totalCountBeforeClassification != totalAfterClassification)
            {
                // This exception propagates to the caller. Unlike the HTTP helpers in this class,
                // this method reports nothing through a code.
                throw new InvalidOperationException("数据分类不完整，可能存在逻辑错误");
            }

            // The tuple's positions map to its names: cachedInvalid is localOnly, cachedAdded is
            // cloudOnly and cloudToKeep is sharedItems.
            return (localOnly, cloudOnly, sharedItems);
        }

        /// <summary>
        /// 获取音乐AI评测的缓存配置
        /// </summary>
        public static async Task<(List<MusicAICache> cache, List<MusicAIExam> exams, int code, string message)> GetSongCacheConfig(IHttpClientFactory _httpClientFactory, CenterServiceConnectionService _connectionService, string evaluationId)
        {
            // Both lists start empty, so a failed request returns empty lists rather than null.
            // exams can still become null below if data.rows is missing.
            List<MusicAICache> cache = new List<MusicAICache>();
            List<MusicAIExam> exams = new List<MusicAIExam>();
            int code = 0;
            string message = string.Empty;
            try
            {
                // The school id is read once and used in the header, in each entry's school field
                // and in each id hash.
                var school = _connectionService.serverDevice?.school?.id;
                HttpClient httpClient = _httpClientFactory.CreateClient();
                // With a five-second timeout, a slow server ends in the catch block with code 500.
                httpClient.Timeout = new TimeSpan(0, 0, 5);
                httpClient.DefaultRequestHeaders.Add("appId", Constant._MusicAIServerAppId);
                httpClient.DefaultRequestHeaders.Add("schoolCode", school);
                httpClient.DefaultRequestHeaders.Add("encrypt", "1");
                HttpResponseMessage responseMessage = await httpClient.GetAsync($"{_connectionService.musicUrl}/musicLocalCache/getSongCacheConfig");
                if (responseMessage.IsSuccessStatusCode)
                {
                    string read = await responseMessage.Content.ReadAsStringAsync();
                    read = read.Replace("\"", "");
                    read = AESHelper.Decrypt(read);
                    var node = read?.ToObject<JsonNode>();
                    if (node != null)
                    {
                        // The full decrypted response is saved as
                        // workspacePath/download/music/cache.json, overwriting any earlier copy.
                        // This happens before the rows are parsed, and the folder is created if it
                        // is missing.
                        var filePath = System.IO.Path.Combine(_connectionService.workspacePath, "download", "music");
                        if (!System.IO.Directory.Exists(filePath))
                        {
                            Directory.CreateDirectory(filePath);
                        }
                        var path = System.IO.Path.Combine(filePath, "cache.json");
                        await File.WriteAllTextAsync(path ?? "", node.ToJsonString(new System.Text.Json.JsonSerializerOptions
                        {
                            Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping // 取消Unicode转义
                        }));

                        // The exam list is read from data.rows of the same response that was
                        // written to disk.
                        exams = node["data"]?["rows"]?.ToObject<List<MusicAIExam>>();
                    }
                    // When no exams are parsed, the method reports 400. When exams exist but yield
                    // no URLs, it reports 200 with the "not configured" message.
                    if (CollectionHelper.IsNotEmpty(exams))
                    {
                        // Walks exam, then course, then resource, then speed resource. Each
                        // distinct non-blank URL becomes one MusicAICache entry that carries its
                        // exam, course, book, group and lesson context.
                        foreach (var exam in exams)
                        {
                            var eId = exam.id;
                            foreach (var course in exam.courses)
                            {
                                foreach (var item in course.resources)
                                {
                                    // When the main and full paths are the same non-blank URL,
                                    // only one entry is made. Otherwise each non-blank path gets
                                    // its own entry, so "x/a.mp3" and "x/b.mp3" give two.
                                    if (!string.IsNullOrWhiteSpace(item.resoucrcesPath) && !string.IsNullOrWhiteSpace(item.fullResoucrcesPath) && item.resoucrcesPath.Equals(item.fullResoucrcesPath))
                                    {
                                        // new Uri needs an absolute URI and throws on anything
                                        // else. The exception reaches the outer catch, which
                                        // returns code 500 along with the entries already added.
                                        Uri uriresoucrces = new Uri(item.resoucrcesPath);
                                        string fileName = System.IO.Path.GetFileName(uriresoucrces.LocalPath);

                                        // The id is SHA1 of evaluationId_school_examId_url. The
                                        // same URL under another exam, school or evaluation gets a
                                        // different id, while a URL repeated within one exam gets
                                        // the same id.
                                        MusicAICache cacheEntry = new MusicAICache()
                                        {
                                            id = ShaHashHelper.GetSHA1($"{evaluationId}_{school}_{eId}_{item.resoucrcesPath}"),
                                            examId = eId,
                                            url = item.resoucrcesPath,
                                            status = 0,
                                            lessonName = course.schoolBookLessonName,
                                            bookName = course.schoolBookName,
                                            groupName = course.schoolBookScoreGroupName,
                                            name = fileName,
                                            resourceId = item.id,
                                            fileId = item.id,
                                            school = school,
                                            courseId = course.schoolBookLessonCourseId,
                                            groupId = course.schoolBookScoreGroupId,
                                            evaluationId = evaluationId
                                        };
                                        cache.Add(cacheEntry);

                                    }
                                    else
                                    {
                                        // In this branch the two paths differ or one of them is
                                        // blank, so each non-blank path is checked separately.
                                        if (!string.IsNullOrWhiteSpace(item.resoucrcesPath))
                                        {
                                            Uri uriresoucrces = new Uri(item.resoucrcesPath);
                                            string fileName = System.IO.Path.GetFileName(uriresoucrces.LocalPath);
                                            // For main resources, resourceId and fileId both hold
                                            // the resource's id.
                                            MusicAICache cacheEntry = new MusicAICache()
                                            {
                                                id = ShaHashHelper.GetSHA1($"{evaluationId}_{school}_{eId}_{item.resoucrcesPath}"),
                                                examId = eId,
                                                url = item.resoucrcesPath,
                                                status = 0,
                                                lessonName = course.schoolBookLessonName,
                                                bookName = course.schoolBookName,
                                                groupName = course.schoolBookScoreGroupName,
                                                name = fileName,
                                                resourceId = item.id,
                                                fileId = item.id,
                                                school = school,
                                                courseId = course.schoolBookLessonCourseId,
                                                groupId = course.schoolBookScoreGroupId,
                                                evaluationId = evaluationId
                                            };

                                            cache.Add(cacheEntry);
                                        }

                                        // The full path is hashed on its own URL, so its id
                                        // differs from the main path's id.
                                        if (!string.IsNullOrWhiteSpace(item.fullResoucrcesPath))
                                        {
                                            Uri uriFullResoucrces = new Uri(item.fullResoucrcesPath);
                                            string fullFileName = System.IO.Path.GetFileName(uriFullResoucrces.LocalPath);
                                            MusicAICache cacheEntry = new MusicAICache()
                                            {
                                                id = ShaHashHelper.GetSHA1($"{evaluationId}_{school}_{eId}_{item.fullResoucrcesPath}"),
                                                examId = eId,
                                                url = item.fullResoucrcesPath,
                                                status = 0,
                                                lessonName = course.schoolBookLessonName,
                                                bookName = course.schoolBookName,
                                                groupName = course.schoolBookScoreGroupName,
                                                name = fullFileName,
                                                resourceId = item.id,
                                                fileId = item.id,
                                                school = school,
                                                courseId = course.schoolBookLessonCourseId,
                                                groupId = course.schoolBookScoreGroupId,
                                                evaluationId = evaluationId
                                            };
                                            cache.Add(cacheEntry);
                                        }


                                    }

                                    // Speed resources are handled for every resource, whichever
                                    // branch ran above. A null speedResources list ends in the
                                    // outer catch with code 500.
                                    foreach (var speed in item.speedResources)
                                    {
                                        // Same rule as for main resources: identical resourcesPath
                                        // and otherPath give one entry, and differing non-blank
                                        // paths give one entry each.
                                        if (!string.IsNullOrWhiteSpace(speed.resourcesPath) && !string.IsNullOrWhiteSpace(speed.otherPath) && speed.resourcesPath.Equals(speed.otherPath))
                                        {
                                            Uri uriSpeedResoucrces = new Uri(speed.resourcesPath);
                                            string speedFileName = System.IO.Path.GetFileName(uriSpeedResoucrces.LocalPath);

                                            // For speed entries, fileId is the speed resource's id
                                            // while resourceId stays the parent resource's id,
                                            // which links each variant to its resource.
                                            MusicAICache cacheEntry = new MusicAICache()
                                            {
                                                id = ShaHashHelper.GetSHA1($"{evaluationId}_{school}_{eId}_{speed.resourcesPath}"),
                                                examId = eId,
                                                url = speed.resourcesPath,
                                                status = 0,
                                                lessonName = course.schoolBookLessonName,
                                                bookName = course.schoolBookName,
                                                groupName = course.schoolBookScoreGroupName,
                                                name = speedFileName,
                                                resourceId = item.id,
                                                fileId = speed.id,
                                                school = school,
                                                courseId = course.schoolBookLessonCourseId,
                                                groupId = course.schoolBookScoreGroupId,
                                                evaluationId = evaluationId
                                            };
                                            cache.Add(cacheEntry);
                                        }
                                        else
                                        {
                                            // Each speed path is checked for blank on its own, so
                                            // a speed resource with only one usable path still
                                            // gives one entry.
                                            if (!string.IsNullOrWhiteSpace(speed.resourcesPath))
                                            {
                                                Uri uriSpeedResoucrces = new Uri(speed.resourcesPath);
                                                string speedFileName = System.IO.Path.GetFileName(uriSpeedResoucrces.LocalPath);

                                                MusicAICache cacheEntry = new MusicAICache()
                                                {
                                                    id = ShaHashHelper.GetSHA1($"{evaluationId}_{school}_{eId}_{speed.resourcesPath}"),
                                                    examId = eId,
                                                    url = speed.resourcesPath,
                                                    status = 0,
                                                    lessonName = course.schoolBookLessonName,
                                                    bookName = course.schoolBookName,
                                                    groupName = course.schoolBookScoreGroupName,
                                                    name = speedFileName,
                                                    resourceId = item.id,
                                                    fileId = speed.id,
                                                    school = school,
                                                    courseId = course.schoolBookLessonCourseId,
                                                    groupId = course.schoolBookScoreGroupId,
                                                    evaluationId = evaluationId
                                                };
                                                cache.Add(cacheEntry);
                                            }
                                            // otherPath is hashed on its own URL, so it gets an id
                                            // separate from resourcesPath's.
                                            if (!string.IsNullOrWhiteSpace(speed.otherPath))
                                            {
                                                Uri uriSpeedOtherPath = new Uri(speed.otherPath);
                                                string speedOtherFileName = System.IO.Path.GetFileName(uriSpeedOtherPath.LocalPath);

                                                MusicAICache cacheEntry = new MusicAICache()
                                                {
                                                    id = ShaHashHelper.GetSHA1($"{evaluationId}_{school}_{eId}_{speed.otherPath}"),
                                                    examId = eId,
                                                    url = speed.otherPath,
                                                    status = 0,
                                                    lessonName = course.schoolBookLessonName,
                                                    bookName = course.schoolBookName,
                                                    groupName = course.schoolBookScoreGroupName,
                                                    name = speedOtherFileName,
                                                    resourceId = item.id,
                                                    fileId = speed.id,
                                                    school = school,
                                                    courseId = course.schoolBookLessonCourseId,
                                                    groupId = course.schoolBookScoreGroupId,
                                                    evaluationId = evaluationId
                                                };
                                                cache.Add(cacheEntry);
                                            }

                                        }
                                    }
                                }
                            }
                        }
                        // Both outcomes return 200. Only the message tells "configured but empty"
                        // apart from success.
                        if (CollectionHelper.IsEmpty(cache))
                        {
                            code = 200;
                            message = "云端音乐资源未配置";
                        }
                        else
                        {
                            code = 200;
                            message = "成功";
                        }
                    }
                    else
                    {
                        // Reached when exams is empty, either because there were no rows or
                        // because the node was null.
                        code = 400;
                        message = $"获取云端音乐资源失败";
                    }

                    node = null;
                }
                else
                {
                    // Non-success HTTP: the status becomes the code.
                    code = Convert.ToInt32(responseMessage.StatusCode);
                    string read = await responseMessage.Content.ReadAsStringAsync();
                    try
                    {
                        read = AESHelper.Decrypt(read);
                    }
                    catch (Exception ex)
                    {
                        message = ex.Message;
                    }
                    // Whether or not decryption succeeds, message ends up as read: the decrypted
                    // text when it works, the raw body otherwise.
                    message = read;
                }
            }
            catch (Exception ex)
            {
                // cache is returned as it stands, so it can hold the entries built before the
                // exception.
                code = 500;
                message = ex.Message;
            }
            // exams may be null here if the response had no data.rows.
            return (cache, exams, code, message);
        }

        /// <summary>
        /// 备考包云端缓存配置获取
        /// </summary>
        /// <param name="_httpClientFactory">Http客服端</param>
        /// <param name="_connectionService">中心服务连接服务</param>
        /// <param name="contentStr">请求参数</param>
        /// <returns></returns>
        public static async Task<(MusicAIStatus? status, int code, string message)> ThirdLocalCacheConfig(IHttpClientFactory _httpClientFactory, CenterServiceConnectionService _connectionService, string contentStr)
        {
            // status stays null unless the response's "data" node converts to a MusicAIStatus.
            MusicAIStatus? status = null;
            int code = 0; string message = string.Empty;
            try
            {
                HttpClient httpClient = _httpClientFactory.CreateClient();
                // Timeout is ten seconds here, twice that of GetSongCacheConfig. Expiry is caught
                // and reported as 500.
                httpClient.Timeout = new TimeSpan(0, 0, 10);
                httpClient.DefaultRequestHeaders.Add("appId", Constant._MusicAIServerAppId);
                httpClient.DefaultRequestHeaders.Add("schoolCode", _connectionService.serverDevice?.school?.id);
                httpClient.DefaultRequestHeaders.Add("encrypt", "1");
                // 获取获取备课的音乐档案
                string json = AESHelper.Encrypt(contentStr);
                // contentStr is AES-encrypted and sent as-is, labelled UTF-8 JSON, which goes with
                // the encrypt header.
                var content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");

                // A PUT request, unlike the two GET endpoints above.
                HttpResponseMessage response = await httpClient.PutAsync(_connectionService.musicUrl + "/musicLocalCache/thirdLocalCacheConfig", content);

                if (response.IsSuccessStatusCode)
                {
                    var jsonstr = await response.Content.ReadAsStringAsync();
                    // Same handling as the other methods: every quote is removed, then the result
                    // is decrypted.
                    jsonstr = AESHelper.Decrypt(jsonstr.Replace("\"", ""));
                    var jsonNode = jsonstr?.ToObject<JsonNode>();
                    if (jsonNode != null)
                    {
                        status = jsonNode["data"]?.ToObject<MusicAIStatus>();
                    }

                    // Unlike GetALiYunOSSSTS, a missing or unconvertible "data" node is reported
                    // here as 400 rather than 200.
                    if (status != null)
                    {
                        code = 200;
                        message = "success";
                    }
                    else
                    {
                        code = 400;
                        message = "获取云端连接状态失败";
                    }
                }
                else
                {
                    // Non-success HTTP: the status code is returned, with the body decrypted when
                    // possible.
                    code = (int)response.StatusCode;
                    string read = await response.Content.ReadAsStringAsync();
                    try
                    {
                        // Failed decryption is ignored, so the raw error body becomes the message.
                        read = AESHelper.Decrypt(read);
                    }
                    catch (Exception) { }
                    message = read;
                }

            }
            catch (Exception ex)
            {
                // Any exception, including a failed request encryption or a timeout, becomes code
                // 500.
                code = 500;
                message = ex.Message;
            }
            return (status, code, message);
        }

        /// <summary>
        /// 上传文件到OSS
        /// </summary>
        /// <param name="aliyunOssSts">阿里云OSS配置</param>
        /// <param name="filePath">本地文件路径</param>
        /// <param name="fileName">文件名称</param>
        /// <returns>上传后的文件URL</returns>
        public static string UploadFileToOSS(MusicAIAliyunOssSts aliyunOssSts, string filePath, string fileName)
        {
            // This check runs before the try, so a null config reaches the caller as a plain
            // ArgumentNullException, not wrapped.
            if (aliyunOssSts == null) throw new ArgumentNullException(nameof(aliyunOssSts));

            // Unlike the HTTP helpers, this method returns a URL or throws, and has no
            // code/message tuple.
            try
            {
                var ossClient = new OssClient(
                    aliyunOssSts.ossEndpoint,
                    aliyunOssSts.accessKeyId,
                    aliyunOssSts.accessKeySecret,
                    aliyunOssSts.securityToken);

                // 构建对象路径
                string objectKey = $"exam/record/{fileName}";

                // 上传文件
                ossClient.PutObject(
                    aliyunOssSts.bucket,
                    objectKey,
                    filePath);

                // 返回文件URL
                return $"http://{aliyunOssSts.bucket}.{aliyunOssSts.ossEndpoint}/{objectKey}";
            }
            catch (Exception ex)
            {
                // SDK and file errors are rethrown inside a general Exception, with the original
                // kept as InnerException.
                throw new Exception($"文件上传到OSS失败", ex);
            }
        }
    }
}
