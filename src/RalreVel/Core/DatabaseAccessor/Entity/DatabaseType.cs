/*
 * Lists five database engines, with SqlServer as the default zero value.
 */
namespace RalreVel.Core.DatabaseAccessor.Entity;

public enum DatabaseType
{
    SqlServer,
    Sqlite,
    MySql,
    PostgreSql,
    Oracle
}
