/*
 * Serves the example notes API. Login returns a JWT whose only claim is the given user id. Insert
 * needs the permission policy and runs inside a unit of work. Listing builds a SQL filter from an
 * optional title, and the excel route exports every note.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using RalreVel.Core.Authorization;
using RalreVel.Core.DatabaseAccessor;
using RalreVel.Core.DatabaseAccessor.Entity;
using RalreVel.Core.Policy;
using RalreVel.Core.Report;
using RalreVel.Core.Service;

namespace RalreVel.Example;

[ApiController]
public class NotesController : ControllerBase
{
    private readonly IRepository<Note> notes;
    private readonly IApplicationService service;
    private readonly JwtGenerate jwtGenerate;

    public NotesController(IRepository<Note> notes, IApplicationService service, JwtGenerate jwtGenerate)
    {
        this.notes = notes;
        this.service = service;
        this.jwtGenerate = jwtGenerate;
    }

    /// <summary>
    /// A token for the user id.
    /// </summary>
    [HttpPost("/login")]
    public string Login(string userId)
    {
        return jwtGenerate.Generate(new Dictionary<string, string> { [ClaimPolicy.CLAINM_USERID] = userId });
    }

    [HttpPost("/notes")]
    [Authorize(AuthorizePolicy.PERMISSION)]
    [UnitOfWork]
    public Note Insert(Note note)
    {
        return notes.InsertNow(note).Entity;
    }

    /// <summary>
    /// The notes whose title contains the given text, or all of them.
    /// </summary>
    [HttpGet("/notes")]
    public Note[] List(string title)
    {
        // Example: title "abc" gives one CONTAIN filter on the Title column, while null or ""
        // gives null filters.
        var filters = string.IsNullOrEmpty(title) ? null : new[] { new SearchFilter(nameof(Note.Title), SearchFilterOperatorPolicy.CONTAIN, title) };
        // The blank Note is only there so FindBySqlWhere can ask it for a custom SELECT.
        return notes.FindBySqlWhere(new Note(), SearchFilter.ComposeWhereClause(filters));
    }

    [HttpGet("/notes/excel")]
    public IActionResult Excel()
    {
        // Reads every note untracked before handing the array to the export helper.
        return new DataToExcelHelper<Note>(service).ToExcel(notes.DetachedEntities.ToArray());
    }
}
