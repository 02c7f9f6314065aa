namespace Calsafen.ETL.Lib.Definition.Steps.Mapping.Columns
{
    /// <summary>
    /// A column mapping that can stand as the fallback of a single-column mapping.
    /// </summary>
    public interface IPrimitiveColumnMapping : IColumnMapping
    {
    }
}
