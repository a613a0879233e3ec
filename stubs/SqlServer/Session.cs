// 替身：SQL Server 的小型可用替代（本机没有 SQL Server）。Session 把本项目发出的 T-SQL 改写成
// SQLite 的 SQL，在 Mono.Data.Sqlite 上执行；每个连接一个 SQLite 连接，共用一个数据库文件。Tds.cs 讲协议。
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Mono.Data.Sqlite;

namespace SqlServer {

    /// <summary>一个结果集（Names 不为空）或一个受影响行数（Count）</summary>
    public class Result {
        public string[] Names, Types;
        public List<object[]> Rows;
        public int Count = -1;
    }

    #region SQLite 中没有的 T-SQL 函数
    [SqliteFunction(Name = "STR", Arguments = 2, FuncType = FunctionType.Scalar)]
    public class StrFunction : SqliteFunction {
        public override object Invoke(object[] a) {
            if (a[0] is DBNull) return a[0];
            int len = Convert.ToInt32(a[1]);
            // Halves round to even, e.g. 2.5 gives '2'; only the two-argument form is registered,
            // so STR(x) and STR(x, len, decimals) are unknown here, unlike SQL Server.
            string s = Math.Round(Convert.ToDouble(a[0], CultureInfo.InvariantCulture)).ToString("0");
            return s.Length > len ? new string('*', len) : s.PadLeft(len);
        }
    }

    [SqliteFunction(Name = "GETDATE", Arguments = 0, FuncType = FunctionType.Scalar)]
    public class GetDateFunction : SqliteFunction {
        public override object Invoke(object[] a) {
            // Returns text, not a datetime, so GETDATE() values are stored and compared as strings
            // in this format.
            return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
        }
    }

    [SqliteFunction(Name = "LEN", Arguments = 1, FuncType = FunctionType.Scalar)]
    public class LenFunction : SqliteFunction {
        public override object Invoke(object[] a) {
            return a[0] is DBNull ? a[0] : Convert.ToString(a[0], CultureInfo.InvariantCulture).TrimEnd(' ').Length;
        }
    }

    /// <summary>OBJECT_ID 的名称：去掉 tempdb..、dbo. 和方括号</summary>
    [SqliteFunction(Name = "OBJNAME", Arguments = 1, FuncType = FunctionType.Scalar)]
    public class ObjNameFunction : SqliteFunction {
        public override object Invoke(object[] a) {
            return a[0] is DBNull ? a[0] : Regex.Replace(a[0].ToString(), @"^(tempdb\.\.|tempdb\.dbo\.)?(\[?dbo\]?\.)?", "", RegexOptions.IgnoreCase).Trim('[', ']');
        }
    }
    #endregion

    public class Session : IDisposable {
        private static readonly List<Session> All = new List<Session>();
        private static readonly string[] Starts = { "SELECT", "INSERT", "UPDATE", "DELETE", "DECLARE", "SET", "EXEC", "EXECUTE", "IF", "CREATE", "DROP", "DBCC", "TRUNCATE" };
        private static readonly Regex Tok = new Regex(@"\s+|--[^\n]*|/\*.*?\*/|N?'(?:[^']|'')*'|\[[^\]]*\]|""[^""]*""|@@?\w+|##?\w+|\d+(?:\.\d+)?|\w+|<>|!=|>=|<=|.", RegexOptions.Singleline);
        private static string dbFile;
        private static int lastSpid = 50;

        public readonly int Spid;
        public readonly string Login;
        public bool InTran;
        public string LastSql = "";
        public string BulkTable;
        private string running;
        private DateTime? waitSince;
        private bool fmtOnly;
        private readonly SqliteConnection db;

        public Session(string login) {
            Login = login;
            db = new SqliteConnection("Data Source=" + dbFile + ";Version=3;Default Timeout=0");
            db.Open();
            lock (All) {
                Spid = ++lastSpid;
                All.Add(this);
            }
        }

