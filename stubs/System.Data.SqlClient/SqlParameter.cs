// Replacement for System.Data.SqlClient (see SqlConnection.cs): command parameters.
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;

namespace System.Data.SqlClient
{
    public sealed class SqlParameter : DbParameter
    {
        public SqlParameter()
        {
        }

        public SqlParameter(string parameterName, object value)
        {
            ParameterName = parameterName;
            Value = value;
        }

        public override DbType DbType { get; set; }

        public override ParameterDirection Direction { get; set; } = ParameterDirection.Input;

        public override bool IsNullable { get; set; }

        public override string ParameterName { get; set; }

        public override int Size { get; set; }

        public override string SourceColumn { get; set; }

        public override bool SourceColumnNullMapping { get; set; }

        public override object Value { get; set; }

        /// <summary>
        /// Does nothing in this stub; in System.Data.SqlClient it clears an explicitly set type so
        /// that the type is inferred from Value again.
        /// </summary>
        public override void ResetDbType()
        {
        }

        /// <summary>
        /// A Guid, or text that spells one, is bound as the stored form of a UNIQUEIDENTIFIER.
        /// </summary>
        internal static object ToSqlite(object value)
        {
            if (value == null)
                return DBNull.Value;
            if (value is Guid guid)
                return guid.ToString("D").ToUpperInvariant();
            if (value is string text && (Guid.TryParseExact(text, "D", out guid) || Guid.TryParseExact(text, "B", out guid)))
                return guid.ToString("D").ToUpperInvariant();
            return value;
        }
    }

    public sealed class SqlParameterCollection : DbParameterCollection
    {
        private readonly List<SqlParameter> _parameters = new List<SqlParameter>();

        public SqlParameter AddWithValue(string parameterName, object value)
        {
            var parameter = new SqlParameter(parameterName, value);
            _parameters.Add(parameter);
            return parameter;
        }

        public override int Count => _parameters.Count;

        public override object SyncRoot => ((ICollection)_parameters).SyncRoot;

        public override int Add(object value)
        {
            _parameters.Add((SqlParameter)value);
            return _parameters.Count - 1;
        }

        public override void AddRange(Array values)
        {
            _parameters.AddRange(values.Cast<SqlParameter>());
        }

        public override void Clear() => _parameters.Clear();

        public override bool Contains(object value) => _parameters.Contains(value as SqlParameter);

        public override bool Contains(string value) => IndexOf(value) >= 0;

        public override void CopyTo(Array array, int index) => ((ICollection)_parameters).CopyTo(array, index);

        public override IEnumerator GetEnumerator() => _parameters.GetEnumerator();

        public override int IndexOf(object value) => _parameters.IndexOf(value as SqlParameter);

        /// <summary>
        /// Names match here only exactly, while the library's collection also accepts a
        /// case-insensitive match; a name that matches nothing makes the name-based RemoveAt and
        /// indexer fail here with ArgumentOutOfRangeException, where the library throws
        /// IndexOutOfRangeException.
        /// </summary>
        public override int IndexOf(string parameterName) => _parameters.FindIndex(parameter => parameter.ParameterName == parameterName);

        public override void Insert(int index, object value) => _parameters.Insert(index, (SqlParameter)value);

        public override void Remove(object value) => _parameters.Remove(value as SqlParameter);

        public override void RemoveAt(int index) => _parameters.RemoveAt(index);

        public override void RemoveAt(string parameterName) => RemoveAt(IndexOf(parameterName));

        protected override DbParameter GetParameter(int index) => _parameters[index];

        protected override DbParameter GetParameter(string parameterName) => _parameters[IndexOf(parameterName)];

        protected override void SetParameter(int index, DbParameter value) => _parameters[index] = (SqlParameter)value;

        protected override void SetParameter(string parameterName, DbParameter value) => SetParameter(IndexOf(parameterName), value);
    }
}
