/*
 * Builds a SQL Server query that tags the rows of a group step's source table with a number for
 * their group and the count of distinct rows in that group. It then saves the query as a view or a
 * table under the step's target name. Recognize reads the output column names from the action and
 * looks up the source table and its columns through the SQL Server manager. It assembles the query
 * with the SQL builder types and renders it with the manager's syntax. The constructor keeps its
 * own references to the step, manager, naming conventions, schema tracker and debugger, and also
 * passes them to the base class.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Calsafen.ETL.Lib.Database.Naming;
using Calsafen.ETL.Lib.Database.Schema;
using Calsafen.ETL.Lib.Database.Sql;
using Calsafen.ETL.Lib.Database.SqlServer;
using Calsafen.ETL.Lib.Definition.Steps.Group;
using Calsafen.ETL.Lib.Definition.Steps.Group.Actions;
using Calsafen.ETL.Lib.Etl.Debugging;
using Calsafen.ETL.Lib.Etl.Tables;
using Calsafen.ETL.Lib.Helpers;

namespace Calsafen.ETL.Lib.Etl.Transform.Group;

public class SqlServerGroupEtlStepProcessor : BaseGroupEtlStepProcessor {
    private readonly SqlServerManager _sqlServerManager;
    private readonly GroupStep _step;
    private readonly INamingConventions _namingConventions;
    private readonly ISchemaTracker _schemaTracker;
    private readonly IDebugger? _debugger;

    public SqlServerGroupEtlStepProcessor(GroupStep step, SqlServerManager manager, INamingConventions context, ISchemaTracker schemaTracker, IDebugger? debugger = null) : base(step, manager, context, schemaTracker, debugger) {
        _sqlServerManager = manager;
        _step = step;
        _namingConventions = context;
        _schemaTracker = schemaTracker;
        _debugger = debugger;
    }

    protected override async Task Recognize(CancellationToken cancellationToken = default) {

        // A step with no action gets a default recognize action. An action of any other type fails
        // the cast to null and throws NotSupportedException.
        var action = (_step.Action == null ? new RecognizeGroupAction() : _step.Action as RecognizeGroupAction) ?? throw new NotSupportedException();
        // Names left unset take the defaults, as in the SQLite step.
        string groupKeyColumn = !string.IsNullOrEmpty(action.GroupKeyColumn) ? action.GroupKeyColumn : Constants.GroupKeyColumn;
        string groupCountColumn = !string.IsNullOrEmpty(action.GroupCountColumn) ? action.GroupCountColumn : Constants.GroupCountColumn;
        // Only the first enumerated source table name is used.
        var sourceTableName = TableNamesEnumerator
            .EnumerateSourceTableNames(Step, NamingConventions, new DatabaseTableNamesReader(_sqlServerManager, NamingConventions))
            .FirstOrDefault()!;
        
        // This one column list drives both the outer projection under alias a and the inner
        // DISTINCT subquery.
        var columns = await _sqlServerManager.GetColumnNames(sourceTableName, cancellationToken)
            .ConfigureAwait(false);
        
        SqlSelect sql = new SqlSelect()
            .WithColumns(columns.Select(c => new SqlColumn("a", c)));

        // Count and key are appended after the source columns, so output rows carry the source
        // columns, then the count, then the key.
        sql = sql.WithColumn(new SqlColumn("b", groupCountColumn)!);
        sql = sql.WithColumn(new SqlColumn("b", groupKeyColumn)!);
        
        // Subquery b takes the DISTINCT rows of all source columns (aa) and groups them by the
        // step's group columns. It counts each group and numbers it with ROW_NUMBER ordered by
        // those columns, then joins back to a on equality of every group column. For example,
        // distinct rows with group values X, X and Y give X count 2 and key 1, and Y count 1 and
        // key 2.
        sql = sql.WithFrom(new SqlColumn(sourceTableName).As("a"))
            .WithJoin("INNER", new SqlSelect()
                .WithColumns(_step.GroupColumns)
                .WithColumn(SqlMethods.Count().As(groupCountColumn)!)
                .WithColumn(new SqlRaw($"ROW_NUMBER() OVER (ORDER BY {new SqlList(_step.GroupColumns.Select(c => new SqlColumn(c)).Cast<ISqlToken>()).ToString(_sqlServerManager.Syntax)}) AS {new SqlName(groupKeyColumn).ToString(_sqlServerManager.Syntax)}")!)
                .WithFrom(new SqlSelect().WithDistinct(true).WithColumns(columns).WithFrom(sourceTableName).WithAs("aa")!)
                .WithGroup(_step.GroupColumns)
                .WithAs("b")!,
                SqlOperands.And(_step.GroupColumns.Select<string, SqlOperand>(c =>
                    SqlOperands.Equals(new SqlColumn("b", c), new SqlColumn("a", c)))
                    .Cast<ISqlToken>().ToArray()));
        
        // PreferVirtualOutput picks a view, which reruns the query when read, over a table filled
        // once from it.
        if (Step.PreferVirtualOutput) {
            await _sqlServerManager.CreateView(NamingConventions.GetTargetTableName(_step), sql.ToString(_sqlServerManager.Syntax!));
        } else {
            await _sqlServerManager.CreateTable(NamingConventions.GetTargetTableName(_step), sql.ToString(_sqlServerManager.Syntax!));
        }
    }
}
