// Stand-in for SQL Server Compact's SqlCeConnection: a DbConnection over a SQLite file (Mono.Data.Sqlite) at the
// connection string's Data Source; the other keys are SQL CE tuning and are ignored. On open it offers
// INFORMATION_SCHEMA.COLUMNS (TABLE_NAME, COLUMN_NAME) of the file's tables, as SQL CE does.
using System.Data;
using System.Data.Common;
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    public sealed class SqlCeConnection : DbConnection
    {
        private readonly SqliteConnection connection = new SqliteConnection();
        private string connectionString;
        private string dataSource;

        public SqlCeConnection(string connectionString)
        {
            ConnectionString = connectionString;
        }

        public override string ConnectionString
        {
            get => connectionString;
            set
            {
                connectionString = value;
                var builder = new DbConnectionStringBuilder { ConnectionString = value };
                dataSource = builder.TryGetValue("Data Source", out var source) ? (string)source : string.Empty;
                connection.ConnectionString = "Data Source=" + dataSource;
            }
        }

        public override string DataSource => dataSource;

        public override string Database => string.Empty;

        public override string ServerVersion => connection.ServerVersion;

        public override ConnectionState State => connection.State;

        public override void ChangeDatabase(string databaseName) => throw new NotSupportedException();

        public override void Open()
        {
            connection.Open();
            using (var command = connection.CreateCommand())
            {
                // The column list is copied into an in-memory schema only when the connection
                // opens, so a table created afterwards is missing from it until the connection is
                // reopened, whereas SQL Server Compact's INFORMATION_SCHEMA views show the current
                // tables.
                command.CommandText = "ATTACH DATABASE ':memory:' AS INFORMATION_SCHEMA;"
                    + "CREATE TABLE INFORMATION_SCHEMA.COLUMNS (TABLE_NAME TEXT, COLUMN_NAME TEXT);"
                    + "INSERT INTO INFORMATION_SCHEMA.COLUMNS SELECT m.name, c.name FROM main.sqlite_master m, pragma_table_info(m.name) c WHERE m.type = 'table';";
                command.ExecuteNonQuery();
            }
        }

        public override void Close() => connection.Close();

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) => connection.BeginTransaction(isolationLevel);

        protected override DbCommand CreateDbCommand() => connection.CreateCommand();

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                connection.Dispose();
            base.Dispose(disposing);
        }
    }
}
