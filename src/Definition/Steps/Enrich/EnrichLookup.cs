/*
 * Describes one enrichment lookup: the lookup sources to read, the key that pairs a field in the
 * primary input with a field in those sources, the column mapping to take from a match, and a
 * separator for cell values. Constructors take either one source or a sequence of them, and a
 * plain column name is wrapped in a SimpleColumnMapping. Clone builds an independent copy by
 * cloning the key, the mapping and each source.
 */
using Calsafen.ETL.Lib.Definition.Source;
using Calsafen.ETL.Lib.Definition.Steps.Mapping.Columns;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Calsafen.ETL.Lib.Definition.Steps.Enrich
{
    public class EnrichLookup : ICloneable<EnrichLookup>
    {
        private Definition.Source.Source[] _in;
        private EnrichKey _key;
        private string _cellValueSeparator;
        private IColumnMapping _column;

        /// <summary>
        /// A single source is wrapped in a one-element array, so callers can pass one table while
        /// In stays an array.
        /// </summary>
        public EnrichLookup(Definition.Source.Source inTable, EnrichKey key, string takeColumn)
        {
            In = new Definition.Source.Source[] { inTable };
            Key=key;
            Column = new SimpleColumnMapping(takeColumn);
        }
        public EnrichLookup(IEnumerable<Definition.Source.Source> inTable, EnrichKey key, string takeColumn)
        {
            // ToArray takes a snapshot, so later changes to the caller's collection do not reach
            // In.
            In = inTable.ToArray();
            Key = key;
            Column = new SimpleColumnMapping(takeColumn);
        }

        public EnrichLookup(Definition.Source.Source inTable, EnrichKey key, IColumnMapping takeColumn)
        {
            In =new Definition.Source.Source[] {  inTable };
            Key = key;
            Column = takeColumn;
        }
        public EnrichLookup(IEnumerable<Definition.Source.Source> inTable, EnrichKey key, IColumnMapping takeColumn)
        {
            In=inTable.ToArray();
            Key = key;
            Column = takeColumn;
        }
        /// <summary>
        /// Leaves every field null, including In and Key; Clone uses this constructor with an
        /// object initializer.
        /// </summary>
        public EnrichLookup()
        {
        }

        public Definition.Source.Source[] In { get => _in; set => _in=value; }
        public EnrichKey Key { get => _key; set => _key=value; }
        /// <summary>
        /// No constructor sets this, so it stays null unless assigned.
        /// </summary>
        public string CellValueSeparator { get => _cellValueSeparator; set => _cellValueSeparator=value; }
        public IColumnMapping Column { get=>_column; set=>_column=value; }

        public EnrichLookup Clone()
        {
            // The null-conditional calls keep unset parts null in the copy instead of throwing,
            // while each source in In is cloned on its own.
            return new EnrichLookup()
            {
                Column = Column?.Clone(),
                Key = Key?.Clone(),
                CellValueSeparator = CellValueSeparator,
                In = In?.Select(s=>s.Clone()).ToArray(),
            };
        }
    }
}
