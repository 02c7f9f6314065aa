/*
 * Defines a mapping step that reads from Sources, writes to a TableTarget and keeps its column
 * mappings in a collection built by the parameterless constructor. Every constructor chains to
 * that one, so Columns is never null and each new instance gets a fresh Uuid. Clone(int newId)
 * deep-copies the sources, target and columns, and the public Clone reuses the current Id.
 */
namespace Calsafen.ETL.Lib.Definition.Steps.Mapping;

using Calsafen.ETL.Lib.Definition.Source;
using Calsafen.ETL.Lib.Definition.Target;
using Calsafen.ETL.Lib.Definition.Steps.Mapping.Columns;

public class MapStep : ISourcesStep, ITargetStep
{
	public int Id { get; set; }

	public Guid? Uuid { get; set; }

	public bool PreferVirtualOutput { get; set; }

	public string Name { get; set; }

	public string Description { get; set; }

	public StepType Type => StepType.Map;

	public Source[] Sources { get; set; }
	IEnumerable<Source> ISourcesStep.Sources => Sources;

	public TableTarget Target { get; set; }

	public MapStepColumnCollection Columns { get; private set; }

	public bool MapRemaining { get; set; }

	public MapStep()
	{
		Columns = new MapStepColumnCollection();
		Uuid = Guid.NewGuid();
	}
	public MapStep(int id) : this()
	{
		Id = id;
	}
	public MapStep(int id, string name) : this(id)
	{
		Name = name;
	}
	public MapStep(int id, string name, IEnumerable<IColumnMapping> columns) : this(columns)
	{
		Id = id;
		Name = name;
	}
	public MapStep(IEnumerable<IColumnMapping> columns) : this()
	{
		foreach (var column in columns) Columns.Add(column);
	}

	/// <summary>
	/// One source is printed in parentheses and null sources are left out; otherwise only the count
	/// appears, so an empty array prints (0).
	/// </summary>
	public override string ToString()
		=> Uuid is not null
			? Sources?.Length == 1
				? $"[{Id}/{Uuid}/{Name}]({Sources[0]}) => {Target}{IOHelper.VirtualOutputMark}"
				: Sources is null
					? $"[{Id}/{Uuid}/{Name}] => {Target}{IOHelper.VirtualOutputMark}"
					: $"[{Id}/{Uuid}/{Name}]({Sources.Length}) => {Target}{IOHelper.VirtualOutputMark}"
			: Sources?.Length == 1
				? $"[{Id}/{Name}]({Sources[0]}) => {Target}{IOHelper.VirtualOutputMark}"
				: Sources is null
					? $"[{Id}/{Name}] => {Target}{IOHelper.VirtualOutputMark}"
					: $"[{Id}/{Name}]({Sources.Length}) => {Target}{IOHelper.VirtualOutputMark}";

	IEnumerable<Source> IStep.EnumerateDependencies()
	{
		if (Sources is not null)
			foreach (var source in Sources)
				yield return source;
	}

	IStep ICloneable<IStep>.Clone() => Clone();
	IStep IStep.Clone(int newId)
	{
		// The initializer overwrites the constructor's fresh Uuid with this step's Uuid, so the
		// clone and the original share it.
		var result = new MapStep()
		{
			Uuid = Uuid,
			Target = Target?.Clone(),
			Id = newId,
			MapRemaining = MapRemaining,
			Name = Name,
			Description = Description,
			PreferVirtualOutput = PreferVirtualOutput
		};

		if (Sources is not null)
			result.Sources = Sources.Select(s => s.Clone()).ToArray();

		foreach (var column in Columns)
			result.Columns.Add(column.Clone());

		return result;
	}

	public MapStep Clone() => (MapStep)((IStep)this).Clone(Id);
}
