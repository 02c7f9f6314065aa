namespace Calsafen.ETL.Lib.Ng.DatabaseContexts {
	using Calsafen.ETL.Lib.Database;
	using Calsafen.ETL.Lib.Definition.DataTable;
	using Calsafen.ETL.Lib.Definition.Source;

	/// <summary>
	/// The database context, representing a transient data set.
	/// </summary>
	public class EtlDataTableCollectionContext : IEtlDatabaseContext {

		private readonly EtlDataTableCollection tables;

		/// <inheritdoc/>
		public EtlDataTableCollection Tables { get => this.tables; }

		/// <summary>
		/// Constructs a transient data set.
		/// </summary>
		/// <param name="tables">Data set to be wrapped.</param>
		public EtlDataTableCollectionContext(EtlDataTableCollection tables) {
			// The given collection is kept as is, so later changes to it show through Tables.
			this.tables = tables;
		}

		/// <summary>
		/// Constructs a transient data set with a single table.
		/// </summary>
		/// <param name="table">Data table to be the only entity of the set.</param>
		public EtlDataTableCollectionContext(EtlDataTable table) {
			// The collection expression builds a new collection holding just this table.
			this.tables = [table];
		}

	}

}
