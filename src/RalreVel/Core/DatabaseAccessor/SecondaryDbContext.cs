/*
 * Runs the secondary EF Core context, which audits every save before it reaches the database.
 * Before each save, SavingChangesEvent stamps the creator, updater and timestamp columns on added
 * and modified rows. It then writes one SQL-like log line per added, modified or deleted row to a
 * FileLog. Any save failure is rethrown as a ValidatedException. The model comes from each
 * injected ISecondaryRegistEntityType, applied in OnModelCreating.
 */
using RalreVel.Core.DependencyInjection.EFCore;

using RalreVel.Core;
using RalreVel.Core.DependencyInjection;
using RalreVel.Core.Extensions;
using RalreVel.Core.Service;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Linq;

using RalreVel.Core.Policy;

namespace RalreVel.Core.DatabaseAccessor;

public class SecondaryDbContext : DbContext
{
    public const string SECONDARY_DB_CONTEXT = "SecondaryDbContext";
    /// <summary>
    /// When true, SavingChangesEvent returns at once, so no columns are stamped and no log lines
    /// are written.
    /// </summary>
    public bool SkipAudit { get; set; } = false;


    /// <summary>
    /// Each manager registers its entities on the ModelBuilder in OnModelCreating, in enumeration
    /// order.
    /// </summary>
    public IEnumerable<ISecondaryRegistEntityType<ModelBuilder>> _entityManagers;
    readonly IServiceProvider? _serviceProvider; 
    private readonly IHttpContextAccessor httpContextAccessor;
    FileLog? fileLog;

    public SecondaryDbContext(
        DbContextOptions<SecondaryDbContext> options, 
        IEnumerable<ISecondaryRegistEntityType<ModelBuilder>> entityManagers,
        IServiceProvider serviceProvider,
        IHttpContextAccessor httpContextAccessor)
      : base(options)
    {
        _entityManagers = entityManagers;
        _serviceProvider = serviceProvider;
        this.httpContextAccessor = httpContextAccessor;
        // The constructor resolves IConfiguration through GetRequiredService, so it throws if
        // IConfiguration is not registered.
        fileLog = new FileLog(serviceProvider.GetRequiredService<IConfiguration>());

    }

    public override int SaveChanges(bool acceptAllChangesOnSuccess)
    {
        try
        {
            // Stamping happens before base.SaveChanges, so the stamped values are part of the same
            // save.
            SavingChangesEvent();
            return base.SaveChanges(acceptAllChangesOnSuccess);
        }
        catch (Exception ex)
        {
            // A failure whose message contains this concurrency text becomes the policy's
            // data-has-been-modified message. Every other failure is rewrapped with the inner
            // exception's message when there is one, otherwise with its own message.
            if (ex.Message.Contains("data may have been modified or deleted since entities were loaded."))
            {
                throw new ValidatedException(CoreMessagePolicy.GetInstance(_serviceProvider).ComposeMessage(CoreMessagePolicy.THE_DATA_HAS_BEEN_MODIFIED));
            }
            throw new ValidatedException(ex.InnerException?.Message ?? ex.Message);
        }
    }

    /// <summary>
    /// The async save audits and maps its errors as SaveChanges does.
    /// </summary>
    public override async Task<int> SaveChangesAsync(bool acceptAllChangesOnSuccess, CancellationToken cancellationToken = default)
    {
        try
        {
            SavingChangesEvent();
            return await base.SaveChangesAsync(acceptAllChangesOnSuccess, cancellationToken);
        }
        catch (Exception ex)
        {
            if (ex.Message.Contains("data may have been modified or deleted since entities were loaded."))
            {
                throw new ValidatedException(CoreMessagePolicy.GetInstance(_serviceProvider).ComposeMessage(CoreMessagePolicy.THE_DATA_HAS_BEEN_MODIFIED));
            }
            throw new ValidatedException(ex.InnerException?.Message ?? ex.Message);
        }
    }



