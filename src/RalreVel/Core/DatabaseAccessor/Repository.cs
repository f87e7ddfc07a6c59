/*
 * Implements a generic EF Core repository over one DbContext held in a field, taken from the
 * injected unit of work and swapped by ChangeSecondaryDatabase and ChangeMasterDatabase; every
 * later query, raw SQL call and save uses whichever context the field then holds. Plain Insert,
 * Update and Delete only stage changes in the change tracker, and each Now variant follows with
 * SaveNow or SaveNowAsync on that same context. Most Async variants of the staging calls run
 * synchronously and return a finished task. Raw SQL runs through EF's FromSqlRaw and ExecuteSqlRaw
 * or through a DbCommand on the context's own connection and transaction.
 */
using RalreVel.Core.DatabaseAccessor.Entity;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.DependencyInjection;
using System.Data;
using System.Data.Common;
using System.Linq.Expressions;

namespace RalreVel.Core.DatabaseAccessor;

/// <summary>
/// Works on the unit of work's master context until ChangeSecondaryDatabase switches it to the
/// keyed "SecondaryDbContext" of the same scope.
/// </summary>
public class Repository<TEntity> : IRepository<TEntity> where TEntity : class
{
    /// <summary>
    /// Replaced by the two Change methods, so staged changes stay with the context they were made
    /// on: a SaveNow after a switch does not write entities added before it.
    /// </summary>
    private DbContext dbContext;

    public Repository(IServiceProvider serviceProvider, IUnitOfWork unitOfWork)
    {
        ServiceProvider = serviceProvider;
        UnitOfWork = unitOfWork;
        // Sharing the unit of work's context means saves here take part in any transaction that
        // unit of work has begun.
        dbContext = unitOfWork.GetDbContext();
    }

    public IServiceProvider ServiceProvider { get; }

    /// <summary>
    /// Replacing it does not move dbContext; the new unit of work's context is used only after the
    /// next ChangeMasterDatabase.
    /// </summary>
    public IUnitOfWork UnitOfWork { get; set; }

    public DbSet<TEntity> Entities => dbContext.Set<TEntity>();

    /// <summary>
    /// Rows from here are not attached, so changing them saves nothing unless they are passed to
    /// Update or UpdateInclude.
    /// </summary>
    public IQueryable<TEntity> DetachedEntities => Entities.AsNoTracking();

    public DbContext GetDbContext()
    {
        return dbContext;
    }

    public K GetRepository<K>()
    {
        // Resolves from the injected provider, so a scoped service comes from the repository's own
        // scope; GetRequiredService throws if nothing is registered.
        return ServiceProvider.GetRequiredService<K>();
    }

    public void ChangeMasterDatabase()
    {
        // Asks the unit of work again, so after ChangeSecondaryDatabase this returns the
        // repository to the master context.
        dbContext = UnitOfWork.GetDbContext();
    }

    public void ChangeSecondaryDatabase()
    {
        // The keyed context comes from the same provider, so repositories in one scope that switch
        // share one secondary context if it is registered as scoped.
        dbContext = ServiceProvider.GetRequiredKeyedService<DbContext>(SecondaryDbContext.SECONDARY_DB_CONTEXT);
    }

    public IQueryable<TEntity> FromSql(string sql, params object[] parameters)
    {
        // Parameters may be DbParameter objects, such as PackSqlParameter builds, or plain values
        // for {0}-style placeholders, which EF turns into parameters; the SQL must return the
        // entity's mapped columns.
        return Entities.FromSqlRaw(sql, parameters);
    }

    /// <summary>
    /// The where text follows " WHERE 1 = 1", so it begins with " and ", as SearchFilter composes it.
    /// </summary>
    public IQueryable<TEntity> FromSqlWhere(TEntity t, string where, params object[] parameters)
    {
        // TEntity must implement IGet or the cast throws; when GetSelectFrom returns null, the
        // mapped table name is used, e.g. SELECT * FROM note for Note.
        var select = ((IGet)t).GetSelectFrom() ?? $"SELECT * FROM {dbContext.Model.FindEntityType(typeof(TEntity))!.GetTableName()}";
        // 1 = 1 keeps the SQL valid for a null or empty where: null interpolates as nothing,
        // giving SELECT * FROM note WHERE 1 = 1, while " and Body = @b" gives SELECT * FROM note
        // WHERE 1 = 1 and Body = @b.
        return FromSql($"{select} WHERE 1 = 1{where}", parameters);
    }

    public TEntity[] FindBySql(string sql, params object[] parameters)
    {
        return FromSql(sql, parameters).ToArray();
    }