        /// <summary>新建数据库文件，依次执行 schema 等 SQL 文件（按 GO 分批）</summary>
        public static void Create(string file, string[] sqlFiles) {
            foreach (string f in new[] { file, file + "-wal", file + "-shm" })
                File.Delete(f);
            dbFile = file;
            foreach (Type t in new[] { typeof(StrFunction), typeof(GetDateFunction), typeof(LenFunction), typeof(ObjNameFunction) })
                SqliteFunction.RegisterFunction(t);
            using (var s = new Session("sa")) {
                s.Raw("PRAGMA journal_mode=WAL");
                s.Raw("CREATE TABLE tsql_modules (name varchar(128), type varchar(2), params varchar(4000), body text)");
                s.Raw("CREATE VIEW sysobjects AS SELECT rowid AS id, name COLLATE NOCASE AS name, CASE type WHEN 'view' THEN 'V' ELSE 'U' END AS type FROM sqlite_master WHERE type IN ('table', 'view')"
                    + " UNION ALL SELECT 1000000 + rowid, name, type FROM tsql_modules");
                s.Raw("CREATE VIEW syscolumns AS SELECT m.rowid AS id, p.name COLLATE NOCASE AS name FROM sqlite_master m JOIN pragma_table_info(m.name) p WHERE m.type IN ('table', 'view')");
                foreach (string batch in sqlFiles.SelectMany(f => Regex.Split(File.ReadAllText(f), @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase)))
                    s.Run(batch, new Dictionary<string, object>(), new List<Result>());
            }
        }

        public void Dispose() {
            Rollback();
            lock (All)
                All.Remove(this);
            db.Dispose();
        }

        #region 事务
        public void Begin() {
            // BEGIN IMMEDIATE takes SQLite's write lock on the whole database file, so while one
            // session is in a transaction the writes of every other session wait in Retry, unlike
            // SQL Server's row and page locks.
            Raw("BEGIN IMMEDIATE");
            InTran = true;
        }

        public void Commit() {
            if (InTran)
                Raw("COMMIT");
            InTran = false;
        }

        public void Rollback() {
            if (InTran)
                Raw("ROLLBACK");
            InTran = false;
        }
        #endregion

        /// <summary>执行一批 T-SQL；vars 为参数和变量（小写名，带 @）</summary>
        public void Run(string sql, Dictionary<string, object> vars, List<Result> output) {
            running = sql;
            try {
                Block(Split(Tokens(sql)), vars, output);
            }
            finally {
                running = null;
                waitSince = null;
            }
        }

        /// <summary>按名称调用存储过程（RPC）</summary>
        public void Call(string name, List<KeyValuePair<string, object>> args, List<Result> output) {
            running = name;
            try {
                Call(name, args.Select(a => Tuple.Create(a.Key == "" ? null : a.Key.ToLowerInvariant(), a.Value, (string)null)).ToList(), new Dictionary<string, object>(), output);
            }
            finally {
                running = null;
            }
        }

        #region 分词、分句
        private static string U(string s) {
            return s.ToUpperInvariant();
        }

        private static List<string> Tokens(string sql) {
            return Tok.Matches(sql).Cast<Match>().Select(m => m.Value)
                .Where(v => !char.IsWhiteSpace(v[0]) && !v.StartsWith("--") && !v.StartsWith("/*")).ToList();
        }

        private static List<List<string>> Split(List<string> t) {
            var list = new List<List<string>>();
            List<string> cur = null;
            int depth = 0;
            foreach (string x in t) {
                if (x == ";" && depth == 0) {
                    cur = null;
                    continue;
                }
                if (cur == null || (depth == 0 && Starts.Contains(U(x)) && !Continues(cur, U(x)))) {
                    cur = new List<string>();
                    list.Add(cur);
                }
                depth += x == "(" ? 1 : x == ")" ? -1 : 0;
                cur.Add(x);
            }
            return list;
        }

        /// <summary>关键字是否仍属当前语句：INSERT ... SELECT、UPDATE ... SET、UNION SELECT、CREATE VIEW/PROCEDURE/FUNCTION 的正文</summary>
        private static bool Continues(List<string> cur, string u) {
            string first = U(cur[0]), prev = U(cur[cur.Count - 1]);
            if (first == "CREATE" && cur.Count > 1 && new[] { "VIEW", "PROC", "PROCEDURE", "FUNCTION" }.Contains(U(cur[1])))
                return true;
            if (u == "SELECT" && (prev == "UNION" || prev == "ALL" || (first == "INSERT" && !cur.Any(y => U(y) == "SELECT" || U(y) == "VALUES"))))
                return true;
            return u == "SET" && first == "UPDATE" && !cur.Any(y => U(y) == "SET");
        }

        private static int Close(List<string> t, int open) {
            for (int i = open, depth = 0; i < t.Count; i++) {
                depth += t[i] == "(" ? 1 : t[i] == ")" ? -1 : 0;
                if (depth == 0)
                    return i;
            }
            return t.Count - 1;
        }

