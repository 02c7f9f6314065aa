using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Calsafen.ETL.Lib.Database.Sqlite;
using Calsafen.ETL.Lib.Database.Schema;
using Calsafen.ETL.Lib.Database.Sqlite.Functions;

namespace Calsafen.ETL.Lib.Etl;

public partial class Etl : IDisposable, IAsyncDisposable
{
    #region CTOR, INIT & COMPILE
    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        // The manager field is the guard, so only the first call does any work and later calls
        // keep the database already built.
        if (_tmpSqliteManager == null)
        {
            // setting new database file
            var file = new FileInfo(GetTempDatabasePath());

            // A file left from an earlier run is deleted, so each initialization starts empty; the
            // directory is only created when no file exists.
            if (file.Exists)
            {
                file.Delete();
            }
            else if (file.Directory?.Exists == false)
            {
                file.Directory.Create();
            }

            // File.Create leaves an empty file on disk, and the stream is closed right away so the
            // connection can open it.
            await using (var fileStream = File.Create(file.FullName))
            {
                fileStream.Close();
            }

            // creating new database       
            var builder = new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder
            {
                DataSource = file.FullName,
            };

            var connection = new Microsoft.Data.Sqlite.SqliteConnection(builder.ToString());
            // Functions are registered before Open, and the returned instances are kept in
            // FunctionsInstances.
            FunctionsInstances = SqliteFunction.RegisterFunctions(connection);

            connection.Open();

            this._tmpSqliteManager = SqliteManager.From(connection, false, this.Debugger);
            // The schema tracker is built on the same manager, so both use this one connection.
            this.schemaTracker = new DatabaseSchemaTracker(this._tmpSqliteManager, NamingConventions);

            //INIT PRAGMAS
            await using (var initializeCommand = this._tmpSqliteManager.CreateCommand())
            {
                initializeCommand.CommandText = "PRAGMA cache = shared";
                await initializeCommand.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }

            await using (var initializeCommand = this._tmpSqliteManager.CreateCommand())
            {
                initializeCommand.CommandText = "PRAGMA journal_mode = WAL";
                await initializeCommand.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }

            await using (var initializeCommand = this._tmpSqliteManager.CreateCommand())
            {
                initializeCommand.CommandText = "PRAGMA synchronous = OFF";
                await initializeCommand.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }

            await using (var initializeCommand = this._tmpSqliteManager.CreateCommand())
            {
                initializeCommand.CommandText = "PRAGMA page_size=16384";
                await initializeCommand.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }
        }
    }
    #endregion
}
