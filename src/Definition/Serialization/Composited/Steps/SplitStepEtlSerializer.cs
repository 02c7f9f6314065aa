/*
 * Converts split steps between objects and JSON, delegating the target, the single source and the
 * options to injected serializers. Serialize writes id and the lowercase type name, then adds
 * name, description, uuid, target, source, column and options only when each is non-null.
 * Deserialize requires a JSON object and checks it for an id, a column, and options given as an
 * object or string. It rejects unknown keys and builds the step through its id-and-name
 * constructor.
 */
using Newtonsoft.Json.Linq;
using Calsafen.ETL.Lib.Definition.Serialization.Exceptions;
using Calsafen.ETL.Lib.Definition.Serialization.Helpers;
using Calsafen.ETL.Lib.Definition.Steps.Splitting;
using System;

namespace Calsafen.ETL.Lib.Definition.Serialization.Composited.Steps
{
	public class SplitStepEtlSerializer : BaseEtlSerializer<SplitStep>
	{
		private readonly TableTargetSerializer tableTargetSerializer;
		private readonly SourceEtlSerializer sourceSerializer;
		private readonly SplitOptionsEtlSerializer splitOptionsSerializer;

		public SplitStepEtlSerializer(
			TableTargetSerializer tableTargetSerializer,
			SourceEtlSerializer sourceSerializer,
			SplitOptionsEtlSerializer splitOptionsSerializer)
		{
			this.tableTargetSerializer = tableTargetSerializer;
			this.sourceSerializer = sourceSerializer;
			this.splitOptionsSerializer = splitOptionsSerializer;
		}

		public override JToken Serialize(SplitStep input)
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

			var target = tableTargetSerializer.Serialize(input.Target);
			if (target is not null)
				jsonObject[JsonKeys.Target] = target;

			// A split step has one source, written as a single value rather than the array a map
			// step uses.
			var source = sourceSerializer.Serialize(input.Source);
			if (source != null)
				jsonObject[JsonKeys.Source] = source;

			if (input.Column != null)
				jsonObject[JsonKeys.Column] = input.Column;

			var options = splitOptionsSerializer.Serialize(input.Options);
			if (options != null)
				jsonObject[JsonKeys.Options] = options;

			return jsonObject;
		}

		public override SplitStep Deserialize(JToken jsonToken)
		{
			// Any token that is not a JSON object, such as an array or a plain value, fails with a
			// wrong-type error naming the split step.
			if (jsonToken is not JObject jObject)
				throw new EtlWrongPropertyTypeException(
					JsonKeys.SplitStep, jsonToken.Type, JTokenType.Object);

			// The id is read first because it forms the context prefix for every later assertion
			// message.
			int id = JsonPropertiesAssertion.IsInt(JsonKeys.SplitStep, jObject, JsonKeys.Id, false);
			string name = JsonPropertiesAssertion.IsString(JsonKeys.SplitStepWithId + id.ToString(), jObject, JsonKeys.Name, true);
			string description = JsonPropertiesAssertion.IsString(JsonKeys.SplitStepWithId + id.ToString(), jObject, JsonKeys.Description, true);
			// Column passes false, like the id, while name and description pass true.
			string column = JsonPropertiesAssertion.IsString(JsonKeys.SplitStepWithId + id.ToString(), jObject, JsonKeys.Column, false);
			Guid? uuid = JsonPropertiesAssertion.IsGuid(JsonKeys.StepUuid, jObject, JsonKeys.Uuid, true);

			// The result is discarded; the call only checks that options exists with an object or
			// string value before the options serializer receives it below.
			JsonPropertiesAssertion.IsObjectOrString(JsonKeys.SplitStepWithId + id.ToString(), jObject, JsonKeys.Options, false);
			JsonPropertiesAssertion.AllKnown(JsonKeys.SplitStepWithId + id.ToString(), jObject,
				JsonKeys.Id,
				JsonKeys.Name,
				JsonKeys.Description,
				JsonKeys.Type,
				JsonKeys.Options,
				JsonKeys.Column,
				JsonKeys.Target,
				JsonKeys.Source,
				JsonKeys.Uuid);

			// Target, source and options are parsed from their raw tokens by their own
			// serializers; Type passes AllKnown but is not read here.
			var split = new SplitStep(id, name)
			{
				Description = description,
				Target = tableTargetSerializer.Deserialize(jObject[JsonKeys.Target]),
				Source = sourceSerializer.Deserialize(jObject[JsonKeys.Source]),
				Column = column,
				Options = splitOptionsSerializer.Deserialize(jObject[JsonKeys.Options]),
				Uuid = uuid
			};
			return split;
		}
	}
}
