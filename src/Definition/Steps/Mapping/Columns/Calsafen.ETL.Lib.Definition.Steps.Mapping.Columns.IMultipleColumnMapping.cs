/*
 * Column mapping that reads from an array of source column names rather than a single one.
 */
namespace Calsafen.ETL.Lib.Definition.Steps.Mapping.Columns
{
    public interface IMultipleColumnMapping : IColumnMapping, ICloneable<IColumnMapping>
    {
        public string[] SourceNames { get; set; }
    }
}
