/*
 * Implements a split step on SQL Server by fanning out each source row into one row per
 * separator-delimited token of one column, copying the listed untouched columns alongside. It
 * creates an empty work table shaped like the source and fills it through a recursive common table
 * expression that walks separator positions with CHARINDEX. It then copies the chosen columns into
 * the target and drops the work table.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Calsafen.ETL.Lib.Database.Naming;
using Calsafen.ETL.Lib.Database.Schema;
using Calsafen.ETL.Lib.Database.Sql;
using Calsafen.ETL.Lib.Database.SqlServer;
using Calsafen.ETL.Lib.Definition.Steps.Splitting;
using Calsafen.ETL.Lib.Etl.Debugging;

namespace Calsafen.ETL.Lib.Etl.Transform.Splitting
{
    public class SqlServerSplitEtlStepProcessor : SplitEtlStepProcessor
    {
        public SqlServerSplitEtlStepProcessor(SplitStep splitStep, SqlServerManager manager, INamingConventions namingConventions, ISchemaTracker schemaTracker, IDebugger debugger = null) : base(splitStep, manager, namingConventions, schemaTracker, debugger)
        {
        }

        protected override async Task CreateSplitTable(string sourceTable, string targetTable, IEnumerable<string> untouchedColumns, string splitColumn, string separator, bool preferVirtual)
        {
            SqlName tempTable = new SqlName("t_" + NamingConventions.GetTempTableName("split", true));
            SqlName tempCalculatedColumn = new SqlName("cte_" + NamingConventions.GetTempColumnName("tokens", true));
            SqlColumn indexColumn = new SqlColumn((SqlName)NamingConventions.GetTempColumnName("index", true));
            SqlColumn remainingSizeColumn = new SqlColumn((SqlName)NamingConventions.GetTempColumnName("position", true));
            SqlValue separatorValue = new SqlValue(separator);
            SqlColumn splitColumnName = new SqlColumn((SqlName)splitColumn);
            // A SELECT INTO limited to zero rows copies the source's column layout without any
            // data, so the INSERT below has matching column types.
            SqlSelect selectResultSchema = new SqlSelect().WithAllColumns().WithLimit(0).WithInto(tempTable.Value).WithFrom(sourceTable);
            await Manager.ExecuteNonQueryAsync(selectResultSchema.ToString(Manager.Syntax)).ConfigureAwait(false);

            // Untouched columns come first and the split column last, the same order used for the
            // INSERT column list and the final copy.
            SqlList untouchedColumnsList = new SqlList().AddRange(untouchedColumns.Select(c => (ISqlToken)new SqlColumn((SqlName)c)));
            SqlList selectColumnList = new SqlList().AddRange(untouchedColumnsList.Parameters).Add(splitColumnName);
            // Anchor of the recursion: each source row starts at index 1, with the position of its
            // first separator, or 0 if there is none.
            SqlSelect calculateSeparatorSelect = new SqlSelect()
                .WithColumns(selectColumnList)
                .WithColumn(new SqlValue(1).As(indexColumn.ColumnName))
                .WithColumn(new SqlMethod("CHARINDEX", separatorValue, splitColumnName).As(remainingSizeColumn.ColumnName))
                .WithFrom(sourceTable);
            // The recursive member moves the start past the current separator and searches again
            // from there, and a row stops recursing once CHARINDEX returns 0. For example, "a,b"
            // with "," gives the anchor row (1,2), then (3,0), then nothing more.
            SqlSelect calculateSeparatorRecursiveSelect = new SqlSelect()
                .WithColumns(selectColumnList)
                .WithColumn(SqlOperands.Plus(remainingSizeColumn, SqlMethods.Length(separatorValue)))
                .WithColumn(new SqlMethod("CHARINDEX", separatorValue, splitColumnName, SqlOperands.Plus(remainingSizeColumn, SqlMethods.Length(separatorValue))))
                .WithFrom(tempCalculatedColumn.Value)
                .WithCondition(new SqlOperand(remainingSizeColumn, ">", new SqlValue(0)));
            SqlOperand tokenisingSelect = new SqlOperand(calculateSeparatorSelect, "UNION ALL", calculateSeparatorRecursiveSelect);

            // Each token runs from its index up to the next separator. For example, row (1,2) of
            // "a,b" takes SUBSTRING from 1 for 2-1=1 characters, giving "a". Tokens are trimmed,
            // and rows whose split column is null are skipped.
            string sqlBuilder =
                $"WITH {tempCalculatedColumn.ToString(Manager.Syntax)} AS ({tokenisingSelect.ToString(Manager.Syntax)})" +
                $" INSERT INTO {tempTable.ToString(Manager.Syntax)} ({selectColumnList.ToString(Manager.Syntax)})" +
                $" {new SqlSelect().WithFrom(tempCalculatedColumn.Value).WithColumns(untouchedColumnsList).WithColumn(SqlMethods.Trim(new SqlCase().Add(new SqlWhen(new SqlOperand(remainingSizeColumn, "=", new SqlValue(0)), new SqlMethod("SUBSTRING", splitColumnName, indexColumn, SqlOperands.Minus(SqlMethods.Length(splitColumnName), SqlOperands.Plus(indexColumn, new SqlValue(1)))))).AddDefault(new SqlMethod("SUBSTRING", splitColumnName, indexColumn, SqlOperands.Minus(remainingSizeColumn, indexColumn))))).WithCondition(SqlOperands.IsNotNull(splitColumnName)).ToString(Manager.Syntax)}";
            await Manager.ExecuteNonQueryAsync(sqlBuilder).ConfigureAwait(false);

            // SELECT INTO creates the target table from the work table, keeping only the untouched
            // and split columns.
            SqlSelect selectIntoTarget = new SqlSelect().WithColumns(selectColumnList).WithFrom(tempTable.Value).WithInto(targetTable);
            await Manager.ExecuteNonQueryAsync(selectIntoTarget.ToString(Manager.Syntax)).ConfigureAwait(false);
            // The work table has served its purpose.
            await Manager.RemoveObject(tempTable.Value).ConfigureAwait(false);
        }
    }
}
