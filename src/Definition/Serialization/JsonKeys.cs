namespace Calsafen.ETL.Lib.Definition.Serialization
{
    /// <summary>
    /// JSON property names and error labels of the step serializers.
    /// </summary>
    public static class JsonKeys
    {
        public const string Id = "id";
        public const string Uuid = "uuid";
        public const string Type = "type";
        public const string Name = "name";
        public const string Description = "description";
        public const string Source = "source";
        public const string Target = "target";
        public const string Columns = "columns";
        public const string Column = "column";
        public const string Options = "options";
        public const string MapRemaining = "mapRemaining";
        public const string Lookups = "lookups";
        public const string Strategy = "strategy";
        public const string GroupBy = "groupBy";
        public const string Action = "action";
        public const string GroupColumns = "groupColumns";
        public const string Step = "step";
        public const string StepUuid = "step.uuid";
        /// <summary>
        /// This value ends with a dot, so appending an id gives a form such as "mapStep.7".
        /// </summary>
        public const string MapStepWithId = "mapStep.";
        /// <summary>
        /// SplitStep is the plain key. SplitStepWithId below is the same text with a trailing dot.
        /// </summary>
        public const string SplitStep = "splitStep";
        public const string SplitStepWithId = "splitStep.";
        /// <summary>
        /// This is a message, not a property name.
        /// </summary>
        public const string ErrorNoColumnMapDefined = "No column mapping is defined and mapRemaining is not set.";
    }

    /// <summary>
    /// Property names of the deduplicate and enrich steps.
    /// </summary>
    public static class P
    {
        /// <summary>
        /// Each value aliases a JsonKeys constant, so changing a key there changes it here. Because
        /// these are const, the values are copied into callers at compile time, and callers must be
        /// rebuilt to see a change.
        /// </summary>
        public const string Id = JsonKeys.Id;
        public const string Uuid = JsonKeys.Uuid;
        public const string Type = JsonKeys.Type;
        public const string Name = JsonKeys.Name;
        public const string Description = JsonKeys.Description;
        public const string Source = JsonKeys.Source;
        public const string Target = JsonKeys.Target;
        public const string Column = JsonKeys.Column;
        public const string Lookups = JsonKeys.Lookups;
        public const string Strategy = JsonKeys.Strategy;
        public const string GroupBy = JsonKeys.GroupBy;
    }

    /// <summary>
    /// Property names of the group step.
    /// </summary>
    public static class GroupStepJsonLabels
    {
        public const string Id = JsonKeys.Id;
        public const string Uuid = JsonKeys.Uuid;
        public const string Type = JsonKeys.Type;
        public const string Name = JsonKeys.Name;
        public const string Description = JsonKeys.Description;
        public const string Source = JsonKeys.Source;
        public const string Target = JsonKeys.Target;
        public const string Action = JsonKeys.Action;
        public const string GroupColumns = JsonKeys.GroupColumns;
        /// <summary>
        /// Unlike the other members, this does not alias JsonKeys.Step; it is a readable label.
        /// </summary>
        public const string Step = "group step";
    }

    /// <summary>
    /// Property names shared by all steps.
    /// </summary>
    public static class GeneralJsonLabels
    {
        public const string Uuid = JsonKeys.Uuid;
        public const string Name = JsonKeys.Name;
        public const string Description = JsonKeys.Description;
        /// <summary>
        /// This name has no JsonKeys counterpart.
        /// </summary>
        public const string Property = "property";
    }
}
