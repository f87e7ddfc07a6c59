/*
 * Entity with an Id of type TKey that also carries IGet's select method.
 */
namespace RalreVel.Core.DatabaseAccessor.Entity;

public interface IEntity<TKey> : IGet
{
    TKey Id { get; set; }
}
