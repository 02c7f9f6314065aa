using Calsafen.ETL.Lib.Database.Naming;

namespace Calsafen.ETL.Lib.Etl.Transform.Mapping
{
    /// <summary>
    /// Names that a map step's generated SQL uses.
    /// </summary>
    public static class MapMacro
    {
        /// <summary>
        /// Target of the row number that a virtual output gets; the same column that
        /// <see cref="NamingLogic.VirtualColumnName"/> names.
        /// </summary>
        public static readonly string VirtualId = new NamingLogic().VirtualColumnName;
    }
}
