/*
 * Declares no members to implement. It only holds the property names used for creation, update and
 * row-version auditing.
 */
namespace RalreVel.Core.DatabaseAccessor.Entity;

public interface IEntityAudited
{
    public const string CREATED_DATETIME = "CreatedDatetime";
    public const string CREATED_BY = "CreatedBy";
    public const string UPDATED_DATETIME = "UpdatedDatetime";
    public const string UPDATED_BY = "UpdatedBy";
    public const string ROW_VERSION = "RowVersion";
}
