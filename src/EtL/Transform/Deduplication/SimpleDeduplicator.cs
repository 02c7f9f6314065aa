/*
 * Chooses which rows of one group of duplicates to keep, using a strategy fixed at construction:
 * none, one picked at random, all of them, or the first. Because results are yielded lazily, the
 * switch runs only when the caller enumerates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Calsafen.ETL.Lib.Definition.Steps.Deduplicate.Strategies;

namespace Calsafen.ETL.Lib.Etl.Transform.Deduplication
{
    public class SimpleDeduplicator : IDeduplicator
    {
        private readonly DeduplicationStrategyType _deduplicationStrategyType;
        private readonly Random _random;

        public SimpleDeduplicator(DeduplicationStrategyType deduplicationStrategyType)
        {
            _random = new Random();
            _deduplicationStrategyType = deduplicationStrategyType;

        }

        public IEnumerable<IReadOnlyDictionary<string, object>> Deduplicate(IReadOnlyDictionary<int, IReadOnlyDictionary<string, object>> rows)
        {
            switch (_deduplicationStrategyType)
            {
                case DeduplicationStrategyType.None:
                    yield break;
                case DeduplicationStrategyType.Random: 
                    // The upper bound of Next is exclusive, so the index falls in 0..Count-1. With
                    // 3 rows it is 0, 1 or 2, and Skip then lands on exactly that row. With no
                    // rows the index is 0 and First throws.
                    var index = _random.Next(0, rows.Count);
                    yield return rows.Values.Skip(index).Take(1).First();
                    break;
                case DeduplicationStrategyType.All:
                    foreach (var row in rows.Values)
                        yield return row;
                    break;
                case DeduplicationStrategyType.Any: 
                    // This is the first entry in enumeration order, which a dictionary does not
                    // tie to key order.
                    yield return rows.First().Value;
                    break;
                default:
                    throw new NotSupportedException($"Not supported DeduplicationStrategyType: {_deduplicationStrategyType}");
            }
        }
    }
}
