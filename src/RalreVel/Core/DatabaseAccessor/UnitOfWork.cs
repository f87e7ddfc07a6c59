/*
 * Shares one ADO.NET transaction across the master DbContext and any contexts added later. The
 * transaction is opened on the master context's connection. BeginOrUseTransaction starts it if
 * needed and enlists every context. Commit commits once, and Rollback undoes the work and detaches
 * all tracked entities. HasCommitted records whether the current transaction has been completed,
 * and Dispose releases the transaction and every registered context.
 */
using RalreVel.Core.DatabaseAccessor.Entity;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace RalreVel.Core.DatabaseAccessor;

public class UnitOfWork : IUnitOfWork, IDisposable
{
    private DbTransaction? _transaction;
    private DbConnection _connection;
    private DbContext _dbContext;
    private readonly List<DbContext> _dbContexts = new();

    public UnitOfWork([FromKeyedServices(MasterDbContext.MASTER_DB_CONTEXT)] DbContext context)
    {
        _dbContext = context;
        _dbContexts.Add(_dbContext);
        // Only this connection opens and owns the transaction, so added contexts must be able to
        // enlist in it.
        _connection = _dbContext.Database.GetDbConnection();
    }

    public bool HasCommitted { get; private set; }

    

    public void AddDbContext(DbContext dbContext)
    {
        _dbContexts.Add(dbContext);
    }

    public DbContext GetDbContext()
    {
        return _dbContext;
    }

    public virtual void BeginOrUseTransaction()
    {
        if (_dbContexts.Count == 0)
            return;
        // A new transaction is started when none exists or when the existing one no longer reports
        // a connection.
        if (_transaction?.Connection is null)
        {
            if (_connection.State != System.Data.ConnectionState.Open)
                _connection.Open();
            _transaction = _connection.BeginTransaction();
        }

        foreach (var context in _dbContexts)
        {
            // A context that already uses this transaction is not enlisted again.
            if (context.Database.CurrentTransaction?.GetDbTransaction() == _transaction)
                continue;

            context.Database.UseTransaction(_transaction);
        }

        HasCommitted = false;
    }

    public virtual async Task BeginOrUseTransactionAsync(CancellationToken cancellationToken = default)
    {
        if (_dbContexts.Count == 0)
            return;
        if (_transaction?.Connection is null)
        {
            if (_connection.State != System.Data.ConnectionState.Open)
                await _connection.OpenAsync(cancellationToken);
            _transaction = _connection.BeginTransaction();
        }

        foreach (var context in _dbContexts)
        {
            if (context.Database.CurrentTransaction?.GetDbTransaction() == _transaction)
                continue;

            context.Database.UseTransaction(_transaction);
        }

        HasCommitted = false;
    }

    public virtual void Commit()
    {
        // The guard makes repeat calls, or a call after Rollback, do nothing.
        if (!HasCommitted && _dbContexts.Count != 0 && _transaction != null)
        {
            _transaction.Commit();
            foreach (var context in _dbContexts)
            {
                context.Database.CurrentTransaction!.Dispose();
            }

            HasCommitted = true;
        }
    }

    /// <summary>
    /// Rollback detaches every tracked entity, so the contexts do not keep unsaved changes. It also
    /// sets HasCommitted, so a later Commit does nothing.
    /// </summary>
    public virtual void Rollback()
    {
        if (_transaction?.Connection is not null)
        {
            _transaction.Rollback();
        }

        foreach (var context in _dbContexts)
        {
            CleanChanges(context);
            if (context.Database.CurrentTransaction != null)
            {
                context.Database.CurrentTransaction.Dispose();
            }

        }

        HasCommitted = true;
    }


    private static void CleanChanges(DbContext context)
    {
        var entries = context.ChangeTracker.Entries().ToArray();
        foreach (var entry in entries)
        {
            entry.State = EntityState.Detached;
        }
    }

    /// <summary>
    /// The master context and every added context are disposed here along with the transaction.
    /// </summary>
    public void Dispose()
    {
        _transaction?.Dispose();
        foreach (var context in _dbContexts)
        {
            context.Dispose();
        }
    }
}
