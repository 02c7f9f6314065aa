/*
 * A deduplication strategy tied to one column, accepting only MaxValue or MinValue. Its type and
 * column are fixed at construction. Copies are rebuilt through the same constructor, so they pass
 * the same check.
 */
namespace Calsafen.ETL.Lib.Definition.Steps.Deduplicate.Strategies;

public class ColumnDeduplicationStrategy : DeduplicationStrategy, ICloneable<ColumnDeduplicationStrategy>
{
    public ColumnDeduplicationStrategy(DeduplicationStrategyType type, string columnName)
    {
        // Any other strategy type throws NotSupportedException; columnName itself is not checked.
        if (!new[] { DeduplicationStrategyType.MaxValue, DeduplicationStrategyType.MinValue}.Contains(type))
            throw new NotSupportedException($"The {nameof(DeduplicationStrategyType)} '{type}' is not valid for a {nameof(ColumnDeduplicationStrategy)}");
        Type = type;
        ColumnName = columnName;
    }
    public override DeduplicationStrategyType Type { get; }
    public string ColumnName { get; }

    public override DeduplicationStrategy Clone()
    {
        return ((ICloneable<ColumnDeduplicationStrategy>)this).Clone();
    }
    
    ColumnDeduplicationStrategy ICloneable<ColumnDeduplicationStrategy>.Clone()
    {
        return new ColumnDeduplicationStrategy(this.Type, this.ColumnName);
    }
}
