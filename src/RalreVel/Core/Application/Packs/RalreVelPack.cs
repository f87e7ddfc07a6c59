using RalreVel.Core.Application.Builders;
using Microsoft.Extensions.DependencyInjection;

namespace RalreVel.Core.Application.Packs;

/// <summary>
/// 配置层级枚举
/// </summary>
public enum PackLevel
{
    /// <summary>
    /// The gaps between values leave room for levels in between.
    /// </summary>
    Core = 1,
    Framework = 10,
    Application = 20,
    Business = 30
}

/// <summary>
/// ralrevel模块化扩展类
/// </summary>
public abstract class RalreVelPack
{
    /// <summary>
    /// 层级
    /// </summary>
    public virtual PackLevel Level => PackLevel.Business;

    /// <summary>
    /// 是否已启用激活
    /// </summary>
    public bool IsEnabled { get; protected set; }

    /// <summary>
    /// 排序值
    /// </summary>
    public virtual int Order => 0;

    /// <summary>
    /// 添加服务额外添加的服务
    /// </summary>
    /// <returns></returns>
    public virtual IServiceCollection AddServices(IServiceCollection services, RalreVelBuilder builder)
    {
        return services;
    }

    /// <summary>
    /// 使用依赖
    /// </summary>
    /// <param name="provider"></param>
    public virtual void UsePack(IServiceProvider provider)
    {
        // Overrides must call the base method, or IsEnabled stays false.
        IsEnabled = true;
    }
}

public class PackLevelAttribute : Attribute
{
    /// <summary>
    /// Leaves Level at 0.
    /// </summary>
    public PackLevelAttribute()
    {
    }

    public PackLevelAttribute(int level)
    {
        Level = level;
    }

    public int Level { get; set; }
}
