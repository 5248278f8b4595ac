using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;

namespace IXRARIX.ExamServer.Controllers
{
    /// <summary>
    /// 音乐AI练习端代理控制器
    /// 将 /api/v1/third/* 请求转发到远程服务器
    /// 解决混合内容问题 + client-token认证透传
    /// </summary>
    [ApiController]
    [Route("api/v1")]
    public class MusicAIController : BaseController
    {
        /// <summary>
        /// CopyRequestHeaders copies these names from the incoming request onto each forwarded
        /// request. A header that is absent, or blank after trimming, is left off rather than sent
        /// empty.
        /// </summary>
        private static readonly string[] ForwardHeaders = new[] {
            "clientType", "encrypt", "thirdToken", "thirdAppId", "schoolUniCode",
            "thirdSchoolId", "thirdTeacherId", "thirdTeacherName", "thirdStudentId", "thirdStudentName",
            "User-Agent", "Origin", "Accept-Language"
        };
        /// <summary>
        /// A client is created by name for every proxied call, so per-client settings come from the
        /// "MusicApiClient" registration.
        /// </summary>
        private readonly IHttpClientFactory _httpClientFactory;
        private readonly ILogger<MusicAIController> _logger;
        /// <summary>
        /// musicUrl is read through MusicApiBaseUrl on every request. primaryNetwork?.ip supplies
        /// the replacement host; if primaryNetwork is null this yields null and the rewrite is
        /// skipped.
        /// </summary>
        private readonly IXRARIX.ExamServer.DI.CenterServiceConnectionService _connectionService;

        /// <summary>
        /// 音乐API基础URL
        /// </summary>
        private string MusicApiBaseUrl => _connectionService.musicUrl;

        /// <summary>
        /// AES加密密钥
        /// </summary>
        private const string AES_KEY = "YOUR_AES_KEY_16B";

        /// <summary>
        /// AES加密向量
        /// </summary>
        private const string AES_IV = "YOUR_AES_IV_16BY";

        /// <summary>
        /// The dependencies are stored without null checks, so a missing one fails only when a
        /// request first uses it.
        /// </summary>
        public MusicAIController(IHttpClientFactory httpClientFactory, ILogger<MusicAIController> logger, IXRARIX.ExamServer.DI.CenterServiceConnectionService connectionService)
        {
            _httpClientFactory = httpClientFactory;
            _logger = logger;
            _connectionService = connectionService;
        }

        #region AES加密/解密

