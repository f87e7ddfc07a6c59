/*
 * Registers every class assignable to IPolicy found in the scanned assemblies as a scoped service
 * of its own type, keyed by its simple class name.
 */
using System;
using System.Linq;
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using RalreVel.Core.Application.Builders;
using RalreVel.Core.Application.Packs;
using RalreVel.Core.Policy;

namespace RalreVel.Core.DependencyInjection.Policy
{
    [PackLevel(10)]
    public class PolicyPack : RalreVelPack
    {

        public override PackLevel Level => PackLevel.Business;

        /// <summary>
        /// 1-10:Cache
        /// 10-20:DataBase
        /// 20以上:Service
        /// </summary>
        public override int Order => 2;


        public override IServiceCollection AddServices(IServiceCollection services, RalreVelBuilder builder)
        {
            Type baseType = typeof(IPolicy);
            var serviceClasses = RalreVelBuilder.GetAssemblies()
                .SelectMany(a => a.DefinedTypes)
                .Select(type => type.AsType())
                .Where(type => type != baseType && baseType.IsAssignableFrom(type))
                .Where(x => x.IsClass).ToList();
            foreach (var serviceClass in serviceClasses)
            {
                // With TryAdd, a later class that shares its type and simple name with one already
                // registered is skipped.
                services.TryAddKeyedScoped(serviceClass, serviceClass.Name);
            }
            return services;
        }

    }
}
