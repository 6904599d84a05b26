// Stand-in for Microsoft SQL Server's client (SqlCommand/SqlParameter/SqlDataReader), used only here: runs each
// T-SQL command on the local PostgreSQL through Npgsql after translating it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using Npgsql;
using NpgsqlTypes;

namespace SqlServerStandIn
{
    /// <summary>Command of the stand-in: translates the T-SQL text and binds every parameter as an untyped literal.</summary>
    public sealed class StandInCommand : DbCommand
    {
        #region Properties

        readonly StandInParameterCollection _params = new StandInParameterCollection();

        public override string CommandText { get; set; }
        public override int CommandTimeout { get; set; } = 30;
        public override CommandType CommandType { get; set; } = CommandType.Text;
        public override bool DesignTimeVisible { get; set; }
        public override UpdateRowSource UpdatedRowSource { get; set; }
        protected override DbConnection DbConnection { get; set; }
        protected override DbParameterCollection DbParameterCollection { get { return _params; } }
        /// <summary>
        /// The Transaction set here is ignored, since commands run in the connection's own
        /// transaction either way; SqlCommand instead throws when the connection has a pending
        /// local transaction and this property is not set to it.
        /// </summary>
        protected override DbTransaction DbTransaction { get; set; }

        #endregion

        #region Execute

        /// <summary>
        /// Cancel and Prepare do nothing in this stub, whereas SqlCommand.Cancel tries to stop the
        /// running command and SqlCommand.Prepare prepares the command on the server.
        /// </summary>
        public override void Cancel() { }
        public override void Prepare() { }
        protected override DbParameter CreateDbParameter() { return new StandInParameter(); }

        public override int ExecuteNonQuery() { return Run(c => c.ExecuteNonQuery()); }

        public override object ExecuteScalar() { return Run(c => c.ExecuteScalar()); }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            Translated tr = null;
            StandInConnection conn = null;
            // SequentialAccess is dropped before Npgsql sees it, so columns can be read in any
            // order, unlike SqlDataReader under that behavior. CloseConnection is kept back and
            // honored when the wrapping reader closes.
            NpgsqlDataReader r = Run(c => c.ExecuteReader(behavior & ~(CommandBehavior.CloseConnection | CommandBehavior.SequentialAccess)), t => tr = t, x => conn = x, true);
            return new StandInDataReader(r, tr, failed =>
            {
                EndStatement(conn.PgTransaction, failed);
                if ((behavior & CommandBehavior.CloseConnection) != 0) conn.Close();
            });
        }

        T Run<T>(Func<NpgsqlCommand, T> exec) { return Run(exec, null, null, false); }

        /// <summary>
        /// Runs the translated command. Inside a transaction each command runs under a savepoint so that a failed
        /// statement leaves the transaction usable, as SQL Server does (XACT_ABORT OFF).
        /// </summary>
        T Run<T>(Func<NpgsqlCommand, T> exec, Action<Translated> gotTr, Action<StandInConnection> gotConn, bool keepOpen)
        {
            var conn = Connection as StandInConnection;
            if (conn == null || conn.State != ConnectionState.Open) throw new InvalidOperationException("The command requires an open connection of the SQL Server stand-in.");
            // Only Text commands run here; SqlCommand also runs StoredProcedure commands.
            if (CommandType != CommandType.Text) throw new NotSupportedException("Only CommandType.Text is supported.");
            Translated tr = TSql.Get(CommandText);
            if (gotTr != null) gotTr(tr);
            if (gotConn != null) gotConn(conn);
            var cmd = new NpgsqlCommand(tr.Sql, conn.Physical) { CommandTimeout = CommandTimeout };
            for (int i = 0; i < tr.Params.Count; i++)
            {
                StandInParameter p = _params.Find(tr.Params[i]);
                if (p == null) throw new InvalidOperationException("Must declare the scalar variable \"@" + tr.Params[i] + "\".");
                object v = Literal(p.Value);
                // DbType, Size and Direction are never read, so output and return-value parameters
                // are never filled in after execution. SqlParameter, by contrast, types the value
                // from its SqlDbType or DbType and supports those directions.
                cmd.Parameters.Add(new NpgsqlParameter("p" + (i + 1), v is byte[] ? NpgsqlDbType.Bytea : NpgsqlDbType.Unknown) { Value = v });
            }
            NpgsqlTransaction tx = conn.PgTransaction;
            if (tx != null) tx.Save("standin");
            try
            {
                T res = exec(cmd);
                if (!keepOpen) EndStatement(tx, false);
                return res;
            }
            catch (Exception)
            {
                EndStatement(tx, true);
                throw;
            }
        }

