// Replacement for System.Data.SqlClient, since SQL Server can't be had on these machines: it
// hands the SQL to SQLite (Microsoft.Data.Sqlite). The server named by "Data Source" is a folder;
// each of its databases is the SQLite file "<Initial Catalog>.db" in it, and "master" always
// exists. Only the members that the program calls, answered as SQL Server would.
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace System.Data.SqlClient
{
    public sealed class SqlConnection : DbConnection
    {
        private SqliteConnection _sqlite;

        public SqlConnection()
        {
        }

        public SqlConnection(string connectionString)
        {
            ConnectionString = connectionString;
        }

        public override string ConnectionString { get; set; }

        public override string Database
        {
            get { return new SqlConnectionStringBuilder(ConnectionString).InitialCatalog; }
        }

        public override string DataSource
        {
            get { return new SqlConnectionStringBuilder(ConnectionString).DataSource; }
        }

        public override string ServerVersion
        {
            get { return "SQLite " + _sqlite?.ServerVersion; }
        }

        public override ConnectionState State
        {
            get { return _sqlite?.State ?? ConnectionState.Closed; }
        }

        internal SqliteConnection Sqlite
        {
            get
            {
                if (State != ConnectionState.Open)
                    throw new InvalidOperationException("ExecuteReader requires an open and available Connection.");
                return _sqlite;
            }
        }

        /// <summary>
        /// Opens the catalog's file in the server folder. As SQL Server refuses the login, a
        /// missing folder or database throws SqlException.
        /// </summary>
        public override void Open()
        {
            var folder = DataSource;
            var database = Database;
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
                throw new SqlException($"A network-related or instance-specific error occurred while establishing a connection to SQL Server. The server was not found or was not accessible: '{folder}'.");

            var file = FindDatabaseFile(folder, database);
            if (file == null && !string.Equals(database, "master", StringComparison.OrdinalIgnoreCase))
                throw new SqlException($"Cannot open database \"{database}\" requested by the login. The login failed.");

            var builder = new SqliteConnectionStringBuilder
            {
                DataSource = file ?? ":memory:",
                Mode = file == null ? SqliteOpenMode.Memory : SqliteOpenMode.ReadWrite,
                Pooling = false
            };
            _sqlite = new SqliteConnection(builder.ConnectionString);
            _sqlite.Open();
            CreateCatalogViews(folder);
        }

        public override void Close()
        {
            _sqlite?.Close();
        }

        /// <summary>
        /// As SQL Server's client does, disposing closes the connection.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
                Close();
            base.Dispose(disposing);
        }

        public override void ChangeDatabase(string databaseName)
        {
            throw new NotSupportedException();
        }

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            throw new NotSupportedException();
        }

        protected override DbCommand CreateDbCommand()
        {
            return new SqlCommand(null, this);
        }

        /// <summary>
        /// Names another database of the same server under its own name, for three-part names.
        /// </summary>
        internal string Schema(string database)
        {
            if (string.Equals(database, Database, StringComparison.OrdinalIgnoreCase))
                return "main";

            var attached = Execute("SELECT name FROM pragma_database_list").Select(row => (string)row[0]);
            if (!attached.Contains(database, StringComparer.OrdinalIgnoreCase))
            {
                var file = FindDatabaseFile(DataSource, database);
                if (file == null)
                    throw new SqlException($"Database '{database}' does not exist. Make sure that the name is entered correctly.");
                Execute("ATTACH DATABASE $file AS " + Quote(database), new SqliteParameter("$file", file));
            }

            return Quote(database);
        }

        /// <summary>
        /// Sys.Databases lists the server's databases; sysobjects and syscolumns describe this
        /// database's tables, and a table's columns in their order. Their names compare
        /// case-insensitively, as under SQL Server's default collation.
        /// </summary>
        private void CreateCatalogViews(string folder)
        {
            Execute("ATTACH DATABASE ':memory:' AS sys");
            Execute("CREATE TABLE sys.databases (name TEXT NOT NULL)");
            var names = Directory.GetFiles(folder, "*.db").Select(Path.GetFileNameWithoutExtension)
                .Where(name => !string.Equals(name, "master", StringComparison.OrdinalIgnoreCase))
                .OrderBy(name => name, StringComparer.OrdinalIgnoreCase);
            foreach (var name in new[] { "master" }.Concat(names))
                Execute("INSERT INTO sys.databases (name) VALUES ($name)", new SqliteParameter("$name", name));

            Execute("CREATE TEMP VIEW sysobjects AS SELECT name AS id, name COLLATE NOCASE AS name FROM main.sqlite_master WHERE type = 'table'");
            Execute("CREATE TEMP VIEW syscolumns AS SELECT t.name AS id, c.name COLLATE NOCASE AS name, c.cid + 1 AS colid"
                + " FROM main.sqlite_master AS t JOIN pragma_table_info(t.name) AS c WHERE t.type = 'table' ORDER BY t.name, c.cid");
        }

        private List<object[]> Execute(string sql, params SqliteParameter[] parameters)
        {
            using (var command = _sqlite.CreateCommand())
            {
                command.CommandText = sql;
                command.Parameters.AddRange(parameters);
                var rows = new List<object[]>();
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var row = new object[reader.FieldCount];
                        reader.GetValues(row);
                        rows.Add(row);
                    }
                }

                return rows;
            }
        }

        /// <summary>
        /// Database names are not case-sensitive, as on SQL Server.
        /// </summary>
        private static string FindDatabaseFile(string folder, string database)
        {
            return Directory.GetFiles(folder, "*.db").FirstOrDefault(file =>
                string.Equals(Path.GetFileNameWithoutExtension(file), database, StringComparison.OrdinalIgnoreCase));
        }

        private static string Quote(string name)
        {
            return "\"" + name.Replace("\"", "\"\"") + "\"";
        }
    }
}
