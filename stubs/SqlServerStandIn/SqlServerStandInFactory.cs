// Stand-in for Microsoft SQL Server's client/server (System.Data.SqlClient and the HealthCare database), used only
// here: an ADO.NET provider factory whose commands run on the local PostgreSQL, plus a runner for T-SQL script files.
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Npgsql;

namespace SqlServerStandIn
{
    /// <summary>
    /// Provider factory registered under the invariant name "SqlServerStandIn" (see App.config's DbProviderFactories).
    /// </summary>
    public sealed class SqlServerStandInFactory : DbProviderFactory
    {
        #region Factory

        /// <summary>The instance DbProviderFactories hands out.</summary>
        public static readonly SqlServerStandInFactory Instance = new SqlServerStandInFactory();

        /// <summary>
        /// Mono only: the first use of System.Web's HttpRuntime (the library's expansion log reads HttpRuntime.AppDomainAppPath)
        /// puts ASP.NET's configuration system in place of the host's, so its connectionStrings vanish. The factory is loaded
        /// before any such use: let it happen now, then put a fresh configuration system of the host back.
        /// </summary>
        static SqlServerStandInFactory()
        {
            var change = typeof(System.Configuration.ConfigurationManager).GetMethod("ChangeConfigurationSystem",
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
            Type client = typeof(System.Configuration.ConfigurationManager).Assembly.GetType("System.Configuration.ClientConfigurationSystem");
            if (change != null && client != null && System.Web.HttpRuntime.AppDomainAppPath == null)
            {
                change.Invoke(null, new[] { Activator.CreateInstance(client, true) });
            }
        }

        public override DbConnection CreateConnection() { return new StandInConnection(); }
        public override DbCommand CreateCommand() { return new StandInCommand(); }
        public override DbParameter CreateParameter() { return new StandInParameter(); }
        public override DbConnectionStringBuilder CreateConnectionStringBuilder() { return new DbConnectionStringBuilder(); }

        #endregion

        #region Script runner

        /// <summary>
        /// Runs a T-SQL script file (batches separated by GO lines) on the database of the connection string,
        /// translating DDL and DML, and records the schema's name spellings.
        /// </summary>
        public static void RunScript(string connectionString, string path)
        {
            string cs = StandInConnection.PgString(connectionString);
            string text = File.ReadAllText(path, Encoding.UTF8);
            var names = new Dictionary<string, string>();
            using (var c = new NpgsqlConnection(cs))
            {
                c.Open();
                Exec(c, "SET check_function_bodies = off;\n" + TSql.Prelude());
                int n = 0;
                foreach (string batch in Regex.Split(text, @"^[ \t]*GO[ \t]*\d*[ \t]*\r?$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
                {
                    n++;
                    Translated tr = TSql.Translate(batch);
                    foreach (var kv in tr.Names) if (!names.ContainsKey(kv.Key)) names[kv.Key] = kv.Value;
                    if (tr.Sql.Trim().Length == 0) continue;
                    try { Exec(c, tr.Sql); }
                    catch (PostgresException e)
                    {
                        throw new InvalidOperationException(string.Format("{0}: batch {1}: {2}\n{3}", path, n, e.Message, tr.Sql), e);
                    }
                }
                var sb = new StringBuilder("INSERT INTO standin_names VALUES ");
                foreach (var kv in names) sb.AppendFormat("('{0}', '{1}'),", kv.Key.Replace("'", "''"), kv.Value.Replace("'", "''"));
                if (names.Count > 0) Exec(c, sb.ToString().TrimEnd(',') + " ON CONFLICT DO NOTHING");
            }
            SchemaNames.Reset();
        }

        static void Exec(NpgsqlConnection c, string sql)
        {
            using (var cmd = new NpgsqlCommand(sql, c) { CommandTimeout = 600 }) cmd.ExecuteNonQuery();
        }

        /// <summary>mono SqlServerStandIn.exe &lt;connectionString&gt; &lt;file.sql&gt;...</summary>
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: mono SqlServerStandIn.exe <connectionString> <file.sql>...");
                return 2;
            }
            try
            {
                for (int i = 1; i < args.Length; i++)
                {
                    RunScript(args[0], args[i]);
                    Console.WriteLine("loaded " + args[i]);
                }
                return 0;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                return 1;
            }
        }

        #endregion
    }

    /// <summary>Spellings of the schema's names (PostgreSQL keeps them in lower case), from table standin_names.</summary>
    internal static class SchemaNames
    {
        static Dictionary<string, string> _map = new Dictionary<string, string>();
        static readonly HashSet<string> Loaded = new HashSet<string>();

        /// <summary>The schema spelling of a name, or null.</summary>
        public static string Spell(string pgName)
        {
            string s;
            lock (Loaded) return _map.TryGetValue(pgName, out s) ? s : null;
        }

        public static void Reset() { lock (Loaded) Loaded.Clear(); }

        /// <summary>Loads the spellings once per process and connection string, on a connection of its own.</summary>
        public static void Load(string cs)
        {
            lock (Loaded)
            {
                if (!Loaded.Add(cs)) return;
                var map = new Dictionary<string, string>(_map);
                using (var c = new NpgsqlConnection(cs))
                {
                    c.Open();
                    using (var cmd = new NpgsqlCommand("SELECT to_regclass('standin_names') IS NOT NULL", c))
                        if (!(bool)cmd.ExecuteScalar()) return;
                    using (var cmd = new NpgsqlCommand("SELECT name, spelling FROM standin_names", c))
                    using (var r = cmd.ExecuteReader())
                        while (r.Read()) map[r.GetString(0)] = r.GetString(1);
                }
                _map = map;
            }
        }
    }
}
