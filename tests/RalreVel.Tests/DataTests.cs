/*
 * Integration tests that drive the repository, unit of work, auditing and secondary database,
 * directly in DI scopes and over HTTP through the test NotesController. Each test instance gets a
 * provider from TestApp.Start and makes a random eight-character key that prefixes every title it
 * writes, so rows from other tests or runs in the shared database are not picked up. Work runs in
 * short-lived scopes so each read sees saved rows through a fresh context, and the audit checks
 * read the SQL log files.
 */
using System.Linq.Expressions;
using System.Net.Http.Headers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using RalreVel.Core.Authorization;
using RalreVel.Core.DatabaseAccessor;
using RalreVel.Core.DatabaseAccessor.Entity;
using RalreVel.Core.Policy;
using RalreVel.Core.Service;
using Xunit;

namespace RalreVel.Tests;

/// <summary>
/// Routes under notes for the HTTP tests; three actions save through InsertNow inside [UnitOfWork],
/// and the update runs without it.
/// </summary>
[ApiController]
[Route("notes")]
public class NotesController : ControllerBase
{
    private readonly IRepository<Note> notes;

    public NotesController(IRepository<Note> notes)
    {
        this.notes = notes;
    }

    [HttpPost("{title}")]
    [UnitOfWork]
    public IActionResult Insert(string title)
    {
        // InsertNow saves at once, so the generated NoteId is set when it is returned.
        return Ok(notes.InsertNow(new Note { Title = title }).Entity.NoteId);
    }

    [HttpPost("{title}/reject")]
    [UnitOfWork]
    public IActionResult Reject(string title)
    {
        notes.InsertNow(new Note { Title = title });
        // Returns rather than throws the exception; the attribute test expects this row gone
        // afterwards although InsertNow already saved it.
        return new ObjectResult(new ValidatedException("rejected"));
    }

    [HttpPost("{title}/fail")]
    [UnitOfWork]
    public IActionResult Fail(string title)
    {
        notes.InsertNow(new Note { Title = title });
        // The row is saved before the throw; the attribute test expects a 500 response and no row
        // left.
        throw new InvalidOperationException("failed");
    }

    [HttpPut("{id}/{body}")]
    public IActionResult UpdateBody(int id, string body)
    {
        // Without [UnitOfWork], UpdateIncludeNow writes only Body for this id, leaving Title and
        // the created fields as stored.
        return Ok(notes.UpdateIncludeNow(new Note { NoteId = id, Body = body }, new[] { nameof(Note.Body) }).Entity.NoteId);
    }
}

public class DataTests
{
    private readonly IServiceProvider provider = TestApp.Start();
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets a fresh key: the first eight hex
    /// digits of a GUID in N format, e.g. 3f2a9c1b.
    /// </summary>
    private readonly string key = Guid.NewGuid().ToString("N")[..8];

    private T InScope<T>(Func<IServiceProvider, T> work)
    {
        // Disposing the scope disposes its context, so work must return materialized data, not a
        // query.
        using var scope = provider.CreateScope();
        return work(scope.ServiceProvider);
    }

    private async Task<T> InScopeAsync<T>(Func<IServiceProvider, Task<T>> work)
    {
        // The await sits inside the using so the scope outlives the work; returning the task
        // directly would dispose it too early.
        using var scope = provider.CreateScope();
        return await work(scope.ServiceProvider);
    }

    /// <summary>
    /// Single throws on zero or several matches; the key makes each title unique to this test.
    /// </summary>
    private Note Row(string title) => InScope(sp => sp.GetRequiredService<IRepository<Note>>().DetachedEntities.Single(x => x.Title == title));

    private string LogText()
    {
        // The directory comes from Logging:LogFileDirectory, resolved against the current
        // directory when relative, and every file in it is joined into one string.
        var directory = Path.GetFullPath(provider.GetRequiredService<IConfiguration>()["Logging:LogFileDirectory"]);
        return string.Concat(Directory.GetFiles(directory).Select(File.ReadAllText));
    }

