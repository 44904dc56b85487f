// Stand-in for OLE DB and SQL Server, which run only on Windows: it hands the query to SQLite
// through Mono.Data.Sqlite. "Initial Catalog" names the SQLite database file; with none, an empty
// in-memory database is used. PROVIDER, Data Source, UID, PWD and Integrated Security are accepted
// and not used: SQLite has no server and no logins.
using System.Data.Common;
using Mono.Data.Sqlite;

namespace System.Data.OleDb
{
    public class OleDbConnection : IDisposable
    {
        internal readonly SqliteConnection Connection;

        public OleDbConnection(string connectionString)
        {
            var options = new DbConnectionStringBuilder { ConnectionString = connectionString };
            object catalog;
            string file = options.TryGetValue("Initial Catalog", out catalog) ? (string)catalog : ":memory:";
            Connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = file, FailIfMissing = true }.ToString());
        }

        public void Close() { Connection.Close(); }

        public void Dispose() { Connection.Dispose(); }
    }

    public class OleDbDataAdapter : IDisposable
    {
        private readonly SqliteDataAdapter adapter;

        public OleDbDataAdapter(string selectCommandText, OleDbConnection selectConnection)
        {
            adapter = new SqliteDataAdapter(selectCommandText, selectConnection.Connection);
        }

        public int Fill(DataSet dataSet) { return adapter.Fill(dataSet); }

        public void Dispose() { adapter.Dispose(); }
    }
}
