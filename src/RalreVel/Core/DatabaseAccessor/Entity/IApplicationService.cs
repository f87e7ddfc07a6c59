/*
 * Contract for a service that exposes the builder, configuration, provider, user id, locale and
 * unit of work, and returns repositories by type. The core pack registers it with one instance per
 * scope.
 */
using RalreVel.Core.Application.Builders;
using Microsoft.Extensions.Configuration;

namespace RalreVel.Core.DatabaseAccessor.Entity;

public interface IApplicationService
{
    /// <summary>
    /// 获取 RalreVel 服务提供实例
    /// </summary>
    RalreVelBuilder RalreVel { get; set; }

    /// <summary>
    /// 获取应用程序配置
    /// </summary>
    IConfiguration Configuration { get; }

    /// <summary>
    /// 获取应用程序服务提供器
    /// </summary>
    IServiceProvider ServiceProvider { get; }
    string UserId { get; set; }

    string Locale { get; set; }

    IUnitOfWork UnitOfWork { get; set; }

    K GetRepository<K>();
}