    [Fact]
    public async Task RepositoryInsertsUpdatesAndDeletes()
    {
        using (var scope = provider.CreateScope())
        {
            var notes = scope.ServiceProvider.GetRequiredService<IRepository<Note>>();
            var first = new Note { Title = key + "a", Body = "one" };
            notes.InsertNow(first);
            var second = (await notes.InsertNowAsync(new Note { Title = key + "b", Body = "two" })).Entity;
            notes.Insert(new Note { Title = key + "c" }, new Note { Title = key + "d" });
            // Only the two plain Insert calls are still pending, so the save reports 2.
            Assert.Equal(2, await notes.SaveNowAsync());
            first.Body = "one!";
            notes.UpdateNow(first);
            second.Body = "two!";
            await notes.UpdateNowAsync(second);
            // Deletes c and d, leaving a and b, which the count below expects to be 2.
            notes.DeleteNow(notes.Entities.Single(x => x.Title == key + "c"));
            await notes.DeleteNowAsync(notes.Entities.Single(x => x.Title == key + "d"));
            Assert.NotNull(notes.GetRepository<IRepository<Tag>>());
        }

        Assert.Equal("one!", Row(key + "a").Body);
        var asyncSaved = Row(key + "b");
        Assert.Equal("two!", asyncSaved.Body);
        // This test never sets CreatedDatetime or UpdatedDatetime, so these asserts check that
        // saving fills them.
        Assert.NotNull(asyncSaved.CreatedDatetime);
        Assert.True(asyncSaved.UpdatedDatetime >= asyncSaved.CreatedDatetime);
        Assert.Equal(2, InScope(sp => sp.GetRequiredService<IRepository<Note>>().DetachedEntities.Count(x => x.Title.StartsWith(key))));
    }

    [Fact]
    public async Task UpdateIncludeAndExcludeWriteOnlyTheirColumnsAndDetachedEntitiesAreNotTracked()
    {
        var id = InScope(sp => sp.GetRequiredService<IRepository<Note>>().InsertNow(new Note { Title = key, Body = "body" }).Entity.NoteId);
        var created = Row(key).CreatedDatetime;

        // Title equals the stored value anyway; only Body is flagged.
        InScope(sp => sp.GetRequiredService<IRepository<Note>>().UpdateIncludeNow(new Note { NoteId = id, Title = key, Body = "included" }, new[] { nameof(Note.Body) }));
        // Title "ignored" is not written, which is why Row(key) still finds the row by its
        // original title.
        await InScopeAsync(sp => sp.GetRequiredService<IRepository<Note>>().UpdateIncludeNowAsync(new Note { NoteId = id, Title = "ignored", Body = "included twice" }, new Expression<Func<Note, object>>[] { x => x.Body }));
        Assert.Equal("included twice", Row(key).Body);

        // Excluding the created fields keeps CreatedDatetime equal to the value read before the
        // updates.
        InScope(sp => sp.GetRequiredService<IRepository<Note>>().UpdateExcludeNow(new Note { NoteId = id, Title = "ignored", Body = "excluded" },
            new Expression<Func<Note, object>>[] { x => x.Title, x => x.CreatedBy, x => x.CreatedDatetime }));
        var row = Row(key);
        Assert.Equal("excluded", row.Body);
        Assert.Equal(created, row.CreatedDatetime);

        InScope(sp =>
        {
            var notes = sp.GetRequiredService<IRepository<Note>>();
            var detached = notes.DetachedEntities.Single(x => x.NoteId == id);
            // A row read through DetachedEntities is not in the context, so the tracked read of
            // the same row next does not clash.
            Assert.Equal(EntityState.Detached, notes.GetDbContext().Entry(detached).State);
            return notes.Entities.Single(x => x.NoteId == id);
        });
    }

