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
            var serviceEventPublisher = RalreVelBuilder.GetAssemblies()
                .SelectMany(a => a.DefinedTypes)
                .Select(type => type.AsType())
                .Where(type => type != baseType && type.HasImplementedRawGeneric(baseType))
                .Where(x => x.IsClass).ToList();
            foreach (var serviceClasses1 in serviceEventPublisher)
            {
                // AddScoped rather than TryAdd, so several publishers on one interface are all
                // kept. A collection resolve returns them all, while a single resolve returns the
                // last.
                services.AddScoped(serviceClasses1.GetServiceInterface(baseType), serviceClasses1);
            }

            baseType = typeof(IEventSubscriber);
            var serviceEventSubscriber = RalreVelBuilder.GetAssemblies()
                .SelectMany(a => a.DefinedTypes)
                .Select(type => type.AsType())
                .Where(type => type != baseType && type.HasImplementedRawGeneric(baseType))
                .Where(x => x.IsClass).ToList();
            foreach (var serviceClasses1 in serviceEventSubscriber)
            {
                // Subscribers sharing an interface are likewise all kept, so resolving them as a
                // collection returns every subscriber.
                services.AddScoped(serviceClasses1.GetServiceInterface(baseType), serviceClasses1);
            }
            return services;
        }





    }
}
