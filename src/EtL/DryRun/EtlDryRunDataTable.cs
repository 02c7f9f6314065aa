/*
 * Wraps an existing table for dry runs, with the same name, columns from Columns.Clone(), and a
 * temporary flag fixed at construction.
 */
using Calsafen.ETL.Lib.Definition.DataTable;
using Calsafen.ETL.Lib.Helpers;

namespace Calsafen.ETL.Lib.Etl.DryRun
{
    public class EtlDryRunDataTable : EtlDataTable
    {
        private readonly bool _isTemporary;

        public EtlDryRunDataTable(EtlDataTable table, bool isTemporary)
            : base(table.TableName)
        {
            Columns.AddRange(table.Columns.Clone());
            _isTemporary = isTemporary;
        }

        public bool IsTemporary => _isTemporary;
    }
}
