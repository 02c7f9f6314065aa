using System.Data;
using System.Text.RegularExpressions;
using Calsafen.ETL.Lib.Definition.DataTable;
using Calsafen.ETL.Lib.Database.Naming;

namespace Calsafen.ETL.Lib.Etl.Tables;

/// <summary>
/// Lists names from an in-memory table set. Both overloads complete synchronously and ignore the
/// cancellation token.
/// </summary>
public class EtlTableCollectionNamesReader : TableNamesReader {
	private readonly EtlDataTableCollection _tables;

	public EtlTableCollectionNamesReader( EtlDataTableCollection tables, INamingConventions context ) : base( context ) {
		_tables = tables;
	}

	protected override Task<IList< string > > GetTableNames( CancellationToken cancellationToken = default ) =>
		Task.FromResult< IList< string > >( _tables.Select( t => t.TableName ).ToList() );

	protected override Task<IList< string > > GetTableNames( string wildcard, CancellationToken cancellationToken = default ) {
		// Splits on '*', escapes each piece and joins them with '.*'. For example, "a*b" becomes
		// "^a.*b$", where each '*' stands for any run of characters, including none.
		var pattern = "^" + string.Join( ".*", wildcard.Split( '*' ).Select( Regex.Escape ) ) + "$";
		// Anchored and case-insensitive, so "^a.*b$" matches "A_xB" but not "XA_Bz".
		return Task.FromResult< IList< string > >( _tables.Select( t => t.TableName ).Where( c => Regex.IsMatch( c, pattern, RegexOptions.IgnoreCase ) ).ToList() );
	}
}
