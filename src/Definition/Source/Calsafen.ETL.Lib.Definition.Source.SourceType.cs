/*
 * Enumerates three kinds of step source: one table, several tables, or another step.
 */
using System.Text.Json.Serialization;

namespace Calsafen.ETL.Lib.Definition.Source
{
    public enum SourceType
    {
        Table,
        Tables,
        AnotherStep
    }
}
