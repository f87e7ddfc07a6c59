namespace RalreVel.Core.DatabaseAccessor.Entity;

/// <summary>
/// 标记属于第二数据库的 Entity，不注册到主数据库模型
/// </summary>
public interface ISecondary
{
}
