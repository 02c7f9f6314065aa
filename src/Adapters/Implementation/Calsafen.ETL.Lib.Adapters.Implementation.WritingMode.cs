/*
 * Enumerates two choices for existing target tables: append rows to them or drop them.
 */
namespace Calsafen.ETL.Lib.Adapters.Implementation
{
    public enum WritingMode
    {
        AppendToExistingTables,
        DropExistingTables
    }
}