        /// <summary>把 [from, to) 按顶层逗号分开</summary>
        private static List<List<string>> Args(List<string> t, int from, int to) {
            var list = new List<List<string>>();
            var cur = new List<string>();
            for (int i = from, depth = 0; i < to; i++) {
                depth += t[i] == "(" ? 1 : t[i] == ")" ? -1 : 0;
                if (t[i] == "," && depth == 0) {
                    list.Add(cur);
                    cur = new List<string>();
                }
                else
                    cur.Add(t[i]);
            }
            if (cur.Count > 0)
                list.Add(cur);
            return list;
        }

        private static int TopIndex(List<string> t, int from, params string[] words) {
            for (int i = from, depth = 0; i < t.Count; i++) {
                depth += t[i] == "(" ? 1 : t[i] == ")" ? -1 : 0;
                if (depth == 0 && words.Contains(U(t[i])))
                    return i;
            }
            return -1;
        }

        private static string Quote(string name) {
            return "\"" + name.Trim('[', ']', '"') + "\"";
        }

        /// <summary>多段名称（tempdb..x、[dbo].[x]）的最后一段，返回其后的位置</summary>
        private static string Name(List<string> t, ref int i) {
            string name = "";
            for (int start = i; i < t.Count && (t[i] == "." || i == start || t[i - 1] == "."); i++) {
                if (t[i] != ".")
                    name = t[i];
            }
            return name.Trim('[', ']');
        }
        #endregion

        #region 执行
        private void Block(List<List<string>> list, Dictionary<string, object> vars, List<Result> output) {
            for (int i = 0; i < list.Count; i++) {
                List<string> t = list[i];
                // IF governs only the one following statement, which is skipped when the condition
                // is false; ELSE and BEGIN ... END are not recognised, unlike T-SQL.
                if (U(t[0]) == "IF") {
                    if (Convert.ToInt64(Eval("CASE WHEN " + R(t.GetRange(1, t.Count - 1), vars) + " THEN 1 ELSE 0 END", vars)) == 0)
                        i++;
                    continue;
                }
                Statement(t, vars, output);
            }
        }

        private void Statement(List<string> t, Dictionary<string, object> vars, List<Result> output) {
            // Any DBCC is taken as DBCC INPUTBUFFER, with the spid read from the fourth token,
            // e.g. DBCC INPUTBUFFER ( 55 ) gives 55.
            string k = U(t[0]), k1 = t.Count > 1 ? U(t[1]) : "";
            if (k == "DECLARE") {
                foreach (List<string> d in Args(t, 1, t.Count)) {
                    int eq = d.IndexOf("=");
                    // The declared type is ignored: the variable keeps what SQLite evaluates, e.g.
                    // DECLARE @n int = '5' holds the text '5' instead of the number 5.
                    vars[d[0].ToLowerInvariant()] = eq < 0 ? DBNull.Value : Eval(R(d.GetRange(eq + 1, d.Count - eq - 1), vars), vars);
                }
            }
            else if (k == "SET") {
                // Only SET @var = ... and SET FMTONLY take effect; other options such as NOCOUNT
                // are ignored, so INSERT, UPDATE and DELETE still report row counts.
                if (t[1].StartsWith("@"))
                    vars[t[1].ToLowerInvariant()] = Eval(R(t.GetRange(3, t.Count - 3), vars), vars);
                else if (k1 == "FMTONLY")
                    fmtOnly = U(t[2]) == "ON";
            }
            else if (k == "EXEC" || k == "EXECUTE")
                Exec(t, vars, output);
            else if (k == "DBCC")
                InputBuffer(int.Parse(t[3]), output);
            else if (k == "CREATE" && new[] { "PROC", "PROCEDURE", "FUNCTION" }.Contains(k1))
                Module(t, k1 == "FUNCTION" ? "FN" : "P");
            else if (k == "DROP" && new[] { "PROC", "PROCEDURE", "FUNCTION" }.Contains(k1)) {
                int i = 2;
                Exec("DELETE FROM tsql_modules WHERE name = @name COLLATE NOCASE", new Dictionary<string, object> { { "@name", Name(t, ref i) } });
            }
            else if (k == "CREATE" && t.Any(x => U(x) == "INDEX")) {
                //索引名按表区分：SQLite 的索引名在库内唯一
                int at = t.FindIndex(x => U(x) == "INDEX"), on = t.FindIndex(x => U(x) == "ON");
                string head = k1 == "UNIQUE" ? "CREATE UNIQUE INDEX " : "CREATE INDEX ";
                Exec(head + Quote(t[on + 1].Trim('[', ']') + "." + t[at + 1].Trim('[', ']')) + " " + R(t.GetRange(on, t.Count - on), vars), vars);
            }
            else if (k == "INSERT" && k1 == "BULK") {
                int i = 2;
                BulkTable = Name(t, ref i);
            }
            else if (k == "SELECT")
                Select(t, vars, output);
            else {
                // SET FMTONLY ON affects only SELECT, and even that still runs; these statements
                // execute as usual, unlike SQL Server, which returns metadata only.
                int n = Exec(R(k == "UPDATE" ? UpdateFrom(t) : t, vars), vars);
                if (k == "INSERT" || k == "UPDATE" || k == "DELETE")
                    output.Add(new Result { Count = n });
            }
        }

