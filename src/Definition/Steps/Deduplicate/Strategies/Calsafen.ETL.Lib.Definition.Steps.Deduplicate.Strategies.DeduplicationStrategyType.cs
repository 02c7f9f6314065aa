/*
 * Enumerates six deduplication strategies, with None first and therefore the default value 0.
 */
namespace Calsafen.ETL.Lib.Definition.Steps.Deduplicate.Strategies
{
    public enum DeduplicationStrategyType
    {
        None,
        Random,
        Any,
        All,
        MaxValue,
        MinValue
    }
}
