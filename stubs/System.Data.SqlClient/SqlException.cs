// Replacement for System.Data.SqlClient (see SqlConnection.cs): the error of a refused login or a
// failing statement, with the engine's message.
using System.Data.Common;

namespace System.Data.SqlClient
{
    public sealed class SqlException : DbException
    {
        internal SqlException(string message, Exception innerException = null)
            : base(message, innerException)
        {
        }
    }
}
