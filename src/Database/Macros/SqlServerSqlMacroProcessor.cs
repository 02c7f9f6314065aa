/*
 * Expands macros with the base processor, without a platform suffix, then passes the result
 * through Syntax.SqlServer.Polyfill.
 */
namespace Calsafen.ETL.Lib.Database.Macros
{
    using Calsafen.ETL.Lib.Database;

    public class SqlServerSqlMacroProcessor : PlatformAwareSqlMacroProcessor
    {
        public override string GetExpression(string expression)
        {
            var polyfilled = base.GetExpression(expression);
            return Syntax.SqlServer.Polyfill(polyfilled);
        }
    }
}
