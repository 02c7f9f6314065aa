/*
 * Records a source table that a step looked for: the two-argument constructor marks it as found
 * with a row count, and the name-only constructor marks it as missing with zero rows.
 */
namespace Calsafen.ETL.Lib.Etl.Transform.Result
{
    public class StepResultSource : StepResultTable
    {
        private readonly bool _existing;

        public StepResultSource(string name, long rows)
            : base(name, rows)
        {
            _existing = true;
        }

        public StepResultSource(string name)
            : base(name, 0)
        {
            _existing = false;
        }

        public bool Existing => _existing;

        public override string ToString()
        {
            return _existing ? $"[SOURCE_FOUND] {Name}, {Rows} rows" : $"[SOURCE_MISSING] {Name}";
        }
    }
}
