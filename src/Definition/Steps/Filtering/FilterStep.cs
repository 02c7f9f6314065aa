using Calsafen.ETL.Lib.Definition.Source;
using Calsafen.ETL.Lib.Definition.Steps.Filtering.Conditions;
using Calsafen.ETL.Lib.Definition.Target;

namespace Calsafen.ETL.Lib.Definition.Steps.Filtering
{
    /// <summary>
    /// Represents a filter step in a job definition.
    /// </summary>
    public class FilterStep : ISourceStep, ITargetStep, ICloneable<FilterStep>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="FilterStep"/> class.
        /// </summary>
        public FilterStep()
        {
            // Type has no setter, so this is the only place it is set. All constructors chain
            // here.
            this.Type = StepType.Filter;
            // Conditions has no setter, so this list is the only one the step ever has. It is
            // never null, and IStep.Clone adds into it.
            this.Conditions = new List<ICondition>();
            // Each new instance gets a fresh Uuid, but IStep.Clone replaces it with the
            // original's.
            this.Uuid = Guid.NewGuid();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="FilterStep"/> class with a specified ID.
        /// </summary>
        /// <param name="id">The ID of the filter step.</param>
        public FilterStep(int id) : this()
        {
            this.Id = id;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="FilterStep"/> class with a specified ID and name.
        /// </summary>
        /// <param name="id">The ID of the filter step.</param>
        /// <param name="name">The name of the filter step.</param>
        public FilterStep(int id,string name) : this(id)
        {
            this.Name = name;
        }

        #region implements IStep
        /// <inheritdoc/>
        public int Id { get; set; }
        /// <inheritdoc/>
        public Guid? Uuid { get; set; }
        /// <inheritdoc/>
        public string? Name { get; set; }
        /// <inheritdoc/>
        public string? Description { get; set; }
        /// <inheritdoc/>
        public OrderMode OrderMode { get; set; }
        /// <inheritdoc/>
        public string[]? OrderBy { get; set; }
        /// <inheritdoc/>
        public int? TakeRows { get; set; }
        /// <inheritdoc/>
        public StepType Type { get; }
        /// <inheritdoc/>
        public Calsafen.ETL.Lib.Definition.Source.Source? Source { get; set; }
        /// <inheritdoc/>
        public bool PreferVirtualOutput { get; set; }
        /// <inheritdoc/>
        public TableTarget? Target { get; set; }

        /// <inheritdoc/>
        public override string ToString()
        {
            // Uuid can be cleared, so the format leaves it out when it is null.
            return this.Uuid != null ? $"({this.Id}, {this.Uuid}) {this.Name} {this.Source} -> {this.Target}" : $"({this.Id}) {this.Name} {this.Source} -> {this.Target}";
        }

        /// <inheritdoc/>
        IEnumerable<Calsafen.ETL.Lib.Definition.Source.Source> IStep.EnumerateDependencies()
        {
            // A step without a source yields no dependencies instead of a null element.
            if (this.Source is null)
                yield break;

            yield return this.Source;
        }

        /// <inheritdoc/>
        IStep ICloneable<IStep>.Clone() => this.Clone();

        /// <inheritdoc/>
        IStep IStep.Clone(int newId)
        {
            // Only Id changes to newId. OrderBy is copied into a new array, and a null OrderBy
            // stays null. A null TakeRows is copied as null.
            var clone = new FilterStep()
            {
                Uuid = this.Uuid,
                Source = this.Source?.Clone(),
                Target = this.Target?.Clone(),
                Id = newId,
                OrderBy = this.OrderBy?.ToArray(),
                OrderMode = this.OrderMode,
                TakeRows = this.TakeRows,
                Name = this.Name,
                Description = this.Description,
                PreferVirtualOutput = this.PreferVirtualOutput
            };

            // Conditions cannot be set in the initializer, so each one is cloned into the list the
            // constructor created. Their order is kept.
            foreach (var condition in this.Conditions)
            {
                clone.Conditions.Add(condition.Clone());
            }

            return clone;
        }
        #endregion

        #region implements ICloneable<FilterStep>
        /// <inheritdoc/>
        public FilterStep Clone()
        {
            // This keeps the same Id, so the clone matches the original in Id and Uuid.
            return (FilterStep)((IStep)this).Clone(this.Id);
        }
        #endregion

        /// <summary>
        /// Gets the list of filter conditions for this filter step.
        /// </summary>
        public IList<ICondition> Conditions { get; }
    }

}
