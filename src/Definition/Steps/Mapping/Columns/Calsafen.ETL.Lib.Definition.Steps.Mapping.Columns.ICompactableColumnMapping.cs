/*
 * Adds one settable CompactValue flag to a mapping; the interface has no base interface of its
 * own.
 */
namespace Calsafen.ETL.Lib.Definition.Steps.Mapping.Columns
{
    public interface ICompactableColumnMapping
    {
        public bool CompactValue { get; set; }
    }
}
