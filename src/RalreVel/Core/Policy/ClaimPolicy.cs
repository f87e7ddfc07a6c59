/*
 * Reads values from the current HTTP request. GetClaimValue(accessor, type) takes the bearer token
 * from the Authorization header via GetJwtBearerToken, then parses it with JsonWebTokenHandler and
 * returns one named claim. GetHeaderKeyValue reads a plain header. The constants name the claim
 * types and header keys that callers pass in.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.IdentityModel.JsonWebTokens;
using System.IdentityModel.Tokens.Jwt;

namespace RalreVel.Core.Policy
{
    public class ClaimPolicy
    {
        /// <summary>
        /// 使用者ID
        /// </summary>
        public const string CLAINM_USERID = "UserId";

        /// <summary>
        /// 帳號
        /// </summary>
        public const string CLAINM_ACCOUNT = "Account";

        /// <summary>
        /// 使用者名稱
        /// </summary>
        public const string CLAINM_NAME = "Name";

        /// <summary>
        /// language
        /// </summary>
        public const string CLAINM_LOCALE = "zh-cn";

        /// <summary>
        /// 角色
        /// </summary>
        public const string ROLE = "Role";

        /// <summary>Token開頭</summary>
        public const string BEARER = "Bearer";

        /// <summary>
        /// A request header name, meant to be read with GetHeaderKeyValue rather than from the
        /// token.
        /// </summary>
        public const string HEADER_LOCALE = "locale";

        public const string CLAINM_SUPERADMIN = "SuperAdmin";

        /// <summary>
        /// 廠內ID
        /// </summary>
        public const string TENANT_ID = "TenantId";

        /// <summary>
        /// With no usable bearer header, the token is null, so the inner overload returns
        /// string.Empty rather than null.
        /// </summary>
        public static string GetClaimValue(IHttpContextAccessor httpContextAccessor, string claimType)
        {
            string token = GetJwtBearerToken(httpContextAccessor.HttpContext);
            return GetClaimValue(token, claimType);
        }
        /// <summary>
        /// Returns string.Empty when the header is absent. A header sent with several values comes
        /// back as their comma-joined StringValues text.
        /// </summary>
        public static string GetHeaderKeyValue(IHttpContextAccessor httpContextAccessor, string headerKey)
        {
            if (httpContextAccessor.HttpContext.Request.Headers.Keys.Contains(headerKey))
            {
                return httpContextAccessor.HttpContext.Request.Headers[headerKey].ToString();
            }
            else return string.Empty;
        }
        /// <summary>
        /// Returns three kinds of result: string.Empty for a null, empty or
        /// 30-characters-or-shorter token, or for a claim the token lacks; null only when the
        /// handler yields no token; otherwise the claim's value.
        /// </summary>
        public static string GetClaimValue(string token, string claimType)
        {
            string claimValue = string.Empty;
            if (!string.IsNullOrEmpty(token) && token.Length > 30)
            {
                JsonWebToken? jt = new JsonWebTokenHandler().ReadJsonWebToken(token);
                if (jt == null)
                {
                    return null;
                }
                if (jt.TryGetClaim(claimType, out var claim)) claimValue = claim.Value;
            }
            return claimValue;
        }
        /// <summary>
        /// Matches the prefix case-insensitively and strips it. For example, "bearer abc" gives
        /// "abc". A header of exactly "Bearer " gives null, because the text must be longer than
        /// the prefix.
        /// </summary>
        public static string GetJwtBearerToken(HttpContext httpContext, string headerKey = "Authorization", string tokenPrefix = "Bearer ")
        {
            string jwtBearerAuthorization = httpContext.Request.Headers[headerKey].ToString();
            int len;
            if (string.IsNullOrWhiteSpace(jwtBearerAuthorization))
                return null;

            len = tokenPrefix.Length;
            return jwtBearerAuthorization.StartsWith(tokenPrefix, System.StringComparison.OrdinalIgnoreCase) && jwtBearerAuthorization.Length > len
                ? jwtBearerAuthorization.Substring(len, jwtBearerAuthorization.Length - len)
                : null;
        }
    }
}
