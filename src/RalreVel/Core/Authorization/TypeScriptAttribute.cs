/*
 * Attribute with an optional Name that only the one-argument constructor sets.
 */
namespace RalreVel.Core.Authorization;

public class TypeScriptAttribute : Attribute
{
    public string Name { get; private set; } = null!;
    public TypeScriptAttribute()
    { }
    public TypeScriptAttribute(string name)
    { this.Name = name; }
}
