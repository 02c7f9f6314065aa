namespace Calsafen.ETL.Lib.Ng.DatabaseContexts
{
    /// <summary>
    /// Marks a source or target database of a run.
    /// </summary>
    public interface IEtlDatabaseContext
    {
    }
}
