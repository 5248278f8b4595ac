/*
 * Static helpers that read request data (headers, endpoint metadata, IP addresses, URL, body,
 * per-request Items) from an ASP.NET Core HttpContext and write tokens and cookies to the
 * response. The methods hold no state and share data only through the context passed in. They
 * treat the Authorization header in different ways: GetToken and GetAuthorization return it raw,
 * while GetJwtToken strips a Bearer prefix. The Items-based readers return whatever earlier
 * pipeline code stored under fixed keys, so they must run after that code.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc.Controllers;
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace IXRARIX.ExamServer
{
    /// <summary>
    /// HttpContext 扩展方法集合
    /// </summary>
    public static class HttpContextExtensions
    {
        /// <summary>
        /// 获取请求头中的Token
        /// </summary>
        /// <param name="httpContext"></param>
        /// <returns></returns>
        public static string GetToken(this HttpContext httpContext)
        {
            // Returns the raw header, including any "Bearer " prefix. A missing header gives an
            // empty string, not null, because an empty StringValues converts to "".
            return httpContext.Request.Headers["Authorization"].ToString();
        }

        /// <summary>
        /// 获取Metadata
        /// </summary>
        /// <typeparam name="TAttribute"></typeparam>
        /// <param name="httpContext"></param>
        /// <returns></returns>
        public static TAttribute GetMetadata<TAttribute>(this HttpContext httpContext) where TAttribute : class
        {
            // Null when no endpoint has been selected yet (before routing runs) or when the
            // endpoint has no metadata of type TAttribute.
            return httpContext.GetEndpoint()?.Metadata?.GetMetadata<TAttribute>();
        }

        /// <summary>
        /// 获取ControllerActionDescriptor
        /// </summary>
        /// <param name="httpContext"></param>
        /// <returns></returns>
        public static ControllerActionDescriptor GetControllerActionDescriptor(this HttpContext httpContext)
        {
            var endpoint = httpContext.GetEndpoint();
            // Takes the first ControllerActionDescriptor in the metadata. Endpoints not built from
            // MVC controllers, such as minimal API handlers, have none, so the result is null.
            var actionDescriptor = endpoint?.Metadata?.FirstOrDefault(u => u is ControllerActionDescriptor);
            return actionDescriptor as ControllerActionDescriptor;
        }

        /// <summary>
        /// 获取 请求本地服务器的IP（IPv4）
        /// </summary>
        /// <returns></returns>
        public static string GetLocalIpAddressToIPv4(this HttpContext context)
        {
            // 将本机的IP地址转换为IPv4字符串
            return context.Connection.LocalIpAddress?.MapToIPv4()?.ToString();
        }

        /// <summary>
        /// 获取 请求本地服务器的IP（IPv6）
        /// </summary>
        /// <returns></returns>
        public static string GetLocalIpAddressToIPv6(this HttpContext context)
        {
            // 将本机的IP地址转换为IPv6字符串
            return context.Connection.LocalIpAddress?.MapToIPv6()?.ToString();
        }

        /// <summary>
        /// 获取 请求方的IP（IPv4）
        /// </summary>
        /// <returns></returns>
        public static string GetRemoteIpAddressToIPv4(this HttpContext context)
        {
            // MapToIPv4 turns an IPv4-mapped IPv6 address, as dual-stack sockets report it, into
            // dotted IPv4 form. The result is null when the connection has no remote address.
            return context.Connection.RemoteIpAddress?.MapToIPv4()?.ToString();
        }

        /// <summary>
        /// 获取 请求方的IP（IPv6）
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        public static string GetRemoteIpAddressToIPv6(this HttpContext context)
        {
            // An IPv4 address comes back in IPv4-mapped form with the "::ffff:" prefix.
            return context.Connection.RemoteIpAddress?.MapToIPv6()?.ToString();
        }

        /// <summary>
        /// 获取请求的地址
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public static string GetRequestUrlAddress(this HttpRequest request)
        {
            // No separators are added between the later parts: Host already includes any port,
            // PathBase is the app's mount path, and QueryString carries its own leading "?". Each
            // part is appended in its escaped ToString form.
            return new StringBuilder()
                    .Append(request.Scheme)
                    .Append("://")
                    .Append(request.Host)
                    .Append(request.PathBase)
                    .Append(request.Path)
                    .Append(request.QueryString)
                    .ToString();
        }

        /// <summary>
        /// 获取请求来源地址
        /// </summary>
        /// <param name="request"></param>
        /// <param name="refererHeaderKey">请求头 Key 默认为 Referer</param>
        /// <returns></returns>
        public static string GetRefererUrlAddress(this HttpRequest request, string refererHeaderKey = "Referer")
        {
            return request.Headers[refererHeaderKey].ToString();
        }

        /// <summary>
        /// 读取请求表单数据字符串内容(传出流后，流可以继续使用)
        /// </summary>
        /// <param name="httpContext"></param>
        /// <returns></returns>
        public static async Task<string> ReadBodyContentAsync(this HttpContext httpContext)
        {
            if (httpContext == null) return null;
            return await httpContext.Request.ReadBodyContentAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// 读取请求表单数据字符串内容(传出流后，流可以继续使用)
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public static async Task<string> ReadBodyContentAsync(this HttpRequest request)
        {
            // The body stream must be seekable, which normally means request buffering was enabled
            // earlier; otherwise Seek throws NotSupportedException. Rewinding first makes the read
            // start at byte 0 wherever a previous reader stopped.
            request.Body.Seek(0, System.IO.SeekOrigin.Begin); // 重置流的读取下标，从头读取

            using StreamReader reader = new StreamReader(request.Body, Encoding.UTF8, true, 1024, true);

            // Reads the whole body into memory as UTF-8, with BOM detection. The reader was opened
            // with leaveOpen true, so disposing it when the method ends does not close
            // request.Body.
            string content = await reader.ReadToEndAsync().ConfigureAwait(false);

            // Rewinds again so that model binding or later middleware can read the same body from
            // the start.
            request.Body.Seek(0, System.IO.SeekOrigin.Begin); // 重置流的读取下标，以免影响下一个中间件 Stream 的读取

            return content;
        }

        /// <summary>
        /// 是否是 Websocket 请求
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        public static bool IsWebSocketRequest(this HttpContext context)
        {
            // Plain requests to "/ws" also count, even without an upgrade handshake. PathString
            // equality ignores case, so "/WS" matches too.
            return context.WebSockets.IsWebSocketRequest || context.Request.Path == "/ws";
        }

        /// <summary>
        /// 设置AccessToken与RefreshToken到响应头
        /// </summary>
        /// <param name="httpContext"></param>
        /// <param name="accessToken">token</param>
        /// <param name="refreshToken">刷新token</param>
        public static void SetTokensOfResponseHeaders(this HttpContext httpContext, string accessToken, string refreshToken = null)
        {
            // Headers can only be set before the response starts sending; after that, the
            // assignment throws.
            httpContext.Response.Headers["access-token"] = accessToken;
            if (!string.IsNullOrWhiteSpace(refreshToken))
            {
                // The second token goes under "x-access-token" only when it is non-blank;
                // otherwise an earlier value for that header is left unchanged.
                httpContext.Response.Headers["x-access-token"] = refreshToken;
            }
        }

        /// <summary>
        /// 获取jwt token
        /// 仅当 Authorization 标头以 "Bearer " 前缀开头时返回其后的 Token；否则返回空字符串。
        /// </summary>
        /// <param name="httpContext"></param>
        /// <returns></returns>
        public static string GetJwtToken(this HttpContext httpContext)
        {
            string AccessToken = string.Empty;
            string authHeader = httpContext.Request.Headers["Authorization"].ToString();
            if (!string.IsNullOrWhiteSpace(authHeader))
            {
                // 安全检查并去除 Bearer 前缀
                if (authHeader.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
                {
                    // Example: "bearer  abc.def " matches the case-insensitive prefix and yields
                    // "abc.def" after trimming. "Basic xyz" keeps the empty result.
                    AccessToken = authHeader.Substring("Bearer ".Length).Trim();
                }
            }
            return AccessToken;
        }

        /// <summary>
        /// 获取客户端远程IP
        /// </summary>
        /// <param name="httpContext"></param>
        /// <returns></returns>
        public static string GetRemoteIP(this HttpContext httpContext)
        {
            // The address is not mapped, so an IPv4 client on a dual-stack socket may appear in
            // "::ffff:" form, unlike in GetRemoteIpAddressToIPv4.
            if (httpContext == null) return null;
            // 获取连接IP地址：作为来源IP，可能不是用户IP，而是最后一个代理IP
            return httpContext.Connection?.RemoteIpAddress?.ToString();
        }

        /// <summary>
        /// 获取指定X-Token的Token值
        /// </summary>
        /// <param name="httpContext"></param>
        /// <returns></returns>
        public static string GetXAuth(this HttpContext httpContext, string key = null)
        {
            // 优先尝试从请求头中获取
            try
            {
                // With key "Token" the header looked up is "X-Auth-Token"; a null key concatenates
                // as empty, giving "X-Auth-". A missing header and any exception, such as from a
                // null context, both give null.
                if (httpContext.Request.Headers.TryGetValue("X-Auth-" + key, out var xauth))
                {
                    return xauth.ToString();
                }
                return null;
            }
            catch
            {
                return null;
            }
        }

        public static string GetAuthorization(this HttpContext httpContext)
        {
            // 优先尝试从请求头中获取
            try
            {
                // Same value as GetToken, except that an absent header or a failure gives null
                // instead of "" or an exception.
                if (httpContext.Request.Headers.TryGetValue("Authorization", out var xauth))
                {
                    return xauth.ToString();
                }
                return null;
            }
            catch
            {
                return null;
            }
        }

        public static (string id, string school) GetApiTokenInfo(this HttpContext httpContext, string key = null)
        {
            object id = null;
            object school = null;
            // A null context or a missing key gives a null element. Non-string values are
            // converted with ToString.
            httpContext?.Items.TryGetValue("ID", out id);
            httpContext?.Items.TryGetValue("School", out school);
            return (id?.ToString(), school?.ToString());
        }

        public static (string id, string name, string avatar, string school) GetAuthTokenInfo(this HttpContext httpContext, string key = null)
        {
            object id = null;
            object name = null;
            object avatar = null;
            object school = null;
            httpContext?.Items.TryGetValue("ID", out id);
            httpContext?.Items.TryGetValue("Name", out name);
            httpContext?.Items.TryGetValue("Picture", out avatar);
            httpContext?.Items.TryGetValue("School", out school);
            return (id?.ToString(), name?.ToString(), avatar?.ToString(), school?.ToString());
        }

        public static (string id, string name, string avatar, string school, string area, string value) GetAuthTokenKey(this HttpContext httpContext, string key = null)
        {
            object id = null;
            object name = null;
            object avatar = null;
            object school = null;
            object area = null;
            object value = null;
            httpContext?.Items.TryGetValue("ID", out id);
            httpContext?.Items.TryGetValue("Name", out name);
            httpContext?.Items.TryGetValue("Picture", out avatar);
            httpContext?.Items.TryGetValue("School", out school);
            httpContext?.Items.TryGetValue("Area", out area);
            // The sixth element fetches one extra Items entry named by the caller, but only when
            // key is non-blank; otherwise it stays null.
            if(!string.IsNullOrWhiteSpace(key))
                httpContext?.Items.TryGetValue(key, out value);
            return (id?.ToString(), name?.ToString(), avatar?.ToString(), school?.ToString(), area?.ToString(), value?.ToString());
        }

        public static string GetUserAgent(this HttpContext httpContext)
        {
            // 优先尝试从请求头中获取
            try
            {
                // A missing header gives ""; null comes back only when the access itself throws,
                // for example on a null context.
                return httpContext.Request.Headers["User-Agent"].ToString();
            }
            catch
            {
                return null;
            }
        }

        public static string GetScheme(this HttpContext httpContext)
        {
            if (httpContext == null) return null;
            return httpContext.Request?.Scheme;
        }

        public static string GetHostName(this HttpContext httpContext)
        {
            if (httpContext == null) return null;
            return httpContext.Request?.Host.ToString();
        }

        /// <summary>
        /// This is not an extension method, so callers pass the response explicitly. The expiry is
        /// absolute: the default 30 makes the cookie lapse half an hour after now, and zero or
        /// negative minutes give an expiry already past. Other CookieOptions keep their defaults,
        /// such as path "/".
        /// </summary>
        public static void SetCookies(HttpResponse Response, string key, string value, int minutes = 30)
        {
            // 创建一个新的 CookieOptions 对象
            CookieOptions cookieOptions = new CookieOptions
            {
                // 设置 Cookie 的过期时间为指定分钟数之后
                Expires = DateTimeOffset.Now.AddMinutes(minutes),
            };
            // 设置 Cookie
            Response.Cookies.Append(key, value, cookieOptions);
        }

        /// <summary>
        /// Deletion sends an expired cookie. It only matches a cookie with the default path and
        /// domain, as SetCookies writes them.
        /// </summary>
        public static void DeleteCookies(HttpContext httpContext, string key)
        {
            // 删除 Cookie
            httpContext.Response.Cookies.Delete(key);
        }
    }
}
