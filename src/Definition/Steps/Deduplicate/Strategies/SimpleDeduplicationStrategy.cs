/*
 * A deduplication strategy that needs no column. Its constructor rejects MaxValue and MinValue,
 * the exact opposite of the column strategy's check, so each type fits exactly one of the two
 * classes. Clone goes back through the constructor with the same type.
 */
namespace Calsafen.ETL.Lib.Definition.Steps.Deduplicate.Strategies;

public class SimpleDeduplicationStrategy : DeduplicationStrategy, ICloneable<SimpleDeduplicationStrategy>
{
    public SimpleDeduplicationStrategy(DeduplicationStrategyType type)
    {
        // Rejects MaxValue and MinValue with NotSupportedException; all other types are accepted.
        if (new[] { DeduplicationStrategyType.MaxValue, DeduplicationStrategyType.MinValue}.Contains(type))
            throw new NotSupportedException($"The {nameof(DeduplicationStrategyType)} '{type}' is not valid for a {nameof(SimpleDeduplicationStrategy)}");
        Type = type;
    }
    public override DeduplicationStrategyType Type { get; }

    public override string ToString()
    {
        // Any type outside the four listed cases prints as UNKNOWN.
        return Type switch
        {
            DeduplicationStrategyType.None => "NONE",
            DeduplicationStrategyType.Random => "RANDOM",
            DeduplicationStrategyType.Any => "ANY",
            DeduplicationStrategyType.All => "ALL",
            _ => "UNKNOWN"
        };
    }

    public override DeduplicationStrategy Clone()
    {
        return ((ICloneable<SimpleDeduplicationStrategy>)this).Clone();
    }

    SimpleDeduplicationStrategy ICloneable<SimpleDeduplicationStrategy>.Clone()
    {
        return new SimpleDeduplicationStrategy(this.Type);
    }
}
