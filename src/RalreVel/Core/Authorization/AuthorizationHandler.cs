/*
 * Grants access to any authenticated user. If the context has already failed, it is left as it is.
 * Otherwise only the first pending requirement succeeds for an authenticated user, and any other
 * user fails.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using System.Security.Claims;

namespace RalreVel.Core.Authorization;

public class AuthorizationHandler : IAuthorizationHandler, IAuthorize
{
    public virtual Task HandleAsync(AuthorizationHandlerContext context)
    {
        if (context.HasFailed)
            return Task.CompletedTask;
        if (context.User.Identity.IsAuthenticated)
        {
            context.Succeed(context.PendingRequirements.FirstOrDefault());
            return Task.CompletedTask;
        }

        context.Fail();
        return Task.CompletedTask;
    }
}
