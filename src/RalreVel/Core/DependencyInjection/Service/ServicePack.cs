/*
 * Configures the Fido2 WebAuthn services from the builder's options. It then registers every class
 * found by the IService scan as a scoped service, under the interface that GetServiceInterface
 * returns for it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using RalreVel.Core.Application.Builders;
using RalreVel.Core.Application.Packs;
using RalreVel.Core.Extensions;
using RalreVel.Core.Service;
using Fido2NetLib;

namespace RalreVel.Core.DependencyInjection.Service
{

    [PackLevel(20)]
    public class ServicePack : RalreVelPack
    {

        public override PackLevel Level => PackLevel.Business;

        public override int Order => 2;

        public override IServiceCollection AddServices(IServiceCollection services, RalreVelBuilder builder)
        {

            // The relying party id, name and allowed origin are read from RalreVelOptions.WebAuthn
            // when this pack runs, and the origin set holds exactly one entry.
            services.AddFido2(options =>
            {
                options.ServerDomain = builder.RalreVelOptions.WebAuthn.RpId;
                options.ServerName = builder.RalreVelOptions.WebAuthn.RpName;
                options.Origins = new HashSet<string> { builder.RalreVelOptions.WebAuthn.Origin };
            });

            // The IsClass filter removes interfaces, so only classes reach the registration loop.
            Type baseType = typeof(IService);
            var serviceClasses = RalreVelBuilder.GetAssemblies()
                .SelectMany(a => a.DefinedTypes)
                .Select(type => type.AsType())
                .Where(type => type != baseType && type.HasImplementedRawGeneric(baseType))
                .Where(x => x.IsClass).ToList();
            foreach (var serviceClass in serviceClasses)
            {
                // Registered only under the class's own service interface. TryAdd keeps the first
                // class registered for an interface and ignores later ones.
                services.TryAddScoped(serviceClass.GetServiceInterface(baseType), serviceClass);
            }

            return services;
        }

    }

}
