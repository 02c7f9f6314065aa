/*
 * Keeps one row out of a group of rows, the row with the largest or smallest value in one column.
 * The constructor fixes the strategy, and Deduplicate hands the rows to the max or min scan. Both
 * scans rank values through CompareValues.
 */
using System;
using System.Collections.Generic;

using Calsafen.ETL.Lib.Definition.Steps.Deduplicate.Strategies;

namespace Calsafen.ETL.Lib.Etl.Transform.Deduplication
{
	public class ColumnDeduplicator : IDeduplicator
	{
		private readonly string columnName;
		private readonly DeduplicationStrategyType type;

		/// <summary>
		/// Only MaxValue and MinValue are accepted, and any other strategy throws here, so the
		/// switch in Deduplicate always finds a matching case.
		/// </summary>
		public ColumnDeduplicator(DeduplicationStrategyType type, string columnName)
		{
			switch (type)
			{
				case DeduplicationStrategyType.MaxValue:
				case DeduplicationStrategyType.MinValue:
					break;

				default:
					throw new NotSupportedException($"Deduplication strategy '{type}' is not supported");
			}

			this.columnName = columnName;
			this.type = type;
		}

		/// <summary>
		/// A null dictionary yields nothing, and any other input yields exactly one row. An empty
		/// dictionary yields a single null, because the scan never assigns a row.
		/// </summary>
		public IEnumerable<IReadOnlyDictionary<string, object?>> Deduplicate(IReadOnlyDictionary<int, IReadOnlyDictionary<string, object?>> rows)
		{
			if (rows is not null)
			{
				switch (type)
				{
					case DeduplicationStrategyType.MaxValue:
						yield return DeduplicateMaxColumn(rows);
						break;

					case DeduplicationStrategyType.MinValue:
						yield return DeduplicateMinColumn(rows);
						break;
				}
			}
		}

		/// <summary>
		/// The first enumerated row sets the baseline, and a later row replaces it only when
		/// strictly greater, so ties keep the earlier row. Example: values 3, null, 7 keep the row
		/// holding 7.
		/// </summary>
		public IReadOnlyDictionary<string, object?> DeduplicateMaxColumn(IReadOnlyDictionary<int, IReadOnlyDictionary<string, object?>> rows)
		{
			object? maxValue = null;
			IReadOnlyDictionary<string, object?> maxValueRow = null;
			foreach (KeyValuePair<int, IReadOnlyDictionary<string, object?>> pair in rows)
			{
				if (maxValueRow == null)
				{
					maxValue = pair.Value[columnName];
					maxValueRow = pair.Value;
				}
				else
				{
					object? otherValue = pair.Value[columnName];
					if (CompareValues(pair.Value[columnName], maxValue) > 0)
					{
						maxValue = otherValue;
						maxValueRow = pair.Value;
					}
				}
			}
			return maxValueRow;
		}

		/// <summary>
		/// This is the max scan with a strictly-less test. For values 3, null, 7 the null row wins,
		/// because null ranks lowest.
		/// </summary>
		public IReadOnlyDictionary<string, object?> DeduplicateMinColumn(IReadOnlyDictionary<int, IReadOnlyDictionary<string, object?>> rows)
		{
			object? minValue = null;
			IReadOnlyDictionary<string, object?> minValueRow = null;
			foreach (KeyValuePair<int, IReadOnlyDictionary<string, object?>> pair in rows)
			{
				if (minValueRow == null)
				{
					minValue = pair.Value[columnName];
					minValueRow = pair.Value;
				}
				else
				{
					object? otherValue = pair.Value[columnName];
					if (CompareValues(pair.Value[columnName], minValue) < 0)
					{
						minValue = otherValue;
						minValueRow = pair.Value;
					}
				}
			}
			return minValueRow;
		}

		/// <summary>
		/// Null ranks below any value. Two values that are not both IComparable count as equal, so
		/// such a row never displaces the current pick.
		/// </summary>
		private static int CompareValues(object? a, object? b)
		{
			if (a == null && b == null)
				return 0;

			if (a == null)
				return -1;

			if (b == null)
				return 1;

			if (a is IComparable aComp && b is IComparable bComp)
				return aComp.CompareTo(bComp);

			return 0;
		}
	}
}
