using Calsafen.ETL.Lib.Definition.Source;
using Calsafen.ETL.Lib.Definition.Steps.Group.Actions;
using Calsafen.ETL.Lib.Definition.Target;

namespace Calsafen.ETL.Lib.Definition.Steps.Group
{
    /// <summary>
    /// Represents a grouping step in a job definition.
    /// </summary>
    public class GroupStep : ISourceStep, ITargetStep, ICloneable<GroupStep>
    {
        #region constructors
        /// <summary>
        /// Initializes a new instance of the <see cref="GroupStep"/> class.
        /// </summary>
        public GroupStep()
        {
            // Type has no setter, so this is the only place it is set; every other constructor
            // chains here, so each instance reports StepType.Group.
            this.Type = StepType.Group;
            // Each new instance gets a fresh Uuid, but IStep.Clone overwrites it with the
            // original's, so a clone keeps the same Uuid as its source.
            this.Uuid = Guid.NewGuid();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="GroupStep"/> class with a specified ID.
        /// </summary>
        /// <param name="id">The ID of the grouping step.</param>
        public GroupStep(int id) : this()
        {
            this.Id = id;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="GroupStep"/> class with a specified ID and name.
        /// </summary>
        /// <param name="id">The ID of the grouping step.</param>
        /// <param name="name">The name of the grouping step.</param>
        public GroupStep(int id,string name) : this(id)
        {
            this.Name = name;
        }
        #endregion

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
        public StepType Type { get; }
        /// <inheritdoc/>
        public Source.Source? Source { get; set; }
        /// <inheritdoc/>
        public TableTarget? Target { get; set; }

        /// <inheritdoc/>
        public override string ToString()
        {
            // Uuid is settable and can be cleared, so the format leaves out the Uuid when it is
            // null.
            return this.Uuid != null ? $"({this.Id}, {this.Uuid}) {this.Name} {this.Source} -> {this.Target}" : $"({this.Id}) {this.Name} {this.Source} -> {this.Target}";
        }

        /// <inheritdoc/>
        IEnumerable<Source.Source> IStep.EnumerateDependencies()
        {
            // A step without a source yields an empty sequence rather than a null element.
            if (this.Source is null)
                yield break;

            yield return this.Source;
        }

        /// <inheritdoc/>
        IStep ICloneable<IStep>.Clone() => this.Clone();

        /// <inheritdoc/>
        IStep IStep.Clone(int newId)
        {
            // Only Id changes to newId. Uuid and the scalar settings are copied, and Source,
            // Target and Action are cloned so the copy shares no mutable parts. A null member
            // stays null.
            var clone = new GroupStep()
            {
                Uuid = this.Uuid,
                Id = newId,
                Name = this.Name,
                Description = this.Description,
                Source = this.Source?.Clone(),
                Target = this.Target?.Clone(),
                Action = this.Action?.Clone(),
                PreferVirtualOutput = this.PreferVirtualOutput,
            };

            // The array is copied so that changing elements in one step does not affect the other.
            // A null GroupColumns stays null on the clone.
            if (this.GroupColumns != null)
                clone.GroupColumns = (string[])this.GroupColumns.Clone();

            return clone;
        }
        #endregion

        #region implements ICloneable<GroupStep>
        /// <inheritdoc/>
        public GroupStep Clone()
        {
            // This keeps the same Id, so the clone matches the original in both Id and Uuid.
            return (GroupStep)((IStep)this).Clone(this.Id);
        }
        #endregion

        /// <summary>
        /// Gets or sets the action performed on each group.
        /// </summary>
        public GroupAction? Action { get; set; }
        /// <summary>
        /// Gets or sets the columns used for grouping in the grouping step.
        /// </summary>
        public string[]? GroupColumns { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to prefer virtual output.
        /// </summary>
        public bool PreferVirtualOutput { get; set; }
    }
}
