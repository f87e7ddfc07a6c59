/*
 * Registers event publisher and subscriber classes for dependency injection by scanning the
 * assemblies that RalreVelBuilder.GetAssemblies returns. Each scan keeps the classes that pass
 * HasImplementedRawGeneric, leaving out the marker interface itself. Each kept class is registered
 * as scoped under the interface that GetServiceInterface picks for it.
 */
using System.Linq;
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using RalreVel.Core.Application.Builders;
using RalreVel.Core.Application.Packs;
using RalreVel.Core.Extensions;

namespace RalreVel.Core.DependencyInjection.EventBuses
{
    [PackLevel(30)]
    public class EventBusesPack : RalreVelPack
    {

        public override PackLevel Level => PackLevel.Business;
        public override int Order => 3;

        public override IServiceCollection AddServices(IServiceCollection services, RalreVelBuilder builder)
        {
            var baseType = typeof(IEventPublisher);
            var publisherClasses = RalreVelBuilder.GetAssemblies()
                .SelectMany(a => a.DefinedTypes)
                .Select(type => type.AsType())
                .Where(type => type != baseType && type.HasImplementedRawGeneric(baseType))
                .Where(x => x.IsClass).ToList();
            foreach (var serviceClass in publisherClasses)
            {
                // AddScoped appends instead of skipping duplicates, so if two classes map to one
                // interface both stay registered; a single resolve returns the last one added.
                services.AddScoped(serviceClass.GetServiceInterface(baseType), serviceClass);
            }

            // Reusing baseType runs the same scan again for subscribers.
            baseType = typeof(IEventSubscriber);
            var subscriberClasses = RalreVelBuilder.GetAssemblies()
                .SelectMany(a => a.DefinedTypes)
                .Select(type => type.AsType())
                .Where(type => type != baseType && type.HasImplementedRawGeneric(baseType))
                .Where(x => x.IsClass).ToList();
            foreach (var serviceClass in subscriberClasses)
            {
                services.AddScoped(serviceClass.GetServiceInterface(baseType), serviceClass);
            }
            return services;
        }





    }
}
