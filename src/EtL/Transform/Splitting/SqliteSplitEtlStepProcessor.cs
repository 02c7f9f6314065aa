/*
 * Builds SQLite SQL that turns each source row into one row per separator-delimited piece of the
 * split column, and stores the result as a view or a table through the database manager. A
 * recursive CTE repeatedly cuts the first piece off a remainder column until nothing is left.
 */
using Calsafen.ETL.Lib.Database;
using System.Data;
using Calsafen.ETL.Lib.Database.Naming;
using Calsafen.ETL.Lib.Database.Schema;
using Calsafen.ETL.Lib.Database.Sql;
using Calsafen.ETL.Lib.Definition.Steps.Splitting;
using Calsafen.ETL.Lib.Etl.Debugging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Calsafen.ETL.Lib.Etl.Transform.Splitting;

public class SqliteSplitEtlStepProcessor : SplitEtlStepProcessor
{
	public SqliteSplitEtlStepProcessor(SplitStep splitStep, IDatabaseManager manager, INamingConventions namingConventions,
		ISchemaTracker schemaTracker, IDebugger debugger = null)
		: base(splitStep, manager, namingConventions, schemaTracker, debugger)
	{
	}

	protected override async Task CreateSplitTable(string sourceTable, string targetTable, IEnumerable<string> untouchedColumns,
		string splitColumn, string separator, bool preferView)
	{
		var ddl = new StringBuilder();
		var alias = NamingConventions.GetTempColumnName("v", true);
		var aliasEscapedName = Manager.Syntax.GetEscapedName(alias);
		var splitAliasEscapedName = Manager.Syntax.GetEscapedName(splitColumn);
		var cteName = Manager.Syntax.GetEscapedName(NamingConventions.GetTempTableName("X", true));
		var escapedSeparator = Manager.Syntax.GetEscapedString(separator);
		var escapedSourceTableName = Manager.Syntax.GetEscapedName(sourceTable);
		// When virtual output is not preferred, any untouched column named "value" (in any letter
		// case) is left out of the copied columns.
		var untouchedColumnsList = !SplitStep.PreferVirtualOutput
			? untouchedColumns
				.Where(w => !w.Equals("value", StringComparison.OrdinalIgnoreCase))
				.Select(c => (ISqlToken) new SqlColumn(c))
			: untouchedColumns
				.Select(c => (ISqlToken) new SqlColumn(c));
		var untouchedColumnsClause = new SqlList().AddRange(untouchedColumnsList).ToString(Manager.Syntax);
		ddl.AppendLine($"WITH RECURSIVE {cteName}({untouchedColumnsClause}, {splitAliasEscapedName}, {aliasEscapedName}) AS (");
		// The anchor row starts with an empty piece and the split value with one separator
		// appended. For "a,b" with "," the remainder is "a,b,", so every piece, including the
		// last, ends in a separator.
		ddl.AppendLine($"SELECT {untouchedColumnsClause}, '', {splitAliasEscapedName} || {escapedSeparator} FROM {escapedSourceTableName}");
		ddl.AppendLine($"\tUNION ALL SELECT {untouchedColumnsClause},");
		// SQLite's substr counts from 1, so a start of 0 returns one character fewer than the
		// length. This yields the text before the first separator: "a" from "a,b,".
		ddl.AppendLine($"\t\tsubstr({aliasEscapedName}, 0, instr({aliasEscapedName}, {escapedSeparator})),");
		ddl.AppendLine($"\t\tsubstr({aliasEscapedName}, instr({aliasEscapedName}, {escapedSeparator}) + length({escapedSeparator}))");
		// Recursion stops once the remainder is empty. For "a,b," the rows are ('', "a,b,"), ("a",
		// "b,") and ("b", "").
		ddl.AppendLine($"\tFROM {cteName} WHERE {aliasEscapedName} <> ''");
		ddl.AppendLine($") SELECT {untouchedColumnsClause}, {splitAliasEscapedName} AS {splitAliasEscapedName}");
		ddl.AppendLine($"FROM {cteName}");
		// This drops the anchor's empty piece, and also any empty pieces between adjacent
		// separators.
		ddl.AppendLine($"WHERE {splitAliasEscapedName} <> ''");
		if (preferView)
		{
			await Manager.CreateView(targetTable, ddl.ToString());
		}
		else
		{
			await Manager.CreateTable(targetTable, ddl.ToString());
		}
	}
}
