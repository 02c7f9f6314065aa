/*
 * Mapping contract with a settable target column name and database type string, cloneable as
 * IColumnMapping.
 */
namespace Calsafen.ETL.Lib.Definition.Steps.Mapping.Columns
{
    public interface IColumnMapping : ICloneable<IColumnMapping>
    {
        public string TargetName { get; set; }
        public string DbType { get; set; }
    }
}
