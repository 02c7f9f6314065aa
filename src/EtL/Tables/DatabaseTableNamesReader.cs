/*
 * Supplies table names to TableNamesReader by forwarding both lookups to an IDatabaseManager.
 */
using Calsafen.ETL.Lib.Database;
using Calsafen.ETL.Lib.Database.Naming;
using Calsafen.ETL.Lib.Definition.DataTable;

namespace Calsafen.ETL.Lib.Etl.Tables;

public class DatabaseTableNamesReader : TableNamesReader {
	private readonly IDatabaseManager _manager;

	public DatabaseTableNamesReader( IDatabaseManager manager, INamingConventions context ) : base( context ) {
		_manager = manager;
	}

	protected override async Task< IList< string > > GetTableNames( CancellationToken cancellationToken = default ) =>
		await _manager.GetTableNames( cancellationToken ).ConfigureAwait( false );

	/// <summary>
	/// Unlike the overload above, the manager's result is copied into a new List, and the await
	/// keeps the captured context because ConfigureAwait(false) is not applied.
	/// </summary>
	protected override async Task< IList< string > > GetTableNames( string wildcard, CancellationToken cancellationToken = default ) =>
		( await _manager.GetTableNames( wildcard, cancellationToken ) ).ToList();
}
