using RalreVel.Core.DatabaseAccessor.Entity;

namespace RalreVel.Core.Application.Options;

/// <summary>
/// 数据库上下文配置选项
/// </summary>
public class RalreVelDbContextOptions
{
    /// <summary>
    /// 数据库上下文类型名称
    /// </summary>
    public string DbContextTypeName { get; set; }

    /// <summary>
    /// 连接字符串
    /// </summary>
    public string ConnectionString { get; set; }

    /// <summary>
    /// 数据库类型
    /// </summary>
    public DatabaseType DatabaseType { get; set; }
}
