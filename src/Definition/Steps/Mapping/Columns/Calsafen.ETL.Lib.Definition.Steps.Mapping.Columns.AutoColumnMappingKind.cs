/*
 * Six kinds of generated column value, from a number or Guid through date and time forms to the
 * table name.
 */
namespace Calsafen.ETL.Lib.Definition.Steps.Mapping.Columns
{
    public enum AutoColumnMappingKind
    {
        Number,
        Guid,
        Date,
        DateTime,
        Time,
        TableName
    }
}
