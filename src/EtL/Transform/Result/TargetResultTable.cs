/*
 * Records a table that a step created, flagged as temporary or persistent, with or without a row
 * count; ToString prefixes the flag.
 */
namespace Calsafen.ETL.Lib.Etl.Transform.Result
{
    public class TargetResultTable : StepResultTable
    {
        private readonly bool _isTemporary;

        public TargetResultTable(string name, long rows, bool isTemporary)
            : base(name, rows)
        {
            _isTemporary = isTemporary;
        }

        /// <summary>
        /// Rows stays null here, so the summary shows an empty count.
        /// </summary>
        public TargetResultTable(string name, bool isTemporary)
            : base(name)
        {
            _isTemporary = isTemporary;
        }

        public bool IsTemporary => _isTemporary;

        public override string ToString()
        {
            return _isTemporary ? $"[TEMPORARY_TARGET] {Name}, {Rows} rows" : $"[TARGET] {Name}, {Rows} rows";
        }
    }
}
