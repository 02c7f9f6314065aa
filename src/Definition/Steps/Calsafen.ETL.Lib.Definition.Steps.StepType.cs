namespace Calsafen.ETL.Lib.Definition.Steps
{
    /// <summary>
    /// Serialized definitions depend on these names, so renaming a member changes what a definition
    /// parses to.
    /// </summary>
    public enum StepType
    {
        Map,
        Join,
        Filter,
        Group,
        Sql,
        Deduplicate,
        Enrich,
        Split,
        /// <summary>
        /// A step that only reads; its output is never loaded.
        /// </summary>
        Select
    }
}
