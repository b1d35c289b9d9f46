using System.Data;
using System.Data.Common;

namespace Evmeto.Surveyor.Library.Database
{
    /// <summary>
    /// Factory methods for the connections, commands and parameters of one database.
    /// </summary>
    public abstract class Database
    {
        /// <summary>
        /// Connects to the database on the server with the current Windows identity. Multiple
        /// active result sets are on, since the generators query while a reader is still open.
        /// </summary>
        protected Database(string server, string database)
        {
            var builder = new DbConnectionStringBuilder();
            builder["Data Source"] = server;
            builder["Initial Catalog"] = database;
            builder["Integrated Security"] = true;
            builder["MultipleActiveResultSets"] = true;
            ConnectionString = builder.ConnectionString;
        }

        protected Database(string connectionString)
        {
            ConnectionString = connectionString;
        }

        public string ConnectionString { get; }

        public abstract IDbConnection CreateConnection();

        public abstract IDbCommand CreateCommand();

        public abstract IDbConnection CreateOpenConnection();

        public abstract IDbCommand CreateCommand(string commandText, IDbConnection connection);

        public abstract IDbCommand CreateStoredProcCommand(string procedureName, IDbConnection connection);

        public abstract IDataParameter CreateParameter(string parameterName, object parameterValue);
    }
}
