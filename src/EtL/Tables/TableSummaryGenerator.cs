namespace Calsafen.ETL.Lib.Etl.Tables;

using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Database;
using Database.Naming;
using Database.Sql;
using Debugging;
using Transform.Result;
using Definition.Steps;

/// <summary>
/// Generates formatted table output data to be logged.
/// </summary>
public class TableSummaryGenerator {
	private readonly IDatabaseManager databaseManager;
	private readonly IDebugger? debugger;
	private readonly INamingConventions namingConventions;

	/// <summary>
	/// Initializes a new instance of the <see cref="TableSummaryGenerator"/> class.
	/// </summary>
	/// <param name="databaseManager">Database manager to use.</param>
	/// <param name="namingConventions">Naming conventions to user.</param>
	/// <param name="debugger">Debugger instance for logging.</param>
	/// <exception cref="ArgumentNullException"><paramref name="databaseManager"/> is null.</exception>
	public TableSummaryGenerator(IDatabaseManager databaseManager, INamingConventions namingConventions, IDebugger? debugger) {
		ArgumentNullException.ThrowIfNull(databaseManager, nameof(databaseManager));
		this.databaseManager = databaseManager;
		this.debugger = debugger;
		this.namingConventions = namingConventions;
	}


	/// <summary>
	/// Generates a formatted table representation of the specified target step, including its columns and sample rows.
	/// </summary>
	/// <param name="targetStep">Datasource to be printed.</param>
	/// <param name="maxRows">Maximal count of rows to print.</param>
	/// <param name="stepResult">The step's result, whose source and target counts are printed.</param>
	/// <returns>The formatted table output and the step result, or default values if the table could not be retrieved.</returns>
	public async Task<(string, StepResult)> GenerateTableSummary(IStep targetStep, int maxRows = 3, StepResult? stepResult = null) {
		// Console-only truncation at the end depends on this cast; a debugger that is null or not
		// an IConsoleDebugger yields untruncated lines.
		var consoleDebugger = this.debugger as IConsoleDebugger;
		var tableName = this.namingConventions.GetTargetTableName(targetStep);
		if (string.IsNullOrEmpty(tableName)) {
			// We cannot generate targetSummary
			return default;
		}

		// A missing table or view returns default, a null string and null result, rather than throwing.
		if(!await this.databaseManager.ObjectExists(tableName).ConfigureAwait(false)) {
			// The table does not exist
			return default;
		}

		using IDbCommand xquery = this.databaseManager.CreateCommand();

		// Select some rows from output target table
		SqlSelect xselect = new();
		xselect.SelectColumns.Add(SqlValues.Star());
		xselect.From = new SqlName(tableName);
		// Limits the sample to maxRows; the count of remaining rows below relies on the same
		// value.
		xselect.MaxItems = maxRows;
		xquery.CommandText = xselect.ToString(this.databaseManager.Syntax);

		if (this.debugger != null) {
			// Newlines are removed so the generated SQL logs as a single trace line.
			await this.debugger.Log($">>>> Last load sample query: {xselect.ToString(this.databaseManager.Syntax).Replace(Environment.NewLine, string.Empty)}", Importance.Trace).ConfigureAwait(false);
		}

		using IDataReader xreader = xquery.ExecuteReader();

		string[] columnNames = await this.databaseManager.GetColumnNames(tableName).ConfigureAwait(false);

		// Write header
		StringBuilder log = new();
		log.Append(">>>> Last load sample: ");
		log.Append(tableName);
		log.AppendLine();
		int headerLength = 0;
		for (int i = 0; i < columnNames.Length; i++) {
			string columnName = columnNames[i];
			log.Append(columnName);
			// Names longer than 10 characters are left unpadded and count at full length, keeping
			// the dash rule as wide as the header.
			if (columnName.Length > 10) {
				headerLength += columnName.Length;
			} else {
				log.Append(new string(' ', 10 - columnName.Length));
				headerLength += 10;
			}

			if (i + 1 < columnNames.Length) {
				log.Append(" | ");
				headerLength += " | ".Length;
			}
		}

		log.AppendLine();
		log.Append(new string('-', headerLength));

		// Write data
		while (xreader.Read()) {
			log.AppendLine();
			for (int i = 0; i < columnNames.Length; i++) {
				string columnName = columnNames[i];  // Column name
				// Cells are read by ordinal, so this assumes the SELECT * column order matches the
				// order GetColumnNames returns.
				string dataValue = xreader.GetValue(i).ToString() ?? "NULL"; // Row value

				// Each cell takes the wider of 10 characters or its column name, so data lines up
				// under the padded header.
				int decorationLength = Math.Max(10, columnName.Length);

				// Values longer than the cell keep decorationLength - 3 characters plus "...",
				// e.g. a 14-character value in a 10-wide column becomes 7 characters and "...".
				if (dataValue.Length > decorationLength) {
					log.Append($"{dataValue[..(decorationLength - 3)]}...");
				} else {
					log.Append(dataValue);
					log.Append(new string(' ', decorationLength - dataValue.Length));
				}

				if (i + 1 < columnNames.Length) {
					log.Append(" | ");
				}
			}
		}

		// Count minus shown rows gives the remainder, e.g. 25 rows with maxRows 3 prints "... and
		// 22 more rows".
		long rowCount = await this.databaseManager.CountRows(tableName);
		if (rowCount > maxRows) {
			log.AppendLine();
			log.Append($">>>> ... and {rowCount - maxRows} more rows");
		}

		// Without the step's result, both sections below print " 0 rows".
		StepResult result = stepResult ?? new();

		log.AppendLine();
		log.Append(">>>> Sources transferred:");
		if (result.Sources is not { Length: > 0 }) {
			log.Append(" 0 rows");
		} else {
			foreach (StepResultTable source in result.Sources) {
				log.AppendLine();
				log.AppendFormat(">>>>  - {0}: {1} rows", source.Name, source.Rows);
			}
		}

		log.AppendLine();
		log.Append(">>>> Targets generated:");
		if (result.Target is not { Length: > 0 }) {
			log.Append(" 0 rows");
		} else {
			foreach (TargetResultTable target in result.Target) {
				log.AppendLine();
				if (target.IsTemporary) {
					log.AppendFormat(">>>>  - {0} (temporary): {1} rows", target.Name, target.Rows);
				} else {
					log.AppendFormat(">>>>  - {0}: {1} rows", target.Name, target.Rows);
				}
			}
		}

		// Truncate long lines to the console width for console output only
		return consoleDebugger != null ? (string.Join(Environment.NewLine, log.ToString().Split(Environment.NewLine, StringSplitOptions.None).Where(x => !string.IsNullOrEmpty(x)).Select(x => $">>>> {(x.Length > consoleDebugger.ConsoleWidth ? x.Remove(consoleDebugger.ConsoleWidth - 15) + "...(truncated)" : x)}")), result)
			: (string.Join(Environment.NewLine, log.ToString().Split(Environment.NewLine, StringSplitOptions.None).Where(x => !string.IsNullOrEmpty(x)).Select(x => $">>>> {x}")), result);
	}
}
