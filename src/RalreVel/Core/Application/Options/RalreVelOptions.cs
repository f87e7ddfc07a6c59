/*
 * Holds the framework settings, where every section except the database map may be null.
 * GetDbContextOptions searches the entries by DbContextTypeName rather than by key. It returns
 * null when none match and throws when more than one matches.
 */
using System.Collections.Concurrent;

namespace RalreVel.Core.Application.Options;

public class RalreVelOptions
{
    public RalreVelOptions()
    {
        // Keys ignore case, so "Main" and "main" address the same entry.
        DbContexts = new ConcurrentDictionary<string, RalreVelDbContextOptions>(StringComparer.OrdinalIgnoreCase);

    }

    /// <summary>
    /// 获取数据库上下文配置选项
    /// </summary>
    public IDictionary<string, RalreVelDbContextOptions> DbContexts { get; }

    /// <summary>
    /// 获取邮件发送配置选项
    /// </summary>
    public MailSenderOptions? MailSender { get; set; }


    /// <summary>
    /// 是否开启Api访问验证
    /// </summary>
    public bool EnableGlobalAuthorize { get; set; }

    /// <summary>
    /// Jwt配置
    /// </summary>
    public JwtOptions? Jwt { get; set; }

    //redis 配置
    public RedisOptions? Redis { get; set; }

    /// <summary>
    /// Relying-party settings used for biometric sign-in.
    /// </summary>
    public WebAuthnOptions? WebAuthn { get; set; }

    /// <summary>
    /// 获取数据连接配置选项
    /// </summary>
    /// <param name="dbContextType"></param>
    /// <returns></returns>
    public RalreVelDbContextOptions GetDbContextOptions(string dbContextType)
        => DbContexts.Values.SingleOrDefault(m => m.DbContextTypeName == dbContextType)!;
}
