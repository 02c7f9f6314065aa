using System.IO;
using System.Xml.Serialization;

namespace Calsafen.ETL.Lib.Definition.Steps.Mapping.Columns;

/// <summary>
/// Represents a fixed value to be the value of target column
/// </summary>
public class FixedColumnMapping : IPrimitiveColumnMapping
{
	/// <summary>
	/// Fixed value
	/// </summary>
	public object Value { get; set; }

	/// <summary>
	/// Name of the target column
	/// </summary>
	public string TargetName { get; set; }

	public string DbType { get; set; }

	public FixedColumnMapping()
	{
	}
	public FixedColumnMapping(string targetName, object value)
	{
		TargetName = targetName;
		Value = value;
	}

	/// <summary>
	/// A null value gives a string starting with ':'.
	/// </summary>
	public override string ToString() => $"{Value}:{TargetName}";

	IColumnMapping ICloneable<IColumnMapping>.Clone() => Clone();
	/// <summary>
	/// Values that are neither null, ICloneable nor marked serializable cannot be copied and raise
	/// NotSupportedException.
	/// </summary>
	public FixedColumnMapping Clone() => new()
	{
		TargetName = TargetName,
		Value = Value switch
		{
			null => null,
			ICloneable c => c.Clone(),
			_ when Value.GetType().IsSerializable =>
				CloneBySerialization(Value),
			_ => throw new NotSupportedException()
		},
		DbType = DbType
	};

	/// <summary>
	/// Round-trips through XmlSerializer, so only state that XmlSerializer writes out survives in
	/// the copy.
	/// </summary>
	private static object CloneBySerialization(object value)
	{
		var serializer = new XmlSerializer(value.GetType());
		using var stream = new MemoryStream();
		serializer.Serialize(stream, value);
		stream.Seek(0, SeekOrigin.Begin);
		return serializer.Deserialize(stream);
	}
}