        /// <summary>UPDATE x SET ... FROM t A JOIN s B ON c WHERE w  =>  UPDATE t AS A SET ... FROM s B WHERE (c) AND (w)</summary>
        private static List<string> UpdateFrom(List<string> t) {
            // Only FROM t [alias] [INNER] JOIN s ... ON c is handled; a FROM with a single table
            // and no join, or with several joins, does not become valid SQLite.
            int f = TopIndex(t, 0, "FROM");
            if (f < 0)
                return t;
            int w = TopIndex(t, f, "WHERE");
            int end = w < 0 ? t.Count : w;
            int j = f + 2;
            string alias = t[f + 1];
            if (!new[] { "INNER", "JOIN", "AS" }.Contains(U(t[j])))
                alias = t[j++];
            else if (U(t[j]) == "AS") {
                alias = t[j + 1];
                j += 2;
            }
            j += U(t[j]) == "INNER" ? 2 : 1;
            int on = TopIndex(t, j, "ON");
            var o = new List<string> { "UPDATE", t[f + 1], "AS", alias, "SET" };
            foreach (List<string> a in Args(t, 3, f)) {
                o.AddRange(a[1] == "." ? a.Skip(2) : a);
                o.Add(",");
            }
            o[o.Count - 1] = "FROM";
            o.AddRange(t.GetRange(j, on - j));
            o.Add("WHERE");
            o.Add("(");
            o.AddRange(t.GetRange(on + 1, end - on - 1));
            o.Add(")");
            if (w >= 0) {
                o.AddRange(new[] { "AND", "(" });
                o.AddRange(t.GetRange(w + 1, t.Count - w - 1));
                o.Add(")");
            }
            return o;
        }

        private void Select(List<string> t, Dictionary<string, object> vars, List<Result> output) {
            int start = U(t[1]) == "DISTINCT" ? 2 : 1;
            string limit = null;
            // Only TOP followed by a bare number becomes LIMIT; TOP (n), TOP ... PERCENT and WITH
            // TIES are not handled.
            if (U(t[start]) == "TOP") {
                limit = t[start + 1];
                t = t.Take(start).Concat(t.Skip(start + 2)).ToList();
            }
            int end = TopIndex(t, start, "FROM", "INTO", "WHERE", "GROUP", "ORDER", "UNION");
            end = end < 0 ? t.Count : end;
            var items = Args(t, start, end);
            bool assign = t.Count > start + 1 && t[start].StartsWith("@") && t[start + 1] == "=";
            var o = t.Take(start).ToList();
            var hints = new string[items.Count];
            for (int i = 0; i < items.Count; i++) {
                List<string> a = items[i];
                if (assign || (a.Count > 2 && a[1] == "=" && !a[0].StartsWith("@")))
                    a = assign ? a.Skip(2).ToList() : a.Skip(2).Concat(new[] { "AS", a[0] }).ToList();
                hints[i] = TypeHint(a);
                items[i] = assign ? items[i] : a;
                o.AddRange(a);
                o.Add(",");
            }
            o.RemoveAt(o.Count - 1);
            string into = null;
            for (int i = end; i < t.Count; i++) {
                if (into == null && U(t[i]) == "INTO" && TopIndex(t, end, "INTO") == i)
                    into = t[++i];
                else
                    o.Add(t[i]);
            }
            if (limit != null)
                o.AddRange(new[] { "LIMIT", limit });
            // The request tables are refreshed only for a query naming DM_EXEC_REQUESTS; a query
            // reading just SYSPROCESSES sees this session's previous snapshot, or no such table
            // yet.
            if (o.Any(x => U(x) == "DM_EXEC_REQUESTS"))
                Snapshot();
            Result r = Query(R(o, vars), vars, hints);
            if (assign) {
                for (int i = 0; i < items.Count && r.Rows.Count > 0; i++)
                    vars[items[i][0].ToLowerInvariant()] = r.Rows[r.Rows.Count - 1][i];
            }
            else if (into != null) {
                Exec("CREATE TABLE " + Quote(into) + " (" + string.Join(", ", r.Names.Select((n, i) => Quote(n) + " " + r.Types[i])) + ")", vars);
                Insert(into, r.Names, r.Rows);
                output.Add(new Result { Count = r.Rows.Count });
            }
            else {
                //未取别名的列：列名照 SQL 中的写法，表达式无列名
                for (int i = 0; i < items.Count && items.Count == r.Names.Length; i++) {
                    List<string> a = items[i];
                    string last = a.Last(), prev = a.Count > 1 ? a[a.Count - 2] : "";
                    bool alias = prev.ToUpperInvariant() == "AS" || (Regex.IsMatch(last, @"^(\[.*\]|[^\W\d]\w*)$") && U(last) != "END" && (prev == ")" || Regex.IsMatch(prev, @"^(\[.*\]|\w+)$")));
                    if (!alias && last != "*")
                        r.Names[i] = a.Count == 1 || (a.Count == 3 && prev == ".") ? last.Trim('[', ']') : "";
                }
                if (fmtOnly)
                    r.Rows.Clear();
                output.Add(r);
            }
        }

