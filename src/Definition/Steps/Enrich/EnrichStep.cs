/*
 * Describes an enrichment step that reads a Source, writes to a TableTarget and fills Column
 * through a collection of lookups. Its dependencies are the main source followed by the lookups'
 * input sources. Every clone path ends in Clone(int newId).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Calsafen.ETL.Lib.Definition.Source;
using Calsafen.ETL.Lib.Definition.Steps.Enrich;
using Calsafen.ETL.Lib.Definition.Target;

namespace Calsafen.ETL.Lib.Definition.Steps.Enrich; 


public class EnrichStep : ITargetStep, IStep, ICloneable<IStep>, ISourceStep, ICloneable<EnrichStep> {
    public EnrichStep() {
        // Type has no setter, so this constructor is where it is fixed to Enrich.
        _type = StepType.Enrich;
        Lookups = new EnrichLookupCollection();
        Uuid = Guid.NewGuid();
    }

    public EnrichStep(int id): this() {
        Id = id;
    }

    public EnrichStep(int id, string name): this(id) {
        Name = name;
    }

    #region Properties

    public int Id { get; set; }
    public Guid? Uuid { get; set; }
    public string Name { get; set; }
    public string Description { get; set; }

    private readonly StepType _type;

    public StepType Type => _type;
    
    public TableTarget Target { get; set; }
    public Source.Source Source { get; set; }
    public bool PreferVirtualOutput { get; set; }
    /// <summary>
    /// Column from source where output of lookup will be stored
    /// </summary>
    public string Column { get; set; }

    public EnrichLookupCollection Lookups { get; private set; }

    /// <summary>
    /// Example: Id 3 and Name "A" give "[3|&lt;uuid&gt;] A &lt;source&gt; -&gt; &lt;target&gt;";
    /// the Uuid part is dropped when Uuid is null.
    /// </summary>
    public override string ToString() {
        return Uuid != null ? $"[{Id}|{Uuid}] {Name} {Source} -> {Target}"
            : $"[{Id}] {Name} {Source} -> {Target}";
    }

    #endregion

    IEnumerable<Source.Source> IStep.EnumerateDependencies() {
        if (Source != null) {
            yield return Source;
        }

        if (Lookups != null) {
            // Only lookups with a non-empty In contribute, and null entries inside In are skipped;
            // a lookup source equal to Source is yielded again.
            foreach (Source.Source l in Lookups.Where(s => s.In != null && s.In.Any()).SelectMany(l => l.In).Where(c => c != null)) {
                yield return l;
            }
        }
    }

    IStep ICloneable<IStep>.Clone() {
        return ((ICloneable<EnrichStep>)this).Clone();
    }

    /// <summary>
    /// The initializer replaces the constructor's new Guid with this.Uuid, so the clone keeps the
    /// same Uuid, even a null one. Source, Target and Lookups are cloned and Id becomes newId.
    /// </summary>
    IStep IStep.Clone(int newId) {
        return new EnrichStep() {
            Uuid = this.Uuid,
            Source = this.Source?.Clone(),
            Column = this.Column,
            Target = this.Target?.Clone(),
            Name = this.Name,
            Description = this.Description,
            Lookups = this.Lookups?.Clone(),
            Id = newId,
            PreferVirtualOutput = this.PreferVirtualOutput
        };
    }

    /// <summary>
    /// Passes the current Id, so the copy matches the original in both Id and Uuid.
    /// </summary>
    public EnrichStep Clone() {
        return (EnrichStep)((IStep)this).Clone(Id);
    }
}
