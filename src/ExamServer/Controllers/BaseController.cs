/*
 * Gives API controllers helpers that read the current request: the client address from
 * X-Forwarded-For or the socket, a per-client device tag from a header or a cookie, the raw or
 * bearer Authorization value, the X-Auth-AuthToken header, and identity values stored in
 * HttpContext.Items earlier in the request. Every helper reads HttpContext, so they only work
 * while a request is being handled, not from the constructor.
 */
using IXRARIX.ExamServer.Helper;
using Microsoft.AspNetCore.Mvc;

namespace IXRARIX.ExamServer.Controllers
{
    public class BaseController : ControllerBase
    {
        /// <summary>
        /// 00表示成功 其他表示失败
        /// </summary>
        public int code;

        /// <summary>
        /// 消息
        /// </summary>
        public string msg = "OK";

        public BaseController()
        {
        }

        /// <summary>
        /// 实现客户端ip
        /// </summary>
        /// <returns></returns>
        public string GetIP()
        {
            // Only the first value of the forwarded header is taken; when it is missing or empty
            // the socket address is used instead.
            string uip = HttpContext.Request.Headers["X-Forwarded-For"].FirstOrDefault();
            if (string.IsNullOrEmpty(uip))
            {
                // Interpolating a null RemoteIpAddress yields an empty string, which the method
                // then returns unchanged.
                uip = $"{HttpContext.Connection.RemoteIpAddress}";
            }

            // An IPv4 client on a dual-mode socket keeps its IPv4 address; only IPv6 loopback
            // becomes 127.0.0.1.
            if (System.Net.IPAddress.TryParse(uip, out var address) && address.IsIPv4MappedToIPv6)
            {
                uip = $"{address.MapToIPv4()}";
            }
            else if (uip == "::1")
            {
                uip = "127.0.0.1";
            }

            return uip;
        }

        /// <summary>
        /// 获取设备标记
        /// </summary>
        /// <returns></returns>
        public string GetDevice(string client)
        {
            string device = string.Empty;
            try
            {
                // The header name is built from the caller's key, e.g. client "pc" reads header
                // "device-pc"; any failure while reading it is swallowed and falls through to the
                // cookie.
                if (HttpContext.Request.Headers.TryGetValue("device-" + client, out var deviceHeader))
                {
                    device = deviceHeader.ToString();
                }
            }
            catch
            {
            }

            if (string.IsNullOrWhiteSpace(device))
            {
                // The cookie with the same name is the fallback; GetCookie returns an empty string
                // when it is absent, so the result is never null.
                device = GetCookie("device-" + client);
            }

            return device;
        }

        /// <summary>
        /// 获取cookie
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public string GetCookie(string key)
        {
            var _cookies = HttpContext.Request.Cookies;
            string cookie = "";
            if (_cookies != null)
            {
                // Scans every cookie and keeps the first whose name matches exactly (ordinal,
                // case-sensitive); no match leaves the empty string.
                foreach (var item in _cookies)
                {
                    if (item.Key.Equals(key))
                    {
                        cookie = item.Value;
                        break;
                    }
                }
            }

            return cookie;
        }

        /// <summary>
        /// 获取每次的鉴权信息
        /// </summary>
        /// <returns></returns>
        public (string id, string Name, string Picture, string School, string scope
            , string TimeZone, List<string> Roles, ValueTuple<string> AuthInfo) GetAuthTokenInfo(string? key=null)
        {
            // Every value comes from HttpContext.Items, and a missing entry interpolates to an
            // empty string, so no returned string is null. The extra entry named by key is read
            // only when key is not blank, and it is returned wrapped in a one-element ValueTuple
            // as AuthInfo.
            object? _PowerKey=null;
            HttpContext.Items.TryGetValue("ID", out var _ID);
            HttpContext.Items.TryGetValue("Name", out var _Name);
            HttpContext.Items.TryGetValue("Picture", out var _Picture);
            HttpContext.Items.TryGetValue("School", out var _School);
            HttpContext.Items.TryGetValue("Scope", out var _Scope);
            HttpContext.Items.TryGetValue("TimeZone", out var _TimeZone);

            var _roles = new List<string>();
            if (HttpContext.Items.TryGetValue("Roles", out var roles))
            {
                // Roles are used only when stored as a List<string>, and that same list object is
                // returned, so changes by the caller affect the stored item; any other type gives
                // an empty list.
                if (roles is List<string> roleList)
                {
                    _roles = roleList;
                }
            }
            if (!string.IsNullOrWhiteSpace(key))
            {
                HttpContext.Items.TryGetValue(key, out _PowerKey);
            }
         
            return ($"{_ID}",
                $"{_Name}",
                $"{_Picture}",
                $"{_School}",
                $"{_Scope}",
                $"{_TimeZone}",
                _roles,
                new ValueTuple<string>($"{_PowerKey}")
                );
        }

        /// <summary>
        /// -获取token
        /// </summary>
        /// <returns></returns>
        public string GetToken()
        {
            // Returns the header exactly as sent, scheme included, or an empty string when it is
            // absent.
            return this.HttpContext.Request.Headers["Authorization"].ToString();
        }

        /// <summary>
        /// 获取XAuth的id
        /// </summary>
        /// <returns></returns>
        public string GetXAuthToken()
        {
            try
            {
                if (HttpContext.Request.Headers.TryGetValue("X-Auth-AuthToken", out var userHeader))
                {
                    return userHeader.ToString();
                }
                // Unlike the other header helpers, this returns null rather than an empty string
                // when the header is missing or reading it fails.
                return null;
            }
            catch (Exception)
            {

                return null;
            }
            
        }

        public string GetJwtToken()
        {
            var jwtToken = string.Empty;
            var authorizationHeader = this.HttpContext.Request.Headers["Authorization"].ToString();
            // The scheme match ignores case, e.g. "bearer abc123 " yields "abc123"; any other
            // scheme or no header yields an empty string.
            if (!string.IsNullOrWhiteSpace(authorizationHeader) && authorizationHeader.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            {
                jwtToken = authorizationHeader.Substring("Bearer ".Length).Trim();
            }
            return jwtToken;
        }
    }
}
