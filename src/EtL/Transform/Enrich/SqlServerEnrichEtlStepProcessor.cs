/*
 * Prepares an enrich lookup on SQL Server whose key cells may hold several values joined by a
 * separator. Each source table is split vertically on the key column into a newly named table by
 * running a split step. A copy of the lookup is then pointed at those tables instead of the
 * originals. A lookup without a separator is returned untouched.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Calsafen.ETL.Lib.Database.Macros;
using Calsafen.ETL.Lib.Database.Naming;
using Calsafen.ETL.Lib.Database.Schema;
using Calsafen.ETL.Lib.Database.SqlServer;
using Calsafen.ETL.Lib.Definition.Source;
using Calsafen.ETL.Lib.Definition.Steps.Enrich;
using Calsafen.ETL.Lib.Definition.Steps.Splitting;
using Calsafen.ETL.Lib.Etl.Debugging;
using Calsafen.ETL.Lib.Etl.Tables;
using Calsafen.ETL.Lib.Etl.Transform.Splitting;
using Calsafen.ETL.Lib.Helpers;

namespace Calsafen.ETL.Lib.Etl.Transform.Enrich
{
	public class SqlServerEnrichEtlStepProcessor : EnrichEtlStepProcessor
	{
		/// <summary>
		/// The manager is kept as its concrete SqlServerManager type because the split processor is
		/// constructed with that type.
		/// </summary>
		private readonly SqlServerManager smanager;
		/// <summary>
		/// A single static Random is shared by every instance to draw temporary split step ids.
		/// </summary>
		private static readonly Random rnd = new Random();

		public SqlServerEnrichEtlStepProcessor(EnrichStep enrichStep, SqlServerManager manager, ISqlMacroProcessor? macroProcessor, INamingConventions? namingConventions, ISchemaTracker schemaTracker, IDebugger debugger = null)
			: base(enrichStep, manager, macroProcessor, namingConventions, schemaTracker, debugger)
		{
			smanager = manager;
		}

		protected async override Task<EnrichLookup> PrepareLookup(EnrichLookup lookup, CancellationToken cancellationToken)
		{
			// A null or empty separator means the key cells need no splitting.
			if (string.IsNullOrEmpty(lookup.CellValueSeparator))
				return lookup;

			List<Source> splittedSources = new List<Source>();

			TableNamesReader tableNamesReader = new DatabaseTableNamesReader(Manager, NamingConventions);
			// Each table gets a split step on the foreign key column, or on the primary key when
			// Foreign is null. Its id is int.MinValue plus Next(0, int.MaxValue - 1), a value from
			// int.MinValue to -3; for example, a draw of 5 gives -2147483643. A new id is drawn
			// while a table with the derived target name already exists, and the starting id of 0
			// forces at least one draw.
			foreach (string name in TableNamesEnumerator.EnumerateSourceTableNames(lookup.In, NamingConventions, tableNamesReader))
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
				SqlServerSplitEtlStepProcessor processor = new SqlServerSplitEtlStepProcessor(split, smanager, NamingConventions, SchemaTracker, Debugger);
				// The split must finish before its target table is listed as a lookup source.
				await processor.InvokeAsync(cancellationToken).ConfigureAwait(false);

				splittedSources.Add(new TableSource(NamingConventions.GetTargetTableName(split)));
			}

			// A clone is returned, so the caller's lookup keeps its original sources. If no tables
			// were found, the clone has an empty In.
			var splitLookup = lookup.Clone();
			splitLookup.In = splittedSources.ToArray();
			// Clearing the separator marks the lookup as already split, so running PrepareLookup
			// again returns it unchanged.
			splitLookup.CellValueSeparator = null;
			return splitLookup;
		}
	}
}
