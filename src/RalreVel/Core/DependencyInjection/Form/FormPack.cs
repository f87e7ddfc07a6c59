/*
 * Registers form, page and user control classes found in the scanned assemblies, each keyed by its
 * simple class name. IForm classes are split by whether their direct base class is named
 * AbstractPage: the others are registered scoped as their own type, and pages are registered
 * transient under that base type. IUserControl classes are then registered scoped as their own
 * type. TryAdd keeps the first registration for a given type and key, so a later class with the
 * same name and type is ignored.
 */
using System;
using System.Linq;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using RalreVel.Core.Application.Builders;
using RalreVel.Core.Application.Packs;
using RalreVel.Core.DependencyInjection.Request;
using RalreVel.Core.Extensions;

namespace RalreVel.Core.DependencyInjection.Form
{
    [PackLevel(40)]
    public class FormPack : RalreVelPack
    {

        public override PackLevel Level => PackLevel.Business;

        public override int Order => 2;


        public override IServiceCollection AddServices(IServiceCollection services, RalreVelBuilder builder)
        {
            Type baseType = typeof(IForm);
            var formClasses = RalreVelBuilder.GetAssemblies()
                .SelectMany(a => a.DefinedTypes)
                .Select(type => type.AsType())
                .Where(type => type != baseType && type.BaseType?.Name!= "AbstractPage" && type.HasImplementedRawGeneric(baseType))
                .Where(x => x.IsClass).ToList();
            foreach (var serviceClass in formClasses)
            {
                services.TryAddKeyedScoped(serviceClass, serviceClass.Name);
            }

            var serviceClasses = RalreVelBuilder.GetAssemblies()
                .SelectMany(a => a.DefinedTypes)
                .Select(type => type.AsType())
                .Where(type => type != baseType && type.BaseType?.Name == "AbstractPage" && type.HasImplementedRawGeneric(baseType))
                .Where(x => x.IsClass).ToList();
            foreach (var serviceClass in serviceClasses)
            {
                // Pages are resolved as their AbstractPage base type, with the class name as key,
                // and a new instance is built on every resolve.
                services.TryAddKeyedTransient(serviceClass.BaseType, serviceClass.Name, serviceClass);
            }

            baseType = typeof(IUserControl);
            serviceClasses = RalreVelBuilder.GetAssemblies()
                .SelectMany(a => a.DefinedTypes)
                .Select(type => type.AsType())
                .Where(type => type != baseType && type.HasImplementedRawGeneric(baseType))
                .Where(x => x.IsClass).ToList();
            foreach (var serviceClass in serviceClasses)
            {
                services.TryAddKeyedScoped(serviceClass, serviceClass.Name);
            }

            // Scoped, so the static fields are refilled every time a scope resolves it; that async
            // flow keeps its own ServiceProvider and Context.
            services.TryAddScoped<ApplicationServiceContext>();
            return services;
        }

    }



}
