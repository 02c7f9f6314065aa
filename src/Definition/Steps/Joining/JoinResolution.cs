using Calsafen.ETL.Lib.Definition.Source;
using Calsafen.ETL.Lib.Definition.Steps.Aggregation;

namespace Calsafen.ETL.Lib.Definition.Steps.Joining;

/// <summary>
/// Describes how a specific column should be handled in case of a conflict when joining
/// </summary>
public partial class JoinResolution : ICloneable<JoinResolution>
{
    /// <summary>
    /// Strategy for resolving conflicts between columns in a join.
    /// </summary>
    public JoinResolution()
    {
    }

    /// <summary>
    /// Strategy for resolving conflicts between columns in a join.
    /// </summary>
    /// <param name="aggregation">Aggregation-type (and argument) to apply over all values.</param>
    public JoinResolution(Aggregation.Aggregation aggregation)
        : this(aggregation, null)
    {
    }

    /// <summary>
    /// Strategy for resolving conflicts between columns in a join.
    /// </summary>
    /// <param name="aggregation">Aggregation-type (and argument) to apply over all values.</param>
    /// <param name="customResolutionOrder">An optional source ordering by which to resolve non-NULL values.</param>
    public JoinResolution(AggregationType aggregationType, string? aggregationArgument)
        : this(new Aggregation.Aggregation(aggregationType, aggregationArgument))
    {
    }

    public JoinResolution(Aggregation.Aggregation aggregation, params Source.Source[]? customResolutionOrder)
    {
        Aggregation = aggregation;

        // An empty array is treated the same as no order, so callers only need to check for null.
        CustomResolutionOrder = customResolutionOrder is { Length: > 0 }
            ? customResolutionOrder
            : null;
    }


    /// <summary>
    /// When set, this takes precedence and CustomResolutionOrder is not applied.
    /// </summary>
    public Aggregation.Aggregation? Aggregation { get; set; }

    /// <summary>
    /// An optional ordering of sources.
    /// When present, each column's value is taken from the first source that provides a non-NULL value
    /// for that column. When absent (NULL), COALESCE across all sources is used.
    /// Only applied when <see cref="Aggregation"/> is <c>null</c>.
    /// </summary>
    public Source.Source[]? CustomResolutionOrder { get; set; }

    public JoinResolution Clone()
    {
        // Built through the parameterless constructor, so an empty order array is copied as empty
        // instead of being turned into null.
        return new JoinResolution
        {
            Aggregation = Aggregation?.Clone(),
            CustomResolutionOrder = CustomResolutionOrder?.Select(c => c.Clone()).ToArray()
        };
    }
}
