namespace RalreVel.Core.Authorization;

/// <summary>
/// 权限校验服务标记，AuthorizationPack 以其第一个接口注册实现类
/// </summary>
public interface IAuthorize
{
}
