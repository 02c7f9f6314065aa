namespace Calsafen.ETL.Lib.Definition.Steps.Mapping.Columns;

using Calsafen.ETL.Lib.Definition.Steps.Aggregation;

/// <summary>
/// Defines a mapping definition where the target column is the product of combining at least two source columns
/// </summary>
public class ComplexColumnMapping : IMultipleColumnMapping, ICompactableColumnMapping
{
	/// <summary>
	/// Names of the source columns
	/// </summary>
	public string[] SourceNames { get; set; }

	/// <summary>
	/// Name of the target column
	/// </summary>
	public string TargetName { get; set; }

	public string DbType { get; set; }

	/// <summary>
	/// Aggregation to combine values from source columns
	/// </summary>
	public Aggregation Aggregation { get; set; }

	/// <summary>
	/// Without source names only the aggregation and target are shown, e.g. "Sum:Total"; otherwise
	/// names are joined by '-', e.g. "Sum:A-B:Total".
	/// </summary>
	public override string ToString()
		=> SourceNames is null || SourceNames.Length == 0
			? $"{Aggregation}:{TargetName}"
			: $"{Aggregation}:{string.Join("-", SourceNames)}:{TargetName}";

	/// <summary>
	/// Compacts the value, assuming mapping produces string<br/>
	/// => converts null string to <see cref="DBNull"/> <br/>
	/// => converts empty string to <see cref="DBNull"/> <br/>
	/// => trims the string
	/// </summary>
	public bool CompactValue { get; set; }

	IColumnMapping ICloneable<IColumnMapping>.Clone() => Clone();
	/// <summary>
	/// Source names are copied into a new array and the aggregation is cloned, so editing the copy
	/// does not change this mapping.
	/// </summary>
	public ComplexColumnMapping Clone() => new()
	{
		Aggregation = Aggregation?.Clone(),
		TargetName = TargetName,
		SourceNames = SourceNames?.ToArray(),
		DbType = DbType,
		CompactValue = CompactValue
	};
}