    public TEntity[] FindBySqlWhere(TEntity t, string where, params object[] parameters)
    {
        return FromSqlWhere(t, where, parameters).ToArray();
    }

    public void PackSqlParameter(List<object> parameters, string parameterName, object value)
    {
        // The command exists only to create a parameter of the connection's provider type; it is
        // disposed, while the parameter stays in the list for a later call.
        using var command = dbContext.Database.GetDbConnection().CreateCommand();
        var parameter = command.CreateParameter();
        parameter.ParameterName = parameterName;
        // null becomes DBNull.Value so the parameter is sent as SQL NULL instead of being treated
        // as unset.
        parameter.Value = value ?? DBNull.Value;
        parameters.Add(parameter);
    }

    public void ExecuteNonQuery(string sql, params object[] parameters)
    {
        dbContext.Database.ExecuteSqlRaw(sql, parameters);
    }

    public object ExecuteScalar(string sql, params object[] parameters)
    {
        using var command = CreateCommand(sql, parameters);
        // The command is disposed after the scalar is read; the connection opened in CreateCommand
        // is left open.
        return command.ExecuteScalar();
    }

    public DataTable SelectDataTable(string sql, params object[] parameters)
    {
        using var command = CreateCommand(sql, parameters);
        using var reader = command.ExecuteReader();
        var table = new DataTable();
        // Load reads every row and takes column names and types from the reader, which is disposed
        // afterwards.
        table.Load(reader);
        return table;
    }

    /// <summary>
    /// A command on the context's connection, inside its current transaction when there is one.
    /// </summary>
    private DbCommand CreateCommand(string sql, object[] parameters)
    {
        // A raw command does not open the connection itself, unlike EF's own calls, so it is
        // opened here first.
        dbContext.Database.OpenConnection();
        var command = dbContext.Database.GetDbConnection().CreateCommand();
        command.CommandText = sql;
        // Enlisting in the current transaction keeps these commands inside the unit of work's
        // commit or rollback; with none it stays null.
        command.Transaction = dbContext.Database.CurrentTransaction?.GetDbTransaction();
        // AddRange takes parameter objects of the provider type, as PackSqlParameter makes; plain
        // values are not turned into parameters here.
        command.Parameters.AddRange(parameters);
        return command;
    }

    public EntityEntry<TEntity> Insert(TEntity entity)
    {
        // Marks the entity Added; nothing is written until a save.
        return Entities.Add(entity);
    }

    public void Insert(params TEntity[] entities)
    {
        Entities.AddRange(entities);
    }

    public void Insert(IEnumerable<TEntity> entities)
    {
        Entities.AddRange(entities);
    }

    public async Task<EntityEntry<TEntity>> InsertAsync(TEntity entity, CancellationToken cancellationToken = default)
    {
        // AddAsync also only stages the entity; the insert happens on the next save.
        return await Entities.AddAsync(entity, cancellationToken);
    }

    public Task InsertAsync(params TEntity[] entities)
    {
        return Entities.AddRangeAsync(entities);
    }

    public Task InsertAsync(IEnumerable<TEntity> entities, CancellationToken cancellationToken = default)
    {
        return Entities.AddRangeAsync(entities, cancellationToken);
    }

    public EntityEntry<TEntity> InsertNow(TEntity entity)
    {
        // SaveNow writes every change pending in the context, not only this entity; after it, a
        // generated key such as NoteId is set on the entity in the returned entry.
        var entry = Insert(entity);
        SaveNow();
        return entry;
    }

    public void InsertNow(params TEntity[] entities)
    {
        Insert(entities);
        SaveNow();
    }

    public void InsertNow(IEnumerable<TEntity> entities)
    {
        Insert(entities);
        SaveNow();
    }

    public async Task<EntityEntry<TEntity>> InsertNowAsync(TEntity entity, CancellationToken cancellationToken = default)
    {
        var entry = await InsertAsync(entity, cancellationToken);
        await SaveNowAsync(cancellationToken);
        return entry;
    }

    public Task InsertNowAsync(params TEntity[] entities)
    {
        // Forwards with the default token to the array overload, which sends it on to the
        // IEnumerable one.
        return InsertNowAsync(entities, default(CancellationToken));
    }

    public Task InsertNowAsync(TEntity[] entities, CancellationToken cancellationToken = default)
    {
        // The cast picks the IEnumerable overload; passing the array as is would resolve to this
        // method again and recurse.
        return InsertNowAsync((IEnumerable<TEntity>)entities, cancellationToken);
    }

