/*
 * Base type for custom SQLite functions and the entry point that registers all of them on a
 * connection. RegisterFunctions uses reflection to find every concrete class in this assembly
 * deriving from SqliteFunction. It creates each one with its parameterless constructor and
 * registers it, collecting the disposable ones. The caller disposes the returned object once
 * finished with the connection, and the collected functions are then disposed in the order they
 * were added.
 */
using Microsoft.Data.Sqlite;
using Calsafen.ETL.Lib.Types;

namespace Calsafen.ETL.Lib.Database.Sqlite.Functions;

public abstract class SqliteFunction
{
    public abstract string Name { get; }

    public static IDisposable RegisterFunctions(SqliteConnection connection)
    {
        IEnumerable<Type> enumerable = from t in typeof(SqliteFunction).Assembly.GetTypes()
                                       where t.IsClass && !t.IsAbstract
                                       where typeof(SqliteFunction).IsAssignableFrom(t)
                                       select t;
        DisposableCollection disposables = new DisposableCollection();
        foreach (Type item in enumerable)
        {
            // Activator.CreateInstance needs a public parameterless constructor; if a class lacks
            // one, this throws after earlier functions have already been registered.
            SqliteFunction sqliteFunction = (SqliteFunction)Activator.CreateInstance(item);
            if (sqliteFunction == null)
            {
                throw new InvalidOperationException("<unreadable>" + item.FullName);
            }

            if (sqliteFunction is IDisposable disposable)
            {
                disposables.Add(disposable);
            }

            sqliteFunction.Register(connection);
        }


        return disposables;
    }

    public abstract void Register(SqliteConnection connection);
    public abstract EtlColumnDataType ReturnedType { get; }

    private class DisposableCollection : IDisposable
    {
        private readonly IList<IDisposable> _items;

        public void Add(IDisposable a)
        {
            if (a != null)
            {
                _items.Add(a);
            }
        }

        public void Dispose()
        {
            // An exception from one item stops the disposal of the items after it.
            foreach (IDisposable item in _items)
            {
                item.Dispose();
            }
        }

        public DisposableCollection()
        {
            _items = new List<IDisposable>();
        }
    }
}
