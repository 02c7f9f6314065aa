/*
 * Converts an ETL definition to and from JSON text whose root object holds a Steps array, with one
 * object per step. The constructor wires shared part serializers into one serializer per step
 * kind, so every step serializer reuses the same source, target and aggregation instances. Reading
 * parses the whole input, sends each step object to the serializer chosen by its type key, and
 * checks each result against the steps already added before appending it. Writing picks the
 * serializer from the step's runtime class and emits indented JSON. The stream, reader, writer and
 * file overloads all lead into these two paths.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Calsafen.ETL.Lib.Definition.Serialization.Composited;
using Calsafen.ETL.Lib.Definition.Serialization.Composited.Steps;
using Calsafen.ETL.Lib.Definition.Serialization.Exceptions;
using Calsafen.ETL.Lib.Definition.Steps;
using Calsafen.ETL.Lib.Definition.Steps.Custom;
using Calsafen.ETL.Lib.Definition.Steps.Deduplicate;
using Calsafen.ETL.Lib.Definition.Steps.Enrich;
using Calsafen.ETL.Lib.Definition.Steps.Filtering;
using Calsafen.ETL.Lib.Definition.Steps.Group;
using Calsafen.ETL.Lib.Definition.Steps.Joining;
using Calsafen.ETL.Lib.Definition.Steps.Mapping;
using Calsafen.ETL.Lib.Definition.Steps.Splitting;
using System.Text;

namespace Calsafen.ETL.Lib.Definition.Serialization
{
    public class EtlSerializer
    {
        /// <summary>
        /// Part serializers passed into the step serializers below; being readonly, they are set
        /// once in the constructor and shared for the serializer's lifetime.
        /// </summary>
        protected readonly TableTargetSerializer TableTargetSerializer;
        protected readonly SourceEtlSerializer SourceEtlSerializer;
        protected readonly ColumnMappingEtlSerializer ColumnMappingSerializer;
        protected readonly AggregationEtlSerializer AggregationSerializer;
        protected readonly ConditionEtlSerializer ConditionSerializer;
        protected readonly JoinResolutionEtlSerializer JoinResolutionSerializer;
        protected readonly EnrichLookupEtlSerializer EnrichLookupSerializer;
        protected readonly DeduplicateStrategySerializer DeduplicateStrategySerializer;
        protected readonly SplitOptionsEtlSerializer SplitOptionsSerializer;
        protected readonly GroupActionEtlSerializer GroupActionEtlSerializer;

        /// <summary>
        /// One serializer per step kind. Serialize, SerializeAsync and DeserializeStep each choose
        /// among these eight, so a new step kind needs an entry in all three.
        /// </summary>
        protected readonly JoinStepSerializer JoinStepSerializer;
        protected readonly MapStepEtlSerializer MapStepSerializer;
        protected readonly EnrichStepSerializer EnrichStepSerializer;
        protected readonly FilterStepSerializer FilterStepSerializer;
        protected readonly SqlStepEtlSerializer SqlStepEtlSerializer;
        protected readonly DeduplicateStepSerializer DeduplicateStepSerializer;
        protected readonly GroupStepSerializer GroupStepSerializer;
        protected readonly SplitStepEtlSerializer SplitStepSerializer;
       
        /// <summary>
        /// Assignment order matters: a readonly field read before it is assigned is still null, so
        /// Aggregation, Source and ColumnMapping must be built before the serializers that receive
        /// them.
        /// </summary>
        public EtlSerializer()
        {
            TableTargetSerializer = new TableTargetSerializer();
            SourceEtlSerializer = new SourceEtlSerializer();
            AggregationSerializer = new AggregationEtlSerializer();
            ConditionSerializer = new ConditionEtlSerializer();
            ColumnMappingSerializer = new ColumnMappingEtlSerializer(AggregationSerializer);
            JoinResolutionSerializer = new JoinResolutionEtlSerializer(AggregationSerializer, SourceEtlSerializer);
            EnrichLookupSerializer = new EnrichLookupEtlSerializer(ColumnMappingSerializer, SourceEtlSerializer);
            DeduplicateStrategySerializer = new DeduplicateStrategySerializer();
            SplitOptionsSerializer = new SplitOptionsEtlSerializer();
            GroupActionEtlSerializer = new GroupActionEtlSerializer(AggregationSerializer);

            JoinStepSerializer = new JoinStepSerializer(TableTargetSerializer, SourceEtlSerializer, JoinResolutionSerializer, AggregationSerializer);
            SqlStepEtlSerializer = new SqlStepEtlSerializer(TableTargetSerializer, SourceEtlSerializer);
            EnrichStepSerializer = new EnrichStepSerializer(TableTargetSerializer, EnrichLookupSerializer, SourceEtlSerializer);
            MapStepSerializer = new MapStepEtlSerializer(TableTargetSerializer, SourceEtlSerializer, ColumnMappingSerializer);
            FilterStepSerializer = new FilterStepSerializer(TableTargetSerializer, SourceEtlSerializer, ConditionSerializer);
            SplitStepSerializer = new SplitStepEtlSerializer(TableTargetSerializer, SourceEtlSerializer, SplitOptionsSerializer);
            DeduplicateStepSerializer = new DeduplicateStepSerializer(TableTargetSerializer, SourceEtlSerializer, DeduplicateStrategySerializer);
            GroupStepSerializer = new GroupStepSerializer(TableTargetSerializer, SourceEtlSerializer, GroupActionEtlSerializer);
        }

        /// <summary>
        /// leaveOpen keeps the caller's stream usable after the reader is disposed; the caller
        /// still owns and closes it.
        /// </summary>
        public EtlDefinition Deserialize(Stream stream)
        {
            using TextReader textReader = new StreamReader(stream, leaveOpen: true);
            return Deserialize(textReader);
        }

        public async Task<EtlDefinition> DeserializeAsync(Stream stream, CancellationToken cancellationToken = new CancellationToken())
        {
            using TextReader textReader = new StreamReader(stream, leaveOpen: true);
            return await DeserializeAsync(textReader, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// The whole text is read and parsed before any step is built. Cancellation is checked only
        /// between steps, so a token cancelled during the read or parse is noticed at the first
        /// step.
        /// </summary>
        public async Task<EtlDefinition> DeserializeAsync(TextReader textReader, CancellationToken cancellationToken = new CancellationToken())
        {
            var etl = new EtlDefinition();

            // The indexer gives null for a missing key, and the cast gives null when Steps is not
            // an array. For example, {"Steps": {}} or {} both yield an empty definition instead of
            // an error.
            var array = JObject.Parse(await textReader.ReadToEndAsync().ConfigureAwait(false))[nameof(EtlDefinition.Steps)] as JArray;
            if (array == null)
                return etl;

            // Entries that are not objects are skipped silently. For example, in [1, {...}] only
            // the object becomes a step.
            foreach (var obj in array.OfType<JObject>())
            {
                cancellationToken.ThrowIfCancellationRequested();

                DeserializeStep(obj, etl);
            }
            return etl;
        }

        /// <summary>
        /// Synchronous twin of the reader overload, with the same parsing and skipping rules but no
        /// cancellation.
        /// </summary>
        public EtlDefinition Deserialize(TextReader textReader)
        {
            EtlDefinition etl = new EtlDefinition();

            var array = JObject.Parse(textReader.ReadToEnd())[nameof(EtlDefinition.Steps)] as JArray;
            if (array == null)
                return etl;

            foreach (var obj in array.OfType<JObject>())
            {
                DeserializeStep(obj, etl);
            }
            return etl;
        }

        /// <summary>
        /// The file stream is disposed as soon as parsing returns or throws.
        /// </summary>
        public EtlDefinition Deserialize(string file)
        {
            using var fileStream = File.OpenRead(file);
            return Deserialize(fileStream);
        }

        public async Task<EtlDefinition> DeserializeAsync(string file, CancellationToken cancellationToken = new CancellationToken())
        {
            await using var fileStream = File.OpenRead(file);
            return await DeserializeAsync(fileStream, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// A null definition returns null instead of throwing, and null Steps gives {"Steps": []}.
        /// Any step of an unhandled class aborts the whole call, so no partial JSON is returned.
        /// </summary>
        public string Serialize(EtlDefinition etl)
        {
            if (etl == null)
                return null;

            JArray array = new JArray();

            JObject root = new JObject {
                { nameof(EtlDefinition.Steps), array }
            };

            foreach (var step in etl.Steps ?? Enumerable.Empty<IStep>())
            {
                // The match is on the runtime class. If one step class ever derives from another,
                // the derived arm must come first, or the base arm would take it.
                JToken stepConfiguration = step switch
                {
                    MapStep ms => MapStepSerializer.Serialize(ms),
                    JoinStep js => JoinStepSerializer.Serialize(js),
                    FilterStep fs => FilterStepSerializer.Serialize(fs),
                    GroupStep gs => GroupStepSerializer.Serialize(gs),
                    DeduplicateStep ds => DeduplicateStepSerializer.Serialize(ds),
                    SqlStep ss => SqlStepEtlSerializer.Serialize(ss),
                    SplitStep ss => SplitStepSerializer.Serialize(ss),
                    EnrichStep es => EnrichStepSerializer.Serialize(es),
                    _ => throw new NotSupportedException("Unknown step type '" + step.GetType().Name + "'!")
                };

                array.Add(stepConfiguration);
            }

            return root.ToString(Formatting.Indented);
        }

        /// <summary>
        /// The whole document is built as a string before anything is written. For a null
        /// definition, Write gets a null string and writes nothing.
        /// </summary>
        public void Serialize(EtlDefinition etl, TextWriter textWriter)
        {
            textWriter.Write(Serialize(etl));
        }

        /// <summary>
        /// A buffer size of -1 selects the default. Disposing the writer flushes it into the stream
        /// but leaves the stream open because of leaveOpen.
        /// </summary>
        public void Serialize(EtlDefinition etl, Stream stream)
        {
            using TextWriter textWriter = new StreamWriter(stream, Encoding.UTF8, -1, leaveOpen: true);
            textWriter.Write(Serialize(etl));
        }

        /// <summary>
        /// The work is synchronous and returns an already completed task. The only async-specific
        /// behaviour is the cancellation check before each step. Keep the step switch identical to
        /// the one in Serialize.
        /// </summary>
        public Task<string> SerializeAsync(EtlDefinition etl, CancellationToken cancellationToken = new CancellationToken())
        {
            if (etl == null)
                return Task.FromResult<string>(null);

            JArray array = new JArray();

            JObject root = new JObject {
                { nameof(EtlDefinition.Steps), array }
            };

            foreach (var step in etl.Steps ?? Enumerable.Empty<IStep>())
            {
                cancellationToken.ThrowIfCancellationRequested();

                JToken stepConfiguration = step switch
                {
                    MapStep ms => MapStepSerializer.Serialize(ms),
                    JoinStep js => JoinStepSerializer.Serialize(js),
                    FilterStep fs => FilterStepSerializer.Serialize(fs),
                    GroupStep gs => GroupStepSerializer.Serialize(gs),
                    DeduplicateStep ds => DeduplicateStepSerializer.Serialize(ds),
                    SqlStep ss => SqlStepEtlSerializer.Serialize(ss),
                    SplitStep ss => SplitStepSerializer.Serialize(ss),
                    EnrichStep es => EnrichStepSerializer.Serialize(es),
                    _ => throw new NotSupportedException("Unknown step type '" + step.GetType().Name + "'!")
                };

                array.Add(stepConfiguration);
            }

            return Task.FromResult(root.ToString(Formatting.Indented));
        }

        public async Task SerializeAsync(EtlDefinition etl, TextWriter textWriter, CancellationToken cancellationToken = new CancellationToken())
        {
            // A null definition yields a null string, which WriteAsync writes as nothing.
            await textWriter.WriteAsync(await SerializeAsync(etl, cancellationToken).ConfigureAwait(false)).ConfigureAwait(false);
        }

        public async Task SerializeAsync(EtlDefinition etl, Stream stream, CancellationToken cancellationToken = new CancellationToken())
        {
            // await using disposes the writer asynchronously, flushing the text into the stream
            // before the method completes.
            await using TextWriter textWriter = new StreamWriter(stream, Encoding.UTF8, -1, leaveOpen: true);
            await textWriter.WriteAsync(await SerializeAsync(etl, cancellationToken).ConfigureAwait(false)).ConfigureAwait(false);
        }


        /// <summary>
        /// Builds one step, validates it against the steps already in the definition, and only then
        /// appends it. If any check throws, the step is not added and the exception leaves the
        /// whole deserialization.
        /// </summary>
        private void DeserializeStep(JObject obj, EtlDefinition etl)
        {
            // A missing type key yields null here rather than an exception.
            var stepTypeName = obj
                [JsonKeys.Type]
                ?.Value<string>();

            // A missing or empty type means a Map step. Parsing ignores case, so "filter" and
            // "FILTER" both give Filter. A name matching no member throws from Enum.Parse before
            // the switch. A numeric string parses even when no member has that value, and then
            // reaches the default branch.
            var stepType = string.IsNullOrEmpty(stepTypeName)
                ? StepType.Map
                : (StepType)Enum.Parse(typeof(StepType), stepTypeName, true);

            IStep? step;

            switch (stepType)
            {
                case StepType.Map: step = MapStepSerializer.Deserialize(obj); break;
                case StepType.Filter: step = FilterStepSerializer.Deserialize(obj); break;
                case StepType.Join: step = JoinStepSerializer.Deserialize(obj); break;
                case StepType.Group: step = GroupStepSerializer.Deserialize(obj); break;
                case StepType.Sql: step = SqlStepEtlSerializer.Deserialize(obj); break;
                case StepType.Deduplicate: step = DeduplicateStepSerializer.Deserialize(obj); break;
                case StepType.Enrich: step = EnrichStepSerializer.Deserialize(obj); break;
                case StepType.Split: step = SplitStepSerializer.Deserialize(obj); break;
                default: throw new NotSupportedException("Unknown step type '" + stepTypeName + "'!");
            }

            // Ids are compared only with earlier steps, so in a list with two steps sharing an Id,
            // the second one is reported.
            if (etl.Steps.Any(s => s.Id == step.Id))
                throw new EtlSerializationException(nameof(step.Id), "Duplicate Id: " + step.Id);

            // Uuid uniqueness is enforced only when this step has one, so any number of steps
            // without a Uuid may coexist.
            if (step.Uuid.HasValue && etl.Steps.Any(s => s.Uuid == step.Uuid))
                throw new EtlSerializationException(nameof(step.Uuid), "Duplicate Id: " + step.Id + ", Uuid:" + step.Uuid);

            // Steps that read from a source must come out of their serializer with a Source set; a
            // step without one is rejected here.
            if (step is ISourceStep source && source.Source == null)
                throw new EtlSerializationException(nameof(source), "Null Source in step: " + source.Id);

            etl.Steps.Add(step);
        }
    }
}
