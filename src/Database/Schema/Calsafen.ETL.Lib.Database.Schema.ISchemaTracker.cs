/*
 * Declares a schema store keyed by table name. Whole EtlDataTable schemas or single columns can be
 * set, with a column type given as a System.Type, a database type string or an EtlColumnDataType.
 * Schemas are read back by table or by column and copied per column or per table.
 */
using Calsafen.ETL.Lib.Definition.DataTable;
using Calsafen.ETL.Lib.Types;

namespace Calsafen.ETL.Lib.Database.Schema
{
    public interface ISchemaTracker
    {
        public EtlDataTable GetSchema(string tableName);

        public EtlDataColumn GetSchema(string tableName, string columnName);

        public void SetSchema(EtlDataTable dataTable);

        public void SetSchema(string tableName, EtlDataColumn dataColumn);

        public void SetSchema(string tableName, string columnName, System.Type type);

        public void SetSchema(string tableName, string columnName, string dbType);

        public void SetSchema(string tableName, string columnName, EtlColumnDataType type);

        public void CopySchema(string sourceTable, string sourceColumn, string targetTable, string targetColumn);

        public void CopySchema(string sourceTable, string targetTable);
    }
}