        /// <summary>CAST(x AS type)、CONVERT(type, x) 给出的列类型</summary>
        private static string TypeHint(List<string> a) {
            if (U(a[0]) == "GETDATE" || U(a[0]) == "OBJECT_ID")
                return U(a[0]) == "GETDATE" ? "datetime" : "int";
            if (a.Count < 2 || a[1] != "(")
                return null;
            int e = Close(a, 1);
            if (U(a[0]) == "CONVERT")
                return string.Concat(Args(a, 2, e)[0]);
            int at = U(a[0]) == "CAST" ? a.FindLastIndex(e, e - 1, x => U(x) == "AS") : -1;
            return at < 0 ? null : string.Concat(a.GetRange(at + 1, e - at - 1));
        }

        private void Exec(List<string> t, Dictionary<string, object> vars, List<Result> output) {
            if (t[1] == "(") {
                string sql = Convert.ToString(Eval(R(t.GetRange(2, Close(t, 1) - 2), vars), vars));
                Block(Split(Tokens(sql)), new Dictionary<string, object>(), output);
                return;
            }
            int i = 1;
            string name = Name(t, ref i);
            var args = new List<Tuple<string, object, string>>();
            foreach (List<string> a in Args(t, i, t.Count)) {
                string param = a.Count > 2 && a[0].StartsWith("@") && a[1] == "=" ? a[0].ToLowerInvariant() : null;
                List<string> e = param == null ? a : a.Skip(2).ToList();
                bool isOut = new[] { "OUT", "OUTPUT" }.Contains(U(e[e.Count - 1]));
                if (isOut)
                    e.RemoveAt(e.Count - 1);
                args.Add(Tuple.Create(param, Eval(R(e, vars), vars), isOut ? e[0].ToLowerInvariant() : null));
            }
            Call(name, args, vars, output);
        }

