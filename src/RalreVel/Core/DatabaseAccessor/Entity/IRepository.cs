/*
 * Declares data access for one entity class over an Entity Framework Core DbSet. Two styles sit
 * side by side: tracked operations that hand back EntityEntry objects, and raw SQL helpers that
 * return queryables, arrays, scalars or a DataTable. A settable IUnitOfWork, the DbContext and an
 * IServiceProvider are exposed with it, along with two calls that switch between a master and a
 * secondary database. Inserts, updates and deletes come in plain and "Now" pairs, each with sync
 * and async forms, next to SaveNow.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;

namespace RalreVel.Core.DatabaseAccessor.Entity
{
    /// <summary>
    /// TEntity must be a reference type because DbSet&lt;TEntity&gt; requires it.
    /// </summary>
    public interface IRepository<TEntity> where TEntity : class
    {
        DbSet<TEntity> Entities { get; }

        /// <summary>
        /// A second query surface next to Entities; as an IQueryable it offers no Add, Update or
        /// Remove, so writes must go through Entities or the methods below.
        /// </summary>
        IQueryable<TEntity> DetachedEntities { get; }

        IServiceProvider ServiceProvider { get; }
        /// <summary>
        /// Settable, so the unit of work a repository joins can be swapped after construction.
        /// </summary>
        IUnitOfWork UnitOfWork { get; set; }
        DbContext GetDbContext();
        /// <summary>
        /// K is unconstrained, so any type can be requested and nothing at compile time ties it to
        /// a repository.
        /// </summary>
        K GetRepository<K>();

        /// <summary>
        /// Both switch calls take and return nothing, so their effect can only be on the
        /// repository's own state, seen by later calls.
        /// </summary>
        void ChangeMasterDatabase();
        void ChangeSecondaryDatabase();

        /// <summary>
        /// Returns IQueryable, so LINQ operators can still be composed onto the SQL before it runs.
        /// </summary>
        IQueryable<TEntity> FromSql(string sql, params object[] parameters);
        /// <summary>
        /// Takes an entity instance next to a where fragment and its parameters, unlike FromSql,
        /// which takes a full statement.
        /// </summary>
        IQueryable<TEntity> FromSqlWhere(TEntity t, string where, params object[] parameters);

        /// <summary>
        /// Array results are already materialized, so no further query composition is possible,
        /// unlike FromSql.
        /// </summary>
        TEntity[] FindBySql(string sql, params object[] parameters);
        TEntity[] FindBySqlWhere(TEntity t, string where, params object[] parameters);

        /// <summary>
        /// Adds to a caller-owned List, which is why it takes List rather than an array; the filled
        /// list can then be passed as the params object[] of the SQL methods here.
        /// </summary>
        void PackSqlParameter(List<object> parameters, string parameterName, object value);
        /// <summary>
        /// Void, so no affected-row count reaches the caller.
        /// </summary>
        void ExecuteNonQuery(string sql, params object[] parameters);

        /// <summary>
        /// The single value comes back as object, and the caller must cast it.
        /// </summary>
        object ExecuteScalar(string sql, params object[] parameters);

        /// <summary>
        /// For results with no entity shape, as an untyped DataTable.
        /// </summary>
        DataTable SelectDataTable(string sql, params object[] parameters);

        /// <summary>
        /// Only the single-entity form returns its EntityEntry; the params and IEnumerable forms
        /// return nothing.
        /// </summary>
        EntityEntry<TEntity> Insert(TEntity entity);
        void Insert(params TEntity[] entities);
        void Insert(IEnumerable<TEntity> entities);
        Task<EntityEntry<TEntity>> InsertAsync(TEntity entity, CancellationToken cancellationToken = default(CancellationToken));
        /// <summary>
        /// No CancellationToken here because C# requires a params parameter to come last.
        /// </summary>
        Task InsertAsync(params TEntity[] entities);
        Task InsertAsync(IEnumerable<TEntity> entities, CancellationToken cancellationToken = default(CancellationToken));

        EntityEntry<TEntity> InsertNow(TEntity entity);
        void InsertNow(params TEntity[] entities);
        void InsertNow(IEnumerable<TEntity> entities);
        Task<EntityEntry<TEntity>> InsertNowAsync(TEntity entity, CancellationToken cancellationToken = default(CancellationToken));
        Task InsertNowAsync(params TEntity[] entities);
        /// <summary>
        /// Passing an array with no token binds to the params overload above, since C# prefers the
        /// candidate that needs no default argument; this one is chosen only when a token is given.
        /// </summary>
        Task InsertNowAsync(TEntity[] entities, CancellationToken cancellationToken = default(CancellationToken));
        Task InsertNowAsync(IEnumerable<TEntity> entities, CancellationToken cancellationToken = default(CancellationToken));

        int SaveNow();
        /// <summary>
        /// Async counterpart of SaveNow, with the same int result plus cancellation.
        /// </summary>
        Task<int> SaveNowAsync(CancellationToken cancellationToken = default(CancellationToken));


        EntityEntry<TEntity> Update(TEntity entity);
        void Update(params TEntity[] entities);
        void Update(IEnumerable<TEntity> entities);
        /// <summary>
        /// Unlike UpdateNowAsync, no Update or Delete async overload takes a CancellationToken.
        /// </summary>
        Task<EntityEntry<TEntity>> UpdateAsync(TEntity entity);
        Task UpdateAsync(params TEntity[] entities);
        Task UpdateAsync(IEnumerable<TEntity> entities);

        EntityEntry<TEntity> UpdateNow(TEntity entity);
        void UpdateNow(params TEntity[] entities);
        void UpdateNow(IEnumerable<TEntity> entities);
        Task<EntityEntry<TEntity>> UpdateNowAsync(TEntity entity, CancellationToken cancellationToken = default(CancellationToken));
        Task UpdateNowAsync(params TEntity[] entities);
        Task UpdateNowAsync(TEntity[] entities, CancellationToken cancellationToken = default(CancellationToken));
        Task UpdateNowAsync(IEnumerable<TEntity> entities, CancellationToken cancellationToken = default(CancellationToken));

        /// <summary>
        /// Limits the update to listed properties, named either as strings or as selectors such as
        /// x =&gt; x.Name.
        /// </summary>
        EntityEntry<TEntity> UpdateInclude(TEntity entity, IEnumerable<string> propertyNames);
        EntityEntry<TEntity> UpdateInclude(TEntity entity, IEnumerable<Expression<Func<TEntity, object>>> propertyPredicates);
        /// <summary>
        /// Array and IEnumerable overloads coexist so callers can pass either without converting.
        /// </summary>
        Task<EntityEntry<TEntity>> UpdateIncludeAsync(TEntity entity, string[] propertyNames);
        Task<EntityEntry<TEntity>> UpdateIncludeAsync(TEntity entity, Expression<Func<TEntity, object>>[] propertyPredicates);
        Task<EntityEntry<TEntity>> UpdateIncludeAsync(TEntity entity, IEnumerable<string> propertyNames);
        Task<EntityEntry<TEntity>> UpdateIncludeAsync(TEntity entity, IEnumerable<Expression<Func<TEntity, object>>> propertyPredicates);

        EntityEntry<TEntity> UpdateIncludeNow(TEntity entity, string[] propertyNames);
        EntityEntry<TEntity> UpdateIncludeNow(TEntity entity, Expression<Func<TEntity, object>>[] propertyPredicates);
        EntityEntry<TEntity> UpdateIncludeNow(TEntity entity, IEnumerable<string> propertyNames);
        EntityEntry<TEntity> UpdateIncludeNow(TEntity entity, IEnumerable<Expression<Func<TEntity, object>>> propertyPredicates);
        Task<EntityEntry<TEntity>> UpdateIncludeNowAsync(TEntity entity, string[] propertyNames, CancellationToken cancellationToken = default(CancellationToken));
        Task<EntityEntry<TEntity>> UpdateIncludeNowAsync(TEntity entity, Expression<Func<TEntity, object>>[] propertyPredicates, CancellationToken cancellationToken = default(CancellationToken));
        Task<EntityEntry<TEntity>> UpdateIncludeNowAsync(TEntity entity, IEnumerable<string> propertyNames, CancellationToken cancellationToken = default(CancellationToken));
        Task<EntityEntry<TEntity>> UpdateIncludeNowAsync(TEntity entity, IEnumerable<Expression<Func<TEntity, object>>> propertyPredicates, CancellationToken cancellationToken = default(CancellationToken));

        /// <summary>
        /// Inverse of UpdateInclude: the listed properties are the ones left out.
        /// </summary>
        EntityEntry<TEntity> UpdateExclude(TEntity entity, IEnumerable<string> propertyNames);
        EntityEntry<TEntity> UpdateExclude(TEntity entity, IEnumerable<Expression<Func<TEntity, object>>> propertyPredicates);
        Task<EntityEntry<TEntity>> UpdateExcludeAsync(TEntity entity, string[] propertyNames);
        Task<EntityEntry<TEntity>> UpdateExcludeAsync(TEntity entity, Expression<Func<TEntity, object>>[] propertyPredicates);
        Task<EntityEntry<TEntity>> UpdateExcludeAsync(TEntity entity, IEnumerable<string> propertyNames);
        Task<EntityEntry<TEntity>> UpdateExcludeAsync(TEntity entity, IEnumerable<Expression<Func<TEntity, object>>> propertyPredicates);
        EntityEntry<TEntity> UpdateExcludeNow(TEntity entity, string[] propertyNames);
        EntityEntry<TEntity> UpdateExcludeNow(TEntity entity, Expression<Func<TEntity, object>>[] propertyPredicates);
        EntityEntry<TEntity> UpdateExcludeNow(TEntity entity, IEnumerable<string> propertyNames);
        EntityEntry<TEntity> UpdateExcludeNow(TEntity entity, IEnumerable<Expression<Func<TEntity, object>>> propertyPredicates);
        Task<EntityEntry<TEntity>> UpdateExcludeNowAsync(TEntity entity, string[] propertyNames, CancellationToken cancellationToken = default(CancellationToken));
        Task<EntityEntry<TEntity>> UpdateExcludeNowAsync(TEntity entity, Expression<Func<TEntity, object>>[] propertyPredicates, CancellationToken cancellationToken = default(CancellationToken));
        Task<EntityEntry<TEntity>> UpdateExcludeNowAsync(TEntity entity, IEnumerable<string> propertyNames, CancellationToken cancellationToken = default(CancellationToken));
        Task<EntityEntry<TEntity>> UpdateExcludeNowAsync(TEntity entity, IEnumerable<Expression<Func<TEntity, object>>> propertyPredicates, CancellationToken cancellationToken = default(CancellationToken));

        /// <summary>
        /// Single-entity Delete returns its EntityEntry; the collection forms do not.
        /// </summary>
        EntityEntry<TEntity> Delete(TEntity entity);
        void Delete(params TEntity[] entities);
        void Delete(IEnumerable<TEntity> entities);
        Task<EntityEntry<TEntity>> DeleteAsync(TEntity entity);
        Task DeleteAsync(params TEntity[] entities);
        Task DeleteAsync(IEnumerable<TEntity> entities);

        EntityEntry<TEntity> DeleteNow(TEntity entity);
        void DeleteNow(params TEntity[] entities);
        void DeleteNow(IEnumerable<TEntity> entities);
        Task<EntityEntry<TEntity>> DeleteNowAsync(TEntity entity, CancellationToken cancellationToken = default(CancellationToken));
        Task DeleteNowAsync(params TEntity[] entities);
        /// <summary>
        /// As with InsertNowAsync, an array alone binds to the params overload; this one needs an
        /// explicit token.
        /// </summary>
        Task DeleteNowAsync(TEntity[] entities, CancellationToken cancellationToken = default(CancellationToken));
        Task DeleteNowAsync(IEnumerable<TEntity> entities, CancellationToken cancellationToken = default(CancellationToken));
    }
}
