/*
 * Maps the note table to the Note entity and adds it to an EF Core model: RegistEntity hands the
 * entity assembly's name to the master-entity helper, then RegistKeys makes NoteId the primary
 * key.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;
using RalreVel.Core.DatabaseAccessor.Entity;
using RalreVel.Core.DependencyInjection.EFCore;

namespace RalreVel.Example;

[Table("note")]
public class Note : EntityBase<int>
{
    /// <summary>
    /// No Column attribute, so it maps to a column of the same name; the tests read it back after
    /// InsertNow as the new row's id.
    /// </summary>
    public int NoteId { get; set; }

    [Column("Title")]
    public string Title { get; set; }

    [Column("Body")]
    public string Body { get; set; }

    [Column("CreatedBy")]
    public string CreatedBy { get; set; }

    [Column("CreatedDatetime")]
    public DateTime? CreatedDatetime { get; set; }

    public string UpdatedBy { get; set; }

    public DateTime? UpdatedDatetime { get; set; }
}

/// <summary>
/// Adds this app's entities to the master model.
/// </summary>
public class NoteRegistrar : IMasterRegistEntityType<ModelBuilder>
{
    public void RegistEntity(ModelBuilder builder)
    {
        AddEntityType(builder, typeof(Note).Assembly.GetName().Name);
        RegistKeys(builder);
    }

    public void RegistKeys(ModelBuilder builder)
    {
        builder.Entity<Note>().HasKey(x => x.NoteId);
    }

    public void AddEntityType(ModelBuilder builder, string assemblyName)
    {
        RegistEntityHelper.AddMasterEntityType(builder, assemblyName);
    }
}
