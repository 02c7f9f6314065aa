using Calsafen.ETL.Lib.Definition.Steps.Aggregation;

namespace Calsafen.ETL.Lib.Definition.Steps.Group.Actions
{
    /// <summary>
    /// Represents a deduplication action within a grouping step.
    /// </summary>
    public class DeduplicateGroupAction : GroupAction, ICloneable<DeduplicateGroupAction>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DeduplicateGroupAction"/> class.
        /// </summary>
        public DeduplicateGroupAction() : base()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DeduplicateGroupAction"/> class with a specified group count column.
        /// </summary>
        /// <param name="groupCountColumn">The column used to count duplicates.</param>
        public DeduplicateGroupAction(string groupCountColumn) : base()
        {
            this.GroupCountColumn = groupCountColumn;
        }

        /// <inheritdoc/>
        public override GroupActionType Type => GroupActionType.Deduplicate;

        /// <inheritdoc/>
        public override GroupAction Clone()
        {
            // The public override and the typed interface both go through one copy routine, so
            // both return the same kind of copy.
            return ((ICloneable<DeduplicateGroupAction>)this).Clone();
        }

        /// <summary>
        /// Gets or sets the default aggregation for the deduplication action.
        /// </summary>
        public Aggregation.Aggregation? DefaultAggregation { get; set; }

        /// <summary>
        /// Gets or sets the column resolution for the deduplication action.
        /// </summary>
        public Dictionary<string, Aggregation.Aggregation>? ColumnResolution { get; set; }

        #region implements ICloneable<DeduplicateGroupAction>
        DeduplicateGroupAction ICloneable<DeduplicateGroupAction>.Clone()
        {
            // GroupCountColumn is passed through the constructor, and DefaultAggregation is cloned
            // rather than shared.
            var clone = new DeduplicateGroupAction(this.GroupCountColumn)
            {
                DefaultAggregation = this.DefaultAggregation?.Clone()
            };

            // A null ColumnResolution stays null on the clone rather than becoming an empty
            // dictionary.
            if (this.ColumnResolution == null)
                return clone;

            // The clone's dictionary always compares keys case-insensitively, whatever comparer
            // the original used. Keys that differ only by case collapse into one entry, and the
            // last one enumerated wins.
            clone.ColumnResolution = new Dictionary<string, Aggregation.Aggregation>(StringComparer.OrdinalIgnoreCase);
            foreach (var c in this.ColumnResolution)
            {
                // Each aggregation is cloned so the copy shares no aggregation instances with the
                // original. The indexer overwrites a key that already exists instead of throwing.
                clone.ColumnResolution[c.Key] = c.Value.Clone();
            }

            return clone;
        }
        #endregion
    }
}
