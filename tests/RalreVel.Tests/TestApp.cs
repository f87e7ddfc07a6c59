/*
 * Sets up the app that the tests run against. Start builds a service provider with the library's
 * Initialize and Build extensions. On its first call in the process it also recreates both
 * databases and removes the log folder. StartHost runs a real Kestrel web app, optionally with
 * extra JSON settings. The remaining types are sample entities, registrars, services, requests,
 * tasks, event handlers, forms and an in-memory locale and security master store for the library's
 * scans to find. Test parallelization is switched off for the assembly because the static flag and
 * the override.json file are shared by every test.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using RalreVel.Core.Authorization;
using RalreVel.Core.DatabaseAccessor;
using RalreVel.Core.DatabaseAccessor.Entity;
using RalreVel.Core.DependencyInjection.EFCore;
using RalreVel.Core.DependencyInjection.EventBuses;
using RalreVel.Core.DependencyInjection.Form;
using RalreVel.Core.DependencyInjection.Request;
using RalreVel.Core.DependencyInjection.Task;
using RalreVel.Core.Policy;
using RalreVel.Core.Service;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace RalreVel.Tests;

/// <summary>
/// The app around the library: its classes, found by the packs, and its start.
/// </summary>
public static class TestApp
{
    /// <summary>
    /// Static, so it is set once per test process; every later provider reuses the same databases
    /// and the rows earlier tests wrote.
    /// </summary>
    private static bool databasesCreated;

    /// <summary>
    /// The configure callback runs after Initialize, so anything it registers comes later than the
    /// library's own registrations; ClientScope uses this to put in its own IConfiguration.
    /// </summary>
    public static IServiceProvider Start(Action<IServiceCollection> configure = null)
    {
        var services = new ServiceCollection();
        services.Initialize();
        configure?.Invoke(services);
        var provider = services.Build();
        // Only the first caller pays for the database and log reset; later calls just build and
        // return a fresh provider.
        if (!databasesCreated)
        {
            using var scope = provider.CreateScope();
            // Both contexts are resolved from a short-lived scope that is disposed at the end of
            // this block.
            foreach (var context in new DbContext[] { scope.ServiceProvider.GetRequiredService<MasterDbContext>(), scope.ServiceProvider.GetRequiredService<SecondaryDbContext>() })
            {
                // Deleting before creating discards leftover tables and rows from an earlier run,
                // so the schema always matches the current entity model.
                context.Database.EnsureDeleted();
                context.Database.EnsureCreated();
            }
            // If the key is missing, logDirectory is null and Directory.Exists returns false, so
            // nothing is deleted.
            var logDirectory = provider.GetRequiredService<IConfiguration>()["Logging:LogFileDirectory"];
            if (Directory.Exists(logDirectory))
                Directory.Delete(logDirectory, true);
            databasesCreated = true;
        }
        return provider;
    }

    /// <summary>
    /// A Kestrel host as an app starts it; settings, when given, are one more JSON file of the app folder.
    /// </summary>
    public static async Task<WebApplication> StartHost(string settings = null)
    {
        // Called only for its one-time database and log setup; the provider it returns is
        // discarded.
        Start();
        // The file sits in the app's base directory and exists only from this write until the
        // finally below. When settings is null nothing is written, and the later File.Delete on a
        // missing file does nothing.
        var file = Path.Combine(AppContext.BaseDirectory, "override.json");
        if (settings != null)
            File.WriteAllText(file, settings);
        var builder = WebApplication.CreateBuilder();
        builder.Logging.ClearProviders();
        // Adds the test assembly as an application part so its controllers, such as
        // IdentityController and ClientController, get mapped.
        builder.Services.AddControllers().AddApplicationPart(typeof(TestApp).Assembly);
        try
        {
            builder.Services.Initialize();
        }
        finally
        {
            // Deleted even if Initialize throws, so a later StartHost call without settings does
            // not pick up this test's overrides.
            File.Delete(file);
        }
        var app = builder.Build();
        // Authentication has to come before authorization so the user from the bearer token is set
        // before policies are checked.
        app.UseAuthentication();
        app.UseAuthorization();
        app.MapControllers();
        // After StartAsync the app's Urls hold the bound address that the tests build their
        // clients from; the caller owns the app and disposes it.
        await app.StartAsync();
        return app;
    }
}

/// <summary>
/// Table "note"; its key, NoteId, is set by MasterRegistrar.
/// </summary>
[Table("note")]
public class Note : EntityBase<int>
{
    public int NoteId { get; set; }
    public string Title { get; set; }
    public string Body { get; set; }
    public string CreatedBy { get; set; }
    public DateTime? CreatedDatetime { get; set; }
    public string UpdatedBy { get; set; }
    public DateTime? UpdatedDatetime { get; set; }

    /// <summary>
    /// Gives the base query for reading notes, with alias n for the table.
    /// </summary>
    public override string GetSelectFrom()
    {
        return "SELECT n.* FROM note n";
    }
}

[Table("tag")]
public class Tag : EntityBase<int>
{
    public int TagId { get; set; }
    public string Name { get; set; }
}

/// <summary>
/// Implements ISecondary, which Note and Tag do not; its key is set by SecondaryRegistrar.
/// </summary>
[Table("archive")]
public class Archive : EntityBase<int>, ISecondary
{
    public int ArchiveId { get; set; }
    public string Title { get; set; }
    public string CreatedBy { get; set; }
    public DateTime? CreatedDatetime { get; set; }
    public string UpdatedBy { get; set; }
    public DateTime? UpdatedDatetime { get; set; }
}

/// <summary>
/// First adds the entity types found in the test assembly through the library's master helper, then
/// sets Note's key; Tag gets no explicit key here.
/// </summary>
public class MasterRegistrar : IMasterRegistEntityType<ModelBuilder>
{
    public void RegistEntity(ModelBuilder builder)
    {
        AddEntityType(builder, typeof(Note).Assembly.GetName().Name);
        RegistKeys(builder);
    }

    public void RegistKeys(ModelBuilder builder) => builder.Entity<Note>().HasKey(x => x.NoteId);

    public void AddEntityType(ModelBuilder builder, string assemblyName) => RegistEntityHelper.AddMasterEntityType(builder, assemblyName);
}

/// <summary>
/// Mirrors MasterRegistrar but uses the secondary helper and sets Archive's key.
/// </summary>
public class SecondaryRegistrar : ISecondaryRegistEntityType<ModelBuilder>
{
    public void RegistEntity(ModelBuilder builder)
    {
        AddEntityType(builder, typeof(Archive).Assembly.GetName().Name);
        RegistKeys(builder);
    }

    public void RegistKeys(ModelBuilder builder) => builder.Entity<Archive>().HasKey(x => x.ArchiveId);

    public void AddEntityType(ModelBuilder builder, string assemblyName) => RegistEntityHelper.AddSecondaryEntityType(builder, assemblyName);
}

public interface IGreetingService : IService
{
    string Greet(string name);
}

public class GreetingService : IGreetingService
{
    /// <summary>
    /// For example, Greet("Ann") returns "Hello Ann".
    /// </summary>
    public string Greet(string name) => "Hello " + name;
}

/// <summary>
/// Classes whose first interface is a System one, so the packs must find their own interface.
/// </summary>
public abstract class Disposable : IDisposable
{
    /// <summary>
    /// Starts false and becomes true on the first Dispose; later calls change nothing.
    /// </summary>
    public bool Disposed { get; private set; }
    public void Dispose() => Disposed = true;
}

public interface ITidyService : IService
{
}

public class TidyService : Disposable, ITidyService
{
}

public interface ITidyRequest : IRequest
{
}

public class TidyRequest : Disposable, ITidyRequest
{
}

public class TidyAuthorizer : Disposable, IAuthorizationHandler, IAuthorize
{
    /// <summary>
    /// Completes without calling Succeed or Fail, so it never decides any requirement.
    /// </summary>
    public Task HandleAsync(AuthorizationHandlerContext context) => Task.CompletedTask;
}

public class CleanupTask : IScheduleTask
{
    /// <summary>
    /// Writes into the caller's dictionary, so a test can see that this task ran by finding the
    /// "cleanup" key.
    /// </summary>
    public void Run(Dictionary<string, string> bodyDict) => bodyDict["cleanup"] = "done";
}

public class ReportTask : IScheduleTask
{
    public void Run(Dictionary<string, string> bodyDict) => bodyDict["report"] = "done";
}

/// <summary>
/// Has three implementations: NoteMailer, NoteIndexer and NoteArchiver. Each Handle returns a
/// prefix plus the event id, for example "mail 7" for EventId "7".
/// </summary>
public interface INoteEvents : IEventSubscriber
{
    string Handle(EventData data);
}

public class NoteMailer : INoteEvents
{
    public string Handle(EventData data) => "mail " + data.EventId;
}

public class NoteIndexer : INoteEvents
{
    public string Handle(EventData data) => "index " + data.EventId;
}

public class NoteArchiver : Disposable, INoteEvents
{
    public string Handle(EventData data) => "archive " + data.EventId;
}

public interface INotePublisher : IEventPublisher
{
    EventData Publish(string id);
}

public class NotePublisher : INotePublisher
{
    /// <summary>
    /// Builds an EventData with only EventId set.
    /// </summary>
    public EventData Publish(string id) => new EventData { EventId = id };
}

public class NoteForm : IForm
{
    /// <summary>
    /// A new Guid for each object lets tests tell whether two resolutions returned the same
    /// instance.
    /// </summary>
    public Guid Instance { get; } = Guid.NewGuid();
}

public class NoteGrid : IUserControl
{
    public Guid Instance { get; } = Guid.NewGuid();
}

public class AbstractPage : IForm
{
    public Guid Instance { get; } = Guid.NewGuid();
}

public class NotePage : AbstractPage
{
    /// <summary>
    /// Needs an IRepository&lt;Note&gt; from the container, so resolving NotePage depends on
    /// repository registration.
    /// </summary>
    public NotePage(IRepository<Note> notes)
    {
        Notes = notes;
    }

    public IRepository<Note> Notes { get; }
}

/// <summary>
/// The app's own message and security master stores, kept in memory.
/// </summary>
public class TestMasters : ILocaleMessageManager, ISecurityMasterManager
{
    /// <summary>
    /// Keys take the form "group.name"; the only entry at the start is LocalePolicy.greeting.
    /// </summary>
    private readonly Dictionary<string, string> messages = new() { ["LocalePolicy.greeting"] = "Hello {0}" };
    private readonly Dictionary<string, object> masters = new();

    public void InitLocale() => messages["LocalePolicy.ready"] = "ready";
    /// <summary>
    /// Joins group and name with a dot to look up the key. For example, ("LocalePolicy",
    /// "greeting") gives "Hello {0}", and an unknown pair gives null.
    /// </summary>
    public string ComposeMessage(string groupName, string name) => messages.GetValueOrDefault(groupName + "." + name);
    /// <summary>
    /// Keeps the entries whose key starts with "group." and strips that prefix. After InitLocale,
    /// "LocalePolicy" yields greeting→"Hello {0}" and ready→"ready".
    /// </summary>
    public TableName<string>[] GetDataSource(string groupName) => messages.Where(x => x.Key.StartsWith(groupName + "."))
        .Select(x => new TableName<string> { Value = x.Key[(groupName.Length + 1)..], DisplayName = x.Value }).ToArray();
    /// <summary>
    /// Looks up each value's ToString() as a name in the group, so a value with no message gets a
    /// null DisplayName.
    /// </summary>
    public TableName<T>[] GetComposeMessages<T>(string groupName, T[] values) => values
        .Select(x => new TableName<T> { Value = x, DisplayName = ComposeMessage(groupName, x.ToString()) }).ToArray();
    public void InitSecurityMaster() => masters.Clear();
    public string GetValue(string category, string subcategory, string codeItem) => GetSecurityMaster(category, subcategory, codeItem)?.ToString();
    /// <summary>
    /// Keys are "category/subcategory/codeItem". A missing key returns null, and GetValue then
    /// returns null as well.
    /// </summary>
    public object GetSecurityMaster(string category, string subcategory, string codeItem) => masters.GetValueOrDefault($"{category}/{subcategory}/{codeItem}");
    public void SetSecurityMaster(string category, string subcategory, string codeItem, string value) => masters[$"{category}/{subcategory}/{codeItem}"] = value;
}
