/*
 * Registers each scheduled task class found in the scanned assemblies as a scoped implementation
 * of IScheduleTask.
 */
using System;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using RalreVel.Core.Application;
using RalreVel.Core.Application.Builders;
using RalreVel.Core.Application.Packs;
using RalreVel.Core.Extensions;

namespace RalreVel.Core.DependencyInjection.Task
{
    [PackLevel(20)]
    public class ScheduleTaskPack : RalreVelPack
    {

        public override PackLevel Level => PackLevel.Business;

        public override int Order => 2;


        public override IServiceCollection AddServices(IServiceCollection services, RalreVelBuilder builder)
        {
            Type baseType = typeof(IScheduleTask);
            var serviceClasses = RalreVelBuilder.GetAssemblies()
                .SelectMany(a => a.DefinedTypes)
                .Select(type => type.AsType())
                .Where(type => type != baseType && type.HasImplementedRawGeneric(baseType))
                .Where(x => x.IsClass).ToList();
            foreach (var serviceClass in serviceClasses)
            {
                // Every class is registered against IScheduleTask itself with AddScoped, not
                // TryAdd, so all are kept. Resolving IEnumerable<IScheduleTask> returns one
                // instance of each, while a single IScheduleTask resolve returns the last one
                // added.
                services.AddScoped(baseType, serviceClass);
            }

            return services;
        }



    }

}
