using Microsoft.AspNetCore.Authorization;

namespace RalreVel.Core.Authorization;

/// <summary>
/// 自定义授权需求
/// </summary>
public class PermissionRequirement : IAuthorizationRequirement
{
}
