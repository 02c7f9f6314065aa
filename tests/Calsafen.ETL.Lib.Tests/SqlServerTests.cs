/*
 * Tests how the library turns its SQLite-flavoured SQL and column types into T-SQL without a live
 * server. TsqlErrors parses text with the ScriptDom T-SQL parser, and an empty result means valid
 * T-SQL. SentCommands subscribes to SqlClient's diagnostic events and records each command's text
 * before the closed connection makes the call throw. The tests cover the factory's choice between
 * direct and indirect execution, text and token translation, macro expansion, and the writer's
 * CREATE TABLE.
 */
using Calsafen.ETL.Lib.Database;
using Calsafen.ETL.Lib.Database.Macros;
using Calsafen.ETL.Lib.Database.Sql;
using Calsafen.ETL.Lib.Definition.Source;
using Calsafen.ETL.Lib.Definition.Sql;
using Calsafen.ETL.Lib.Definition.Steps.Mapping;
using Calsafen.ETL.Lib.Definition.Steps.Mapping.Columns;
using Calsafen.ETL.Lib.Ng;
using Calsafen.ETL.Lib.Ng.DatabaseContexts;
using Calsafen.ETL.Lib.Ng.Executors;
using System.Diagnostics;
using Calsafen.ETL.Lib.Adapters.Implementation.SqlServer;
using Calsafen.ETL.Lib.Definition.DataTable;
using Microsoft.Data.SqlClient;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using static Calsafen.ETL.Lib.Tests.Sandbox;

namespace Calsafen.ETL.Lib.Tests;

/// <summary>
/// SQL Server is not on these machines: these tests construct connections without opening them,
/// capture what the code sends through SqlClient's diagnostic events and parse it as T-SQL.
/// </summary>
public class SqlServerTests
{
    private static SqlConnection Unopened() => new("Server=localhost;Database=Sales;User ID=etl;Password=etl");

    /// <summary>
    /// The T-SQL parser's errors for a statement; none for valid T-SQL.
    /// </summary>
    internal static string[] TsqlErrors(string sql)
    {
        // The true argument sets quoted identifiers on, so bracketed and double-quoted names parse
        // as identifiers.
        new TSql160Parser(true).Parse(new StringReader(sql), out var errors);
        // Each message carries the SQL it came from, so a failing Assert.Empty shows the offending
        // text.
        return errors.Select(e => e.Message + ": " + sql).ToArray();
    }

    /// <summary>
    /// Collects the text of every command that SqlClient is about to send, even on a closed connection.
    /// </summary>
    internal sealed class SentCommands : IObserver<DiagnosticListener>, IObserver<KeyValuePair<string, object?>>, IDisposable
    {
        /// <summary>
        /// This subscription covers only the AllListeners feed. The per-listener subscriptions made
        /// in OnNext are not stored.
        /// </summary>
        private readonly IDisposable _subscription;

        public SentCommands() => _subscription = DiagnosticListener.AllListeners.Subscribe(this);

        public List<string> Texts { get; } = [];

        public void OnNext(DiagnosticListener listener)
        {
            // Of all the diagnostic sources in the process, only SqlClient's listener is followed.
            if (listener.Name == "SqlClientDiagnosticListener") listener.Subscribe(this);
        }

        public void OnNext(KeyValuePair<string, object?> value)
        {
            // The event payload exposes the command only through a property, so it is read by
            // reflection. Only "before" write-command events are recorded, which fire before the
            // connection state is checked.
            if (value.Key.EndsWith("WriteCommandBefore") && value.Value?.GetType().GetProperty("Command")?.GetValue(value.Value) is SqlCommand command)
                lock (Texts) Texts.Add(command.CommandText);
        }

        public void OnCompleted()
        {
        }

        public void OnError(Exception error)
        {
        }

        public void Dispose() => _subscription.Dispose();
    }

    private static SqlServerDatabaseContext Context(string connectionString) => new(new SqlConnection(connectionString));