        /// <summary>调用存储过程：参数按位置或名称，OUTPUT 参数写回调用方变量</summary>
        private void Call(string name, List<Tuple<string, object, string>> args, Dictionary<string, object> vars, List<Result> output) {
            if (name.Equals("sp_tablecollations_100", StringComparison.OrdinalIgnoreCase)) {
                //批量导入时 SqlBulkCopy 查询目标表各列的排序规则
                string table = Regex.Replace(args[0].Item2.ToString(), @"^.*\.", "").Trim('[', ']');
                // The two collation columns are always NULL here.
                Result cols = Query("SELECT cid + 1, name, NULL, NULL FROM pragma_table_info(@table)", new Dictionary<string, object> { { "@table", table } }, new string[4]);
                cols.Names = new[] { "colid", "name", "tds_collation_100", "collation_name" };
                cols.Types = new[] { "int", "nvarchar", "nvarchar", "nvarchar" };
                output.Add(cols);
                return;
            }
            Result m = Query("SELECT params, body FROM tsql_modules WHERE type = 'P' AND name = @name COLLATE NOCASE", new Dictionary<string, object> { { "@name", name } }, new string[2]);
            if (m.Rows.Count == 0)
                throw new InvalidOperationException("Could not find stored procedure '" + name + "'.");
            string[] ps = m.Rows[0][0].ToString().Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            // Parameter defaults from CREATE PROCEDURE are not kept, so every omitted argument is
            // NULL, unlike SQL Server, which uses the declared default.
            var local = ps.ToDictionary(p => p.TrimEnd('*'), p => (object)DBNull.Value);
            for (int i = 0; i < args.Count; i++)
                local[args[i].Item1 ?? ps[i].TrimEnd('*')] = args[i].Item2 ?? DBNull.Value;
            Block(Split(Tokens(m.Rows[0][1].ToString())), local, output);
            for (int i = 0; i < args.Count; i++) {
                string p = args[i].Item1 ?? ps[i].TrimEnd('*');
                if (args[i].Item3 != null && ps.Contains(p + "*"))
                    vars[args[i].Item3] = local[p];
            }
        }

        /// <summary>CREATE PROCEDURE/FUNCTION：记入 tsql_modules（sysobjects 中可见）</summary>
        private void Module(List<string> t, string type) {
            // Functions are only recorded here: Call looks up type P only, and a call to the
            // function inside SQL reaches SQLite unchanged, where no such function exists.
            int i = 2;
            string name = Name(t, ref i);
            int at = TopIndex(t, i, "AS", "RETURNS");
            var ps = Args(t, i, at).Select(p => p.SkipWhile(x => x == "(").ToList()).Where(p => p.Count > 0 && p[0].StartsWith("@"))
                .Select(p => p[0].ToLowerInvariant() + (p.Any(x => U(x) == "OUT" || U(x) == "OUTPUT") ? "*" : ""));
            int body = TopIndex(t, i, "AS") + 1;
            Exec("INSERT INTO tsql_modules VALUES (@name, @type, @params, @body)", new Dictionary<string, object> {
                { "@name", name }, { "@type", type }, { "@params", string.Join(",", ps) }, { "@body", string.Join(" ", t.Skip(body)) } });
        }

        private void InputBuffer(int spid, List<Result> output) {
            Session s;
            lock (All)
                s = All.FirstOrDefault(x => x.Spid == spid);
            var rows = new List<object[]>();
            if (s != null)
                rows.Add(new object[] { "Language Event", 0, s.LastSql });
            // EventType is always Language Event and Parameters 0, even for a session whose last
            // request was an RPC.
            output.Add(new Result { Names = new[] { "EventType", "Parameters", "EventInfo" }, Types = new[] { "nvarchar", "int", "nvarchar" }, Rows = rows });
        }

        /// <summary>把此刻各连接的请求写进本连接的临时表 DM_EXEC_REQUESTS、SYSPROCESSES、DM_EXEC_SQL_TEXT</summary>
        private void Snapshot() {
            Raw("CREATE TEMP TABLE IF NOT EXISTS DM_EXEC_REQUESTS (session_id int, status nvarchar(30), blocking_session_id int, wait_type nvarchar(60), wait_time int"
                + ", wait_resource nvarchar(256), transaction_id bigint, sql_handle int, statement_start_offset int, statement_end_offset int)");
            Raw("CREATE TEMP TABLE IF NOT EXISTS SYSPROCESSES (spid int, loginame nvarchar(128))");
            Raw("CREATE TEMP TABLE IF NOT EXISTS DM_EXEC_SQL_TEXT (sql_handle int, text nvarchar(4000))");
            Raw("DELETE FROM temp.DM_EXEC_REQUESTS; DELETE FROM temp.SYSPROCESSES; DELETE FROM temp.DM_EXEC_SQL_TEXT");
            var requests = new List<object[]>();
            var texts = new List<object[]>();
            var processes = new List<object[]>();
            lock (All) {
                foreach (Session s in All) {
                    processes.Add(new object[] { s.Spid, s.Login });
                    if (s.running == null)
                        continue;
                    DateTime? since = s.waitSince;
                    // The blocking session is taken to be the first other session with an open
                    // transaction; wait_type is always LCK_M_X, and the statement offsets are
                    // fixed at 0 and -1.
                    Session blocker = since == null ? null : All.FirstOrDefault(o => o != s && o.InTran);
                    requests.Add(new object[] { s.Spid, since == null ? "running" : "suspended", blocker == null ? 0 : blocker.Spid, since == null ? null : "LCK_M_X"
                        , since == null ? 0 : (int)(DateTime.Now - since.Value).TotalMilliseconds, "", s.InTran ? s.Spid : 0, s.Spid, 0, -1 });
                    texts.Add(new object[] { s.Spid, s.running });
                }
            }
            Insert("DM_EXEC_REQUESTS", null, requests);
            Insert("SYSPROCESSES", null, processes);
            Insert("DM_EXEC_SQL_TEXT", null, texts);
        }
        #endregion

