namespace Calsafen.ETL.Lib.Database.Macros
{
    using Calsafen.ETL.Lib.Database;

    public class SqliteSqlMacroProcessor : PlatformAwareSqlMacroProcessor
    {
        /// <summary>
        /// Macros are expanded first, then the whole result is adapted to SQLite syntax.
        /// </summary>
        public override string GetExpression(string expression)
        {
            var polyfilled = base.GetExpression(expression);
            return Syntax.SQLite.Polyfill(polyfilled);
        }
    }
}
