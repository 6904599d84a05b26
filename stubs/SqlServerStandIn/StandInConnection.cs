// Stand-in for Microsoft SQL Server's client (SqlConnection/SqlTransaction), used only here: a connection to the
// local PostgreSQL through Npgsql that joins ambient System.Transactions scopes the way SqlClient does.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Transactions;
using Npgsql;
using IsolationLevel = System.Data.IsolationLevel;

namespace SqlServerStandIn
{
    /// <summary>
    /// Connection of the stand-in. Outside a TransactionScope it owns an autocommit Npgsql connection; inside one, all
    /// connections opened in the same ambient transaction share one Npgsql connection and transaction (<see cref="Shared"/>).
    /// </summary>
    public sealed class StandInConnection : DbConnection
    {
        #region Fields

        static readonly ConcurrentDictionary<string, string> PgStrings = new ConcurrentDictionary<string, string>();
        string _cs = "";
        NpgsqlConnection _own;
        Shared _shared;
        StandInTransaction _local;
        ConnectionState _state = ConnectionState.Closed;

        #endregion

        #region Properties

        /// <summary>Npgsql connection string (Host=...;Port=...;Database=...;Username=...).</summary>
        public override string ConnectionString { get { return _cs; } set { _cs = value ?? ""; } }
        public override string Database { get { return new NpgsqlConnectionStringBuilder(PgString(_cs)).Database; } }
        public override string DataSource { get { return new NpgsqlConnectionStringBuilder(PgString(_cs)).Host; } }
        public override string ServerVersion { get { return "15"; } }
        public override ConnectionState State { get { return _state; } }

        internal NpgsqlConnection Physical { get { return _shared != null ? _shared.Conn : _own; } }

        /// <summary>The Npgsql transaction the commands of this connection run in, if any.</summary>
        internal NpgsqlTransaction PgTransaction { get { return _shared != null ? _shared.Tx : _local != null ? _local.Inner : null; } }

        #endregion

        #region Open / Close

        /// <summary>The connection string given to Npgsql: no Npgsql enlistment (done here), the client's time zone.</summary>
        internal static string PgString(string cs)
        {
            return PgStrings.GetOrAdd(cs, s =>
            {
                var b = new NpgsqlConnectionStringBuilder(s) { Enlist = false };
                string tz = TimeZoneInfo.Local.Id;
                if (string.IsNullOrEmpty(b.Timezone) && (tz.Contains("/") || tz == "UTC")) b.Timezone = tz;
                return b.ToString();
            });
        }

        public override void Open()
        {
            if (_state == ConnectionState.Open) throw new InvalidOperationException("The connection was not closed. The connection's current state is open.");
            string cs = PgString(_cs);
            SchemaNames.Load(cs);
            Transaction amb = Transaction.Current;
            if (amb != null) _shared = Shared.Get(amb, cs);
            else { _own = new NpgsqlConnection(cs); _own.Open(); }
            _state = ConnectionState.Open;
        }

        public override void Close()
        {
            if (_own != null) _own.Dispose();
            _own = null;
            _shared = null;
            _local = null;
            _state = ConnectionState.Closed;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) Close();
            base.Dispose(disposing);
        }

        public override void ChangeDatabase(string databaseName) { throw new NotSupportedException("ChangeDatabase"); }

        #endregion

        #region Transactions and commands

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            if (_state != ConnectionState.Open) throw new InvalidOperationException("BeginTransaction requires an open connection.");
            if (_local != null) throw new InvalidOperationException("SqlConnection does not support parallel transactions.");
            // Inside an ambient transaction the work already runs in the shared transaction: the local one is a no-op.
            if (_shared != null) return new StandInTransaction(this, null, isolationLevel);
            if (isolationLevel == IsolationLevel.Unspecified || isolationLevel == IsolationLevel.Chaos) isolationLevel = IsolationLevel.ReadCommitted;
            if (isolationLevel == IsolationLevel.Snapshot) isolationLevel = IsolationLevel.RepeatableRead;
            return _local = new StandInTransaction(this, _own.BeginTransaction(isolationLevel), isolationLevel);
        }

        internal void EndLocal(StandInTransaction tx) { if (_local == tx) _local = null; }

        protected override DbCommand CreateDbCommand() { return new StandInCommand { Connection = this }; }

        #endregion
    }

    /// <summary>A transaction begun with DbConnection.BeginTransaction.</summary>
    public sealed class StandInTransaction : DbTransaction
    {
        readonly StandInConnection _conn;
        readonly IsolationLevel _level;
        internal NpgsqlTransaction Inner;

        internal StandInTransaction(StandInConnection conn, NpgsqlTransaction inner, IsolationLevel level) { _conn = conn; Inner = inner; _level = level; }

        public override IsolationLevel IsolationLevel { get { return _level; } }
        protected override DbConnection DbConnection { get { return _conn; } }

        public override void Commit() { End(true); }
        public override void Rollback() { End(false); }

        void End(bool commit)
        {
            if (Inner == null) return;
            if (commit) Inner.Commit(); else Inner.Rollback();
            Inner.Dispose();
            Inner = null;
            _conn.EndLocal(this);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && Inner != null) End(false);
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// The physical connection and transaction of one ambient System.Transactions transaction, enlisted as a volatile
    /// resource: commits or rolls back when the scope ends. No promotion to a distributed transaction.
    /// </summary>
    internal sealed class Shared : ISinglePhaseNotification
    {
        static readonly Dictionary<string, Shared> All = new Dictionary<string, Shared>();
        readonly string _key;
        public NpgsqlConnection Conn;
        public NpgsqlTransaction Tx;

        Shared(string key) { _key = key; }

        public static Shared Get(Transaction amb, string cs)
        {
            string key = amb.TransactionInformation.LocalIdentifier + "|" + cs;
            lock (All)
            {
                Shared s;
                if (All.TryGetValue(key, out s)) return s;
                s = new Shared(key) { Conn = new NpgsqlConnection(cs) };
                try
                {
                    s.Conn.Open();
                    // SQL Server's locking serializable (TransactionScope's default) has no blocking PostgreSQL equivalent:
                    // serializable here would fail with serialization errors instead of waiting, so scopes use read committed.
                    s.Tx = s.Conn.BeginTransaction(amb.IsolationLevel == System.Transactions.IsolationLevel.RepeatableRead
                        ? IsolationLevel.RepeatableRead : IsolationLevel.ReadCommitted);
                    amb.EnlistVolatile(s, EnlistmentOptions.None);
                }
                catch (Exception)
                {
                    s.Conn.Dispose();
                    throw;
                }
                All[key] = s;
                return s;
            }
        }

        void End(bool commit)
        {
            lock (All) All.Remove(_key);
            if (Conn == null) return;
            try { if (commit) Tx.Commit(); else Tx.Rollback(); }
            finally { Conn.Dispose(); Conn = null; }
        }

        public void SinglePhaseCommit(SinglePhaseEnlistment e)
        {
            try { End(true); e.Committed(); }
            catch (Exception ex) { e.Aborted(ex); }
        }

        public void Prepare(PreparingEnlistment e)
        {
            try { End(true); e.Prepared(); }
            catch (Exception ex) { e.ForceRollback(ex); }
        }

        public void Commit(Enlistment e) { e.Done(); }

        public void Rollback(Enlistment e)
        {
            try { End(false); } catch (Exception) { /* the connection is gone: nothing left to roll back */ }
            e.Done();
        }

        public void InDoubt(Enlistment e) { e.Done(); }
    }
}
