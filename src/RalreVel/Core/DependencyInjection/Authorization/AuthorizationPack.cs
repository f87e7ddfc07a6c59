/*
 * Startup pack that sets up authentication and authorization, but only when JWT options are
 * configured; without them it registers nothing. It makes JWT bearer the default scheme, can add a
 * global authorize filter, and defines the PERMISSION policy. It registers every IAuthorize
 * implementation found in the builder's assemblies as scoped, plus a singleton JwtGenerate.
 */
using System.Reflection;
using System.Text;
using RalreVel.Core.Application.Builders;
using RalreVel.Core.Application.Packs;
using RalreVel.Core.Authorization;
using RalreVel.Core.Extensions;
using RalreVel.Core.Policy;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Authorization;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.Tokens;

namespace RalreVel.Core.DependencyInjection.Authorization;

[PackLevel(45)]
public class AuthorizationPack : RalreVelPack
{
    public override PackLevel Level => PackLevel.Framework;
    public override int Order => 2;

    public override IServiceCollection AddServices(IServiceCollection services, RalreVelBuilder builder)
    {
        var ralreVelOptions = builder.RalreVelOptions;


        if (ralreVelOptions.Jwt == null)
        {
            return services;
        }


        var _signingCredentials = new SigningCredentials(
                new SymmetricSecurityKey(Encoding.ASCII.GetBytes(ralreVelOptions.Jwt.Secret)), SecurityAlgorithms.HmacSha256);
        var permissionRequirement = new PermissionRequirement();

        services.AddAuthentication(x =>
        {
            x.DefaultAuthenticateScheme = JwtBearerDefaults.AuthenticationScheme;
            x.DefaultChallengeScheme = JwtBearerDefaults.AuthenticationScheme;
        }).AddJwtBearer(x =>
        {
            x.RequireHttpsMetadata = false;
            x.SaveToken = true;
            // The ASCII bytes of the secret form the symmetric signing key. Issuer, audience,
            // signature and expiry must all match, with zero clock skew. NameClaimType makes
            // User.Identity.Name return the UserId claim, which MasterDbContext reads for
            // auditing.
            x.TokenValidationParameters = new TokenValidationParameters
            {
                ClockSkew = TimeSpan.Zero, //默认容差是5分钟
                ValidateIssuerSigningKey = true, // 是否验证SecurityKey
                IssuerSigningKey = new SymmetricSecurityKey(Encoding.ASCII.GetBytes(ralreVelOptions.Jwt.Secret)), // SecurityKey
                ValidIssuer = ralreVelOptions.Jwt.Issuer, //从配置文件中取
                ValidAudience = ralreVelOptions.Jwt.Audience,//从配置文件中取
                ValidateIssuer = true,
                ValidateAudience = true,
                ValidateLifetime = true,
                NameClaimType = "UserId",
                RoleClaimType = "Role",
            };
        });

            // With EnableGlobalAuthorize set, every MVC action requires an authenticated user
            // unless it opts out, for example with AllowAnonymous.
            if (ralreVelOptions.EnableGlobalAuthorize)
            {
                services.Configure<MvcOptions>(options =>
                {
                    options.Filters.Add(new AuthorizeFilter());
                });
            }



        services.AddAuthorization(options =>
        {
            // Every evaluation of the PERMISSION policy shares this one PermissionRequirement
            // instance.
            options.AddPolicy(AuthorizePolicy.PERMISSION, policy => policy.Requirements.Add(permissionRequirement));
        });


        //注册权限校验（包含：程序集中所有IAuthorize服务）
        var baseType = typeof(IAuthorize);
        Assembly[] assemblies = RalreVelBuilder.GetAssemblies();
        // Collects every class in the builder's assemblies, other than IAuthorize itself, that
        // HasImplementedRawGeneric reports as implementing IAuthorize.
        var types = assemblies.SelectMany(a => a.DefinedTypes)
            .Select(type => type.AsType())
            .Where(type => type != baseType && type.HasImplementedRawGeneric(baseType))
            .Where(x => x.IsClass)
            .ToList();

        foreach (var type in types)
        {
            // Each implementation is registered under one interface only, its own rather than a
            // System one such as IDisposable.
            services.AddScoped(type.GetServiceInterface(baseType), type);
        }

        // One generator, built from the same Jwt options, serves all requests.
        services.AddSingleton(new JwtGenerate(ralreVelOptions.Jwt));
        return services;
    }


}
