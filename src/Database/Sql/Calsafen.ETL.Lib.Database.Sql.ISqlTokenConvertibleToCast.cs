/*
 * Marks a token that can be wrapped in an SqlCast to a given SqlType.
 */
namespace Calsafen.ETL.Lib.Database.Sql
{
    public interface ISqlTokenConvertibleToCast : ISqlToken
    {
        SqlCast Cast(SqlType type);
    }
}