    public async Task InsertNowAsync(IEnumerable<TEntity> entities, CancellationToken cancellationToken = default)
    {
        await InsertAsync(entities, cancellationToken);
        await SaveNowAsync(cancellationToken);
    }

    public int SaveNow()
    {
        // Returns the number of state entries written, e.g. 2 after two staged inserts.
        return dbContext.SaveChanges();
    }

    public Task<int> SaveNowAsync(CancellationToken cancellationToken = default)
    {
        return dbContext.SaveChangesAsync(cancellationToken);
    }

    public EntityEntry<TEntity> Update(TEntity entity)
    {
        // Update marks every property modified, so each column is written, and a detached entity
        // is attached by its key; one whose generated key is unset is marked Added instead.
        return Entities.Update(entity);
    }

    public void Update(params TEntity[] entities)
    {
        Entities.UpdateRange(entities);
    }

    public void Update(IEnumerable<TEntity> entities)
    {
        Entities.UpdateRange(entities);
    }

    public Task<EntityEntry<TEntity>> UpdateAsync(TEntity entity)
    {
        return Task.FromResult(Update(entity));
    }

    public Task UpdateAsync(params TEntity[] entities)
    {
        Update(entities);
        return Task.CompletedTask;
    }

    public Task UpdateAsync(IEnumerable<TEntity> entities)
    {
        Update(entities);
        return Task.CompletedTask;
    }

    public EntityEntry<TEntity> UpdateNow(TEntity entity)
    {
        var entry = Update(entity);
        SaveNow();
        return entry;
    }

    public void UpdateNow(params TEntity[] entities)
    {
        Update(entities);
        SaveNow();
    }

    public void UpdateNow(IEnumerable<TEntity> entities)
    {
        Update(entities);
        SaveNow();
    }

    public async Task<EntityEntry<TEntity>> UpdateNowAsync(TEntity entity, CancellationToken cancellationToken = default)
    {
        var entry = Update(entity);
        await SaveNowAsync(cancellationToken);
        return entry;
    }

    public Task UpdateNowAsync(params TEntity[] entities)
    {
        return UpdateNowAsync(entities, default(CancellationToken));
    }

    public Task UpdateNowAsync(TEntity[] entities, CancellationToken cancellationToken = default)
    {
        return UpdateNowAsync((IEnumerable<TEntity>)entities, cancellationToken);
    }

    public async Task UpdateNowAsync(IEnumerable<TEntity> entities, CancellationToken cancellationToken = default)
    {
        Update(entities);
        await SaveNowAsync(cancellationToken);
    }

    /// <summary>
    /// Attaches the entity and marks only the named properties modified.
    /// </summary>
    public EntityEntry<TEntity> UpdateInclude(TEntity entity, IEnumerable<string> propertyNames)
    {
        // Attaching as Unchanged writes no column by default, so only the flagged ones go out; an
        // entity already tracked keeps its state. Example: new Note { NoteId = 5, Body = "x" }
        // with ["Body"] saves as an update of Body alone for row 5, leaving Title untouched though
        // it is null here.
        var entry = dbContext.Entry(entity);
        if (entry.State == EntityState.Detached)
            entry.State = EntityState.Unchanged;
        foreach (var propertyName in propertyNames)
        {
            // entry.Property throws for a name the model does not map; an empty list flags
            // nothing, so the save writes no update for this entity.
            entry.Property(propertyName).IsModified = true;
        }
        return entry;
    }

    public EntityEntry<TEntity> UpdateInclude(TEntity entity, IEnumerable<Expression<Func<TEntity, object>>> propertyPredicates)
    {
        // Each selector becomes a property name through GetPropertyName, evaluated lazily as the
        // loop in UpdateInclude runs.
        return UpdateInclude(entity, propertyPredicates.Select(GetPropertyName));
    }

    public Task<EntityEntry<TEntity>> UpdateIncludeAsync(TEntity entity, string[] propertyNames)
    {
        return Task.FromResult(UpdateInclude(entity, propertyNames));
    }

    public Task<EntityEntry<TEntity>> UpdateIncludeAsync(TEntity entity, Expression<Func<TEntity, object>>[] propertyPredicates)
    {
        return Task.FromResult(UpdateInclude(entity, propertyPredicates));
    }

    public Task<EntityEntry<TEntity>> UpdateIncludeAsync(TEntity entity, IEnumerable<string> propertyNames)
    {
        return Task.FromResult(UpdateInclude(entity, propertyNames));
    }

    public Task<EntityEntry<TEntity>> UpdateIncludeAsync(TEntity entity, IEnumerable<Expression<Func<TEntity, object>>> propertyPredicates)
    {
        return Task.FromResult(UpdateInclude(entity, propertyPredicates));
    }

