using System;
using System.Linq;
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using RalreVel.Core.Application.Builders;
using RalreVel.Core.Application.Packs;
using RalreVel.Core.Extensions;

namespace RalreVel.Core.DependencyInjection.Request
{
    /// <summary>
    /// Cloud-Bulid请求处理组件。
    /// </summary>
    [PackLevel(35)]
    public class RequestPack : RalreVelPack
    {

        public override PackLevel Level => PackLevel.Business;

        public override int Order => 2;

        public override IServiceCollection AddServices(IServiceCollection services, RalreVelBuilder builder)
        {
            // Registers IHttpClientFactory for the request classes.
            services.AddHttpClient();

            Type baseType = typeof(IRequest);
            var serviceClasses = RalreVelBuilder.GetAssemblies()
                .SelectMany(a => a.DefinedTypes)
                .Select(type => type.AsType())
                .Where(type => type != baseType && type.HasImplementedRawGeneric(baseType))
                .Where(x => x.IsClass).ToList();
            foreach (var serviceClass in serviceClasses)
            {
                // Keyed by the simple class name, so two classes with the same name in different
                // namespaces collide and only the first is kept. Each class is also registered
                // under its own request interface.
                services.TryAddKeyedScoped(serviceClass, serviceClass.Name);
                services.TryAddScoped(serviceClass.GetServiceInterface(baseType), serviceClass);
            }

            // TryAdd leaves any IContext registered earlier in place.
            services.TryAddScoped<IContext, LoginContext>();


            return services;
        }



    }

}
