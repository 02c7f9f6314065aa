/*
 * Converts map steps between their object form and a JSON object, handing the target, each source
 * and each column mapping to the three injected serializers. Serialize always writes id, the
 * lowercase type name and the map-remaining flag, and writes other fields only when they are set.
 * Sources are written as an array and columns as an object keyed by target column name.
 * Deserialize checks property types and rejects unknown keys before building the step. It accepts
 * a source given either as one value or as an array, and fails when the step neither maps
 * remaining columns nor lists any column mapping.
 */
using Newtonsoft.Json.Linq;
using Calsafen.ETL.Lib.Definition.Serialization.Exceptions;
using Calsafen.ETL.Lib.Definition.Serialization.Helpers;
using Calsafen.ETL.Lib.Definition.Steps.Mapping;
using System;
using System.Linq;

namespace Calsafen.ETL.Lib.Definition.Serialization.Composited.Steps
{
	public class MapStepEtlSerializer : BaseEtlSerializer<MapStep>
	{
		private readonly TableTargetSerializer tableTargetSerializer;
		private readonly SourceEtlSerializer sourceSerializer;
		private readonly ColumnMappingEtlSerializer columnMappingSerializer;

		public MapStepEtlSerializer(
			TableTargetSerializer tableTargetSerializer,
			SourceEtlSerializer sourceSerializer,
			ColumnMappingEtlSerializer columnMappingSerializer)
		{
			this.tableTargetSerializer = tableTargetSerializer;
			this.sourceSerializer = sourceSerializer;
			this.columnMappingSerializer = columnMappingSerializer;
		}

		public override JToken Serialize(MapStep input)
		{
			// A null step produces a null token rather than an empty object.
			if (input == null) return null;

			var jsonObject = new JObject
			{
				[JsonKeys.Id] = input.Id,
				[JsonKeys.Type] = input.Type.ToString().ToLowerInvariant()
			};

			if (input.Name != null)
				jsonObject[JsonKeys.Name] = input.Name;

			if (input.Description != null)
				jsonObject[JsonKeys.Description] = input.Description;

			if (input.Uuid.HasValue)
				jsonObject[JsonKeys.Uuid] = input.Uuid;

			// A null Sources omits the key, but a non-null one always writes it, leaving an empty
			// array if every source serializes to null.
			if (input.Sources != null)
			{
				JArray sourcesArray = new JArray();
				// Sources that serialize to null are dropped, so three sources with one null yield
				// a two-entry array.
				foreach (var source in input.Sources.Select(sourceSerializer.Serialize).Where(s => s != null))
				{
					sourcesArray.Add(source);
				}

				jsonObject[JsonKeys.Source] = sourcesArray;
			}

			var jsonTarget = tableTargetSerializer.Serialize(input.Target);
			if (jsonTarget is not null)
				jsonObject[JsonKeys.Target] = jsonTarget;

			if (input.Columns != null)
			{
				var columnsObject = new JObject();
				foreach (var columnMapping in input.Columns)
				{
					var jsonColumnMapping = columnMappingSerializer.Serialize(columnMapping);
					if (jsonColumnMapping is not null)
						columnsObject[columnMapping.TargetName] = jsonColumnMapping;
				}

				jsonObject[JsonKeys.Columns] = columnsObject;
			}

			jsonObject[JsonKeys.MapRemaining] = input.MapRemaining;

			return jsonObject;
		}

		public override MapStep Deserialize(JToken jsonToken)
		{
			if (jsonToken == null) return null;
			if (jsonToken is not JObject jObject)
				throw new EtlWrongPropertyTypeException(
					JsonKeys.Step, jsonToken.Type, JTokenType.Object);

			// The id is read first because every later error context is built from it; id 7 gives
			// the MapStepWithId prefix followed by "7".
			int id = JsonPropertiesAssertion.IsInt(JsonKeys.Step, jObject, JsonKeys.Id, false);
			string name = JsonPropertiesAssertion.IsString(JsonKeys.MapStepWithId + id.ToString(), jObject, JsonKeys.Name, true);
			string description = JsonPropertiesAssertion.IsString(JsonKeys.MapStepWithId + id.ToString(), jObject, JsonKeys.Description, true);
			bool mapRemaining = JsonPropertiesAssertion.IsBool(JsonKeys.MapStepWithId + id.ToString(), jObject, JsonKeys.MapRemaining, true);
			JObject columns = JsonPropertiesAssertion.IsObject(JsonKeys.MapStepWithId + id.ToString(), jObject, JsonKeys.Columns, true);
			Guid? uuid = JsonPropertiesAssertion.IsGuid(JsonKeys.StepUuid, jObject, JsonKeys.Uuid, true);

			// Source must be present, and AllKnown then rejects any key outside the listed set, so
			// a misspelled property fails instead of being ignored.
			JsonPropertiesAssertion.IsDefined(JsonKeys.MapStepWithId + id.ToString(), jObject, JsonKeys.Source);
			JsonPropertiesAssertion.AllKnown(JsonKeys.MapStepWithId + id.ToString(), jObject,
				JsonKeys.Id,
				JsonKeys.Name,
				JsonKeys.Description,
				JsonKeys.Type,
				JsonKeys.MapRemaining,
				JsonKeys.Columns,
				JsonKeys.Target,
				JsonKeys.Source,
				JsonKeys.Uuid);

			// Type is allowed by AllKnown but is not read into the step here.
			var result = new MapStep()
			{
				Id = id,
				Name = name,
				Description = description,
				MapRemaining = mapRemaining,
				Target = tableTargetSerializer.Deserialize(jObject[JsonKeys.Target]),
				Uuid = uuid
			};

			// A single source token is wrapped into a one-element array, so Sources is set either
			// way and matches the array shape that Serialize writes.
			var jsonSourceCanBeArray = jObject[JsonKeys.Source];
			if (jsonSourceCanBeArray is JArray array)
			{
				result.Sources = array
					.Select(a => sourceSerializer.Deserialize(a))
					.ToArray();
			}
			else
			{
				result.Sources = [sourceSerializer.Deserialize(jsonSourceCanBeArray)];
			}

			if (columns != null)
				foreach (var columnMapping in columnMappingSerializer.SerializeCollection(columns))
					result.Columns.Add(columnMapping);

			// A step that neither maps remaining columns nor names any column is rejected; for
			// example, map-remaining false with an empty columns object throws.
			if (!result.MapRemaining && !result.Columns.Any())
				throw new EtlSerializationException(JsonKeys.Step, JsonKeys.ErrorNoColumnMapDefined);

			return result;
		}
	}
}