        #region 改写与 SQLite
        /// <summary>T-SQL 片段改写成 SQLite 的 SQL</summary>
        private string R(List<string> t, Dictionary<string, object> vars) {
            // @@TRANCOUNT is only ever 0 or 1, and + becomes || only next to a string literal or a
            // variable holding a string, so adding two text columns with + stays numeric addition.
            var o = new List<string>();
            for (int i = 0; i < t.Count; i++) {
                string x = t[i], u = U(x), n = i + 1 < t.Count ? U(t[i + 1]) : "";
                // # temp tables become ordinary tables in the shared file, so every session sees
                // them and they remain after the session ends, unlike SQL Server's session-local #
                // tables.
                if (x.StartsWith("N'"))
                    o.Add(x.Substring(1));
                else if (x.StartsWith("#"))
                    o.Add(Quote(x));
                else if (u == "@@TRANCOUNT")
                    o.Add(InTran ? "1" : "0");
                else if (u == "@@SPID")
                    o.Add(Spid.ToString());
                else if (x.StartsWith("@"))
                    o.Add(x.ToLowerInvariant());
                else if ((u == "DBO" || u == "[DBO]" || u == "SYS") && n == ".")
                    i++;
                else if (u == "TEMPDB" && n == ".")
                    i += t[i + 2] == "." ? 2 : 1;
                else if (u == "ISNULL" && n == "(")
                    o.Add("IFNULL");
                else if (x == "(" && n == "MAX" && i + 2 < t.Count && t[i + 2] == ")")
                    i += 2;
                else if (x == "+" && (IsString(t, i - 1, vars) || IsString(t, i + 1, vars)))
                    o.Add("||");
                else if ((u == "CONVERT" || u == "OBJECT_ID") && n == "(") {
                    // CONVERT's style argument is ignored; with three arguments and a type
                    // carrying a length the value is cut to that length, e.g. CONVERT(varchar(10),
                    // d, 120) becomes SUBSTR(CAST(d AS TEXT), 1, 10), while two-argument CONVERT
                    // does not truncate.
                    int e = Close(t, i + 1);
                    List<List<string>> a = Args(t, i + 2, e);
                    if (u == "OBJECT_ID")
                        o.Add("(SELECT id FROM sysobjects WHERE name = OBJNAME(" + R(a[0], vars) + ")" + (a.Count > 1 ? " AND type = " + R(a[1], vars) : "") + ")");
                    else if (a.Count > 2 && a[0].Count > 2)
                        o.Add("SUBSTR(CAST(" + R(a[1], vars) + " AS TEXT), 1, " + a[0][2] + ")");
                    else
                        o.Add("CAST(" + R(a[1], vars) + " AS " + R(a[0], vars) + ")");
                    i = e;
                }
                else if (u == "OUTER" && n == "APPLY") {
                    //OUTER APPLY f(x) AS a  =>  LEFT JOIN f a ON a.sql_handle = x
                    int p = t.IndexOf("(", i), e = Close(t, p);
                    i = U(t[e + 1]) == "AS" ? e + 2 : e + 1;
                    o.Add("LEFT JOIN " + t[p - 1] + " " + t[i] + " ON " + t[i] + ".sql_handle = " + R(t.GetRange(p + 1, e - p - 1), vars));
                }
                else
                    o.Add(x);
            }
            var sb = new StringBuilder();
            foreach (string x in o) {
                if (sb.Length > 0 && x != "." && sb[sb.Length - 1] != '.')
                    sb.Append(' ');
                sb.Append(x);
            }
            return sb.ToString();
        }

        /// <summary>+ 的一边是字符串时为字符串连接</summary>
        private static bool IsString(List<string> t, int i, Dictionary<string, object> vars) {
            object v;
            return i >= 0 && i < t.Count && (t[i].StartsWith("'") || t[i].StartsWith("N'")
                || (t[i].StartsWith("@") && vars.TryGetValue(t[i].ToLowerInvariant(), out v) && v is string));
        }

