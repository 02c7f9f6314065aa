/*
 * Enumerates eight aggregation choices without explicit values, so FirstNonNull is 0 and Sum is 7,
 * and reordering members changes those numbers.
 */
using Calsafen.ETL.Lib.Definition.Steps.Joining;

namespace Calsafen.ETL.Lib.Definition.Steps.Aggregation
{
    public enum AggregationType
    {
        FirstNonNull,
        FirstNonEmpty,
        Concat,
        Coalesce,
        Max,
        Min,
        Avg,
        Sum
    }
}
