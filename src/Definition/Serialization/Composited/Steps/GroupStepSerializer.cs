/*
 * Converts a group step to and from a JSON object. The source, target and action are handed to the
 * three injected serializers, and the remaining fields are written here. Serialize always writes
 * the id and the lowercased type, and adds every other field only when it is non-null. Deserialize
 * validates property types and rejects unknown keys before building the step. It then reads group
 * columns from either an array of strings or a single string, and substitutes a
 * RecognizeGroupAction when no action is given.
 */
using Newtonsoft.Json.Linq;
using Calsafen.ETL.Lib.Definition.Serialization.Exceptions;
using Calsafen.ETL.Lib.Definition.Serialization.Helpers;
using Calsafen.ETL.Lib.Definition.Steps;
using Calsafen.ETL.Lib.Definition.Steps.Group;
using Calsafen.ETL.Lib.Definition.Steps.Group.Actions;
using System;
using System.Linq;

namespace Calsafen.ETL.Lib.Definition.Serialization.Composited.Steps
{
    /// <summary>
    /// Serializer for GroupStep.
    /// </summary>
    /// <remarks>
    /// Create new instance of GroupStepSerializer.
    /// </remarks>
    /// <param name="tableTargetSerializer">Table target serializer implementation to use.</param>
    /// <param name="sourceSerializer">Source serializer implementation to use.</param>
    /// <param name="groupActionSerializer">Group action serializer implementation to use.</param>
    public class GroupStepSerializer(
        TableTargetSerializer tableTargetSerializer,
        SourceEtlSerializer sourceSerializer,
        GroupActionEtlSerializer groupActionSerializer) : BaseEtlSerializer<GroupStep>
    {
        /// <summary>
        /// The injected serializers are used in both directions, so the nested source, target and
        /// action JSON is written and read by the same code.
        /// </summary>
        private readonly TableTargetSerializer TableTargetSerializer = tableTargetSerializer;
        private readonly SourceEtlSerializer SourceSerializer = sourceSerializer;
        private readonly GroupActionEtlSerializer GroupActionSerializer = groupActionSerializer;

        /// <inheritdoc/>
        public override JToken? Serialize(GroupStep? input)
        {
            // null check
            if (input is null)
            {
                // Null input yields a null token rather than an empty object.
                return null;
            }

            // serialize
            JObject jsonObject = new()
            {
                [GroupStepJsonLabels.Id] = input.Id,
                [GroupStepJsonLabels.Type] = input.Type.ToString().ToLowerInvariant(),
            };

            // A source or target key is only added below when its serializer returns non-null, so
            // a step without one has no such key.
            var source = SourceSerializer.Serialize(input.Source);
            var target = TableTargetSerializer.Serialize(input.Target);

            // optional name
            if (input.Name is not null)
            {
                jsonObject[GroupStepJsonLabels.Name] = input.Name;
            }

            // optional description
            if (input.Description is not null)
            {
                jsonObject[GroupStepJsonLabels.Description] = input.Description;
            }

            // optional uuid
            if (input.Uuid is not null)
            {
                jsonObject[GroupStepJsonLabels.Uuid] = input.Uuid;
            }

            // optional source
            if (source is not null)
            {
                jsonObject[GroupStepJsonLabels.Source] = source;
            }

            // optional target
            if (target is not null)
            {
                jsonObject[GroupStepJsonLabels.Target] = target;
            }

            var action = GroupActionSerializer.Serialize(input.Action);

            // optional action
            if (action is not null)
            {
                jsonObject[GroupStepJsonLabels.Action] = action;
            }

            // optional columns
            if (input.GroupColumns is not null)
            {
                // Serialization always writes an array, even for one column or none, while the
                // reader below also accepts a single string; for example columns ["a"] are written
                // as ["a"].
                jsonObject[GroupStepJsonLabels.GroupColumns] = new JArray([.. input.GroupColumns.OfType<object>()]);
            }

            return jsonObject;
        }

        /// <inheritdoc/>
        public override GroupStep? Deserialize(JToken? jsonToken)
        {
            // Any token that is not an object raises EtlWrongPropertyTypeException, reporting the
            // actual token type against the expected object type.
            if (jsonToken is not JObject jsonObject)
            {
                throw new EtlWrongPropertyTypeException(GeneralJsonLabels.Property, jsonToken!.Type, JTokenType.Object);
            }

            // Id is read with the optional flag false, so it is required, while name, description
            // and uuid pass true and may be absent.
            int id = JsonPropertiesAssertion.IsInt($"{GroupStepJsonLabels.Id} property of {GroupStepJsonLabels.Step}", jsonObject, GroupStepJsonLabels.Id, false);
            string name = JsonPropertiesAssertion.IsString($"{GroupStepJsonLabels.Name} property of {GroupStepJsonLabels.Step} with id {id}", jsonObject, GeneralJsonLabels.Name, true);
            string description = JsonPropertiesAssertion.IsString($"{GroupStepJsonLabels.Description} property of {GroupStepJsonLabels.Step} with id {id}", jsonObject, GeneralJsonLabels.Description, true);
            Guid? uuid = JsonPropertiesAssertion.IsGuid($"{GroupStepJsonLabels.Uuid} with id {id}", jsonObject, GeneralJsonLabels.Uuid, true);
            // Any key not in this list is rejected, so a new property must be added here as well
            // as in Serialize to round-trip.
            JsonPropertiesAssertion.AllKnown($"{GroupStepJsonLabels.Step} property of {GroupStepJsonLabels.Step} with id {id}", jsonObject,
                [
                    GroupStepJsonLabels.Id,
                    GroupStepJsonLabels.Type,
                    GroupStepJsonLabels.Name,
                    GroupStepJsonLabels.Description,
                    GroupStepJsonLabels.Uuid,
                    GroupStepJsonLabels.Source,
                    GroupStepJsonLabels.Target,
                    GroupStepJsonLabels.Action,
                    GroupStepJsonLabels.GroupColumns
                ]);

            // deserialize inner labels
            JsonPropertiesAssertion.IsDefined($"{GroupStepJsonLabels.Source} property of {GroupStepJsonLabels.Step} with id {id}", jsonObject, GroupStepJsonLabels.Source);
            // The action may be an object or a string, or may be left out.
            JsonPropertiesAssertion.IsObjectOrString($"{GroupStepJsonLabels.Action} property of {GroupStepJsonLabels.Step} with id {id}", jsonObject, GroupStepJsonLabels.Action, true);

            // Source was just checked as defined, but the target token is passed to its serializer
            // even when the key is absent.
            GroupStep newStep = new()
            {
                Id = id,
                Name = name,
                Description = description,
                Target = TableTargetSerializer.Deserialize(jsonObject[GroupStepJsonLabels.Target]),
                Source = SourceSerializer.Deserialize(jsonObject[GroupStepJsonLabels.Source]),
                Uuid = uuid,
            };

            // optional columns
            JsonPropertiesAssertion.IsArrayOrString($"{GroupStepJsonLabels.GroupColumns} property of {GroupStepJsonLabels.Step} with id {id}", jsonObject, GroupStepJsonLabels.GroupColumns, true);

            // Group columns come in two shapes: ["region","year"] gives two columns and "region"
            // gives a one-element array; an absent key leaves GroupColumns unset.
            if (jsonObject[GroupStepJsonLabels.GroupColumns] is JArray arrayJsonToken)
            {
                var array = JsonPropertiesAssertion.IsArray($"{GroupStepJsonLabels.GroupColumns} property of {GroupStepJsonLabels.Step} with id {id}", jsonObject, GroupStepJsonLabels.GroupColumns);
                // Any non-string element, as in ["a", 1], throws; an empty array passes this check
                // and yields an empty column array.
                if (array.All(elem => elem.Type == JTokenType.String))
                {
                    newStep.GroupColumns = arrayJsonToken.Values<string>().ToArray();
                }
                else
                {
                    throw new EtlSerializationException(GeneralJsonLabels.Property, $"Columns array can contain only {JTokenType.String} type.");
                }
            }
            else if (jsonObject[GroupStepJsonLabels.GroupColumns] is JValue value)
            {
                // IsArrayOrString has already limited the non-array case to a string, and this
                // read returns that string as the only group column.
                string column = JsonPropertiesAssertion.IsString($"{GroupStepJsonLabels.GroupColumns} property of {GroupStepJsonLabels.Step} with id {id}", jsonObject, GroupStepJsonLabels.GroupColumns);

                newStep.GroupColumns = [column];
            }

            //optional action
            var action = jsonObject[GroupStepJsonLabels.Action];
            // A missing action key gives a RecognizeGroupAction instead of leaving the action
            // null.
            newStep.Action = action is null
                ? new RecognizeGroupAction()
                : GroupActionSerializer.Deserialize(action);

            return newStep;
        }
    }
}
