/*
 * Declares a processor that collects Macro definitions and returns a string for a given expression
 * string.
 */
using Calsafen.ETL.Lib.Definition.Sql;

namespace Calsafen.ETL.Lib.Database.Macros
{
    public interface ISqlMacroProcessor
    {
        public void AddMacro(Macro macro);
        public string GetExpression(string expression);
    }
}