    public EntityEntry<TEntity> UpdateIncludeNow(TEntity entity, string[] propertyNames)
    {
        // The cast selects the IEnumerable<string> overload, which does the work, instead of this
        // one.
        return UpdateIncludeNow(entity, (IEnumerable<string>)propertyNames);
    }

    public EntityEntry<TEntity> UpdateIncludeNow(TEntity entity, Expression<Func<TEntity, object>>[] propertyPredicates)
    {
        return UpdateIncludeNow(entity, propertyPredicates.Select(GetPropertyName));
    }

    public EntityEntry<TEntity> UpdateIncludeNow(TEntity entity, IEnumerable<string> propertyNames)
    {
        var entry = UpdateInclude(entity, propertyNames);
        SaveNow();
        return entry;
    }

    public EntityEntry<TEntity> UpdateIncludeNow(TEntity entity, IEnumerable<Expression<Func<TEntity, object>>> propertyPredicates)
    {
        return UpdateIncludeNow(entity, propertyPredicates.Select(GetPropertyName));
    }

    public Task<EntityEntry<TEntity>> UpdateIncludeNowAsync(TEntity entity, string[] propertyNames, CancellationToken cancellationToken = default)
    {
        return UpdateIncludeNowAsync(entity, (IEnumerable<string>)propertyNames, cancellationToken);
    }

    public Task<EntityEntry<TEntity>> UpdateIncludeNowAsync(TEntity entity, Expression<Func<TEntity, object>>[] propertyPredicates, CancellationToken cancellationToken = default)
    {
        return UpdateIncludeNowAsync(entity, propertyPredicates.Select(GetPropertyName), cancellationToken);
    }

    public async Task<EntityEntry<TEntity>> UpdateIncludeNowAsync(TEntity entity, IEnumerable<string> propertyNames, CancellationToken cancellationToken = default)
    {
        var entry = UpdateInclude(entity, propertyNames);
        await SaveNowAsync(cancellationToken);
        return entry;
    }

    public Task<EntityEntry<TEntity>> UpdateIncludeNowAsync(TEntity entity, IEnumerable<Expression<Func<TEntity, object>>> propertyPredicates, CancellationToken cancellationToken = default)
    {
        return UpdateIncludeNowAsync(entity, propertyPredicates.Select(GetPropertyName), cancellationToken);
    }

    /// <summary>
    /// Marks the entity modified, then the named properties not modified.
    /// </summary>
    public EntityEntry<TEntity> UpdateExclude(TEntity entity, IEnumerable<string> propertyNames)
    {
        // Update first flags every property; clearing the named ones keeps their stored values.
        // Example: excluding Title, CreatedBy and CreatedDatetime writes Body and the other
        // columns but leaves those three as they are in the row.
        var entry = Update(entity);
        foreach (var propertyName in propertyNames)
        {
            entry.Property(propertyName).IsModified = false;
        }
        return entry;
    }

    public EntityEntry<TEntity> UpdateExclude(TEntity entity, IEnumerable<Expression<Func<TEntity, object>>> propertyPredicates)
    {
        return UpdateExclude(entity, propertyPredicates.Select(GetPropertyName));
    }

    public Task<EntityEntry<TEntity>> UpdateExcludeAsync(TEntity entity, string[] propertyNames)
    {
        return Task.FromResult(UpdateExclude(entity, propertyNames));
    }

    public Task<EntityEntry<TEntity>> UpdateExcludeAsync(TEntity entity, Expression<Func<TEntity, object>>[] propertyPredicates)
    {
        return Task.FromResult(UpdateExclude(entity, propertyPredicates));
    }

    public Task<EntityEntry<TEntity>> UpdateExcludeAsync(TEntity entity, IEnumerable<string> propertyNames)
    {
        return Task.FromResult(UpdateExclude(entity, propertyNames));
    }

    public Task<EntityEntry<TEntity>> UpdateExcludeAsync(TEntity entity, IEnumerable<Expression<Func<TEntity, object>>> propertyPredicates)
    {
        return Task.FromResult(UpdateExclude(entity, propertyPredicates));
    }

    public EntityEntry<TEntity> UpdateExcludeNow(TEntity entity, string[] propertyNames)
    {
        return UpdateExcludeNow(entity, (IEnumerable<string>)propertyNames);
    }

    public EntityEntry<TEntity> UpdateExcludeNow(TEntity entity, Expression<Func<TEntity, object>>[] propertyPredicates)
    {
        return UpdateExcludeNow(entity, propertyPredicates.Select(GetPropertyName));
    }

