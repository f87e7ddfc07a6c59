/*
 * Declares a disposable unit of work that collects DbContexts, begins or reuses a transaction,
 * ends with Commit or Rollback, and reports HasCommitted.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace RalreVel.Core.DatabaseAccessor.Entity
{
    public interface IUnitOfWork : IDisposable
    {
        bool HasCommitted { get; }

        void AddDbContext(DbContext dbContext);
        DbContext GetDbContext();

        void BeginOrUseTransaction();
        Task BeginOrUseTransactionAsync(CancellationToken cancellationToken = default(CancellationToken));
        void Commit();
        void Rollback();

    }
}
