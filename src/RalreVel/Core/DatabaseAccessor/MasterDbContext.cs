/*
 * EF Core context for the master database, whose model is built by the injected
 * IMasterRegistEntityType registrars. Before each sync or async save, unless SkipAudit is set, it
 * stamps CreatedBy and CreatedDatetime on added rows and UpdatedBy and UpdatedDatetime on added or
 * modified rows. It then writes one SQL-shaped text line to FileLog for each added, modified or
 * deleted entry. The user comes from the authenticated identity name, or else from validating the
 * bearer token with the registered JwtBearer parameters. Save failures are rethrown as
 * ValidatedException.
 */
using RalreVel.Core.DependencyInjection.EFCore;
using RalreVel.Core.Policy;
using RalreVel.Core.Service;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.JsonWebTokens;

namespace RalreVel.Core.DatabaseAccessor;

public class MasterDbContext : DbContext
{
    public const string MASTER_DB_CONTEXT = "MasterDbContext";
    /// <summary>
    /// OnModelCreating runs each of these registrars, so an entity type is part of this model only
    /// if one of them adds it.
    /// </summary>
    public IEnumerable<IMasterRegistEntityType<ModelBuilder>> _entityManagers;
    private readonly IServiceProvider _serviceProvider;
    /// <summary>
    /// When true, SavingChangesEvent returns at once, so no audit columns are filled and nothing is
    /// logged.
    /// </summary>
    public bool SkipAudit { get; set; } = false;
    private readonly IConfiguration configuration;
    private readonly IHttpContextAccessor httpContextAccessor;
    private readonly FileLog fileLog;

    public MasterDbContext(DbContextOptions<MasterDbContext> options, IEnumerable<IMasterRegistEntityType<ModelBuilder>> entityManagers, IServiceProvider serviceProvider, IConfiguration configuration, IHttpContextAccessor httpContextAccessor) : base(options)
    {
        _entityManagers = entityManagers;
        _serviceProvider = serviceProvider;
        this.configuration = configuration;
        this.httpContextAccessor = httpContextAccessor;
        fileLog = new FileLog(configuration);
    }

