/*
 * Defines a join step: the sources to join, the join keys and columns, a target table, a default
 * aggregation and per-column conflict handling. Its dependencies are the non-null joined sources.
 * Cloning copies every setting and clones the target, the arrays, the sources, the aggregation and
 * the conflict handling, while the clone keeps the same Uuid.
 */
using System.Collections;
using Calsafen.ETL.Lib.Definition.Source;
using Calsafen.ETL.Lib.Database.Naming;
using Calsafen.ETL.Lib.Etl.Tables;

namespace Calsafen.ETL.Lib.Definition.Steps.Joining;

public partial class JoinStep : ITargetStep, IStep, ICloneable<IStep>, ISourcesStep, ICloneable<JoinStep>
{
    private readonly StringComparer columnNameComparer;
    /// <summary>
    /// Fixed at Join for every instance.
    /// </summary>
    private readonly StepType type = StepType.Join;

    public JoinStep(StringComparer columnNameComparer)
    {
        // Each constructor call gets a new Guid.
        Uuid = Guid.NewGuid();
        // Conflict handling uses the same comparer as the step, so column names match the same way
        // in both.
        ConflictHandling = new JoinConflictHandling(columnNameComparer);
        this.columnNameComparer = columnNameComparer;
    }

    public JoinStep() : this(StringComparer.OrdinalIgnoreCase)
    {
    }

    public JoinStep(int id) : this()
    {
        Id = id;
    }

    public JoinStep(int id, string name)
        : this(id)
    {
        Name = name;
    }

    public int Id { get; set; }
    public Guid? Uuid { get; set; }
    public string? Name { get; set; }
    public string? Description { get; set; }
    public StepType Type => type;

    public JoinStrategy Strategy { get; set; }
    public Target.TableTarget Target { get; set; }
    public Source.Source[] JoinedTables { get; set; }
    public bool PreferVirtualOutput { get; set; } = false;

    public string[]? JoinKeys { get; set; }
    public string[]? Columns { get; set; }
    public Aggregation.Aggregation? DefaultAggregation { get; set; }

    public JoinConflictHandling ConflictHandling { get; private set; }

    IEnumerable<Source.Source> ISourcesStep.Sources => JoinedTables;

    public override string ToString()
    {
        // The Uuid part is left out when Uuid is null, and null JoinedTables prints as an empty
        // list.
        return Uuid != null
            ? $"[{Id}] [{Uuid}] {Name}: {string.Join(", ", JoinedTables?.Select(t => t.ToString()) ?? [])} => {Target}"
            : $"[{Id}] {Name}: {string.Join(", ", JoinedTables?.Select(t => t.ToString()) ?? [])} => {Target}";
    }

    IEnumerable<Source.Source> IStep.EnumerateDependencies()
    {
        // Null entries are skipped, and null JoinedTables gives an empty sequence instead of
        // throwing.
        return JoinedTables?.Where(t => t != null) ?? Enumerable.Empty<Source.Source>();
    }

    IStep ICloneable<IStep>.Clone()
    {
        return Clone();
    }

    IStep IStep.Clone(int newId)
    {
        // Uuid is copied over the new Guid from the constructor, so the clone keeps the original's
        // identity and only the Id changes.
        return new JoinStep
        {
            Uuid = Uuid,
            Target = Target?.Clone(),
            Name = Name,
            Description = Description,
            Columns = Columns?.ToArray(),
            Strategy = Strategy,
            JoinKeys = JoinKeys?.ToArray(),
            JoinedTables = JoinedTables?.Select(t => t.Clone()).ToArray(),
            ConflictHandling = ConflictHandling?.Clone() ?? new JoinConflictHandling(columnNameComparer),
            Id = newId,
            DefaultAggregation = DefaultAggregation?.Clone(),
            PreferVirtualOutput = PreferVirtualOutput,
        };
    }

    public JoinStep Clone()
    {
        // Keeps the current Id, unlike Clone(newId), which gives the copy a new one.
        return (JoinStep)((IStep)this).Clone(Id);
    }
}