    public EntityEntry<TEntity> UpdateExcludeNow(TEntity entity, IEnumerable<string> propertyNames)
    {
        var entry = UpdateExclude(entity, propertyNames);
        SaveNow();
        return entry;
    }

    public EntityEntry<TEntity> UpdateExcludeNow(TEntity entity, IEnumerable<Expression<Func<TEntity, object>>> propertyPredicates)
    {
        return UpdateExcludeNow(entity, propertyPredicates.Select(GetPropertyName));
    }

    public Task<EntityEntry<TEntity>> UpdateExcludeNowAsync(TEntity entity, string[] propertyNames, CancellationToken cancellationToken = default)
    {
        return UpdateExcludeNowAsync(entity, (IEnumerable<string>)propertyNames, cancellationToken);
    }

    public Task<EntityEntry<TEntity>> UpdateExcludeNowAsync(TEntity entity, Expression<Func<TEntity, object>>[] propertyPredicates, CancellationToken cancellationToken = default)
    {
        return UpdateExcludeNowAsync(entity, propertyPredicates.Select(GetPropertyName), cancellationToken);
    }

    public async Task<EntityEntry<TEntity>> UpdateExcludeNowAsync(TEntity entity, IEnumerable<string> propertyNames, CancellationToken cancellationToken = default)
    {
        var entry = UpdateExclude(entity, propertyNames);
        await SaveNowAsync(cancellationToken);
        return entry;
    }

    public Task<EntityEntry<TEntity>> UpdateExcludeNowAsync(TEntity entity, IEnumerable<Expression<Func<TEntity, object>>> propertyPredicates, CancellationToken cancellationToken = default)
    {
        return UpdateExcludeNowAsync(entity, propertyPredicates.Select(GetPropertyName), cancellationToken);
    }

    public EntityEntry<TEntity> Delete(TEntity entity)
    {
        // A detached entity with only its key set is attached and marked Deleted, so DeleteNow(new
        // Note { NoteId = id }) removes the row; a tracked Added entity is just detached.
        return Entities.Remove(entity);
    }

    public void Delete(params TEntity[] entities)
    {
        Entities.RemoveRange(entities);
    }

    public void Delete(IEnumerable<TEntity> entities)
    {
        Entities.RemoveRange(entities);
    }

    public Task<EntityEntry<TEntity>> DeleteAsync(TEntity entity)
    {
        return Task.FromResult(Delete(entity));
    }

    public Task DeleteAsync(params TEntity[] entities)
    {
        Delete(entities);
        return Task.CompletedTask;
    }

    public Task DeleteAsync(IEnumerable<TEntity> entities)
    {
        Delete(entities);
        return Task.CompletedTask;
    }

    public EntityEntry<TEntity> DeleteNow(TEntity entity)
    {
        var entry = Delete(entity);
        SaveNow();
        return entry;
    }

    public void DeleteNow(params TEntity[] entities)
    {
        Delete(entities);
        SaveNow();
    }

    public void DeleteNow(IEnumerable<TEntity> entities)
    {
        Delete(entities);
        SaveNow();
    }

    public async Task<EntityEntry<TEntity>> DeleteNowAsync(TEntity entity, CancellationToken cancellationToken = default)
    {
        var entry = Delete(entity);
        await SaveNowAsync(cancellationToken);
        return entry;
    }

    public Task DeleteNowAsync(params TEntity[] entities)
    {
        return DeleteNowAsync(entities, default(CancellationToken));
    }

    public Task DeleteNowAsync(TEntity[] entities, CancellationToken cancellationToken = default)
    {
        return DeleteNowAsync((IEnumerable<TEntity>)entities, cancellationToken);
    }

    public async Task DeleteNowAsync(IEnumerable<TEntity> entities, CancellationToken cancellationToken = default)
    {
        Delete(entities);
        await SaveNowAsync(cancellationToken);
    }

    /// <summary>
    /// The property named by x => x.Name, also when a value type is boxed to object.
    /// </summary>
    private static string GetPropertyName(Expression<Func<TEntity, object>> propertyPredicate)
    {
        // A selector like x => x.NoteId on an int boxes to object, so the body is a Convert
        // UnaryExpression around the member; x => x.Body is the member access itself.
        var body = propertyPredicate.Body is UnaryExpression unary ? unary.Operand : propertyPredicate.Body;
        // Anything other than a member access fails this cast; for a chain such as x =>
        // x.Title.Length only the last name, Length, comes back.
        return ((MemberExpression)body).Member.Name;
    }
}
