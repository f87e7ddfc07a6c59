/*
 * Adds entity classes from a named assembly to a ModelBuilder. Master models take IEntity<>
 * implementers that are not ISecondary, and secondary models take ISecondary implementers.
 */
using RalreVel.Core.DatabaseAccessor;
using RalreVel.Core.DatabaseAccessor.Entity;
using RalreVel.Core.Extensions;
using Microsoft.EntityFrameworkCore;
using System.ComponentModel.DataAnnotations.Schema;
using System.Reflection;


namespace RalreVel.Core.DependencyInjection.EFCore;

/// <summary>
/// 模型建立的注册
/// </summary>
public class RegistEntityHelper
{
    /// <summary>
    /// 註冊Entity類型.
    /// </summary>
    /// <param name="builder"></param>
    /// <param name="_assemblyName">Domain模型的組件名稱.</param>
    public static void AddMasterEntityType(ModelBuilder builder, string _assemblyName)
    {
        Type eType = typeof(IEntity<>);//泛型

        AddMasterEntityType(builder, _assemblyName, eType);
    }


    public static void AddSecondaryEntityType(ModelBuilder builder, string _assemblyName)
    {
        Type eType = typeof(ISecondary);

        AddMasterEntityType(builder, _assemblyName, eType);
    }

    /// <summary>
    /// Assembly.Load throws when the name cannot be resolved. Only classes with a namespace, a base
    /// type and an implementation of eType are considered.
    /// </summary>
    public static void AddMasterEntityType(ModelBuilder builder, string _assemblyName, Type eType)
    {
        Type entityType = typeof(IEntity<>);//泛型
        Type secondaryType = typeof(ISecondary);

        var list = Assembly.Load(new AssemblyName(_assemblyName)).GetTypes()
                    .Where(type => !string.IsNullOrWhiteSpace(type.Namespace))
                    .Where(type => type.GetTypeInfo().IsClass)
                    .Where(type => type.GetTypeInfo().BaseType != null)
                    .Where(type => type.HasImplementedRawGeneric(eType))
                    .ToList();
        // This filter applies only to IEntity<>, so a class implementing both interfaces goes to
        // the secondary model alone.
        if (eType == entityType)
        {
            list = list.Where(type => !type.HasImplementedRawGeneric(secondaryType))
                        .ToList();
        }

        foreach (var type in list)
        {
            // NotMapped classes are left out. Types already in the model are skipped, so repeated
            // calls or overlapping registrars add each type only once.
            if (type.GetCustomAttribute<NotMappedAttribute>() != null)
                continue;

            if (builder.Model.FindEntityType(type) != null)
                continue;

            builder.Model.AddEntityType(type);
        }
    }


}