        /// <summary>
        /// 测试解密接口
        /// </summary>
        [HttpPost("third/teamModel/testDecrypt")]
        public IActionResult TestDecrypt([FromBody] System.Text.Json.JsonElement request)
        {
            // Any exception in the steps below ends in the 500 response, including a missing data
            // property, bad ciphertext or non-JSON plaintext.
            try
            {
                // If data is missing, GetProperty throws and the result is a 500. A JSON null
                // gives "" and so the 400 below. A number makes GetString throw, which also gives
                // a 500.
                var encryptedData = request.GetProperty("data").GetString() ?? "";
                if (string.IsNullOrEmpty(encryptedData))
                {
                    return BadRequest(new { code = 400, msg = "加密数据不能为空" });
                }

                // A bad Base64 string, a wrong key or bad padding make AesDecrypt throw, and the
                // catch turns that into a 500 carrying the exception message.
                var decrypted = AesDecrypt(encryptedData);

                // 替换 exam.evlaria.local 为本机IP
                var localIp = _connectionService.primaryNetwork?.ip;
                // Unlike ProcessEncryptedResponse, this route still decrypts when no local IP is
                // known; it only skips the host replacement.
                if (decrypted.Contains("exam.evlaria.local") && !string.IsNullOrWhiteSpace(localIp))
                {
                    decrypted = decrypted.Replace("exam.evlaria.local", localIp);
                }

                // 清空 schoolLocalCacheIp
                var decryptedObj = System.Text.Json.JsonSerializer.Deserialize<System.Text.Json.Nodes.JsonNode>(decrypted);
                // If the plaintext root is not a JSON object, the string indexer throws. If data
                // is not an object, the assignment throws. Either way the request ends in the 500
                // branch.
                if (decryptedObj != null && decryptedObj["data"] != null)
                {
                    // Assigning through the indexer adds schoolLocalCacheIp when it is absent, so
                    // the output always has the key, set to an empty string.
                    decryptedObj["data"]!["schoolLocalCacheIp"] = "";
                }

                // decryptedRaw is captured before blanking, so only decryptedFormatted shows
                // schoolLocalCacheIp as empty.
                return Ok(new 
                { 
                    code = 200, 
                    msg = "解密成功", 
                    decryptedRaw = decrypted,
                    decryptedFormatted = decryptedObj
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "解密失败");
                return StatusCode(500, new { code = 500, msg = "解密失败: " + ex.Message });
            }
        }

        /// <summary>
        /// 获取教研组课本信息（特殊接口，需要特殊处理响应）
        /// </summary>
        [HttpPost("third/teamModel/getTeamModelInfo")]
        public async System.Threading.Tasks.Task<IActionResult> GetTeamModelInfo()
        {
            // Only this route uses the IP-replacing proxy. The other routes pass responses through
            // untouched.
            return await ProxyPostRequestWithIpReplace("/third/teamModel/getTeamModelInfo");
        }

        #endregion

        /// <summary>
        /// 获取题目详情
        /// </summary>
        [HttpGet("third/music/question/detail")]
        public async System.Threading.Tasks.Task<IActionResult> GetQuestionDetail()
        {
            // The caller's query string, such as an id, is appended by ProxyGetRequest.
            return await ProxyGetRequest("/third/music/question/detail");
        }

        /// <summary>
        /// 保存学生作答
        /// </summary>
        [HttpPut("third/music/question/answer/student/thirdSaveAnswer")]
        public async System.Threading.Tasks.Task<IActionResult> ThirdSaveAnswer()
        {
            // The JSON body is read in full and re-sent with a PUT.
            return await ProxyPutRequest("/third/music/question/answer/student/thirdSaveAnswer");
        }

        /// <summary>
        /// 获取OSS STS授权
        /// </summary>
        [HttpGet("third/oss/auth/sts")]
        public async System.Threading.Tasks.Task<IActionResult> GetOssSts()
        {
            // The remote's STS response is passed back as is, with no decryption or rewriting.
            return await ProxyGetRequest("/third/oss/auth/sts");
        }

        /// <summary>
        /// 代理POST请求（替换exam.evlaria.local为本机IP）
        /// </summary>
        private async System.Threading.Tasks.Task<IActionResult> ProxyPostRequestWithIpReplace(string path)
        {
            try
            {
                var client = _httpClientFactory.CreateClient("MusicApiClient");
                var targetUrl = MusicApiBaseUrl + path;

                using var request = new HttpRequestMessage(HttpMethod.Post, targetUrl);
                using var reader = new StreamReader(HttpContext.Request.Body);
                // The body is always forwarded as UTF-8 JSON, whatever Content-Type the caller
                // sent.
                var requestBody = await reader.ReadToEndAsync();
                request.Content = new StringContent(requestBody, Encoding.UTF8, "application/json");

                // This must run after Content is assigned, because CopyRequestHeaders sets the
                // content's Content-Type only when a body exists.
                CopyRequestHeaders(request);
                _logger.LogInformation($"Proxy POST request (with IP replace) to: {targetUrl}, body length: {requestBody.Length}");

                // SendAsync does not throw on 4xx or 5xx. Only transport failures and timeouts
                // reach the outer catch.
                var response = await client.SendAsync(request);
                var responseContent = await response.Content.ReadAsStringAsync();

                _logger.LogInformation($"Proxy response status: {response.StatusCode}, content length: {responseContent.Length}");

                // 检查encrypt header，如果是加密响应则解密后替换
                var isEncryptResponse = HttpContext.Request.Headers.TryGetValue("encrypt", out var encryptHeader)
                    && encryptHeader.ToString() == "1";

                var localIp = _connectionService.primaryNetwork?.ip;

                // A 404 response, a missing encrypt header or an unknown local IP each send the
                // body back byte-for-byte unchanged.
                if (response.IsSuccessStatusCode && isEncryptResponse && !string.IsNullOrWhiteSpace(localIp))
                {
                    try
                    {
                        // The JSON status code and message, if present, are kept; only the
                        // ciphertext in data, or the bare ciphertext, is replaced.
                        var processedResponse = ProcessEncryptedResponse(responseContent, localIp);
                        Response.ContentType = "application/json; charset=utf-8";
                        // ContentResult carries no status of its own, so the status set here is
                        // the one the client receives.
                        Response.StatusCode = (int)response.StatusCode;
                        return Content(processedResponse, Response.ContentType);
                    }
                    catch (Exception ex)
                    {
                        // The exception is only logged and execution continues to the passthrough
                        // code below. Any failure in decrypting, parsing or re-encrypting
                        // therefore still returns the original remote body.
                        _logger.LogWarning(ex, "处理加密响应失败，回退到透传模式");
                        // 解密失败，透传原响应
                    }
                }

                // 非加密响应，透传
                if (response.Content.Headers.ContentType != null)
                {
                    // This keeps the remote media type and charset, so the client decodes the
                    // passthrough body the way the remote labeled it.
                    Response.ContentType = response.Content.Headers.ContentType.ToString();
                }
                else
                {
                    Response.ContentType = "application/json; charset=utf-8";
                }
                Response.StatusCode = (int)response.StatusCode;
                return Content(responseContent, Response.ContentType);
            }
            catch (Exception ex)
            {
                // Reached on transport errors or a failure reading the request body. The reply is
                // 500 with a JSON body in the same code and msg shape the remote uses.
                _logger.LogError(ex, $"Proxy POST request (with IP replace) failed for path: {path}");
                return StatusCode(500, new { code = 500, msg = $"代理请求失败: {ex.Message}" });
            }
        }

        /// <summary>
        /// 处理加密响应
        /// 支持两种格式：
        /// 1. 纯加密字符串：Base64字符串
        /// 2. JSON对象：{"code":200,"msg":"success","data":"Base64加密数据"}
        /// </summary>
        private string ProcessEncryptedResponse(string responseContent, string localIp)
        {
            // The whole body is treated as ciphertext unless the JSON checks below find a string
            // to use instead.
            var encryptedData = responseContent;
            
            // 尝试解析为JSON对象（格式2）
            var isJsonResponse = false;
            int? originalCode = null;
            string? originalMsg = null;
            
            try
            {
                // A raw unquoted Base64 body is not valid JSON, so Parse throws JsonException and
                // encryptedData stays the full text.
                using var doc = System.Text.Json.JsonDocument.Parse(responseContent);
                var root = doc.RootElement;
                
                if (root.ValueKind == System.Text.Json.JsonValueKind.Object)
                {
                    isJsonResponse = true;
                    
                    // 提取原始code和msg
                    if (root.TryGetProperty("code", out var codeEl) && codeEl.ValueKind == System.Text.Json.JsonValueKind.Number)
                    {
                        // A numeric code that is not a whole Int32, such as 200.5, makes GetInt32
                        // throw FormatException. The JsonException catch does not handle that, so
                        // it escapes to the caller's passthrough fallback.
                        originalCode = codeEl.GetInt32();
                    }
                    
                    if (root.TryGetProperty("msg", out var msgEl) && msgEl.ValueKind == System.Text.Json.JsonValueKind.String)
                    {
                        originalMsg = msgEl.GetString();
                    }
                    
                    // 提取data字段
                    if (root.TryGetProperty("data", out var dataEl) && dataEl.ValueKind == System.Text.Json.JsonValueKind.String)
                    {
                        // If data is an object, null or missing, encryptedData stays the whole
                        // JSON text. AesDecrypt then fails on Base64 and the caller passes the
                        // response through.
                        encryptedData = dataEl.GetString() ?? responseContent;
                    }
                }
                else if (root.ValueKind == System.Text.Json.JsonValueKind.String)
                {
                    // 纯字符串（格式1），直接使用
                    encryptedData = root.GetString() ?? responseContent;
                }
            }
            catch (System.Text.Json.JsonException)
            {
                // 不是JSON格式，作为纯加密字符串处理（格式1）
                _logger.LogDebug("响应不是JSON格式，作为纯加密字符串处理");
            }
            
            // 解密
            var decrypted = AesDecrypt(encryptedData);
            // Only the first 200 characters of the plaintext are logged, at Debug level.
            _logger.LogDebug($"解密后的数据: {decrypted.Substring(0, Math.Min(200, decrypted.Length))}...");

            // 替换 exam.evlaria.local 为本机IP
            if (decrypted.Contains("exam.evlaria.local"))
            {
                // localIp is never blank here, because the caller checks it before calling.
                decrypted = decrypted.Replace("exam.evlaria.local", localIp);
                _logger.LogInformation($"已替换 exam.evlaria.local 为 {localIp}");
            }

            // 清空 schoolLocalCacheIp
            try
            {
                // Unlike TestDecrypt, a plaintext that is not JSON is not an error here. The
                // host-replaced text is re-encrypted as it stands.
                var decryptedObj = System.Text.Json.JsonSerializer.Deserialize<System.Text.Json.Nodes.JsonNode>(decrypted);
                if (decryptedObj != null && decryptedObj["data"] != null)
                {
                    decryptedObj["data"]!["schoolLocalCacheIp"] = "";
                    // The JSON is reserialized only when data exists, and reserializing may change
                    // the whitespace and escaping of the plaintext.
                    decrypted = decryptedObj.ToJsonString();
                }
            }
            catch (Exception)
            {
                // 解密后的JSON解析失败，跳过
            }

            // 重新加密
            var encryptedResult = AesEncrypt(decrypted);

            // 如果原始响应是JSON对象格式，重新包装
            if (isJsonResponse)
            {
                // Only code, msg and data are rebuilt. For example,
                // {"code":200,"msg":"success","data":"…","ts":1} comes back without ts.
                var resultObj = new System.Collections.Generic.Dictionary<string, object>();
                if (originalCode.HasValue)
                {
                    resultObj["code"] = originalCode.Value;
                }
                if (originalMsg != null)
                {
                    resultObj["msg"] = originalMsg;
                }
                resultObj["data"] = encryptedResult;
                
                // If code was missing or not a number, it is left out instead of being written as
                // null.
                return System.Text.Json.JsonSerializer.Serialize(resultObj);
            }
            
            // 纯字符串格式，作为JSON字符串返回
            return System.Text.Json.JsonSerializer.Serialize(encryptedResult);
        }

        /// <summary>
        /// 代理POST请求
        /// </summary>
        private async System.Threading.Tasks.Task<IActionResult> ProxyPostRequest(string path)
        {
            try
            {
                var client = _httpClientFactory.CreateClient("MusicApiClient");
                // The URL is built the same way as in the IP-replacing variant, without a query
                // string.
                var targetUrl = MusicApiBaseUrl + path;

                // 构建完整URL
                using var request = new HttpRequestMessage(HttpMethod.Post, targetUrl);

                // 复制请求体（使用 async 方式）
                using var reader = new StreamReader(HttpContext.Request.Body);
                var requestBody = await reader.ReadToEndAsync();
                // The request stream is consumed here, so it cannot be read again later in this
                // request.
                request.Content = new StringContent(requestBody, System.Text.Encoding.UTF8, "application/json");

                // 复制请求头
                CopyRequestHeaders(request);

                _logger.LogInformation($"Proxy POST request to: {targetUrl}, body length: {requestBody.Length}");

                // 发送请求
                var response = await client.SendAsync(request);

                // HandleResponse copies the status and content type back, as the other proxies do.
                return await HandleResponse(response);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Proxy POST request failed for path: {path}");
                return StatusCode(500, new { code = 500, msg = $"代理请求失败: {ex.Message}" });
            }
        }

        /// <summary>
        /// 代理GET请求
        /// </summary>
        private async System.Threading.Tasks.Task<IActionResult> ProxyGetRequest(string path)
        {
            try
            {
                var client = _httpClientFactory.CreateClient("MusicApiClient");

                // 构建完整URL（保留query参数）
                var queryString = HttpContext.Request.QueryString.Value ?? "";
                // QueryString.Value already includes the leading "?" when present, or is empty.
                // For example, "?id=5" gives ".../question/detail?id=5".
                var targetUrl = MusicApiBaseUrl + path + queryString;

                // A GET has no Content, so CopyRequestHeaders sets no Content-Type for it.
                using var request = new HttpRequestMessage(HttpMethod.Get, targetUrl);

                // 复制请求头（包括 clientType）
                CopyRequestHeaders(request);

                _logger.LogInformation($"Proxy GET request to: {targetUrl}");

                // 发送请求
                var response = await client.SendAsync(request);

                // Non-success statuses from the remote are passed through as they are, not turned
                // into a 500.
                return await HandleResponse(response);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Proxy GET request failed for path: {path}");
                return StatusCode(500, new { code = 500, msg = $"代理请求失败: {ex.Message}" });
            }
        }

        /// <summary>
        /// 代理PUT请求
        /// </summary>
        private async System.Threading.Tasks.Task<IActionResult> ProxyPutRequest(string path)
        {
            try
            {
                var client = _httpClientFactory.CreateClient("MusicApiClient");
                // Unlike the GET proxy, the caller's query string is not forwarded.
                var targetUrl = MusicApiBaseUrl + path;

                using var request = new HttpRequestMessage(HttpMethod.Put, targetUrl);

                using var reader = new StreamReader(HttpContext.Request.Body);
                // Like the POST proxies, this reads the whole body into memory as a string before
                // forwarding it.
                var requestBody = await reader.ReadToEndAsync();
                request.Content = new StringContent(requestBody, System.Text.Encoding.UTF8, "application/json");

                CopyRequestHeaders(request);

                _logger.LogInformation($"Proxy PUT request to: {targetUrl}, body length: {requestBody.Length}");

                var response = await client.SendAsync(request);

                // The status, content type and body are returned without any decryption step.
                return await HandleResponse(response);
            }
            catch (Exception ex)
            {
                // Only failures before or during sending arrive here; remote error statuses do
                // not.
                _logger.LogError(ex, $"Proxy PUT request failed for path: {path}");
                return StatusCode(500, new { code = 500, msg = $"代理请求失败: {ex.Message}" });
            }
        }

        /// <summary>
        /// 复制请求头到转发请求
        /// </summary>
        private void CopyRequestHeaders(HttpRequestMessage request)
        {
            // 复制Accept头
            if (HttpContext.Request.Headers.TryGetValue("Accept", out var accept))
            {
                // StringValues.ToString joins repeated Accept headers with commas into a single
                // value.
                request.Headers.TryAddWithoutValidation("Accept", accept.ToString());
            }
            else
            {
                // Without a caller Accept header, the forwarded request asks for JSON.
                request.Headers.TryAddWithoutValidation("Accept", "application/json");
            }

            // 复制业务认证Header
            foreach (var header in ForwardHeaders)
            {
                if (HttpContext.Request.Headers.TryGetValue(header, out var headerValue))
                {
                    // Trimming means a header sent as only spaces counts as blank and is not
                    // forwarded.
                    var value = headerValue.ToString().Trim();
                    if (!string.IsNullOrEmpty(value))
                    {
                        // Adding without validation lets custom names such as thirdToken through,
                        // along with values the typed header parser might reject.
                        request.Headers.TryAddWithoutValidation(header, value);
                    }
                }
            }

            // 设置Content-Type
            if (request.Content != null)
            {
                // This overrides the type StringContent set, pinning application/json with charset
                // utf-8 for every forwarded body.
                request.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json")
                {
                    CharSet = "utf-8"
                };
            }
        }

        /// <summary>
        /// 处理响应
        /// </summary>
        private async System.Threading.Tasks.Task<IActionResult> HandleResponse(HttpResponseMessage response)
        {
            // 读取响应（使用 async 方式）
            var responseBytes = await response.Content.ReadAsByteArrayAsync();
            // The bytes are always decoded as UTF-8, even when the remote declares another
            // charset; invalid sequences become replacement characters. The logged length counts
            // characters, not bytes.
            var responseContent = Encoding.UTF8.GetString(responseBytes);

            _logger.LogInformation($"Proxy response status: {response.StatusCode}, content length: {responseContent.Length}");

            // 透传响应头 - 确保Content-Type正确设置为UTF-8
            if (response.Content.Headers.ContentType != null)
            {
                // The remote charset label is kept even though the body is re-emitted as a .NET
                // string, so the two can disagree for non-UTF-8 responses.
                Response.ContentType = response.Content.Headers.ContentType.ToString();
            }
            else
            {
                // 如果没有Content-Type，默认使用UTF-8编码的JSON
                Response.ContentType = "application/json; charset=utf-8";
            }
            // The status is set on Response because the ContentResult below leaves it alone.
            Response.StatusCode = (int)response.StatusCode;

            // 返回ContentResult以确保正确的编码设置
            return Content(responseContent, Response.ContentType);
        }

        /// <summary>
        /// AES-128-CBC/PKCS7 解密
        /// </summary>
        private string AesDecrypt(string encryptedBase64)
        {
            try
            {
                // Throws FormatException for text that is not Base64, such as a JSON body passed
                // in as ciphertext.
                var encryptedBytes = Convert.FromBase64String(encryptedBase64);
                // The UTF-8 bytes of the key must come to 16, 24 or 32 and the IV to exactly 16,
                // or the Key or IV setter throws.
                var keyBytes = Encoding.UTF8.GetBytes(AES_KEY);
                var ivBytes = Encoding.UTF8.GetBytes(AES_IV);

                using var aes = Aes.Create();
                aes.Key = keyBytes;
                aes.IV = ivBytes;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;

                using var decryptor = aes.CreateDecryptor();
                // A wrong key or corrupted data usually surfaces here as a CryptographicException
                // about invalid padding.
                var decryptedBytes = decryptor.TransformFinalBlock(encryptedBytes, 0, encryptedBytes.Length);
                return Encoding.UTF8.GetString(decryptedBytes);
            }
            catch (Exception ex)
            {
                // Only the first 50 characters of the input are logged. The exception is rethrown
                // so that callers choose between a 500 and passthrough.
                _logger.LogError(ex, $"AES解密失败: {encryptedBase64.Substring(0, Math.Min(50, encryptedBase64.Length))}...");
                throw;
            }
        }

        /// <summary>
        /// AES-128-CBC/PKCS7 加密
        /// </summary>
        private string AesEncrypt(string plainText)
        {
            try
            {
                // The plaintext is encoded as UTF-8, so the decryptor's UTF-8 decoding round-trips
                // it exactly.
                var plainBytes = Encoding.UTF8.GetBytes(plainText);
                var keyBytes = Encoding.UTF8.GetBytes(AES_KEY);
                var ivBytes = Encoding.UTF8.GetBytes(AES_IV);

                using var aes = Aes.Create();
                aes.Key = keyBytes;
                aes.IV = ivBytes;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;

                using var encryptor = aes.CreateEncryptor();
                // With PKCS7 padding, the output length is the input rounded up to the next
                // 16-byte block, with a full extra block when the input is already aligned.
                var encryptedBytes = encryptor.TransformFinalBlock(plainBytes, 0, plainBytes.Length);
                return Convert.ToBase64String(encryptedBytes);
            }
            catch (Exception ex)
            {
                // The plaintext is not logged; the exception is rethrown so that
                // ProcessEncryptedResponse's caller falls back to passthrough.
                _logger.LogError(ex, "AES加密失败");
                throw;
            }
        }
    }
}