        static void EndStatement(NpgsqlTransaction tx, bool failed)
        {
            if (tx == null || tx.IsCompleted) return;
            try { if (failed) tx.Rollback("standin"); else tx.Release("standin"); }
            catch (PostgresException) { if (!failed) tx.Rollback("standin"); }
        }

        /// <summary>
        /// The text of a parameter value, sent untyped so that PostgreSQL converts it to the type of the column or
        /// expression it meets (as SQL Server converts parameters implicitly).
        /// </summary>
        internal static object Literal(object v)
        {
            if (v == null || v is DBNull) return DBNull.Value;
            if (v is string || v is byte[]) return v;
            if (v is bool) return (bool)v ? "1" : "0";
            if (v is DateTime) return ((DateTime)v).ToString("yyyy-MM-dd HH:mm:ss.ffffff", CultureInfo.InvariantCulture);
            if (v is DateTimeOffset) return ((DateTimeOffset)v).ToString("yyyy-MM-dd HH:mm:ss.ffffffzzz", CultureInfo.InvariantCulture);
            if (v is TimeSpan) return ((TimeSpan)v).ToString("c", CultureInfo.InvariantCulture);
            if (v is Enum) return Convert.ToInt64(v, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);
            if (v is decimal)
            {
                string s = ((decimal)v).ToString(CultureInfo.InvariantCulture);
                return s.Contains(".") ? s.TrimEnd('0').TrimEnd('.') : s;
            }
            if (v is double) return ((double)v).ToString("R", CultureInfo.InvariantCulture);
            if (v is float) return ((float)v).ToString("R", CultureInfo.InvariantCulture);
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        #endregion
    }

    /// <summary>Parameter of the stand-in; the name may be given with or without '@'.</summary>
    public sealed class StandInParameter : DbParameter
    {
        public override DbType DbType { get; set; } = DbType.String;
        public override ParameterDirection Direction { get; set; } = ParameterDirection.Input;
        public override bool IsNullable { get; set; }
        public override string ParameterName { get; set; } = "";
        public override int Size { get; set; }
        public override string SourceColumn { get; set; } = "";
        public override bool SourceColumnNullMapping { get; set; }
        public override DataRowVersion SourceVersion { get; set; } = DataRowVersion.Current;
        public override object Value { get; set; }
        public override void ResetDbType() { DbType = DbType.String; }

        internal static string Bare(string name) { return (name ?? "").TrimStart('@', ':', '?'); }
    }

    /// <summary>Parameters of a command.</summary>
    public sealed class StandInParameterCollection : DbParameterCollection
    {
        readonly List<StandInParameter> _list = new List<StandInParameter>();

        internal StandInParameter Find(string name) { int i = IndexOf(name); return i < 0 ? null : _list[i]; }

        public override int Count { get { return _list.Count; } }
        public override object SyncRoot { get { return _list; } }
        public override bool IsFixedSize { get { return false; } }
        public override bool IsReadOnly { get { return false; } }
        public override bool IsSynchronized { get { return false; } }

        public override int Add(object value) { _list.Add((StandInParameter)value); return _list.Count - 1; }
        public override void AddRange(Array values) { foreach (object v in values) Add(v); }
        public override void Clear() { _list.Clear(); }
        public override bool Contains(object value) { return _list.Contains(value as StandInParameter); }
        public override bool Contains(string value) { return IndexOf(value) >= 0; }
        public override void CopyTo(Array array, int index) { ((ICollection)_list).CopyTo(array, index); }
        public override IEnumerator GetEnumerator() { return _list.GetEnumerator(); }
        public override int IndexOf(object value) { return _list.IndexOf(value as StandInParameter); }
        public override int IndexOf(string parameterName)
        {
            string n = StandInParameter.Bare(parameterName);
            return _list.FindIndex(p => string.Equals(StandInParameter.Bare(p.ParameterName), n, StringComparison.OrdinalIgnoreCase));
        }
        public override void Insert(int index, object value) { _list.Insert(index, (StandInParameter)value); }
        public override void Remove(object value) { _list.Remove(value as StandInParameter); }
        public override void RemoveAt(int index) { _list.RemoveAt(index); }
        public override void RemoveAt(string parameterName) { RemoveAt(IndexOf(parameterName)); }
        protected override DbParameter GetParameter(int index) { return _list[index]; }
        protected override DbParameter GetParameter(string parameterName) { return Find(parameterName); }
        protected override void SetParameter(int index, DbParameter value) { _list[index] = (StandInParameter)value; }
        protected override void SetParameter(string parameterName, DbParameter value) { _list[IndexOf(parameterName)] = (StandInParameter)value; }
    }