    [Fact]
    public void RepositoryRunsSqlWithParametersAndSearchFilters()
    {
        InScope(sp =>
        {
            var notes = sp.GetRequiredService<IRepository<Note>>();
            notes.InsertNow(new Note { Title = key + "-x", Body = "match" }, new Note { Title = key + "-y", Body = "match" }, new Note { Title = key + "-z", Body = "other" });
            sp.GetRequiredService<IRepository<Tag>>().InsertNow(new Tag { Name = key });

            var parameters = new List<object>();
            notes.PackSqlParameter(parameters, "@title", key + "-x");
            // The parameter name @title matches the placeholder in the SQL; a single row with Body
            // match is expected.
            Assert.Equal("match", Assert.Single(notes.FindBySql("SELECT * FROM note WHERE Title = @title", parameters.ToArray())).Body);

            // Titles starting with the key and Body equal to match select x and y but not z.
            var where = SearchFilter.ComposeWhereClause(new[] { new SearchFilter("n.Title", "start_contain", key), new SearchFilter("n.Body", "equal_to", "match") });
            Assert.Equal(new[] { key + "-x", key + "-y" }, notes.FindBySqlWhere(new Note(), where).Select(x => x.Title).Order());
            // The where text is plain SQL, so a literal condition works as long as it starts with
            // and.
            Assert.Equal(key, Assert.Single(sp.GetRequiredService<IRepository<Tag>>().FindBySqlWhere(new Tag(), $" and Name = '{key}'")).Name);

            parameters = new List<object>();
            notes.PackSqlParameter(parameters, "@body", "changed");
            notes.PackSqlParameter(parameters, "@title", key + "-z");
            notes.ExecuteNonQuery("UPDATE note SET Body = @body WHERE Title = @title", parameters.ToArray());

            parameters = new List<object>();
            notes.PackSqlParameter(parameters, "@prefix", key + "%");
            // key% matches all three notes; Convert.ToInt64 accepts whatever numeric type the
            // provider returns for COUNT.
            Assert.Equal(3L, Convert.ToInt64(notes.ExecuteScalar("SELECT COUNT(*) FROM note WHERE Title LIKE @prefix", parameters.ToArray())));

            parameters = new List<object>();
            notes.PackSqlParameter(parameters, "@body", "changed");
            // Only z was changed by the UPDATE above, so one row comes back.
            var table = notes.SelectDataTable("SELECT Title, Body FROM note WHERE Body = @body", parameters.ToArray());
            Assert.Equal(key + "-z", Assert.Single(table.Rows.Cast<System.Data.DataRow>())["Title"]);
            return table;
        });
    }

    [Fact]
    public async Task UnitOfWorkCommitsAndRollsBack()
    {
        using (var scope = provider.CreateScope())
        {
            var unitOfWork = scope.ServiceProvider.GetRequiredService<IUnitOfWork>();
            var notes = scope.ServiceProvider.GetRequiredService<IRepository<Note>>();
            // The repository shares the unit of work's context, so this InsertNow runs inside the
            // transaction: it is committed here, while the second one is rolled back.
            unitOfWork.BeginOrUseTransaction();
            notes.InsertNow(new Note { Title = key + "kept" });
            unitOfWork.Commit();
            await unitOfWork.BeginOrUseTransactionAsync();
            notes.InsertNow(new Note { Title = key + "dropped" });
            unitOfWork.Rollback();
        }

        Assert.NotNull(Row(key + "kept"));
        Assert.Null(InScope(sp => sp.GetRequiredService<IRepository<Note>>().DetachedEntities.SingleOrDefault(x => x.Title == key + "dropped")));
    }

    [Fact]
    public async Task UnitOfWorkAttributeCommitsAnActionAndRollsBackARejectedOne()
    {
        await using var app = await TestApp.StartHost();
        using var client = new HttpClient { BaseAddress = new Uri(app.Urls.First()) };

        (await client.PostAsync($"notes/{key}kept", null)).EnsureSuccessStatusCode();
        // The response is not checked; only the missing row below matters.
        await client.PostAsync($"notes/{key}dropped/reject", null);
        // An exception thrown from the action surfaces as 500.
        Assert.Equal(System.Net.HttpStatusCode.InternalServerError, (await client.PostAsync($"notes/{key}failed/fail", null)).StatusCode);

        Assert.NotNull(Row(key + "kept"));
        Assert.Null(InScope(sp => sp.GetRequiredService<IRepository<Note>>().DetachedEntities.SingleOrDefault(x => x.Title == key + "dropped")));
        Assert.Null(InScope(sp => sp.GetRequiredService<IRepository<Note>>().DetachedEntities.SingleOrDefault(x => x.Title == key + "failed")));
    }

