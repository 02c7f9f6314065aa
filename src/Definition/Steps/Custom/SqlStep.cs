/*
 * Defines a pipeline step that carries a SQL query text, a list of sources and a table target.
 * Every constructor runs the parameterless one first, so each new step has Type Sql and a fresh
 * random Uuid before an id or name is set. The sources double as the step's dependencies. Cloning
 * deep-copies Target and each Source but keeps the same Uuid.
 */
using Calsafen.ETL.Lib.Definition.Source;
using Calsafen.ETL.Lib.Definition.Target;

namespace Calsafen.ETL.Lib.Definition.Steps.Custom;

public class SqlStep : ITargetStep, ISourcesStep, ICloneable<SqlStep>
{
    private int _id;
    private Guid? _uuid;
    private string? _name;

    public SqlStep()
    {
        Type = StepType.Sql;
        Uuid = Guid.NewGuid();
    }

    public SqlStep(int id) : this()
    {
        Id = id;
    }

    public SqlStep(int id, string name) : this(id)
    {
        Name = name;
    }

    public int Id
    {
        get => _id;
        set => _id = value;
    }

    public Guid? Uuid
    {
        get => _uuid;
        set => _uuid = value;
    }

    public string? Name
    {
        get => _name;
        set => _name = value;
    }

    public string? Description { get; set; }

    public StepType Type { get; }

    public TableTarget? Target { get; set; }
    public Definition.Source.Source[]? Sources { get; set; }
    public bool PreferVirtualOutput { get; set; }
    /// <summary>
    /// Exposes the array through the interface, passing a null array through as null.
    /// </summary>
    IEnumerable<Definition.Source.Source>? ISourcesStep.Sources => Sources;

    /// <summary>
    /// Yields the sources in array order, or nothing when Sources is null, so callers get an empty
    /// sequence rather than null.
    /// </summary>
    IEnumerable<Definition.Source.Source> IStep.EnumerateDependencies()
    {
        if (Sources != null)
        {
            foreach (var source in Sources)
            {
                yield return source;
            }
        }
    }

    public string? Query { get; set; }
    
    IStep ICloneable<IStep>.Clone()
    {
        return Clone();
    }

    IStep IStep.Clone(int newId)
    {
        // The parameterless constructor assigns a new Uuid, but the initializer overwrites it with
        // this step's Uuid (even null), so the copy keeps the original identity under a new Id.
        return new SqlStep
        {
            Uuid = Uuid,
            Target = Target?.Clone(),
            Name = Name,
            Id = newId,
            Description = Description,
            Query = Query,
            Sources = Sources?.Select(s=>s.Clone()).ToArray(),
            PreferVirtualOutput = PreferVirtualOutput
        };
    }

    public SqlStep Clone()
    {
        // Delegates to Clone(int) with the current Id, so the copy matches in both Id and Uuid.
        return (SqlStep)((IStep)this).Clone(Id);
    }

    public override string ToString()
    {
        // Leaves the Uuid out when it is null.
        return Uuid != null
            ? $"SqlStep {Id} {Uuid} {Name} -> {Target}"
            : $"SqlStep {Id} {Name} -> {Target}";

    }
}