    /// <summary>Reader over Npgsql's reader that gives result columns the names the T-SQL or the schema spells.</summary>
    public sealed class StandInDataReader : DbDataReader
    {
        #region Fields

        readonly NpgsqlDataReader _r;
        readonly Translated _tr;
        readonly Action<bool> _onClose;
        bool _closed, _failed;

        internal StandInDataReader(NpgsqlDataReader r, Translated tr, Action<bool> onClose) { _r = r; _tr = tr; _onClose = onClose; }

        #endregion

        #region Reading

        public override bool Read() { return Guard(() => _r.Read()); }
        public override bool NextResult() { return Guard(() => _r.NextResult()); }

        T Guard<T>(Func<T> f)
        {
            try { return f(); }
            catch (Exception) { _failed = true; throw; }
        }

        public override void Close()
        {
            if (_closed) return;
            _closed = true;
            try { _r.Dispose(); }
            catch (Exception) { _failed = true; }
            _onClose(_failed);
        }

        protected override void Dispose(bool disposing) { if (disposing) Close(); base.Dispose(disposing); }

        public override string GetName(int ordinal) { return _tr.Spell(_r.GetName(ordinal)); }

        public override int GetOrdinal(string name)
        {
            for (int i = 0; i < FieldCount; i++) if (string.Equals(GetName(i), name, StringComparison.OrdinalIgnoreCase)) return i;
            throw new IndexOutOfRangeException(name);
        }

        public override DataTable GetSchemaTable()
        {
            DataTable t = _r.GetSchemaTable();
            if (t != null) foreach (DataRow row in t.Rows) row["ColumnName"] = GetName((int)row["ColumnOrdinal"]);
            return t;
        }

        #endregion

        #region Delegated members

        public override int Depth { get { return _r.Depth; } }
        public override int FieldCount { get { return _r.FieldCount; } }
        public override bool HasRows { get { return _r.HasRows; } }
        public override bool IsClosed { get { return _closed; } }
        public override int RecordsAffected { get { return _r.RecordsAffected; } }
        public override object this[int ordinal] { get { return GetValue(ordinal); } }
        public override object this[string name] { get { return GetValue(GetOrdinal(name)); } }
        public override bool GetBoolean(int ordinal) { return _r.GetBoolean(ordinal); }
        public override byte GetByte(int ordinal) { return _r.GetByte(ordinal); }
        public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length) { return _r.GetBytes(ordinal, dataOffset, buffer, bufferOffset, length); }
        public override char GetChar(int ordinal) { return _r.GetChar(ordinal); }
        public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length) { return _r.GetChars(ordinal, dataOffset, buffer, bufferOffset, length); }
        public override string GetDataTypeName(int ordinal) { return _r.GetDataTypeName(ordinal); }
        public override DateTime GetDateTime(int ordinal) { return _r.GetDateTime(ordinal); }
        public override decimal GetDecimal(int ordinal) { return _r.GetDecimal(ordinal); }
        public override double GetDouble(int ordinal) { return _r.GetDouble(ordinal); }
        public override IEnumerator GetEnumerator() { return new DbEnumerator(this); }
        public override Type GetFieldType(int ordinal) { return _r.GetFieldType(ordinal); }
        public override float GetFloat(int ordinal) { return _r.GetFloat(ordinal); }
        public override Guid GetGuid(int ordinal) { return _r.GetGuid(ordinal); }
        public override short GetInt16(int ordinal) { return _r.GetInt16(ordinal); }
        public override int GetInt32(int ordinal) { return _r.GetInt32(ordinal); }
        public override long GetInt64(int ordinal) { return _r.GetInt64(ordinal); }
        public override string GetString(int ordinal) { return _r.GetString(ordinal); }
        public override object GetValue(int ordinal) { return _r.GetValue(ordinal); }
        public override int GetValues(object[] values) { return _r.GetValues(values); }
        public override bool IsDBNull(int ordinal) { return _r.IsDBNull(ordinal); }

        #endregion
    }
}
