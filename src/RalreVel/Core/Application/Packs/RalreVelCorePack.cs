/*
 * Core pack that registers HTTP context access, a WebService singleton and a scoped
 * IApplicationService. Attribute level 0 sorts it ahead of packs with positive levels.
 */
using RalreVel.Core.Application.Builders;
using RalreVel.Core.DatabaseAccessor;
using RalreVel.Core.DatabaseAccessor.Entity;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using System.ComponentModel;

namespace RalreVel.Core.Application.Packs;

[Description("RalreVel核心模块")]
[PackLevel(0)]
public class RalreVelCorePack : RalreVelPack
{
    public override PackLevel Level => PackLevel.Core;

    public override IServiceCollection AddServices(IServiceCollection services, RalreVelBuilder builder)
    {
        // HttpContextAccessor
        services.AddSingleton<IHttpContextAccessor, HttpContextAccessor>();
        // The WebService instance is built here during registration, from the collection itself.
        services.AddSingleton(new WebService(services));
        services.AddScoped<IApplicationService, ApplicationService>();
        return services;
    }
}
