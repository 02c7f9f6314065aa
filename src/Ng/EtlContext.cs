/*
 * Mutable settings that carry source and target database contexts, the transform definition,
 * writing mode, debugger, output-table mapper and naming conventions to an ETL executor.
 */
using Calsafen.ETL.Lib.Adapters.Implementation;
using Calsafen.ETL.Lib.Database.Naming;
using Calsafen.ETL.Lib.Definition;
using Calsafen.ETL.Lib.Etl.Debugging;
using Calsafen.ETL.Lib.Ng.DatabaseContexts;

namespace Calsafen.ETL.Lib.Ng;

public class EtlContext : IEtlContext
{
    public IEtlDatabaseContext? Source { get; set; }
    public IEtlDatabaseContext? Target { get; set; }
    public EtlDefinition? TransformDefinition { get; set; }
    public WritingMode WritingMode { get; set; }
    public IDebugger Debugger { get; set; }
    public Func<string, string>? OutputTableMapper { get; set; }
    public INamingConventions? NamingConventions { get; set; }
    /// <summary>
    /// Defaults to true, so the factory may choose a direct executor unless callers turn this off.
    /// </summary>
    public bool EnableDirectMode { get; set; } = true;
}
