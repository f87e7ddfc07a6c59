/*
 * Supplies abstract entity bases whose equality is decided by the Id alone. EntityBase<TKey> has a
 * generic key and ViewEntityBase has a string key. Both mark Id as not mapped and expose three
 * query-text hooks that return null unless a derived type overrides them. Equals and GetHashCode
 * both read only the Id, so two instances of different derived types with the same Id compare
 * equal.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations.Schema;

namespace RalreVel.Core.DatabaseAccessor.Entity;

/// <summary>
/// 建立Entity基类型.
/// 仓储:一般对应一个数据表的业务规则.
/// 仓储主要面向业务实体.
/// 仓储的存在是为了把数据访问操作与领域逻辑分离开来.
/// </summary>
public abstract class EntityBase<TKey> : IEntity<TKey>, IGet
{
    /// <summary>
    /// 获取或设置 编号
    /// </summary>
    [DisplayName("编号")]
    [NotMapped]
    public TKey Id { get; set; }


    public virtual string? GetSelectFrom()
    {
        return null;
    }


    public virtual string? GetSelectCountFrom(string? sqlWhere)
    {
        return null;
    }

    public virtual string? GetSelectTopFrom(int limit, int start, string orderby,string orderbytag, string? sqlWhere)
    {
        return null;
    }

    public override bool Equals(object obj)
    {
        if (obj == null)
        {
            return false;
        }

        // Any object that is not an EntityBase<TKey>, including one with a different TKey, is
        // unequal.
        var entity = obj as EntityBase<TKey>;
        if (entity == null)
        {
            return false;
        }

        return IsKeyEqual(entity.Id, Id);
    }

    /// <summary>
    /// Two null keys count as equal and one null key as unequal, before falling back to
    /// object.Equals. For example, (null, null) gives true and (5, null) gives false.
    /// </summary>
    public static bool IsKeyEqual(TKey id1, TKey id2)
    {
        if (id1 == null && id2 == null)
        {
            return true;
        }

        if (id1 == null || id2 == null)
        {
            return false;
        }

        return Equals(id1, id2);
    }

    public override int GetHashCode()
    {
        // A null Id hashes to 0, which keeps entities with a null Id in the same bucket as Equals
        // treats them.
        if (Id == null)
        {
            return 0;
        }

        return Id.ToString().GetHashCode();
    }
}

public abstract class ViewEntityBase : IEntity<string>, IGet
{
    [NotMapped]
    public string Id { get; set; }


    public virtual string? GetSelectFrom()
    {
        return null;
    }

    public virtual string? GetSelectCountFrom(string? sqlWhere)
    {
        return null;
    }

    public virtual string? GetSelectTopFrom(int limit, int start, string orderby,string orderbytag, string? sqlWhere)
    {
        return null;
    }


}
