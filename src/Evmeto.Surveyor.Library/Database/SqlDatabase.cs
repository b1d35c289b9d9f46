/*
 * Builds SQL Server connections, commands and parameters for the Database base class, using the
 * inherited ConnectionString. CreateOpenConnection returns a connection that is already open, and
 * the caller must close it. The two command helpers cast the given connection to SqlConnection, so
 * a non-null connection from another provider throws InvalidCastException. A null connection
 * passes the cast and leaves the command without a connection.
 */
using System.Data;
using System.Data.SqlClient;

namespace Evmeto.Surveyor.Library.Database
{
    public class SqlDatabase : Database
    {
        public SqlDatabase(string server, string database)
            : base(server, database)
        {
        }

        public SqlDatabase(string connectionString)
            : base(connectionString)
        {
        }

        public override IDbConnection CreateConnection()
        {
            return new SqlConnection(ConnectionString);
        }

        public override IDbCommand CreateCommand()
        {
            return new SqlCommand();
        }

        public override IDbConnection CreateOpenConnection()
        {
            SqlConnection sqlConnection = (SqlConnection)CreateConnection();

            sqlConnection.Open();

            return sqlConnection;
        }

        public override IDbCommand CreateCommand(string commandText, IDbConnection connection)
        {
            // The cast works because this class's CreateCommand override returns a SqlCommand; an
            // override returning another command type would make it throw.
            var sqlCommand = (SqlCommand)CreateCommand();

            sqlCommand.CommandText = commandText;
            sqlCommand.Connection = (SqlConnection)connection;
            sqlCommand.CommandType = CommandType.Text;

            return sqlCommand;
        }

        /// <summary>
        /// Same setup as CreateCommand(string, IDbConnection), but the text is run as a procedure
        /// name instead of a SQL batch.
        /// </summary>
        public override IDbCommand CreateStoredProcCommand(string procedureName, IDbConnection connection)
        {
            var sqlCommand = (SqlCommand)CreateCommand();

            sqlCommand.CommandText = procedureName;
            sqlCommand.Connection = (SqlConnection)connection;
            sqlCommand.CommandType = CommandType.StoredProcedure;

            return sqlCommand;
        }

        public override IDataParameter CreateParameter(string parameterName, object parameterValue)
        {
            return new SqlParameter(parameterName, parameterValue);
        }
    }
}
