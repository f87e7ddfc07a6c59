/*
 * Fills RalreVelOptions from the RalreVel configuration section. Each child of DbContexts becomes
 * one entry keyed by its section name, mail, JWT and Redis are bound as given, and the
 * global-authorize flag reads false when absent.
 */
using Microsoft.Extensions.Configuration;

namespace RalreVel.Core.Application.Options;

/// <summary>
/// 从配置的 RalreVel 节点读取模块配置选项
/// </summary>
public class RalreVelOptionsSetup
{
    private readonly IConfiguration configuration;

    public RalreVelOptionsSetup(IConfiguration configuration)
    {
        this.configuration = configuration;
    }

    /// <summary>
    /// 绑定配置；缺少的节点保持为 null，WebAuthn 缺少时使用默认值
    /// </summary>
    public void Configure(RalreVelOptions options)
    {
        var section = configuration.GetSection("RalreVel");
        foreach (var dbContext in section.GetSection("DbContexts").GetChildren())
        {
            var dbContextOptions = dbContext.Get<RalreVelDbContextOptions>();
            // The section name doubles as the type name when none is set, e.g. a child named
            // MasterDbContext with no DbContextTypeName gets MasterDbContext.
            dbContextOptions.DbContextTypeName ??= dbContext.Key;
            options.DbContexts[dbContext.Key] = dbContextOptions;
        }
        options.MailSender = section.GetSection("MailSender").Get<MailSenderOptions>();
        options.Jwt = section.GetSection("Jwt").Get<JwtOptions>();
        options.Redis = section.GetSection("Redis").Get<RedisOptions>();
        options.EnableGlobalAuthorize = section.GetValue<bool>("EnableGlobalAuthorize");
        options.WebAuthn = section.GetSection("WebAuthn").Get<WebAuthnOptions>() ?? new WebAuthnOptions();
    }
}
