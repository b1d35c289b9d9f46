// Replacement for System.Data.SqlClient (see SqlConnection.cs): the connection string's keys.
using System.Data.Common;

namespace System.Data.SqlClient
{
    public sealed class SqlConnectionStringBuilder : DbConnectionStringBuilder
    {
        public SqlConnectionStringBuilder()
        {
        }

        public SqlConnectionStringBuilder(string connectionString)
        {
            ConnectionString = connectionString;
        }

        /// <summary>
        /// The server: here, the folder that holds its database files.
        /// </summary>
        public string DataSource
        {
            get { return Get("Data Source"); }
            set { this["Data Source"] = value; }
        }

        public string InitialCatalog
        {
            get { return Get("Initial Catalog"); }
            set { this["Initial Catalog"] = value; }
        }

        public bool IntegratedSecurity
        {
            set { this["Integrated Security"] = value; }
        }

        private string Get(string keyword)
        {
            return TryGetValue(keyword, out var value) ? Convert.ToString(value) : null;
        }
    }
}
