/*
 * Decides for each request whether an action may run, based on the X-Auth token and the AuthToken
 * attribute, then stores the caller's identity in HttpContext.Items for later code. An action with
 * the attribute needs a token that passes validation and, where the attribute names roles, shares
 * at least one of them. Without the attribute, a valid token supplies the caller's claims, and a
 * missing or invalid one gives a visitor identity. A failure sets a 401 result, which keeps the
 * action from running.
 */
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc;
using IXRARIX.ExamLibrary.Models;
using System.IdentityModel.Tokens.Jwt;
using Microsoft.IdentityModel.Tokens;

namespace IXRARIX.ExamServer.Filters
{
    /// <summary>
    /// 授权结果过滤
    /// </summary>
    public class AuthTokenActionFilter : IActionFilter
    {
        /// <summary>
        /// 控制器方法调用前
        /// </summary>
        /// <param name="context"></param>
        public void OnActionExecuting(ActionExecutingContext context)
        {
            string xauth = context.HttpContext.GetXAuth("AuthToken");

            //获取时区
            int timeZone = 8;
            // Becomes true only when the attribute check passes or there is no attribute; it gates
            // the identity step.
            bool passed = false;

            //获取统授权属性: the metadata runs from the controller to the action, so the last one is the
            // most specific and an action's roles win over its controller's.
            AuthTokenAttribute? attribute = context.ActionDescriptor.EndpointMetadata.OfType<AuthTokenAttribute>().LastOrDefault();
            
            if (attribute != null)
            {
                // With the attribute present, a missing token and a token that fails validation
                // both end in 401.
                if (string.IsNullOrWhiteSpace(xauth) || !JwtAuthExtension.ValidateAuthToken(xauth, ExamConstant.JwtSecretKey))
                {
                    context.Result = new UnauthorizedResult();
                }
                else
                {
                    //授权判断完成
                    passed = true;
                }
            }
            else
            {
                //接口API如果没有设置授权属性,则判断通过
                passed = true;
            }

            if (passed)
            {
                List<string> roles = null;

                // Checked again because, without the attribute, the token was not validated above.
                // An invalid token here takes the visitor path instead of getting a 401.
                if (!string.IsNullOrWhiteSpace(xauth) && JwtAuthExtension.ValidateAuthToken(xauth, ExamConstant.JwtSecretKey))
                {
                    string id = string.Empty;
                    string name = string.Empty;
                    string picture = string.Empty;
                    string provider = string.Empty;
                    string scope = string.Empty;
                    string tokenTimeZone = string.Empty;

                    // The Time-Zone header overrides the default offset of 8 only when it parses
                    // as an integer: "-5" gives -5, while "abc" keeps 8. The visitor path never
                    // reads this header.
                    if (context.HttpContext.Request.Headers.TryGetValue("Time-Zone", out var tmZoneHeader))
                    {
                        if (int.TryParse($"{tmZoneHeader}", out int offset))
                        {
                            //解析成功
                            timeZone = offset;
                        }
                    }

                    var handler = new JwtSecurityTokenHandler();

                    // Parses the claims without checking the signature; the validation call above
                    // is what vouches for the token.
                    JwtSecurityToken token = handler.ReadJwtToken(xauth);

                    // The subject claim becomes the caller ID.
                    id = token.Payload.Sub;

                    name = token.Claims.FirstOrDefault(claim => claim.Type.Equals("name"))?.Value;
                    picture = token.Claims.FirstOrDefault(claim => claim.Type.Equals("picture"))?.Value;
                    scope = token.Claims.FirstOrDefault(claim => claim.Type.Equals("scope"))?.Value;
                    tokenTimeZone = token.Claims.FirstOrDefault(claim => claim.Type.Equals("timzone"))?.Value;

                    bool ok = false;

                    // Each "roles" claim gives one entry. A token without one gives an empty list,
                    // which fails the intersection below when the attribute names roles.
                    roles = token.Claims
                        .Where(c => c.Type.Equals("roles"))
                        .Select(x => x.Value)
                        .ToList();

                    // With the attribute, at least one token role must also be in attribute.Roles;
                    // an attribute without roles (an empty array) accepts any valid token, and a
                    // null attribute.Roles rejects every token. Without the attribute, any valid
                    // token is accepted.
                    if (attribute != null)
                    {
                        if (roles != null)
                        {
                            if (attribute.Roles != null)
                            {
                                if (attribute.Roles.Length == 0 || attribute.Roles.Intersect(roles).Any())
                                {
                                    ok = true;
                                }
                            }
                        }
                    }
                    else
                    {
                        ok = true;
                    }

                    if (ok)
                    {
                        //将解码的结果添加到请求HttpContext中
                        context.HttpContext.Items.Add("ID", id);
                        // These Items entries are filled only when the role check passes; the
                        // failing branch leaves them unset.
                        context.HttpContext.Items.Add("Name", name);
                        context.HttpContext.Items.Add("Picture", picture);
                        context.HttpContext.Items.Add("Roles", roles);
                        context.HttpContext.Items.Add("Scope", scope);
                        context.HttpContext.Items.Add("TimeZone", timeZone);

                        //授权解码判断完成
                    }
                    else
                    {
                        // A valid token whose roles miss the attribute's roles is rejected here,
                        // even though it passed the token check.
                        context.Result = new UnauthorizedResult();
                    }
                }
                else
                {
                    // A visitor gets a made-up identity: the ID is the current Unix time in
                    // seconds, and the name ends in a number from 100 to 998.
                    roles = new List<string> { "visitor" };

                    context.HttpContext.Items.Add("Roles", roles);
                    context.HttpContext.Items.Add("TimeZone", timeZone);

                    context.HttpContext.Items.Add("ID", $"{DateTimeOffset.Now.ToUnixTimeSeconds()}");
                    context.HttpContext.Items.Add("Name", $"访客{Random.Shared.Next(100, 999)}");
                    context.HttpContext.Items.Add("Picture", null);
                    // Scope is the fixed string visitor, matching the single role.
                    context.HttpContext.Items.Add("Scope", "visitor");
                }
            }
            else
            {                
                 context.Result = new UnauthorizedResult();
            }
        }

        /// <summary>
        /// 控制器方法调用后
        /// </summary>
        /// <param name="context"></param>
        public void OnActionExecuted(ActionExecutedContext context)
        {

        }
    }
}
