// Replacement for System.Data.SqlClient (see SqlConnection.cs): reads SQLite's rows back as SQL
// Server's types, BIT as bool and UNIQUEIDENTIFIER as Guid, by the columns' declared types.
using System.Collections;
using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace System.Data.SqlClient
{
    public sealed class SqlDataReader : DbDataReader
    {
        private readonly SqliteDataReader _reader;

        internal SqlDataReader(SqliteDataReader reader)
        {
            _reader = reader;
        }

        public override object this[int ordinal] => GetValue(ordinal);

        public override object this[string name] => GetValue(GetOrdinal(name));

        public override int Depth => _reader.Depth;

        public override int FieldCount => _reader.FieldCount;

        public override bool HasRows => _reader.HasRows;

        public override bool IsClosed => _reader.IsClosed;

        public override int RecordsAffected => _reader.RecordsAffected;

        public override bool Read()
        {
            try
            {
                return _reader.Read();
            }
            catch (SqliteException exception)
            {
                throw new SqlException(exception.Message, exception);
            }
        }

        public override bool NextResult() => _reader.NextResult();

        public override void Close() => _reader.Close();

        public override object GetValue(int ordinal)
        {
            var value = _reader.GetValue(ordinal);
            if (value is DBNull)
                return value;

            switch (GetDataTypeName(ordinal).ToUpperInvariant())
            {
                case "BIT":
                    return Convert.ToBoolean(value);
                case "UNIQUEIDENTIFIER":
                    return Guid.Parse(Convert.ToString(value));
                default:
                    return value;
            }
        }

        public override int GetValues(object[] values)
        {
            var count = Math.Min(values.Length, FieldCount);
            for (var ordinal = 0; ordinal < count; ordinal++)
                values[ordinal] = GetValue(ordinal);
            return count;
        }

        public override string GetDataTypeName(int ordinal) => _reader.GetDataTypeName(ordinal);

        public override Type GetFieldType(int ordinal) => IsDBNull(ordinal) ? _reader.GetFieldType(ordinal) : GetValue(ordinal).GetType();

        public override string GetName(int ordinal) => _reader.GetName(ordinal);

        public override int GetOrdinal(string name) => _reader.GetOrdinal(name);

        public override bool IsDBNull(int ordinal) => _reader.IsDBNull(ordinal);

        public override bool GetBoolean(int ordinal) => Convert.ToBoolean(GetValue(ordinal));

        public override byte GetByte(int ordinal) => _reader.GetByte(ordinal);

        public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length) => _reader.GetBytes(ordinal, dataOffset, buffer, bufferOffset, length);

        public override char GetChar(int ordinal) => _reader.GetChar(ordinal);

        public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length) => _reader.GetChars(ordinal, dataOffset, buffer, bufferOffset, length);

        public override DateTime GetDateTime(int ordinal) => _reader.GetDateTime(ordinal);

        public override decimal GetDecimal(int ordinal) => _reader.GetDecimal(ordinal);

        public override double GetDouble(int ordinal) => _reader.GetDouble(ordinal);

        public override float GetFloat(int ordinal) => _reader.GetFloat(ordinal);

        public override Guid GetGuid(int ordinal) => (Guid)GetValue(ordinal);

        public override short GetInt16(int ordinal) => _reader.GetInt16(ordinal);

        public override int GetInt32(int ordinal) => _reader.GetInt32(ordinal);

        public override long GetInt64(int ordinal) => _reader.GetInt64(ordinal);

        public override string GetString(int ordinal) => Convert.ToString(GetValue(ordinal));

        public override IEnumerator GetEnumerator() => new DbEnumerator(this);

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                _reader.Dispose();
            base.Dispose(disposing);
        }
    }
}
