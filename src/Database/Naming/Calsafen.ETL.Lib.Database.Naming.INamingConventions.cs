using Calsafen.ETL.Lib.Definition.Steps;

namespace Calsafen.ETL.Lib.Database.Naming
{
    /// <summary>
    /// A single place for generated object names, so that cleanup can find temp objects by their
    /// prefixes.
    /// </summary>
    public interface INamingConventions
    {
        public string TempColumnPrefix { get; }

        public string TempTablePrefix { get; }

        public string OutputPrefix { get; }

        /// <summary>
        /// Names of the columns that the mapping logic adds for itself.
        /// </summary>
        public NamingLogic Logic { get; }

        /// <summary>
        /// Gets source table name for step.
        /// </summary>
        /// <param name="stepId">Step identifier.</param>
        /// <returns>Name of source table the step.</returns>
        public string GetSourceTableName(int stepId);

        public string GetTargetTableName(IStep step);

        /// <summary>
        /// Pass withRandomSuffix true when several objects may share the same descriptive name.
        /// </summary>
        public string GetTempTableName(string descriptiveName, bool withRandomSuffix = false);

        public string GetTempColumnName(string descriptiveName, bool withRandomSuffix = false);
    }

    /// <summary>
    /// Names of the columns that the mapping logic adds for itself; a map with MapRemaining does
    /// not copy them.
    /// </summary>
    public class NamingLogic
    {
        /// <summary>
        /// The row number column of a virtual output.
        /// </summary>
        public string VirtualColumnName { get; init; } = "__virtual_id";

        /// <summary>
        /// Prefix of columns that the library keeps across steps.
        /// </summary>
        public string GlobalColumnPrefix { get; init; } = "__global_";
    }
}
