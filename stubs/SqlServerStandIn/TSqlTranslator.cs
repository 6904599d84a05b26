// Stand-in for Microsoft SQL Server, used only here: translates the T-SQL subset that this project sends
// (and that db/*.sql uses) into PostgreSQL at token level. It is not a parser: it covers the constructs of
// that subset only.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace SqlServerStandIn
{
    /// <summary>
    /// One translated command: the PostgreSQL text, the T-SQL parameter names in the order of the
    /// placeholders @p1, @p2... and the spellings of the identifiers the T-SQL text used.
    /// </summary>
    internal sealed class Translated
    {
        public string Sql;
        public readonly List<string> Params = new List<string>();
        public Dictionary<string, string> Names = new Dictionary<string, string>();

        /// <summary>Spelling of a result column: as the schema spells it, else as the statement spells it (aliases).</summary>
        public string Spell(string pgName)
        {
            string s = SchemaNames.Spell(pgName);
            return s == null && !Names.TryGetValue(pgName, out s) ? pgName : s;
        }
    }

    /// <summary>Token-level T-SQL to PostgreSQL translator.</summary>
    internal static class TSql
    {
        #region Tokens

        internal enum K { Word, Param, Str, QIdent, Num, Op }

        internal sealed class Tok
        {
            public K Kind;
            public string Text;
            public bool Is(string w) { return (Kind == K.Word || Kind == K.QIdent) && string.Equals(Text, w, StringComparison.OrdinalIgnoreCase); }
            public bool IsOp(string o) { return Kind == K.Op && Text == o; }
            public override string ToString() { return Text; }
        }

        static bool IdChar(char c) { return char.IsLetterOrDigit(c) || c == '_' || c == '#' || c == '$' || c == '@'; }

        /// <summary>Splits T-SQL text into tokens, dropping comments and whitespace.</summary>
        internal static List<Tok> Tokenize(string s)
        {
            var list = new List<Tok>();
            int i = 0, n = s.Length;
            while (i < n)
            {
                char c = s[i], d = i + 1 < n ? s[i + 1] : '\0';
                int st = i;
                if (char.IsWhiteSpace(c)) { i++; continue; }
                if (c == '-' && d == '-') { while (i < n && s[i] != '\n') i++; continue; }
                if (c == '/' && d == '*') { int e = s.IndexOf("*/", i + 2, StringComparison.Ordinal); i = e < 0 ? n : e + 2; continue; }
                // The N prefix is dropped, so N'...' and '...' give the same string token; SQL
                // Server types the first as nvarchar and the second as varchar.
                if ((c == 'N' || c == 'n') && d == '\'') { i++; c = '\''; }
                if (c == '\'' || c == '[' || c == '"')
                {
                    char close = c == '[' ? ']' : c;
                    var sb = new StringBuilder();
                    i++;
                    while (i < n)
                    {
                        if (s[i] == close) { if (i + 1 < n && s[i + 1] == close) { sb.Append(close); i += 2; continue; } i++; break; }
                        sb.Append(s[i++]);
                    }
                    list.Add(new Tok { Kind = c == '\'' ? K.Str : K.QIdent, Text = sb.ToString() });
                    continue;
                }
                if (c == '@' && d != '@' && (char.IsLetterOrDigit(d) || d == '_'))
                {
                    i++;
                    while (i < n && IdChar(s[i])) i++;
                    list.Add(new Tok { Kind = K.Param, Text = s.Substring(st + 1, i - st - 1) });
                    continue;
                }
                if (char.IsDigit(c) || (c == '.' && char.IsDigit(d)))
                {
                    while (i < n && (char.IsDigit(s[i]) || s[i] == '.')) i++;
                    if (i < n && (s[i] == 'e' || s[i] == 'E')) { i++; if (i < n && (s[i] == '+' || s[i] == '-')) i++; while (i < n && char.IsDigit(s[i])) i++; }
                    list.Add(new Tok { Kind = K.Num, Text = s.Substring(st, i - st) });
                    continue;
                }
                if (char.IsLetter(c) || c == '_' || c == '#' || c == '@')
                {
                    while (i < n && IdChar(s[i])) i++;
                    list.Add(new Tok { Kind = K.Word, Text = s.Substring(st, i - st) });
                    continue;
                }
                string two = i + 1 < n ? s.Substring(i, 2) : null;
                if (two == "<=" || two == ">=" || two == "<>" || two == "!=" || two == "||" || two == "::") { list.Add(new Tok { Kind = K.Op, Text = two }); i += 2; continue; }
                if (two == "!<") { list.Add(new Tok { Kind = K.Op, Text = ">=" }); i += 2; continue; }
                if (two == "!>") { list.Add(new Tok { Kind = K.Op, Text = "<=" }); i += 2; continue; }
                list.Add(new Tok { Kind = K.Op, Text = c.ToString() });
                i++;
            }
            return list;
        }

        #endregion

        #region Statements

        static readonly HashSet<string> StmtStart = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { "SELECT", "INSERT", "UPDATE", "DELETE", "CREATE", "ALTER", "DROP", "TRUNCATE", "USE", "SET", "PRINT", "DECLARE" };

        /// <summary>Splits a batch into statements: on ';' and where a statement keyword starts a new one.</summary>
        internal static List<List<Tok>> Split(List<Tok> t)
        {
            var res = new List<List<Tok>>();
            if (t.Count > 1 && t[0].Is("CREATE") && t.Skip(1).Take(3).Any(x => x.Is("VIEW") || x.Is("FUNCTION") || x.Is("PROCEDURE") || x.Is("TRIGGER")))
            {
                res.Add(t.Where((x, i) => !(i == t.Count - 1 && x.IsOp(";"))).ToList());
                return res;
            }
            var cur = new List<Tok>();
            int depth = 0;
            bool values = false, set = false;
            foreach (Tok k in t)
            {
                if (k.IsOp(";") && depth == 0) { if (cur.Count > 0) res.Add(cur); cur = new List<Tok>(); continue; }
                if (depth == 0 && cur.Count > 0 && k.Kind == K.Word && StmtStart.Contains(k.Text))
                {
                    Tok prev = cur[cur.Count - 1], first = cur[0];
                    bool ddl = first.Is("CREATE") || first.Is("ALTER");
                    bool cont = (ddl && (prev.Is("ON") || prev.Is("DELETE") || prev.Is("UPDATE"))) || (first.Is("ALTER") && !k.Is("CREATE"))
                        || (k.Is("SELECT") && (prev.IsOp("(") || prev.Is("UNION") || prev.Is("ALL") || prev.Is("EXCEPT") || prev.Is("INTERSECT") || (first.Is("INSERT") && !values)))
                        || (k.Is("SET") && first.Is("UPDATE") && !set);
                    if (!cont) { res.Add(cur); cur = new List<Tok>(); values = set = false; }
                }
                if (k.IsOp("(")) depth++;
                else if (k.IsOp(")")) depth--;
                else if (depth == 0 && k.Is("VALUES")) values = true;
                else if (k.Is("SET")) set = true;
                cur.Add(k);
            }
            if (cur.Count > 0) res.Add(cur);
            return res;
        }

        static readonly ConcurrentDictionary<string, Translated> Cache = new ConcurrentDictionary<string, Translated>();

        /// <summary>Translates a command text (cached by text).</summary>
        public static Translated Get(string tsql) { return Cache.GetOrAdd(tsql ?? "", s => Translate(s)); }

        /// <summary>Translates a T-SQL batch into PostgreSQL statements joined with ';'.</summary>
        public static Translated Translate(string tsql)
        {
            var tr = new Translated();
            var parts = new List<string>();
            foreach (List<Tok> st in Split(Tokenize(tsql)))
            {
                string s = Statement(st, tr);
                if (!string.IsNullOrWhiteSpace(s)) parts.Add(s);
            }
            tr.Sql = string.Join(";\n", parts);
            return tr;
        }

        static string Statement(List<Tok> t, Translated tr)
        {
            Tok f = t[0];
            // Session options (SET NOCOUNT/ANSI_NULLS/TRANSACTION ISOLATION LEVEL ...), USE and PRINT have no meaning here.
            if ((f.Is("SET") && t.Count > 1 && t[1].Kind != K.Param) || f.Is("USE") || f.Is("PRINT")) return null;
            var o = new StringBuilder();
            int i = 1;
            if (f.Is("CREATE") && t.Count > 2 && t[1].Is("OR")) i = 3;
            if (f.Is("CREATE") && i < t.Count && t[i].Is("FUNCTION")) return Function(t, i + 1, tr);
            new Emitter(t, tr, null, f.Is("CREATE") && i < t.Count && t[i].Is("TABLE")).Emit(0, t.Count, o);
            return o.ToString();
        }

        /// <summary>CREATE FUNCTION name(@P type, ...) RETURNS type AS BEGIN RETURN expr END -> a SQL-language function.</summary>
        static string Function(List<Tok> t, int i, Translated tr)
        {
            int p = t.FindIndex(i, x => x.IsOp("("));
            string name = t[p - 1].Text.ToLowerInvariant();
            tr.Names[name] = t[p - 1].Text;
            int close = Match(t, p);
            var args = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var types = new List<string>();
            foreach (var a in Args(t, p + 1, close))
            {
                if (a.Count == 0) continue;
                args[t[a[0]].Text] = args.Count + 1;
                int eq = a.FindIndex(x => t[x].IsOp("="));
                types.Add(MapType(t, a[1], eq < 0 ? a[a.Count - 1] + 1 : a[eq]));
            }
            int ret = t.FindIndex(close, x => x.Is("RETURNS"));
            int asI = t.FindIndex(ret, x => x.Is("AS"));
            string rtype = MapType(t, ret + 1, asI);
            int b = t.FindIndex(asI, x => x.Is("RETURN")) + 1;
            int e = t.Count;
            if (t[e - 1].Is("END")) e--;
            while (t[e - 1].IsOp(";")) e--;
            // Bodies with DECLARE, or without a RETURN, throw NotSupportedException here, while
            // SQL Server accepts multi-statement scalar function bodies.
            if (b == 0 || t.Skip(asI).Take(b - asI).Any(x => x.Is("DECLARE")))
                throw new NotSupportedException("Only scalar functions of the form AS BEGIN RETURN expr END are supported: " + name);
            var o = new StringBuilder();
            o.Append("CREATE OR REPLACE FUNCTION ").Append(name).Append("(").Append(string.Join(", ", types)).Append(") RETURNS ")
             .Append(rtype).Append(" LANGUAGE sql STABLE AS $standin$ SELECT ");
            new Emitter(t, tr, args, false).Emit(b, e, o);
            return o.Append(" $standin$").ToString();
        }

        internal static int Match(List<Tok> t, int open)
        {
            int d = 0;
            for (int i = open; i < t.Count; i++)
            {
                if (t[i].IsOp("(")) d++;
                else if (t[i].IsOp(")") && --d == 0) return i;
            }
            throw new FormatException("Unbalanced parentheses in SQL");
        }

        /// <summary>Index lists of the comma-separated arguments in t[a..b).</summary>
        internal static List<List<int>> Args(List<Tok> t, int a, int b)
        {
            var res = new List<List<int>> { new List<int>() };
            int d = 0;
            for (int i = a; i < b; i++)
            {
                if (t[i].IsOp("(")) d++; else if (t[i].IsOp(")")) d--;
                if (d == 0 && t[i].IsOp(",")) { res.Add(new List<int>()); continue; }
                res[res.Count - 1].Add(i);
            }
            return res;
        }

        #endregion

        #region Types

        /// <summary>Maps the SQL Server type in t[a..b) (name with optional (n) / (p,s) / (max)) to PostgreSQL.</summary>
        internal static string MapType(List<Tok> t, int a, int b)
        {
            string name = t[a].Text.ToLowerInvariant();
            string arg = string.Concat(t.Skip(a + 1).Take(b - a - 1).Where(x => !x.IsOp("(") && !x.IsOp(")")).Select(x => x.Text)).ToLowerInvariant();
            switch (name)
            {
                case "int": case "integer": return "integer";
                case "bigint": return "bigint";
                // tinyint becomes smallint, so negative values and values above 255 are accepted,
                // unlike SQL Server's 0 to 255 range.
                case "smallint": case "tinyint": return "smallint";
                case "bit": return "boolean";
                case "decimal": case "numeric": case "dec": return "numeric(" + (arg.Length == 0 ? "18,0" : arg) + ")";
                case "money": return "numeric(19,4)";
                case "smallmoney": return "numeric(10,4)";
                case "float": return "double precision";
                case "real": return "real";
                // A varchar or nvarchar without a length becomes an unbounded varchar; SQL Server
                // gives varchar(1) in a declaration and varchar(30) in CAST or CONVERT.
                case "varchar": case "nvarchar": case "sysname": return arg == "max" ? "text" : arg.Length == 0 ? "varchar" : "varchar(" + arg + ")";
                case "char": case "nchar": return "char(" + (arg.Length == 0 ? "1" : arg) + ")";
                case "text": case "ntext": return "text";
                // PostgreSQL keeps whole milliseconds here, while SQL Server datetime rounds to
                // .000, .003 and .007 increments.
                case "datetime": return "timestamp(3)";
                case "smalldatetime": return "timestamp(0)";
                case "datetime2": return "timestamp";
                case "datetimeoffset": return "timestamptz";
                case "date": return "date";
                case "time": return "time";
                case "uniqueidentifier": return "uuid";
                // rowversion and timestamp become a plain bytea column that nothing fills in,
                // unlike SQL Server, which writes a new value on every insert and update of the
                // row.
                case "binary": case "varbinary": case "image": case "rowversion": case "timestamp": return "bytea";
                default: return name + (arg.Length > 0 ? "(" + arg + ")" : "");
            }
        }

        static readonly Dictionary<string, string> Styles = new Dictionary<string, string>
        {
            { "120", "YYYY-MM-DD HH24:MI:SS" }, { "20", "YYYY-MM-DD HH24:MI:SS" }, { "121", "YYYY-MM-DD HH24:MI:SS.MS" },
            { "23", "YYYY-MM-DD" }, { "112", "YYYYMMDD" }, { "111", "YYYY/MM/DD" }, { "108", "HH24:MI:SS" }, { "8", "HH24:MI:SS" },
        };

        // Words PostgreSQL reserves that SQL Server does not (so the T-SQL may use them bare as names).
        static readonly HashSet<string> PgReserved = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { "analyse", "analyze", "array", "asymmetric", "both", "do", "freeze", "ilike", "lateral", "leading", "limit", "localtime",
          "localtimestamp", "notnull", "offset", "only", "placing", "returning", "similar", "symmetric", "tablesample", "trailing",
          "variadic", "verbose", "window", "concurrently" };

        // Keywords of the subset: never recorded as spellings of names.
        static readonly HashSet<string> Keywords = new HashSet<string>(
            ("select from where and or not null is in as on join inner left right outer cross group by order asc desc top distinct "
            + "insert into values update set delete create table view function sequence primary key foreign references constraint "
            + "default unique check index returns return begin end with nolock like between case when then else union all exists "
            + "count sum min max isnull convert cast getdate next value for start increment having identity alter drop go").Split(' '));

        #endregion

        #region Emitter

        /// <summary>Writes the PostgreSQL form of a token range.</summary>
        sealed class Emitter
        {
            readonly List<Tok> t;
            readonly Translated tr;
            readonly Dictionary<string, int> fnArgs;
            readonly bool table;

            public Emitter(List<Tok> tokens, Translated tr, Dictionary<string, int> fnArgs, bool table)
            { t = tokens; this.tr = tr; this.fnArgs = fnArgs; this.table = table; }

            void Word(Tok k, StringBuilder o)
            {
                string low = k.Text.ToLowerInvariant();
                if (!tr.Names.ContainsKey(low) && !Keywords.Contains(low)) tr.Names[low] = k.Text;
                if (k.Kind == K.QIdent || PgReserved.Contains(low)) o.Append('"').Append(low.Replace("\"", "\"\"")).Append('"');
                else o.Append(k.Text);
            }

            bool At(int i, string w) { return i < t.Count && t[i].Is(w); }
            bool AtOp(int i, string op) { return i < t.Count && t[i].IsOp(op); }

            public void Emit(int a, int b, StringBuilder o)
            {
                var limits = new Dictionary<int, string>();
                int depth = 0;
                bool elem = false;
                for (int i = a; i < b; i++)
                {
                    Tok k = t[i];
                    int start = o.Length;
                    char last = o.Length > 0 ? o[o.Length - 1] : '(';
                    if (last != '(' && last != ' ' && last != '.' && !(k.Kind == K.Op && ".,)(".Contains(k.Text))) o.Append(' ');
                    // HealthCare.dbo.X, [dbo].X, HealthCare..X -> X
                    if ((k.Kind == K.Word || k.Kind == K.QIdent) && (k.Is("dbo") || k.Is("HealthCare")) && AtOp(i + 1, "."))
                    { i++; if (AtOp(i + 1, ".")) i++; o.Length = start; continue; }
                    // Table hints such as WITH (NOLOCK) are removed, so reads keep PostgreSQL's
                    // normal isolation instead of the uncommitted reads SQL Server gives for
                    // NOLOCK.
                    if (k.Is("WITH") && AtOp(i + 1, "(") && (At(i + 2, "NOLOCK") || AtOp(i + 3, "=")))
                    { i = Match(t, i + 1); o.Length = start; continue; }
                    if (k.Is("CLUSTERED") || k.Is("NONCLUSTERED") || (table && depth >= 2 && (k.Is("ASC") || k.Is("DESC"))))
                    { o.Length = start; continue; }
                    if ((k.Is("ON") && AtOp(i - 1, ")") && At(i + 1, "PRIMARY") && !At(i + 2, "KEY")) || k.Is("TEXTIMAGE_ON"))
                    { i++; o.Length = start; continue; }
                    if (k.Is("TOP") && i > a && (t[i - 1].Is("SELECT") || t[i - 1].Is("DISTINCT")))
                    {
                        if (AtOp(i + 1, "(")) { limits[depth] = t[i + 2].Text; i = Match(t, i + 1); }
                        else limits[depth] = t[++i].Text;
                        o.Length = start;
                        continue;
                    }
                    if (k.IsOp("("))
                    {
                        depth++;
                        o.Append('(');
                        elem = table && depth == 1;
                        continue;
                    }
                    if (k.IsOp(")"))
                    {
                        string lim;
                        if (limits.TryGetValue(depth, out lim)) { o.Append(" LIMIT ").Append(lim).Append(' '); limits.Remove(depth); }
                        depth--;
                        o.Append(')');
                        continue;
                    }
                    if (table && depth == 1 && k.IsOp(",")) { o.Append(','); elem = true; continue; }
                    if (elem && (k.Kind == K.Word || k.Kind == K.QIdent))
                    {
                        elem = false;
                        if (!(k.Is("CONSTRAINT") || k.Is("PRIMARY") || k.Is("UNIQUE") || k.Is("FOREIGN") || k.Is("CHECK") || k.Is("INDEX")))
                        {
                            Word(k, o);
                            int e = i + 2;
                            if (AtOp(e, "(")) e = Match(t, e) + 1;
                            o.Append(' ').Append(MapType(t, i + 1, e));
                            i = e - 1;
                            continue;
                        }
                    }
                    if (table && k.Is("DEFAULT"))
                    {
                        // DEFAULT ((0)) -> DEFAULT '0': an untyped literal fits int, decimal and bit (boolean) columns alike.
                        int j = i + 1, n = 0;
                        while (AtOp(j, "(")) { j++; n++; }
                        bool neg = AtOp(j, "-");
                        if (neg) j++;
                        if (j < t.Count && t[j].Kind == K.Num)
                        {
                            o.Append("DEFAULT '").Append(neg ? "-" : "").Append(t[j].Text).Append('\'');
                            i = j + n;
                            continue;
                        }
                    }
                    if (table && k.Is("IDENTITY"))
                    {
                        // BY DEFAULT lets an INSERT supply its own value for the column, which SQL
                        // Server refuses unless IDENTITY_INSERT is on for the table.
                        o.Append("GENERATED BY DEFAULT AS IDENTITY");
                        if (AtOp(i + 1, "("))
                        {
                            int c = Match(t, i + 1);
                            var ar = Args(t, i + 2, c);
                            if (ar.Count == 2) o.Append(" (START WITH ").Append(t[ar[0][0]].Text).Append(" INCREMENT BY ").Append(t[ar[1][0]].Text).Append(')');
                            i = c;
                        }
                        continue;
                    }
                    if ((k.Is("CONVERT") || k.Is("CAST")) && AtOp(i + 1, "("))
                    {
                        int c = Match(t, i + 1);
                        if (k.Is("CAST"))
                        {
                            int asI = t.FindLastIndex(c, c - i, x => x.Is("AS"));
                            o.Append("CAST(");
                            Emit(i + 2, asI, o);
                            o.Append(" AS ").Append(MapType(t, asI + 1, c)).Append(')');
                        }
                        else
                        {
                            var ar = Args(t, i + 2, c);
                            string type = MapType(t, ar[0][0], ar[0][ar[0].Count - 1] + 1), fmt;
                            // Only the styles listed in Styles are applied; a CONVERT to a string
                            // type with any other style, or a CONVERT to a date type with a style,
                            // becomes a plain CAST that ignores the style, unlike SQL Server.
                            bool toChar = ar.Count > 2 && (type.StartsWith("varchar") || type.StartsWith("char") || type == "text")
                                && Styles.TryGetValue(t[ar[2][0]].Text, out fmt);
                            o.Append(toChar ? "CAST(to_char(" : "CAST(");
                            Emit(ar[1][0], ar[1][ar[1].Count - 1] + 1, o);
                            if (toChar) o.Append(", '").Append(Styles[t[ar[2][0]].Text]).Append("')");
                            o.Append(" AS ").Append(type).Append(')');
                        }
                        i = c;
                        continue;
                    }
                    if (k.Is("ISNULL") && AtOp(i + 1, "(")) { o.Append("coalesce"); continue; }
                    // SYSDATETIME is cut to milliseconds here as well, though SQL Server returns
                    // it as datetime2(7).
                    if ((k.Is("GETDATE") || k.Is("SYSDATETIME")) && AtOp(i + 1, "(") && AtOp(i + 2, ")"))
                    { o.Append("CAST(statement_timestamp() AS timestamp(3))"); i += 2; continue; }
                    if (k.Is("NEXT") && At(i + 1, "VALUE") && At(i + 2, "FOR"))
                    {
                        int j = i + 3;
                        while (AtOp(j + 1, ".")) j += 2;
                        o.Append("nextval('").Append(t[j].Text.ToLowerInvariant()).Append("')");
                        i = j;
                        continue;
                    }
                    if (i == a && k.Is("INSERT") && !At(i + 1, "INTO")) { o.Append("INSERT INTO"); continue; }
                    if (i == a && k.Is("DELETE") && !At(i + 1, "FROM")) { o.Append("DELETE FROM"); continue; }
                    switch (k.Kind)
                    {
                        case K.Param:
                            int idx;
                            if (fnArgs != null && fnArgs.TryGetValue(k.Text, out idx)) { o.Append('$').Append(idx); break; }
                            idx = tr.Params.FindIndex(x => string.Equals(x, k.Text, StringComparison.OrdinalIgnoreCase));
                            if (idx < 0) { tr.Params.Add(k.Text); idx = tr.Params.Count - 1; }
                            o.Append("@p").Append(idx + 1);
                            break;
                        case K.Str: o.Append('\'').Append(k.Text.Replace("'", "''")).Append('\''); break;
                        case K.Word: case K.QIdent: Word(k, o); break;
                        default: o.Append(k.Text); break;
                    }
                }
                foreach (var l in limits) o.Append(" LIMIT ").Append(l.Value);
            }
        }

        #endregion

        #region Database helpers

        /// <summary>
        /// Helpers created in the database before a script runs: '+' on text, comparisons of text with integer and of
        /// boolean (bit) with integer, integer to boolean on assignment, and the table of schema spellings.
        /// </summary>
        internal static string Prelude()
        {
            var sb = new StringBuilder();
            sb.Append("CREATE TABLE IF NOT EXISTS standin_names (name text PRIMARY KEY, spelling text NOT NULL);\n");
            sb.Append("UPDATE pg_cast SET castcontext = 'a' WHERE castsource = 'integer'::regtype AND casttarget = 'boolean'::regtype;\n");
            sb.Append("CREATE OR REPLACE FUNCTION standin_num(text) RETURNS numeric LANGUAGE sql IMMUTABLE AS $$ SELECT CASE WHEN trim($1) = '' THEN 0 ELSE trim($1)::numeric END $$;\n");
            var ops = new DoOps();
            ops.Add("+", "text", "text", "textcat", null);
            var names = new Dictionary<string, string> { { "=", "eq" }, { "<>", "ne" }, { "<", "lt" }, { ">", "gt" }, { "<=", "le" }, { ">=", "ge" } };
            foreach (var op in names.Keys)
            {
                string n = "standin_" + names[op];
                ops.Add(op, "text", "integer", n + "_ti", "SELECT standin_num($1) " + op + " $2");
                ops.Add(op, "integer", "text", n + "_it", "SELECT $1 " + op + " standin_num($2)");
                if (op == "=" || op == "<>")
                {
                    // A nonzero integer counts as true here, so bit = 2 is true for a set bit,
                    // while SQL Server converts the bit to int and compares 1 with 2.
                    ops.Add(op, "boolean", "integer", n + "_bi", "SELECT $1 " + op + " ($2 <> 0)");
                    ops.Add(op, "integer", "boolean", n + "_ib", "SELECT ($1 <> 0) " + op + " $2");
                }
            }
            return sb.Append(ops).ToString();
        }

        sealed class DoOps
        {
            readonly StringBuilder fns = new StringBuilder(), ops = new StringBuilder();
            public void Add(string op, string l, string r, string fn, string body)
            {
                if (body != null)
                    fns.AppendFormat("CREATE OR REPLACE FUNCTION {0}({1}, {2}) RETURNS {3} LANGUAGE sql IMMUTABLE AS $${4}$$;\n",
                        fn, l, r, op == "+" ? "text" : "boolean", body);
                ops.AppendFormat(CultureInfo.InvariantCulture, "CREATE OPERATOR {0} (LEFTARG = {1}, RIGHTARG = {2}, FUNCTION = {3}); ", op, l, r, fn);
            }
            public override string ToString()
            {
                return fns + "DO $$ BEGIN " + ops + "EXCEPTION WHEN duplicate_function OR duplicate_object THEN NULL; END $$;\n";
            }
        }

        #endregion
    }
}
