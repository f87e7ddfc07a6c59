namespace RalreVel.Core.Application.Options;

/// <summary>
/// AccessExpireMins and RefreshExpireMins are minutes as doubles, so 0.5 means 30 seconds.
/// IsRefreshAbsoluteExpired is true unless set otherwise.
/// </summary>
public class JwtOptions
{
    /// <summary>
    /// 秘钥
    /// </summary>
    public string Secret { get; set; }

    /// <summary>
    /// 发行者
    /// </summary>
    public string Issuer { get; set; }

    /// <summary>
    /// 受众
    /// </summary>
    public string Audience { get; set; }

    /// <summary>
    /// 访问Token过期分钟
    /// </summary>
    public double AccessExpireMins { get; set; }

    /// <summary>
    /// 刷新Token过期分钟
    /// </summary>
    public double RefreshExpireMins { get; set; }

    /// <summary>
    /// 刷新Token过期时间模式（绝对值or相对逾期时间)
    /// </summary>
    /// <remarks>默认绝对时间</remarks>
    public bool IsRefreshAbsoluteExpired { get; set; } = true;
}
