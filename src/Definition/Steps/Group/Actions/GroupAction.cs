namespace Calsafen.ETL.Lib.Definition.Steps.Group.Actions
{
    /// <summary>
    /// Represents a base class for grouping actions within a grouping step.
    /// </summary>
    public abstract class GroupAction : ICloneable<GroupAction>
    {
        /// <summary>
        /// Gets the type of the grouping action.
        /// </summary>
        public abstract GroupActionType Type { get; }

        /// <summary>
        /// Creates a clone of the grouping action.
        /// </summary>
        /// <returns>A clone of the grouping action.</returns>
        public abstract GroupAction Clone();

        /// <summary>
        /// Gets or sets the column used to count groups.
        /// </summary>
        public string? GroupCountColumn { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="GroupAction"/> class.
        /// </summary>
        protected GroupAction()
        {
        }
    }
}
