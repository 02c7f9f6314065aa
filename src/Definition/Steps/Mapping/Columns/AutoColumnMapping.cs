namespace Calsafen.ETL.Lib.Definition.Steps.Mapping.Columns;

/// <summary>
/// Represents a mapping definition where the target column name is determined automatically based on source columns
/// </summary>
public class AutoColumnMapping : IPrimitiveColumnMapping
{
	/// <summary>
	/// Name of the target column
	/// </summary>
	/// <remarks>
	/// Either only prefix, or complete column name - depends on AutoColumnMappingKind
	/// </remarks>
	public string TargetName { get; set; }

	public string DbType { get; set; }

	/// <summary>
	/// To determine how the target column name is determined
	/// </summary>
	public AutoColumnMappingKind Kind { get; set; }

	/// <summary>
	/// Parameterless constructor leaves Kind at its default and TargetName null.
	/// </summary>
	public AutoColumnMapping()
	{
	}
	public AutoColumnMapping(string targetName, AutoColumnMappingKind kind)
	{
		TargetName = targetName;
		Kind = kind;
	}

	IColumnMapping ICloneable<IColumnMapping>.Clone() => Clone();
	/// <summary>
	/// All copied members are strings or the enum, so copying them by value gives an independent
	/// mapping.
	/// </summary>
	public AutoColumnMapping Clone() => new()
	{
		Kind = Kind,
		TargetName = TargetName,
		DbType = DbType
	};

	/// <summary>
	/// For example "Prefix:Src_", using the Kind name followed by the target name.
	/// </summary>
	public override string ToString() => $"{Kind}:{TargetName}";
}
