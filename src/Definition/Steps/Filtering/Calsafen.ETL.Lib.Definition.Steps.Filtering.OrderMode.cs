/*
 * Two sort directions; Ascending is 0 and so the default.
 */
namespace Calsafen.ETL.Lib.Definition.Steps.Filtering
{
    public enum OrderMode
    {
        Ascending,
        Descending
    }
}
