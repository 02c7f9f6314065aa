/*
 * Supplies the table names that TableNamesReader asks for by forwarding both the unfiltered and
 * the wildcard lookups to an injected IDataReaderAdapter, passing the cancellation token through.
 */
using Calsafen.ETL.Lib.Adapters;
using Calsafen.ETL.Lib.Database;
using Calsafen.ETL.Lib.Database.Naming;

namespace Calsafen.ETL.Lib.Etl.Tables;

public class DataReaderAdapterTableNamesReader : TableNamesReader {
	private readonly IDataReaderAdapter _dataReader;

	public DataReaderAdapterTableNamesReader( IDataReaderAdapter dataReader, INamingConventions context ) : base( context ) {
		_dataReader = dataReader;
	}

	protected override async Task< IList< string > > GetTableNames( CancellationToken cancellationToken = default ) =>
		await _dataReader.GetTableNames( cancellationToken ).ConfigureAwait( false );

	/// <summary>
	/// The wildcard is passed on unchanged, so its pattern syntax is whatever the adapter accepts.
	/// </summary>
	protected override async Task<IList< string > > GetTableNames( string wildcard, CancellationToken cancellationToken = default ) =>
		await _dataReader.GetTableNames( wildcard, cancellationToken ).ConfigureAwait( false );
}