    private static MapStep Map() => new() { Id = 1, Sources = [new TableSource("T")], Target = "Out", MapRemaining = true };

    [Fact]
    public void The_factory_runs_inside_SQL_Server_only_for_one_database_with_direct_mode_and_no_regexp()
    {
        var one = Context("Server=sql.local;Database=Sales;Integrated Security=true");
        var sameWrittenOtherwise = Context("Database=Sales; Server=sql.local;Integrated Security=True");
        var other = Context("Server=sql.local;Database=Stock;Integrated Security=true");
        var withRegexp = Map();
        withRegexp.Columns.Add(new RegexpColumnMapping { SourceName = "A", TargetName = "B", RegularExpression = "x" });

        Assert.IsType<EtlSqlServerDirect>(EtlFactory.Create(one, Define(Map())));
        Assert.IsType<EtlSqlServerDirect>(EtlFactory.Create(one, sameWrittenOtherwise, Define(Map())));
        // Source and target name different databases, so the steps cannot run inside one server
        // and the indirect executor is chosen.
        Assert.IsType<EtlIndirect>(EtlFactory.Create(one, other, Define(Map())));
        Assert.IsType<EtlIndirect>(EtlFactory.Create(one, Define(Map()), enableDirectMode: false));
        // A regexp column mapping alone is enough to force indirect execution.
        Assert.IsType<EtlIndirect>(EtlFactory.Create(one, Define(withRegexp)));
    }

    [Theory]
    [InlineData("SELECT ifnull(a, b) FROM t", "SELECT ISNULL(a,b) FROM t")]
    [InlineData("SELECT upper(a || '-' || b) FROM t", "SELECT upper(concat(a,'-',b)) FROM t")]
    [InlineData("SELECT ifnull(ifnull(a, b), c) FROM t", "SELECT ISNULL(ISNULL(a,b),c) FROM t")]
    [InlineData("SELECT a FROM t WHERE a = b || c", "SELECT a FROM t WHERE a = concat(b,c)")]
    [InlineData("SELECT upper(a || b) || c FROM t", "SELECT concat(upper(concat(a,b)),c) FROM t")]
    [InlineData("SELECT ifnull(a, b), ifnull FROM t", "SELECT ISNULL(a,b), ifnull FROM t")]
    public void SQLite_text_becomes_TSQL(string sqlite, string tsql)
    {
        Assert.Equal(tsql, Syntax.SqlServer.Polyfill(sqlite));
    }

    [Fact]
    public void SQLite_calls_keep_their_arguments_and_values_their_precision_in_TSQL()
    {
        var a = new SqlColumn("a");
        foreach (var (token, tsql) in new (ISqlToken, string)[]
                 {
                     (new SqlMethod("group_concat", a), "STRING_AGG([a], ',')"),
                     (new SqlMethod("substr", a, new SqlValue(2)), "SUBSTRING([a], 2, DATALENGTH([a]))"),
                     (new SqlMethod("date", a), "Convert(DATE, [a])"),
                     (new SqlValue(new DateTime(2026, 1, 2, 3, 4, 5, 123)), "'2026-01-02T03:04:05.123'"),
                 })
        {
            Assert.Equal(tsql, token.ToString(Syntax.SqlServer));
            // Each translation is also checked to parse inside a SELECT.
            Assert.Empty(TsqlErrors($"SELECT {tsql} FROM t"));
        }

        // A float column maps to SQL Server's single-precision REAL.
        Assert.Equal(System.Data.SqlDbType.Real, Syntax.SqlServer.GetRealColumnType(new Calsafen.ETL.Lib.Types.EtlColumnDataType(typeof(float))));
    }

    [Fact]
    public void A_grouped_select_with_a_condition_is_TSQL()
    {
        var select = new SqlSelect().WithColumns("Shop").WithColumn(SqlMethods.Count().As("n")).WithFrom("Sales")
            .WithCondition(SqlOperands.Equals(new SqlColumn("Year"), new SqlValue(2026))).WithGroup("Shop");

        // Only validity as T-SQL is asserted, not the exact text.
        Assert.Empty(TsqlErrors(select.ToString(Syntax.SqlServer)));
    }

