/*
 * Builds and runs SQL through an ADO.NET provider factory chosen by a named connection string. A
 * statement is built by calling Command.Clear, adding lines and setting named parameters. Each
 * execution then opens its own connection, joins the lines with newlines, binds every collected
 * parameter with an @ prefix, runs, and disposes the command and connection. Lines and parameters
 * stay in place afterwards, so the same statement can run again until the next Clear.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.Common;
using System.Transactions;

namespace BRARARIO.Common
{
    /// <summary>
    /// 数据库访问封装：按连接字符串名称（如 "HealthCare"）取得连接，
    /// 命令按行拼接为一条语句，参数以 @名称 绑定。
    /// </summary>
    public class Sql
    {
        #region 字段
        private readonly DbProviderFactory _Factory;
        private readonly string _ConnectionString;
        /// <summary>
        /// Case-insensitive keys make ParamByName("ChartNo") and ParamByName("chartno") the same
        /// parameter.
        /// </summary>
        private readonly Dictionary<string, SqlParam> _Params = new Dictionary<string, SqlParam>(StringComparer.OrdinalIgnoreCase);
        #endregion

        #region 构造
        /// <summary>
        /// 按配置文件 connectionStrings 中的名称创建；providerName 为空时使用 System.Data.SqlClient。
        /// </summary>
        /// <param name="connectionName">连接字符串名称</param>
        public Sql(string connectionName)
        {
            ConnectionStringSettings setting = ConfigurationManager.ConnectionStrings[connectionName];
            // A missing connection name fails here, at construction, rather than at the first
            // execution.
            if (setting == null)
            {
                throw new ConfigurationErrorsException("未找到连接字符串：" + connectionName);
            }
            _ConnectionString = setting.ConnectionString;
            _Factory = GetFactory(connectionName);
            // Command keeps a reference back to this instance so that its Clear can also empty
            // _Params.
            Command = new SqlCommandLines(this);
        }
        #endregion

        #region 属性
        /// <summary>
        /// 当前语句的各行
        /// </summary>
        public SqlCommandLines Command { get; private set; }
        #endregion

        #region 参数
        /// <summary>
        /// 取得名为 @name 的参数（name 不含 @）
        /// </summary>
        public SqlParam ParamByName(string name)
        {
            // Get-or-create: a parameter that is asked for but never set keeps a null value and
            // default(DbType), AnsiString, and is still bound, as DBNull.
            SqlParam param;
            if (!_Params.TryGetValue(name, out param))
            {
                param = new SqlParam();
                _Params.Add(name, param);
            }
            return param;
        }
        #endregion

        #region 执行
        /// <summary>
        /// 执行查询，返回结果表
        /// </summary>
        public DataTable ExecuteQuery()
        {
            // ExecuteQuery and ExecuteNonQuery pass dirty as false, so no local transaction is
            // started for them.
            return Execute(cmd => Fill(cmd), false);
        }

        /// <summary>
        /// 以 ReadUncommitted 隔离级别执行查询（不等待其他事务）
        /// </summary>
        public DataTable ExecuteDirtyQuery()
        {
            return Execute(cmd => Fill(cmd), true);
        }

        /// <summary>
        /// 执行非查询语句，返回影响行数
        /// </summary>
        public int ExecuteNonQuery()
        {
            return Execute(cmd => cmd.ExecuteNonQuery(), false);
        }

        /// <summary>
        /// 每次调用打开连接、执行后关闭；在 TransactionScope 内打开的连接加入该事务。
        /// </summary>
        private T Execute<T>(Func<DbCommand, T> action, bool dirty)
        {
            // A new connection per call means executions share nothing except the lines and
            // parameters held in this object.
            using (DbConnection conn = _Factory.CreateConnection())
            {
                conn.ConnectionString = _ConnectionString;
                conn.Open();
                using (DbCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = Command.Text;
                    foreach (KeyValuePair<string, SqlParam> pair in _Params)
                    {
                        DbParameter p = cmd.CreateParameter();
                        p.ParameterName = "@" + pair.Key;
                        p.DbType = pair.Value.DbType;
                        // Set already stores DBNull for null input, so the null case here only
                        // covers parameters that were never set.
                        p.Value = pair.Value.Value ?? DBNull.Value;
                        cmd.Parameters.Add(p);
                    }
                    // Inside an ambient TransactionScope the connection has joined that
                    // transaction, so no local ReadUncommitted transaction is started and the
                    // query runs under the scope's isolation level.
                    if (dirty && Transaction.Current == null)
                    {
                        using (DbTransaction tran = conn.BeginTransaction(System.Data.IsolationLevel.ReadUncommitted))
                        {
                            cmd.Transaction = tran;
                            T result = action(cmd);
                            // Committing only ends the read transaction; Fill has already read
                            // every row into the table.
                            tran.Commit();
                            return result;
                        }
                    }
                    return action(cmd);
                }
            }
        }

        private static DataTable Fill(DbCommand cmd)
        {
            DataTable dt = new DataTable();
            using (DbDataReader reader = cmd.ExecuteReader())
            {
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    string name = reader.GetName(i);
                    // 重名列按 SQL Server 习惯加序号区分
                    string colName = name;
                    // Duplicate names get a numeric suffix. Two RecordId columns become RecordId
                    // and RecordId1; a third finds both taken and becomes RecordId2.
                    for (int n = 1; dt.Columns.Contains(colName); n++) colName = name + n;
                    dt.Columns.Add(colName, reader.GetFieldType(i));
                }
                // One array is reused for every row; Rows.Add stores the current values in a new
                // row, so later reads do not change earlier rows.
                object[] values = new object[reader.FieldCount];
                while (reader.Read())
                {
                    reader.GetValues(values);
                    dt.Rows.Add(values);
                }
            }
            return dt;
        }

        /// <summary>
        /// 按连接字符串名称的 providerName 取得数据提供程序工厂
        /// </summary>
        internal static DbProviderFactory GetFactory(string connectionName)
        {
            ConnectionStringSettings setting = ConfigurationManager.ConnectionStrings[connectionName];
            // A name missing from configuration, or a blank providerName, falls back to
            // System.Data.SqlClient.
            string provider = setting == null || string.IsNullOrEmpty(setting.ProviderName) ? "System.Data.SqlClient" : setting.ProviderName;
            return DbProviderFactories.GetFactory(provider);
        }
        #endregion

        #region 嵌套类型
        /// <summary>
        /// 语句行集合；Clear 开始新语句并清除参数
        /// </summary>
        public class SqlCommandLines
        {
            private readonly Sql _Owner;
            private readonly List<string> _Lines = new List<string>();

            internal SqlCommandLines(Sql owner)
            {
                _Owner = owner;
            }

            internal string Text
            {
                // Joining with "\n" makes the added lines one statement, so adjacent lines need no
                // trailing space.
                get { return string.Join("\n", _Lines); }
            }

            /// <summary>
            /// 清空语句与参数
            /// </summary>
            public void Clear()
            {
                _Lines.Clear();
                // Clear also empties the owner's parameters, so it must come before the
                // ParamByName calls of a new statement; calling it afterwards drops them.
                _Owner._Params.Clear();
            }

            /// <summary>
            /// 追加一行
            /// </summary>
            public void Add(string line)
            {
                _Lines.Add(line);
            }
        }

        /// <summary>
        /// 命令参数；null 与 DBNull 均绑定为数据库空值
        /// </summary>
        public class SqlParam
        {
            internal object Value { get; private set; }
            internal DbType DbType { get; private set; }

            private void Set(DbType type, object value, Func<object, object> convert)
            {
                DbType = type;
                // Null and DBNull skip conversion. Any other value is converted now, so a bad
                // value throws from the Set call, not at execution.
                Value = value == null || value is DBNull ? DBNull.Value : convert(value);
            }

            /// <summary>字符串</summary>
            public string AsString { set { SetString(value); } }
            /// <summary>日期时间</summary>
            public DateTime AsDateTime { set { SetDateTime(value); } }

            /// <summary>字符串</summary>
            public void SetString(object value) { Set(DbType.String, value, v => Convert.ToString(v)); }
            /// <summary>日期时间，也接受日期字符串</summary>
            public void SetDateTime(object value) { Set(DbType.DateTime, value, v => v is string ? DateTime.Parse((string)v) : Convert.ToDateTime(v)); }
            /// <summary>当日 00:00:00</summary>
            public void SetDateMinTime(DateTime value) { Set(DbType.DateTime, value.Date, v => v); }
            /// <summary>32 位整数</summary>
            public void SetInt32(object value) { Set(DbType.Int32, value, v => Convert.ToInt32(v)); }
            /// <summary>16 位整数</summary>
            public void SetInt16(object value) { Set(DbType.Int16, value, v => Convert.ToInt16(v)); }
            /// <summary>小数</summary>
            public void SetDecimal(object value) { Set(DbType.Decimal, value, v => Convert.ToDecimal(v)); }
            /// <summary>布尔</summary>
            public void SetBool(object value) { Set(DbType.Boolean, value, v => Convert.ToBoolean(v)); }
            /// <summary>数据库空值</summary>
            public void SetDBNull(object value) { Set(DbType.String, null, v => v); }
        }
        #endregion
    }
}