    public void SavingChangesEvent()
    {
        if (SkipAudit)
            return;
        // The entries are materialised with ToList, so the list stays fixed while stamping changes
        // current values.
        var entries = this.ChangeTracker.Entries().Where(u => u.State == EntityState.Modified || u.State == EntityState.Added || u.State == EntityState.Deleted).ToList();

        if (entries == null || entries.Count < 1) return;
        var now = DateTime.Now;
        // The user id comes first from Identity.Name, then from the "UserId" claim if the user is
        // authenticated. Without an HttpContext or an authenticated user it stays an empty string.
        var userId = httpContextAccessor.HttpContext?.User?.Identity?.Name; 
        if (string.IsNullOrEmpty(userId))
        { 
            userId = string.Empty;
            var user = httpContextAccessor.HttpContext?.User;
            if (user?.Identity?.IsAuthenticated == true)
            {
                userId = user.FindFirst("UserId")?.Value ?? string.Empty;
            }
        }

        foreach (var entity in entries)
        {
            // Deleted entries are skipped here, but they are still logged in the second loop.
            if (entity.State != EntityState.Added && entity.State != EntityState.Modified)
                continue;

            var properties = entity.OriginalValues.Properties;
            var currentValues = entity.CurrentValues;

            foreach (var property in properties)
            {

                var propertyName = property.Name;


                // CreatedBy and CreatedDatetime are set only on insert. UpdatedBy and
                // UpdatedDatetime are set on both insert and update, so a new row gets all four
                // stamps.
                if (propertyName == "CreatedBy" && entity.State == EntityState.Added)
                {
                    currentValues![propertyName] = userId;
                }
                else if (propertyName == "CreatedDatetime" && entity.State == EntityState.Added)
                {
                    // Each assignment reads the clock again, so these may differ slightly from
                    // each other and from the time used in the log line.
                    currentValues![propertyName] = DateTime.Now;
                }
                else if (propertyName == "UpdatedBy")
                {
                    currentValues![propertyName] = userId;
                }
                else if (propertyName == "UpdatedDatetime")
                {
                    currentValues![propertyName] = DateTime.Now;
                }


            }

        }

        // The logging runs after stamping, so INSERT and UPDATE lines show the stamped values.
        foreach (var entry in entries)
        {
            var tableName = entry.Metadata.GetTableName() ?? entry.Entity.GetType().Name;
            var action = entry.State;

            var keyProperties = entry.Properties.Where(p => p.Metadata.IsPrimaryKey()).ToList();
            // Each key part becomes column = 'value', with single quotes doubled, and composite
            // keys are joined with AND. For example, Id O'Neil gives Id = 'O''Neil'.
            var keyValues = keyProperties.Select(p => $"{p.Metadata.GetColumnName() ?? p.Metadata.Name} = '{p.CurrentValue?.ToString()?.Replace("'", "''")}'");
            var keyCondition = string.Join(" AND ", keyValues);

            string logLine = "";

            if (action == EntityState.Modified)
            {
                // The UPDATE line lists only properties flagged as modified, which includes the
                // stamped UpdatedBy and UpdatedDatetime.
                var modifiedPropsStr = entry.Properties
                    .Where(p => p.IsModified)
                    .Select(p => $"{p.Metadata.GetColumnName() ?? p.Metadata.Name} = '{p.CurrentValue?.ToString()?.Replace("'", "''")}'");
                var modifiedPropsJoinStr = string.Join(", ", modifiedPropsStr);

                logLine = $"[{userId}][{now.ToString("yyyy-MM-dd HH:mm:ss")}]UPDATE {tableName} SET {modifiedPropsJoinStr} WHERE {keyCondition}";
            }
            else if (action == EntityState.Added)
            {
                // The INSERT line lists every property of the entry by column name, with null
                // values written as ''.
                var columnProperties = entry.Properties.ToDictionary(
                    p => p.Metadata.GetColumnName() ?? p.Metadata.Name,
                    p => p.CurrentValue
                );

                var columns = string.Join(", ", columnProperties.Keys);
                var values = string.Join(", ", columnProperties.Values.Select(v => $"'{v?.ToString()?.Replace("'", "''")}'"));

                logLine = $"[{userId}][{now.ToString("yyyy-MM-dd HH:mm:ss")}]INSERT INTO {tableName} ({columns}) VALUES ({values})";
            }
            else if (action == EntityState.Deleted)
            {
                logLine = $"[{userId}][{now.ToString("yyyy-MM-dd HH:mm:ss")}]DELETE FROM {tableName} WHERE {keyCondition}";
            }
            // Every entry in the list produces a line, because each one is Added, Modified or
            // Deleted.
            fileLog?.WriteToFile(logLine);

        }
    }


    /// <summary>
    /// OnModelCreating
    /// </summary>
    /// <param name="builder"></param>
    protected override void OnModelCreating(ModelBuilder builder)
    {
        foreach (var entityManager in _entityManagers)
        {
            entityManager.RegistEntity(builder);
        }

        // The managers' registrations run before base.OnModelCreating.
        base.OnModelCreating(builder);
    }



    /// <summary>
    /// The prefix match ignores case, and the token is whatever follows the prefix. For example,
    /// "bearer abc" gives "abc", while "Bearer " with nothing after it gives null.
    /// </summary>
    public string? GetJwtBearerToken(HttpContext? httpContext, string headerKey = "Authorization", string tokenPrefix = "Bearer ")
    {
        if (httpContext == null)
            return null;

        var authorization = httpContext.Request.Headers[headerKey].ToString();
        if (string.IsNullOrWhiteSpace(authorization))
            return null;

        return authorization.StartsWith(tokenPrefix, StringComparison.CurrentCultureIgnoreCase) && authorization.Length > tokenPrefix.Length
           ? authorization[tokenPrefix.Length..]
           : null;
    }
}
