/*
 * Request-scoped helper that bundles the builder, configuration, service provider, unit of work
 * and HTTP context accessor. It works out the current user and locale from the request unless they
 * are set explicitly, and it resolves repositories from the held provider on demand.
 */
using RalreVel.Core.Application.Builders;
using RalreVel.Core.DatabaseAccessor.Entity;
using RalreVel.Core.Policy;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace RalreVel.Core.DatabaseAccessor;

public class ApplicationService : IApplicationService
{
    public IServiceProvider ServiceProvider { get; private set; }

    /// <summary>
    /// HttpContextAccessor.
    /// </summary>
    public IHttpContextAccessor HttpContext { get; private set; }

    private string userId = string.Empty;
    /// <summary>
    /// An explicitly assigned value wins. Otherwise the UserId claim is read through ClaimPolicy,
    /// and outside a request the result is an empty string.
    /// </summary>
    public string UserId
    {
        get
        {
            if (!string.IsNullOrEmpty(userId))
                return userId;
            if (HttpContext?.HttpContext == null)
                return string.Empty;

            return ClaimPolicy.GetClaimValue(HttpContext, "UserId");
        }
        set
        {
            userId = value;
        }
    }

    private string locale;
    /// <summary>
    /// Uses the same precedence as UserId: an explicit value first, then the request's locale
    /// header. It falls back to zh-cn when there is no request or the header is empty.
    /// </summary>
    public string Locale
    {
        get
        {
            if (!string.IsNullOrEmpty(locale))
                return locale;
            if (HttpContext?.HttpContext == null)
            {
                return "zh-cn";
            }

            var lang = ClaimPolicy.GetHeaderKeyValue(HttpContext, "locale");
            return string.IsNullOrEmpty(lang) ? "zh-cn" : lang;
        }
        set
        {
            locale = value;
        }
    }

    public IUnitOfWork UnitOfWork { get; set; }

    public RalreVelBuilder RalreVel { get; set; }

    public IConfiguration Configuration { get; private set; }

    public ApplicationService(RalreVelBuilder ralreVel, IConfiguration configuration, IServiceProvider serviceProvider, IUnitOfWork unitOfWork, IHttpContextAccessor httpContext)
    {
        RalreVel = ralreVel;
        Configuration = configuration;
        ServiceProvider = serviceProvider;
        UnitOfWork = unitOfWork;
        HttpContext = httpContext;
    }

    /// <summary>
    /// GetRequiredService throws when KRepository is not registered; it does not return null.
    /// </summary>
    public KRepository GetRepository<KRepository>()
    {
        return ServiceProvider.GetRequiredService<KRepository>();
    }
}
