/*
 * Marks a token that can be wrapped in an SqlAs under an SqlName alias.
 */
namespace Calsafen.ETL.Lib.Database.Sql
{
    public interface ISqlTokenConvertibleToAs : ISqlToken
    {
        SqlAs As(SqlName alias);
    }
}
