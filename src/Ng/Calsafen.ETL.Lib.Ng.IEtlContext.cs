using System;
using Calsafen.ETL.Lib.Adapters.Implementation;
using Calsafen.ETL.Lib.Database.Naming;
using Calsafen.ETL.Lib.Definition;
using Calsafen.ETL.Lib.Etl.Debugging;
using Calsafen.ETL.Lib.Ng.DatabaseContexts;

namespace Calsafen.ETL.Lib.Ng
{
    public interface IEtlContext
    {
        public IEtlDatabaseContext Source { get; }

        public IEtlDatabaseContext Target { get; }

        public EtlDefinition TransformDefinition { get; }

        public WritingMode WritingMode { get; }

        public IDebugger Debugger { get; }

        public INamingConventions NamingConventions { get; }

        /// <summary>
        /// Mapping function for output table name.
        /// </summary>
        public Func<string, string> OutputTableMapper { get; set; }

        /// <summary>
        /// Direct mode - step results feeds directly steps that uses them
        /// </summary>
        public bool EnableDirectMode { get; set; }
    }
}
