/*
 * Enumerates six ordering and equality comparisons, followed by three further operators named
 * Contains, EndsWith and StartsWith.
 */
namespace Calsafen.ETL.Lib.Definition.Steps.Filtering.Conditions
{
    public enum ComparisonOperator
    {
        GreaterThan,
        GreaterThanOrEqual,
        LessThan,
        LessThanOrEqual,
        Equal,
        NotEqual,
        Contains,
        EndsWith,
        StartsWith
    }
}