    [Fact]
    public async Task SavesInARequestAreStampedWithTheTokenUserAndLogged()
    {
        await using var app = await TestApp.StartHost();
        using var client = new HttpClient { BaseAddress = new Uri(app.Urls.First()) };
        var jwt = provider.GetRequiredService<JwtGenerate>();

        // The UserId claim in the bearer token is what the test expects in CreatedBy and
        // UpdatedBy.
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", jwt.Generate(new() { ["UserId"] = "u-42" }));
        var id = await (await client.PostAsync($"notes/{key}", null)).Content.ReadAsStringAsync();
        var inserted = Row(key);
        Assert.Equal(("u-42", "u-42"), (inserted.CreatedBy, inserted.UpdatedBy));
        Assert.NotNull(inserted.CreatedDatetime);
        Assert.NotNull(inserted.UpdatedDatetime);

        // Waits over a second so UpdatedDatetime can be strictly greater even if stored to whole
        // seconds.
        await Task.Delay(1100);
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", jwt.Generate(new() { ["UserId"] = "u-7" }));
        (await client.PutAsync($"notes/{id}/edited", null)).EnsureSuccessStatusCode();
        var updated = Row(key);
        Assert.Equal(("u-42", "u-7", "edited"), (updated.CreatedBy, updated.UpdatedBy, updated.Body));
        Assert.Equal(inserted.CreatedDatetime, updated.CreatedDatetime);
        Assert.True(updated.UpdatedDatetime > inserted.UpdatedDatetime);

        // Deleted in a plain scope without a token, only to check the DELETE appears in the log.
        await InScopeAsync(async sp => await sp.GetRequiredService<IRepository<Note>>().DeleteNowAsync(new Note { NoteId = int.Parse(id) }));
        var log = LogText();
        // Single requires exactly one INSERT log line with this key, and that line must carry the
        // user id.
        Assert.Contains($"[u-42]", log.Split('\n').Single(x => x.Contains($"INSERT INTO note") && x.Contains($"'{key}'")));
        Assert.Contains($"[u-7]", log.Split('\n').Single(x => x.Contains($"UPDATE note SET Body = 'edited'") && x.Contains($"WHERE NoteId = '{id}'")));
        Assert.Contains($"DELETE FROM note WHERE NoteId = '{id}'", log);
    }

    [Fact]
    public void FailedAndConcurrentSavesThrowValidatedException()
    {
        var tag = InScope(sp => sp.GetRequiredService<IRepository<Tag>>().InsertNow(new Tag { Name = key }).Entity.TagId);
        // Reusing an existing TagId is rejected by the database; the test expects that error as
        // ValidatedException keeping its Duplicate entry text.
        var duplicate = Assert.Throws<ValidatedException>(() => InScope(sp => sp.GetRequiredService<IRepository<Tag>>().InsertNow(new Tag { TagId = tag, Name = key })));
        Assert.Contains("Duplicate entry", duplicate.Message);

        var id = InScope(sp => sp.GetRequiredService<IRepository<Note>>().InsertNow(new Note { Title = key }).Entity.NoteId);
        using var scope = provider.CreateScope();
        var notes = scope.ServiceProvider.GetRequiredService<IRepository<Note>>();
        var loaded = notes.Entities.Single(x => x.NoteId == id);
        // The row is deleted in another scope after loading, so saving the change matches no row;
        // EF treats zero affected rows as a concurrency failure, expected here as
        // ValidatedException with a fixed message.
        InScope(sp => sp.GetRequiredService<IRepository<Note>>().DeleteNow(new Note { NoteId = id }));
        loaded.Body = "too late";
        var modified = Assert.Throws<ValidatedException>(() => notes.SaveNow());
        Assert.Equal("数据已被他人修改，请重新读取", modified.Message);
    }

    [Fact]
    public async Task SecondaryDatabaseHoldsItsOwnEntitiesAndAuditsThem()
    {
        await InScopeAsync(async sp =>
        {
            var archives = sp.GetRequiredService<IRepository<Archive>>();
            // Switches before the insert so it goes to the secondary context.
            archives.ChangeSecondaryDatabase();
            await archives.InsertNowAsync(new Archive { Title = key });
            // Archive is absent from the master model and Note from the secondary one.
            Assert.Null(sp.GetRequiredService<MasterDbContext>().Model.FindEntityType(typeof(Archive)));
            Assert.Null(archives.GetDbContext().Model.FindEntityType(typeof(Note)));
            // SELECT DATABASE() shows which database the secondary connection uses.
            Assert.Equal("ralrevel_test2", archives.ExecuteScalar("SELECT DATABASE()"));
            var stored = archives.DetachedEntities.Single(x => x.Title == key);
            Assert.NotNull(stored.CreatedDatetime);
            archives.ChangeMasterDatabase();
            // ChangeMasterDatabase returns to the very context the unit of work holds.
            Assert.Same(sp.GetRequiredService<IUnitOfWork>().GetDbContext(), archives.GetDbContext());
            return stored;
        });
        // The secondary insert is logged like master ones, with its column list.
        Assert.Contains($"INSERT INTO archive (ArchiveId, CreatedBy, CreatedDatetime, Title, UpdatedBy, UpdatedDatetime)", LogText());
    }
}