        private static object Store(object v) {
            if (v == null) return DBNull.Value;
            if (v is bool) return (bool)v ? 1L : 0L;
            if (v is Guid) return v.ToString().ToUpperInvariant();
            if (v is DateTime) return ((DateTime)v).ToString("yyyy-MM-dd HH:mm:ss.fff");
            // Decimals are stored as double, so digits beyond double precision are lost; booleans
            // become 1 and 0, and Guids become upper-case text.
            if (v is decimal) return (double)(decimal)v;
            return v;
        }

        private SqliteCommand Command(string sql, Dictionary<string, object> vars) {
            SqliteCommand cmd = db.CreateCommand();
            cmd.CommandText = sql;
            cmd.CommandTimeout = 0;
            foreach (Match m in Regex.Matches(sql, @"@\w+")) {
                object v;
                if (!cmd.Parameters.Contains(m.Value) && vars.TryGetValue(m.Value, out v))
                    cmd.Parameters.AddWithValue(m.Value, Store(v));
            }
            return cmd;
        }

        /// <summary>数据库被另一连接的事务锁住时等待（请求为 suspended）</summary>
        private T Retry<T>(Func<T> action) {
            while (true) {
                try {
                    T v = action();
                    waitSince = null;
                    return v;
                }
                catch (SqliteException e) when (e.ErrorCode == SQLiteErrorCode.Busy || e.ErrorCode == SQLiteErrorCode.Locked) {
                    if (waitSince == null)
                        waitSince = DateTime.Now;
                    Thread.Sleep(20);
                }
                catch (SqliteException e) {
                    throw new InvalidOperationException(e.Message.Replace("SQLite error" + Environment.NewLine, "").Trim(), e);
                }
            }
        }

        private void Raw(string sql) {
            Exec(sql, new Dictionary<string, object>());
        }

        private int Exec(string sql, Dictionary<string, object> vars) {
            using (SqliteCommand cmd = Command(sql, vars))
                return Retry(cmd.ExecuteNonQuery);
        }

        private object Eval(string expression, Dictionary<string, object> vars) {
            using (SqliteCommand cmd = Command("SELECT " + expression, vars))
                return Retry(cmd.ExecuteScalar);
        }

        /// <summary>列类型：CAST/CONVERT 给出的，否则表中声明的，否则按值</summary>
        private Result Query(string sql, Dictionary<string, object> vars, string[] hints) {
            using (SqliteCommand cmd = Command(sql, vars)) {
                return Retry(() => {
                    using (SqliteDataReader r = cmd.ExecuteReader()) {
                        var res = new Result { Names = new string[r.FieldCount], Types = new string[r.FieldCount], Rows = new List<object[]>() };
                        while (r.Read()) {
                            var row = new object[r.FieldCount];
                            r.GetValues(row);
                            res.Rows.Add(row);
                        }
                        for (int i = 0; i < r.FieldCount; i++) {
                            res.Names[i] = r.GetName(i);
                            object v = res.Rows.Select(x => x[i]).FirstOrDefault(x => !(x is DBNull));
                            res.Types[i] = (hints.Length == r.FieldCount ? hints[i] : null) ?? (r.GetDataTypeName(i) != "" ? r.GetDataTypeName(i)
                                : v is long ? (res.Rows.All(x => x[i] is DBNull || Math.Abs(Convert.ToInt64(x[i])) <= int.MaxValue) ? "int" : "bigint")
                                : v is double ? "float" : v is decimal ? "decimal(38,10)" : "nvarchar(4000)");
                        }
                        return res;
                    }
                });
            }
        }

        private void Insert(string table, string[] names, List<object[]> rows) {
            foreach (object[] row in rows) {
                var vars = new Dictionary<string, object>();
                for (int i = 0; i < row.Length; i++)
                    vars["@p" + i] = row[i];
                Exec("INSERT INTO " + Quote(table) + (names == null ? "" : " (" + string.Join(", ", names.Select(Quote)) + ")")
                    + " VALUES (" + string.Join(", ", vars.Keys) + ")", vars);
            }
        }

        /// <summary>批量导入（insert bulk 之后的行）</summary>
        public int Bulk(string[] names, List<object[]> rows) {
            Insert(BulkTable, names, rows);
            return rows.Count;
        }
        #endregion
    }
}