    [Fact]
    public void The_SQL_Server_macro_processor_expands_then_translates()
    {
        var processor = new SqlServerSqlMacroProcessor();
        foreach (var macro in new MacroTextParser().Parse("macro label(x)\n\tifnull(x, 'none') || '!'")) processor.AddMacro(macro);

        // The macro is expanded before translation, so its ifnull and || come out as ISNULL and
        // concat. The doubled spaces around the substituted body are part of the expected text.
        Assert.Equal("SELECT  concat(ISNULL(Name,'none'),'!')  FROM t", processor.GetExpression("SELECT @{label}(Name) FROM t"));
    }

    /// <summary>
    /// The offset of one hour lets the test show that the offset survives the sandbox unchanged.
    /// </summary>
    private static readonly DateTimeOffset Zoned = new(2026, 1, 2, 3, 4, 5, TimeSpan.FromHours(1));

    [Fact]
    public async Task The_sandbox_hands_source_types_on_and_the_SQL_Server_writer_creates_a_keyed_table_in_TSQL()
    {
        // The DateTime lies before the lower bound of SQL Server's DATETIME type, so only
        // DATETIME2 can hold it.
        var source = Table("Deals", ["Id", "Ref", "At", "Price", "Zoned"], [1L, "a", new DateTime(1700, 1, 2), 2.5m, Zoned]);
        var (targets, _) = await Run(Define(new MapStep { Id = 1, Sources = [new TableSource("Deals")], Target = "Out", MapRemaining = true }), source);
        var loaded = targets["Out"]!;
        Assert.Equal(System.Data.DbType.DateTime2, loaded.Columns["At"]!.DataType.DbType);
        Assert.Equal(System.Data.DbType.Decimal, loaded.Columns["Price"]!.DataType.DbType);
        Assert.Equal(System.Data.DbType.DateTimeOffset, loaded.Columns["Zoned"]!.DataType.DbType);
        Assert.Equal(Zoned, loaded.Rows[0]["Zoned"]);
        // The capture starts only after the sandbox run, so the single expected text is the
        // writer's CREATE TABLE.
        using var sent = new SentCommands();
        // These key flags, set after loading, are what the writer must turn into a PRIMARY KEY
        // clause for Id.
        loaded.Columns["Id"]!.IsPrimaryKey = true;
        loaded.Columns["Ref"]!.IsUnique = true;

        await Assert.ThrowsAsync<InvalidOperationException>(() => new SqlServerDataWriterAdapter(Unopened(), false).CreateTable(loaded));

        var create = Assert.Single(sent.Texts);
        Assert.Empty(TsqlErrors(create));
        Assert.Contains("[At] DATETIME2", create);
        Assert.Contains("[Price] DECIMAL", create);
        Assert.Contains("PRIMARY KEY ([Id])", create);
    }

    [Theory]
    [InlineData("AnsiStringFixedLength")]
    [InlineData("StringFixedLength")]
    [InlineData("Object")]
    [InlineData("timestamp")]
    public void Column_types_are_named_as_TSQL_names_them(string type)
    {
        // Object has no string form for FromString here, so it is built from the CLR type and
        // DbType directly.
        var tsql = Syntax.SqlServer.GetColumnType(type == "Object"
            ? new Calsafen.ETL.Lib.Types.EtlColumnDataType(typeof(object), System.Data.DbType.Object)
            : Calsafen.ETL.Lib.Types.EtlColumnDataType.FromString(type));

        Assert.Empty(TsqlErrors($"CREATE TABLE t (a {tsql})"));
        // TIME, DATETIME and DATETIME2 all contain "TIME", so this check ensures none of these
        // types is rendered as a date or time type, the string "timestamp" included.
        Assert.DoesNotContain("TIME", tsql);
    }
}
