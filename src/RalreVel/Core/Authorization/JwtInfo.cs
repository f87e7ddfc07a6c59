/*
 * Holds an access token, a refresh token and their creation time.
 */
namespace RalreVel.Core.Authorization;

[TypeScript]
public class JwtInfo
{
    public string AccessToken { get; set; } = null!;

    public string RefreshToken { get; set; } = null!;

    public DateTime CreatedTime { get; set; }
}
