/*
 * Defines a deduplicate step that reads from one source and writes to a table target. It groups
 * rows by GroupColumns and picks rows according to a DeduplicationStrategy. Constructors chain
 * through the parameterless one, so every instance gets Type Deduplicate and a fresh random Uuid.
 * The single source is the step's only dependency. Cloning deep-copies the source, strategy and
 * target, copies the column array and keeps the Uuid.
 */
using Calsafen.ETL.Lib.Definition;
using Calsafen.ETL.Lib.Definition.Source;
using Calsafen.ETL.Lib.Definition.Steps.Deduplicate.Strategies;
using Calsafen.ETL.Lib.Definition.Target;

namespace Calsafen.ETL.Lib.Definition.Steps.Deduplicate;

public class DeduplicateStep : ISourceStep, ITargetStep, ICloneable<DeduplicateStep>
{
    private Guid? _uuid;
    private int _id;
    private string? _name;
    
    public DeduplicateStep()
    {
        Type = StepType.Deduplicate;
        Uuid = Guid.NewGuid();
    }

    public DeduplicateStep(int id) : this()
    {
        Id = id;
    }

    public DeduplicateStep(int id, string name) : this(id)
    {
        Name = name;
    }

    public Guid? Uuid
    {
        get => _uuid;
        set => _uuid = value;
    }

    public int Id
    {
        get => _id;
        set => _id = value;
    }

    public string? Name
    {
        get => _name;
        set => _name = value;
    }

    public string? Description { get; set; }

    public StepType Type { get; }

    public Definition.Source.Source? Source { get; set; }

    public bool PreferVirtualOutput { get; set; }

    public TableTarget? Target { get; set; }
    
    public string[]? GroupColumns { get; set; }

    public DeduplicationStrategy? Strategy { get; set; }

    public override string ToString()
    {
        // The brackets hold the source's text, and are empty when Source is null; the Uuid is left
        // out when null.
        return Uuid != null
            ? $"DeduplicateStep {Id} {Uuid} {Name} [{string.Join(",", Source?.ToString())}] -> {Target}"
            : $"DeduplicateStep {Id} {Name} [{string.Join(",", Source?.ToString())}] -> {Target}";
    }

    /// <summary>
    /// Yields the one source, or an empty sequence when Source is null.
    /// </summary>
    IEnumerable<Source.Source> IStep.EnumerateDependencies()
    {
        if (Source != null)
        {
            yield return Source;
        }
    }

    IStep ICloneable<IStep>.Clone()
    {
        return Clone();
    }

    IStep IStep.Clone(int newId)
    {
        // GroupColumns is copied into a new array, so changing an element in one step's array does
        // not affect the other. The Uuid from the parameterless constructor is overwritten with
        // this step's Uuid.
        return new DeduplicateStep
        {
            Uuid = Uuid,
            Source = Source?.Clone(),
            Strategy = Strategy?.Clone(),
            Target = Target?.Clone(),
            Name = Name,
            GroupColumns = GroupColumns?.ToArray(),
            Id = newId,
            Description = Description,
            PreferVirtualOutput = PreferVirtualOutput
        };
    }

    public DeduplicateStep Clone()
    {
        // Keeps the current Id, giving a copy with the same Id and Uuid.
        return (DeduplicateStep)((IStep)this).Clone(Id);
    }
}
