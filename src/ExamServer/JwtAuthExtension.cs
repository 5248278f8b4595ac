/*
 * Issues and checks HMAC-SHA256 signed JWTs that share one secret. CreateAuthToken signs with the
 * UTF-8 bytes of salt, and ValidateAuthToken accepts the token only when given the same string.
 * Neither method keeps state; each builds its handler and key per call.
 */
using System;
using System.Text;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Cryptography;
using Microsoft.IdentityModel.Tokens;

namespace IXRARIX.ExamServer
{
    public class JwtAuthExtension
    {
        public static bool ValidateAuthToken(string token, string salt)
        {
            try
            {
                var handler = new JwtSecurityTokenHandler();
                // Only the signature and, when present, the lifetime are checked. Issuer and
                // audience are ignored, a token without exp still passes, and an exp in the past
                // fails at once because the clock skew is zero.
                var parameters = new TokenValidationParameters
                {
                    RequireExpirationTime= false, // 不要求Token有效期
                    ValidateIssuer = false,
                    ValidateAudience = false,
                    IssuerSigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(salt)),
                    ValidateLifetime = true,
                    ClockSkew = TimeSpan.Zero // 时间偏差容忍度
                };
                handler.ValidateToken(token, parameters, out _);
                return true;
            }
            catch (Exception)
            {
                // Every failure, whether a bad signature, expiry or malformed text, maps to false
                // with no detail.
                return false;
            }
        }

        public static string CreateAuthToken(string issuer, string id, string name, string picture, string salt, string scope, int timezone, string schoolID = null, string[] roles = null, int expire = 1, int year = -1)
        {
            // exp is expire hours from now in Unix seconds: expire 2 gives the current seconds
            // plus 7200.
            var claims = new JwtPayload
            {
                { "iss", issuer },   // token的发行人
                { "azp", schoolID }, // 学校ID
                { "sub", id },   // token的主题
                { "exp", DateTimeOffset.UtcNow.AddHours(expire).ToUnixTimeSeconds() }
            };
            claims.Add("name", name);
            claims.Add("picture", picture);
            claims.Add("roles", roles);
            claims.Add("scope", scope);
            claims.Add("timezone", timezone);
            claims.Add("website", "IXRARIX");
            claims.Add("year", year);
            // A new GUID as jti makes each token distinct, even for identical inputs.
            claims.Add("jti", Guid.NewGuid().ToString());

            var keyByteArray = Encoding.UTF8.GetBytes(salt);
            var signingKey = new SymmetricSecurityKey(keyByteArray);
            var signingCredentials = new SigningCredentials(signingKey, SecurityAlgorithms.HmacSha256);
            var header = new JwtHeader(signingCredentials);
            var token = new JwtSecurityToken(header, claims);
            // 创建token Handler
            var handler = new JwtSecurityTokenHandler();
            return handler.WriteToken(token);
        }
    }
}
