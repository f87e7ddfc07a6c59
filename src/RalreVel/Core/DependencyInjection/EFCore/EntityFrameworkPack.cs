/*
 * Startup pack that finds model registrars in the builder's assemblies and registers the
 * repository and unit-of-work services. It also adds MasterDbContext and SecondaryDbContext, each
 * reachable directly and as a keyed DbContext. Each context reads its own connection settings by
 * name, using MySQL when configured for it and SQL Server otherwise.
 */
using System.Reflection;
using RalreVel.Core.Application.Builders;
using RalreVel.Core.Application.Options;
using RalreVel.Core.Application.Packs;
using RalreVel.Core.DatabaseAccessor;
using RalreVel.Core.DatabaseAccessor.Entity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;


namespace RalreVel.Core.DependencyInjection.EFCore;

[PackLevel(15)]
public class EntityFrameworkPack : RalreVelPack
{
    public override PackLevel Level => PackLevel.Framework;
    public override int Order => 2;

    public override IServiceCollection AddServices(IServiceCollection services, RalreVelBuilder builder)
    {
        Type baseType = typeof(IMasterRegistEntityType<ModelBuilder>);
        Assembly[] assemblies = RalreVelBuilder.GetAssemblies();

        // Each concrete class implementing the registrar interface is added as a singleton under
        // that interface, so MasterDbContext receives them all as an IEnumerable.
        List<Type> types = assemblies.SelectMany(a => a.DefinedTypes)
           .Select(type => type.AsType())
           .Where(type => type != baseType && baseType.IsAssignableFrom(type))
           .Where(x => x.IsClass)
           .ToList();

        foreach (var type in types)
        {
            services.AddSingleton(baseType, type);
        }

        // The secondary registrars are found the same way, for SecondaryDbContext.
        Type secondaryType = typeof(ISecondaryRegistEntityType<ModelBuilder>);
        foreach (var type in assemblies.SelectMany(a => a.DefinedTypes).Where(type => type.IsClass && secondaryType.IsAssignableFrom(type)))
        {
            services.AddSingleton(secondaryType, type);
        }

        // TryAdd leaves any earlier registration in place, so an application can supply its own
        // implementation first.
        services.TryAddScoped(typeof(IRepository<>), typeof(Repository<>));
        services.TryAddScoped(typeof(IUnitOfWork), typeof(UnitOfWork));
        services.TryAddScoped<UnitOfWorkAttribute>();

        // Each context is keyed by its name constant, so a DbContext can be resolved with that
        // key.
        services.TryAddKeyedScoped<DbContext, SecondaryDbContext>(SecondaryDbContext.SECONDARY_DB_CONTEXT);
        services.TryAddKeyedScoped<DbContext, MasterDbContext>(MasterDbContext.MASTER_DB_CONTEXT);

        // With a scoped options lifetime, this callback runs when a scope first builds the context
        // options. AutoDetect queries the MySQL server for its version, so the database must be
        // reachable at that point.
        services.AddDbContext<MasterDbContext>(opts =>
        {
            var connectionString = builder.RalreVelOptions.GetDbContextOptions(MasterDbContext.MASTER_DB_CONTEXT).ConnectionString;
            var dbOptions = builder.RalreVelOptions.GetDbContextOptions(MasterDbContext.MASTER_DB_CONTEXT);

            if (dbOptions.DatabaseType == DatabaseType.MySql)
            {
                opts.UseMySql(connectionString, ServerVersion.AutoDetect(connectionString));
            }
            else
            {
                opts.UseSqlServer(connectionString);
            }
        }, ServiceLifetime.Scoped, optionsLifetime: ServiceLifetime.Scoped);

        // Mirrors the master setup, reading the settings stored under SECONDARY_DB_CONTEXT.
        services.AddDbContext<SecondaryDbContext>(opts =>
        {
            var connectionString = builder.RalreVelOptions.GetDbContextOptions(SecondaryDbContext.SECONDARY_DB_CONTEXT).ConnectionString;
            var dbOptions = builder.RalreVelOptions.GetDbContextOptions(SecondaryDbContext.SECONDARY_DB_CONTEXT);

            if (dbOptions.DatabaseType == DatabaseType.MySql)
            {
                opts.UseMySql(connectionString, ServerVersion.AutoDetect(connectionString));
            }
            else
            {
                opts.UseSqlServer(connectionString);
            }
        }, ServiceLifetime.Scoped, optionsLifetime: ServiceLifetime.Scoped);

        return services;
    }
}
