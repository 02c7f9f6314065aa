using Calsafen.ETL.Lib.Database.Naming;

namespace Calsafen.ETL.Lib.Etl.Transform.Filtering;

/// <summary>
/// Generates a name for the custom condition column
/// </summary>
public static class CustomConditionColumnNameGenerator
{
    /// <summary>
    /// Creates a name for the custom condition column
    /// </summary>
    /// <param name="context">Naming conventions used to build the column name</param>
    /// <param name="customCondition">Input custom condition</param>
    /// <returns>Generated name for the custom condition column</returns>
    public static string GenerateName(INamingConventions context, string customCondition)
        => context.GetTempColumnName("case_" + (Math.Abs(customCondition.Trim().ToLowerInvariant().GetHashCode()) % 1000), false);
}
