/*
 * Prepares an enrich lookup on SQLite whose key cells hold several separator-joined values. Each
 * source table is split vertically on the key column into a fresh table, and a cloned lookup reads
 * from those tables. Without a separator, or when no source table is found, the lookup is returned
 * as given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Calsafen.ETL.Lib.Database.Macros;
using Calsafen.ETL.Lib.Database.Naming;
using Calsafen.ETL.Lib.Database.Schema;
using Calsafen.ETL.Lib.Database.Sqlite;
using Calsafen.ETL.Lib.Definition.Source;
using Calsafen.ETL.Lib.Definition.Steps.Enrich;
using Calsafen.ETL.Lib.Definition.Steps.Splitting;
using Calsafen.ETL.Lib.Etl.Debugging;
using Calsafen.ETL.Lib.Etl.Tables;
using Calsafen.ETL.Lib.Etl.Transform.Splitting;
using Calsafen.ETL.Lib.Helpers;

namespace Calsafen.ETL.Lib.Etl.Transform.Enrich
{
	public class SqliteEnrichEtlStepProcessor : EnrichEtlStepProcessor
	{
		/// <summary>
		/// One static Random serves all instances for drawing ids of the temporary split steps.
		/// </summary>
		private static readonly Random rnd = new Random();

		/// <summary>
		/// No manager field is kept here; the split processor gets the base class's Manager.
		/// </summary>
		public SqliteEnrichEtlStepProcessor(EnrichStep enrichStep, SqliteManager manager, ISqlMacroProcessor? macroProcessor, INamingConventions? namingConventions, ISchemaTracker schemaTracker, IDebugger debugger = null)
			: base(enrichStep, manager, macroProcessor, namingConventions, schemaTracker, debugger)
		{
		}

		protected async override Task<EnrichLookup> PrepareLookup(EnrichLookup lookup, CancellationToken cancellationToken)
		{
			if (string.IsNullOrEmpty(lookup.CellValueSeparator))
				return lookup;

			List<Source> splittedSources = new List<Source>();

			TableNamesReader tableNamesReader = new DatabaseTableNamesReader(Manager, NamingConventions);
			// The table names are a sequence that is tested with Any before the loop reads it.
			var sourceTableNames = TableNamesEnumerator.EnumerateSourceTableNames(lookup.In, NamingConventions, tableNamesReader);
			// When no source table is found, the original lookup is returned with its separator
			// still set, instead of a clone with an empty In.
			if (sourceTableNames.Any())
			{
				// The split runs on the foreign key column, or on the primary key when Foreign is
				// null. Its id is int.MinValue plus Next(0, int.MaxValue - 1), a value from
				// int.MinValue to -3, and a new id is drawn while the derived target table already
				// exists. For example, a draw of 5 gives -2147483643.
				foreach (string name in sourceTableNames)
				{
					cancellationToken.ThrowIfCancellationRequested();

					// create split step
					SplitStep split = new SplitStep()
					{
						Id = 0,
						Source = new TableSource(name),
						Column = lookup.Key.Foreign ?? lookup.Key.Primary,
						Name = "Split Enrich Lookup Table " + name,
						Options = new SplitOptions(SplitType.Vertical, lookup.CellValueSeparator),
					};

					// id random until found not existing table name
					while (split.Id == 0 || await Manager.ObjectExists(NamingConventions.GetTargetTableName(split)).ConfigureAwait(false))
						split.Id = int.MinValue + rnd.Next(0, int.MaxValue - 1);

					// run split processor
					SqliteSplitEtlStepProcessor processor = new SqliteSplitEtlStepProcessor(split, Manager, NamingConventions, SchemaTracker, Debugger);
					// The split table has to exist before its name is added as a lookup source.
					await processor.InvokeAsync(cancellationToken).ConfigureAwait(false);

					splittedSources.Add(new TableSource(NamingConventions.GetTargetTableName(split)));
				}

				var splitLookup = lookup.Clone();
				splitLookup.In = splittedSources.ToArray();
				// With the separator cleared, another pass through PrepareLookup returns this
				// lookup at once.
				splitLookup.CellValueSeparator = null;
				return splitLookup;
			}
			else
				return lookup;
		}
	}
}
