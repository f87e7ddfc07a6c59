/*
 * Relying-party settings with local-development defaults. TimeoutMs is in milliseconds, so 60000
 * gives sixty seconds.
 */
namespace RalreVel.Core.Application.Options;

/// <summary>
/// 生物认证配置（个人部署默认即可）
/// </summary>
public class WebAuthnOptions
{
    /// <summary>生产环境改为你的公网域名</summary>
    public string RpId { get; set; } = "localhost";
    public string RpName { get; set; } = "RalreVel";
    /// <summary>生产环境改为你的公网站点地址</summary>
    public string Origin { get; set; } = "http://localhost:8080";
    public int TimeoutMs { get; set; } = 60000;
}
