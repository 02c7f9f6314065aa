/*
 * The common base for deduplication strategies; each subclass fixes Type and returns its own copy.
 */
namespace Calsafen.ETL.Lib.Definition.Steps.Deduplicate.Strategies;

public abstract class DeduplicationStrategy : ICloneable<DeduplicationStrategy>
{
    public abstract DeduplicationStrategyType Type { get; }
    
    public abstract DeduplicationStrategy Clone();
}
