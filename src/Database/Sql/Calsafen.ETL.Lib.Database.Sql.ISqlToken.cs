/*
 * Declares an SQL fragment that renders itself to text for a given Syntax.
 */
namespace Calsafen.ETL.Lib.Database.Sql
{
    public interface ISqlToken
    {
        public string ToString(Syntax syntax);
    }
}
