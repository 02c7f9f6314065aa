namespace Calsafen.ETL.Lib.Definition.Steps.Group.Actions
{
    /// <summary>
    /// Represents a recognition action within a grouping step.
    /// </summary>
    public class RecognizeGroupAction : GroupAction, ICloneable<RecognizeGroupAction>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="RecognizeGroupAction"/> class.
        /// </summary>
        public RecognizeGroupAction() : base()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="RecognizeGroupAction"/> class with specified group key and count columns.
        /// </summary>
        /// <param name="groupKeyColumn">The column used as the group key.</param>
        /// <param name="groupCountColumn">The column used to count groups.</param>
        public RecognizeGroupAction(string groupKeyColumn, string groupCountColumn) : this()
        {
            // GroupKeyColumn belongs only to this action. GroupCountColumn is the base-class
            // column it shares with DeduplicateGroupAction.
            this.GroupKeyColumn = groupKeyColumn;
            this.GroupCountColumn = groupCountColumn;
        }

        /// <summary>
        /// Gets or sets the column used as the group key.
        /// </summary>
        public string? GroupKeyColumn { get; set; }

        /// <inheritdoc/>
        public override GroupActionType Type => GroupActionType.Recognize;

        /// <inheritdoc/>
        public override GroupAction Clone()
        {
            // The override goes through the typed copy, so callers that hold a GroupAction still
            // get a RecognizeGroupAction.
            return ((ICloneable<RecognizeGroupAction>)this).Clone();
        }

        #region implements ICloneable<RecognizeGroupAction> 
        RecognizeGroupAction ICloneable<RecognizeGroupAction>.Clone()
        {
            // Both copied members are strings, so copying the references is enough. Type comes
            // from the override and is not copied.
            var clone = new RecognizeGroupAction()
            {
                GroupKeyColumn = this.GroupKeyColumn,
                GroupCountColumn = this.GroupCountColumn
            };

            return clone;
        }
        #endregion
    }
}
