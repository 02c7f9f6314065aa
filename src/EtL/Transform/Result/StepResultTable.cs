/*
 * Base class for result table records, holding a name and an optional row count.
 */
namespace Calsafen.ETL.Lib.Etl.Transform.Result
{
    public abstract class StepResultTable
    {
        private readonly string _name;
        /// <summary>
        /// Null when the name-only constructor is used, so ToString prints an empty count, e.g.
        /// "orders,  rows".
        /// </summary>
        private readonly long? _rows;

        protected StepResultTable(string name, long rows)
        {
            _name = name;
            _rows = rows;
        }

        protected StepResultTable(string name)
        {
            _name = name;
        }

        public string Name => _name;
        public long? Rows => _rows;

        public override string ToString()
        {
            return $"{Name}, {Rows} rows";
        }
    }
}
