/*
 * Builds SQL sum expressions that wrap each column term in COALESCE(…, 0), so a NULL counts as
 * zero, and give the result the requested alias. One overload adds several columns of one row; the
 * other adds one column across tables, ordered by the table names derived from the sources.
 */
using Calsafen.ETL.Lib.Database.Naming;
using Calsafen.ETL.Lib.Database.Schema;
using Calsafen.ETL.Lib.Database.Sql;
using Calsafen.ETL.Lib.Definition.Source;
using Calsafen.ETL.Lib.Etl.Tables;
using Calsafen.ETL.Lib.Helpers;

namespace Calsafen.ETL.Lib.Etl.Transform.Aggregation;

public class SumAggregationQueryGenerator : AggregationQueryGenerator {
	private readonly INamingConventions _namingConventions;

	public SumAggregationQueryGenerator( TableNamesReader tableNameReader, ISchemaTracker schemaTracker, INamingConventions namingConventions ) : base( tableNameReader, schemaTracker ) {
		_namingConventions = namingConventions;
	}

	public override ISqlToken GenerateSqlQuery( string[] columns, string aggregatedName = null ) {
		// Zero columns give the constant 0, one gives COALESCE(col, 0), and more go through Add,
		// e.g. (COALESCE(a,0) + COALESCE(b,0)).
		return columns.Length switch
		{
			0 => new SqlValue( 0 ).As( aggregatedName ),
			1 => SqlMethods.Coalesce( new SqlColumn( columns[0] ), new SqlValue( 0 ) ).As( aggregatedName ),
			_ => Add( columns.Select( column => SqlMethods.Coalesce( new SqlColumn( column ), new SqlValue( 0 ) ) ) ).As( aggregatedName ),
		};
	}

	public override ISqlToken GenerateSqlQuery( string column, string[] tables, IEnumerable<Source> ordering ) {
		var sourceTableNames = ordering.EnumerateSourceTableNames( _namingConventions, TableReader ).ToList();
		// A table missing from the derived names gets IndexOf -1 and sorts first; OrderBy is
		// stable, so ties keep their input order.
		var order = tables.OrderBy( t => sourceTableNames.IndexOf( t ) );
		return tables.Length switch
		{
			0 => new SqlValue( 0 ).As( column ),
			1 => SqlMethods.Coalesce( new SqlColumn( tables[0], column ), new SqlValue( 0 ) ).As( column ),
			_ => Add( order.Select( table => SqlMethods.Coalesce( new SqlColumn( table, column ), new SqlValue( 0 ) ) ) ).As( column ),
		};
	}

	/// <summary>
	/// The values added in parentheses, (a + b + c), with after it what follows, such as a division.
	/// </summary>
	internal static SqlDecorator Add( IEnumerable<SqlMethod> values, string after = "" ) {
		var tokens = values.Cast<ISqlToken>().ToArray();
		// Needs at least one value; the callers above only reach it with two or more.
		return new SqlDecorator( "(", SqlOperands.Plus( tokens[0], tokens.Skip( 1 ).ToArray() ), ")" + after );
	}
}