    /// <summary>
    /// Every exception, including one thrown while auditing, ends up as a ValidatedException. A
    /// message containing EF's concurrency wording becomes the THE_DATA_HAS_BEEN_MODIFIED text.
    /// Anything else keeps the inner exception's message when there is one.
    /// </summary>
    public override int SaveChanges(bool acceptAllChangesOnSuccess)
    {
        try
        {
            SavingChangesEvent();
            return base.SaveChanges(acceptAllChangesOnSuccess);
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

    /// <summary>
    /// 行為審計
    /// </summary>
    public void SavingChangesEvent()
    {
        if (SkipAudit)
            return;

        // Only pending inserts, updates and deletes are handled. Unchanged and detached entries
        // are neither stamped nor logged, and when there are none the method returns before
        // touching the HTTP context.
        var entries = ChangeTracker.Entries()
            .Where(u => u.State == EntityState.Added || u.State == EntityState.Modified || u.State == EntityState.Deleted)
            .ToList();

        if (entries == null || entries.Count < 1)
            return;

        //取资料异动人员
        string userId = httpContextAccessor.HttpContext?.User?.Identity?.Name;

        // One timestamp prefixes every log line of this save, while each stamped column takes its
        // own DateTime.Now.
        var date = DateTime.Now;
        // AuthorizationPack sets NameClaimType to UserId, so the identity name is that claim. When
        // it is missing, as on an unauthenticated request, the token is validated directly.
        if (string.IsNullOrEmpty(userId))
        {
            userId = GetUserIdFromToken(httpContextAccessor.HttpContext);
        }

        foreach (var entity in entries)
        {
            // Deleted entries are logged but never stamped.
            if (entity.State != EntityState.Added && entity.State != EntityState.Modified)
                continue;

            IReadOnlyList<IProperty> originalProps = entity.OriginalValues.Properties;
            PropertyValues curProps = entity.CurrentValues;
            foreach (var prop in originalProps)
            {
                string propName = prop.Name;
                // A property is stamped only if the entity has it. Created fields are written only
                // on insert, so an update keeps their first values; Updated fields are written on
                // both insert and update.
                if (propName == "CreatedBy" && entity.State == EntityState.Added)
                {
                    curProps[propName] = userId;
                }
                else if (propName == "CreatedDatetime" && entity.State == EntityState.Added)
                {
                    curProps[propName] = DateTime.Now;
                }
                else if (propName == "UpdatedBy")
                {
                    curProps[propName] = userId;
                }
                else if (propName == "UpdatedDatetime")
                {
                    curProps[propName] = DateTime.Now;
                }
                else
                {
                    continue;
                }
            }
        }

        // This loop runs after stamping, so an inserted row is logged with the audit columns just
        // set.
        foreach (var entity in entries)
        {
            var tableName = entity.Metadata.GetTableName() ?? entity.Entity.GetType().Name;
            var state = entity.State;

            // The key list is built lazily and joined below. A composite key gives, for example,
            // OrderId = '7' AND LineNo = '2'. A single quote inside a value is doubled, so O'Neil
            // is written as 'O''Neil'.
            var keyValues = entity.Properties.Where(p => p.Metadata.IsPrimaryKey())
                                             .Select(p => $"{p.Metadata.GetColumnName() ?? p.Metadata.Name} = '{p.CurrentValue?.ToString()?.Replace("'", "''")}'");

            var keyValuesString = string.Join(" AND ", keyValues);
            string sql = "";
            if (state == EntityState.Modified)
            {
                // Only properties flagged as modified appear in the SET list, and every value,
                // numbers included, is written quoted as text.
                var setValues = entity.Properties
                    .Where(p => p.IsModified)
                    .Select(p => $"{p.Metadata.GetColumnName() ?? p.Metadata.Name} = '{p.CurrentValue?.ToString()?.Replace("'", "''")}'");

                string setValuesString = string.Join(", ", setValues);

                sql = $"[{userId}][{date.ToString("yyyy-MM-dd HH:mm:ss")}]UPDATE {tableName} SET {setValuesString} WHERE {keyValuesString}";
            }
            else if (state == EntityState.Added)
            {
                var insertValues = entity.Properties.ToDictionary(p => p.Metadata.GetColumnName() ?? p.Metadata.Name, p => p.CurrentValue);

                var insertKeys = string.Join(", ", insertValues.Keys);
                var insertValuesString = string.Join(", ", insertValues.Values.Select(v => $"'{v?.ToString()?.Replace("'", "''")}'"));

                sql = $"[{userId}][{date.ToString("yyyy-MM-dd HH:mm:ss")}]INSERT INTO {tableName} ({insertKeys}) VALUES ({insertValuesString})";
            }
            else if (state == EntityState.Deleted)
            {
                sql = $"[{userId}][{date.ToString("yyyy-MM-dd HH:mm:ss")}]DELETE FROM {tableName} WHERE {keyValuesString}";
            }

            fileLog.WriteToFile(sql);
        }

    }


    protected override void OnModelCreating(ModelBuilder builder)
    {
        //先執行 RegistEntity 注冊所有entity類型
        foreach (var manager in _entityManagers)
        {
            // Each registrar gets the same ModelBuilder. RegistEntityHelper skips types already in
            // the model, so two registrars that name one type do not add it twice.
            manager.RegistEntity(builder);
        }

        base.OnModelCreating(builder);
    }


    /// <summary>
    /// Returns the header value after the prefix, matched without regard to case. "Bearer abc" or
    /// "bearer abc" gives abc, while a missing header, another scheme or the bare "Bearer " gives
    /// null.
    /// </summary>
    public string GetJwtBearerToken(HttpContext httpContext, string headerKey = "Authorization", string tokenPrefix = "Bearer ")
    {
        if (httpContext == null)
            return null;

        var requestString = httpContext.Request.Headers[headerKey].ToString();
        if (string.IsNullOrWhiteSpace(requestString))
            return null;

        var prefixLength = tokenPrefix.Length;

        return requestString.StartsWith(tokenPrefix, true, null) && requestString.Length > prefixLength
            ? requestString.Substring(prefixLength, requestString.Length - prefixLength)
            : null;
    }

    /// <summary>
    /// Returns an empty string when there is no token, no JwtBearer options under the default
    /// scheme, a failed validation, or any exception. Because it validates with the parameters set
    /// in AuthorizationPack, only a token the API itself accepts yields a user id. The call blocks
    /// on ValidateTokenAsync because auditing runs synchronously.
    /// </summary>
    public string GetUserIdFromToken(HttpContext httpContext)
    {
        var tokenString = GetJwtBearerToken(httpContextAccessor.HttpContext);
        if (!string.IsNullOrEmpty(tokenString))
        {
            try
            {
                var validationParameters = _serviceProvider.GetService<IOptionsMonitor<JwtBearerOptions>>()
                    ?.Get(JwtBearerDefaults.AuthenticationScheme)
                    ?.TokenValidationParameters;
                if (validationParameters == null)
                    return string.Empty;

                // 初始化 JWT Token Handler
                var tokenHandler = new JsonWebTokenHandler();
                var result = tokenHandler.ValidateTokenAsync(tokenString, validationParameters).GetAwaiter().GetResult();
                if (!result.IsValid)
                    return string.Empty;

                return result.ClaimsIdentity?.FindFirst("UserId")?.Value ?? string.Empty;
            }
            catch (Exception ex)
            {
                return string.Empty;
            }
        }

        return string.Empty;
    }

}
