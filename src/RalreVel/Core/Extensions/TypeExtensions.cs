/*
 * Reflection helpers for convention-based registration: a type match that also accepts any closed
 * form of an open generic, two attribute-value readers, and a ranking that picks the interface a
 * class is registered under.
 */
using System.Reflection;

namespace RalreVel.Core.Extensions;

/// <summary>
/// 类型反射扩展
/// </summary>
public static class TypeExtensions
{
    /// <summary>
    /// 判断类型、其基类或其接口是否为指定类型；指定开放泛型时，其任一构造形式亦算
    /// </summary>
    public static bool HasImplementedRawGeneric(this Type type, Type generic)
    {
        if (generic.IsAssignableFrom(type))
            return true;
        if (!generic.IsGenericTypeDefinition)
            return false;

        // An open definition is never assignable, so closed forms are matched by definition:
        // Repository<Note> implements IRepository<Note>, whose definition is IRepository<>.
        if (type.GetInterfaces().Any(x => x.IsGenericType && x.GetGenericTypeDefinition() == generic))
            return true;
        for (var current = type; current != null; current = current.BaseType)
        {
            if (current.IsGenericType && current.GetGenericTypeDefinition() == generic)
                return true;
        }
        return false;
    }

    /// <summary>
    /// 读取类型上的特性值，无该特性时返回默认值
    /// </summary>
    public static TValue GetCustomAttributeValue<TAttribute, TValue>(this Type type, Func<TAttribute, TValue> valueSelector) where TAttribute : Attribute
    {
        var attribute = type.GetCustomAttribute<TAttribute>();
        return attribute == null ? default : valueSelector(attribute);
    }

    /// <summary>
    /// 读取类型指定属性上的特性值，无该属性或特性时返回默认值
    /// </summary>
    public static TValue GetCustomAttributeValue<TAttribute, TValue>(this Type type, Func<TAttribute, TValue> valueSelector, string propertyName) where TAttribute : Attribute
    {
        var attribute = type.GetProperty(propertyName)?.GetCustomAttribute<TAttribute>();
        return attribute == null ? default : valueSelector(attribute);
    }

    /// <summary>
    /// 按约定注册时所用的接口：先取继承标记接口者，再取其他非 System 接口，再取标记接口本身，System 接口最后
    /// </summary>
    public static Type GetServiceInterface(this Type type, Type marker)
    {
        // The "." appended before StartsWith makes the System namespace itself rank 3 without
        // catching a namespace like Systematic; a type with no interfaces yields null. Example:
        // IDisposable, IService and INoteService : IService pick INoteService.
        return type.GetInterfaces()
            .OrderBy(x => x != marker && marker.IsAssignableFrom(x) ? 0 : (x.Namespace + ".").StartsWith("System.") ? 3 : x == marker ? 2 : 1)
            .FirstOrDefault();
    }
}
