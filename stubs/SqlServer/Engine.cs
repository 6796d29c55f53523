// A replacement for SQL Server for this project, not a SQL Server: the T-SQL engine. Each
// database is one SQLite in-memory database (one SqliteConnection, kept for the life of the
// process) shared by all the connections that name it; a database-wide lock serialises their
// work and is held for the length of a transaction. T-SQL control flow runs here in C#; each
// query or data statement goes to SQLite after EngineRewriter has turned it into SQLite's SQL.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Data.Sqlite;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using SQLitePCL;

namespace SqlServerStandIn
{
    /// <summary>A T-SQL error: becomes an ERROR token unless a CATCH takes it.</summary>
    public sealed class SqlError : Exception
    {
        public int Number;
        public int Line;
        public int Severity = 16;
        public int State = 1;
        public string? Procedure;
        public SqlError(int number, string message, int line = 0) : base(message) { Number = number; Line = line; }
    }

    public sealed class Engine : IEngine
    {
        readonly string? schemaText;
        readonly Dictionary<string, Database> databases = new(StringComparer.OrdinalIgnoreCase);
        static int engines;
        readonly int engineId = Interlocked.Increment(ref engines);

        public Engine(string? schemaPath)
        {
            if (!string.IsNullOrEmpty(schemaPath)) schemaText = File.ReadAllText(schemaPath);
        }

        public IEngineConnection Open(string database)
        {
            // An empty or blank database name opens master. In this stub a name not seen before is
            // created and given the schema script, where SQL Server refuses a login to a database
            // that does not exist (error 4060).
            if (string.IsNullOrWhiteSpace(database)) database = "master";
            Database db;
            lock (databases)
            {
                if (!databases.TryGetValue(database, out db!))
                {
                    db = new Database(database, Get, engineId);
                    databases[database] = db;
                    if (schemaText != null) db.RunSchema(schemaText);
                }
            }
            return new EngineConnection(db);
        }

        /// <summary>A database by name, created (and given the schema) on first use.</summary>
        Database Get(string name)
        {
            lock (databases)
            {
                if (!databases.TryGetValue(name, out var db))
                {
                    db = new Database(name, Get, engineId);
                    databases[name] = db;
                    if (schemaText != null) db.RunSchema(schemaText);
                }
                return db;
            }
        }
    }

    /// <summary>One database: its SQLite connection, its procedures and its lock.</summary>
    public sealed class Database
    {
        public readonly string Name;
        public readonly SqliteConnection Conn;
        public readonly sqlite3 Handle;
        public readonly Dictionary<string, ProcDef> Procs = new(StringComparer.OrdinalIgnoreCase);
        public int LockTimeoutMs = 30000;

        readonly object sync = new();
        EngineConnection? owner;
        int depth;

        public readonly string Uri;
        readonly Func<string, Database> resolve;
        readonly HashSet<string> attached = new(StringComparer.OrdinalIgnoreCase);

        public Database(string name, Func<string, Database> resolve, int engineId)
        {
            Name = name;
            this.resolve = resolve;
            // a shared-cache in-memory database, so that another database can ATTACH it for [db].dbo.T names
            Uri = "file:standin" + engineId + "_" + System.Uri.EscapeDataString(name.ToLowerInvariant()) + "?mode=memory&cache=shared";
            Conn = new SqliteConnection("Data Source=" + Uri + ";Pooling=False");
            Conn.Open();
            Handle = Conn.Handle!;
            raw.sqlite3_db_config(Handle, 1013 /* DQS_DML */, 0, out _);
            raw.sqlite3_db_config(Handle, 1014 /* DQS_DDL */, 0, out _);
            Functions.Register(Conn, this);
            Exec("PRAGMA foreign_keys = OFF");
            Exec("CREATE TABLE __identity(tbl TEXT COLLATE NOCASE PRIMARY KEY, col TEXT COLLATE NOCASE, type TEXT)");
            Exec("CREATE TABLE __procs(name TEXT COLLATE NOCASE PRIMARY KEY)");
        }

        void Exec(string sql)
        {
            if (raw.sqlite3_exec(Handle, sql, out var err) != raw.SQLITE_OK) throw new InvalidOperationException(err);
        }

        /// <summary>Runs the schema script, batches split by lines holding only GO.</summary>
        public void RunSchema(string script)
        {
            using var c = new EngineConnection(this, system: true);
            var batches = Regex.Split(script, @"^[ \t]*GO[ \t]*(?:--[^\r\n]*)?\r?$", RegexOptions.Multiline | RegexOptions.IgnoreCase);
            int n = 0, failed = 0;
            foreach (var b in batches)
            {
                n++;
                if (b.Trim().Length == 0) continue;
                var sink = new SchemaSink();
                c.ExecuteBatch(b, Array.Empty<Param>(), sink);
                if (sink.Failed) failed++;
            }
            if (failed > 0) Console.Error.WriteLine($"[{Name}] schema: {failed} of {n} batches failed");
        }

        sealed class SchemaSink : IResultSink
        {
            public bool Failed;
            public void Columns(IReadOnlyList<ColumnInfo> columns) { }
            public void Row(object?[] values) { }
            public void Done(long? rowCount) { }
            public void Error(int number, string message, int line) { Failed = true; Console.Error.WriteLine($"schema error {number} at line {line}: {message}"); }
            public void ReturnStatus(int value) { }
            public void OutputParam(Param p) { }
        }

        /// <summary>Another database, attached to this one's connection under its own name.</summary>
        public Database Attach(string name, bool inTransaction)
        {
            var other = resolve(name);
            lock (attached)
            {
                if (!attached.Contains(name))
                {
                    // In this stub the first use of another database from this one fails inside a
                    // transaction, because SQLite cannot ATTACH within a transaction. SQL Server
                    // reaches other databases in a transaction without that limit.
                    if (inTransaction) throw new SqlError(3930, $"The stand-in cannot reach database '{name}' for the first time inside a transaction.");
                    Run("ATTACH DATABASE @0 AS " + Catalog.Quote(name), n => other.Uri, false);
                    attached.Add(name);
                }
            }
            return other;
        }

        // ---- the database-wide lock: held by one connection at a time, for a batch, or for a transaction ----

        public void Enter(EngineConnection c)
        {
            lock (sync)
            {
                // In this stub one connection at a time holds the whole database, and keeps it
                // until its transaction ends, where SQL Server locks rows and pages. A wait longer
                // than LockTimeoutMs (30000 ms) gives error 1222, while SQL Server's default
                // LOCK_TIMEOUT of -1 waits without end.
                var deadline = Environment.TickCount64 + LockTimeoutMs;
                while (owner != null && owner != c)
                {
                    var left = deadline - Environment.TickCount64;
                    if (left <= 0) throw new SqlError(1222, "Lock request time out period exceeded.");
                    Monitor.Wait(sync, (int)left);
                }
                owner = c;
                depth++;
            }
        }

        /// <summary>Lets the lock go if the connection no longer needs it (its transaction ended).</summary>
        public void ReleaseIfIdle(EngineConnection c)
        {
            lock (sync)
                if (owner == c && depth == 0 && c.TranCount == 0) { owner = null; Monitor.PulseAll(sync); }
        }

        public void Exit(EngineConnection c)
        {
            lock (sync)
            {
                if (owner != c) return;
                if (depth > 0) depth--;
                if (depth == 0 && c.TranCount == 0) { owner = null; Monitor.PulseAll(sync); }
            }
        }

        // ---- running SQLite statements ----

        public sealed class Result
        {
            public string[] Names = Array.Empty<string>();
            public string?[] DeclTypes = Array.Empty<string?>();
            /// <summary>The table an identity column (declared INTEGER) comes from.</summary>
            public string?[] Tables = Array.Empty<string?>();
            public List<object?[]> Rows = new();
            public int Changes;
        }

        /// <summary>Prepares and runs one SQLite statement; variables bound by name.</summary>
        static readonly bool trace = Environment.GetEnvironmentVariable("SQLSTANDIN_TRACE") == "1";

        public Result Run(string sql, Func<string, object?> lookup, bool wantRows, int maxRows = 0, bool metadataOnly = false)
        {
            if (trace) Console.Error.WriteLine($"[{Name}] {sql}");
            int rc = raw.sqlite3_prepare_v2(Handle, sql, out sqlite3_stmt stmt, out string tail);
            if (rc != raw.SQLITE_OK) { stmt?.Dispose(); throw Translate(raw.sqlite3_errmsg(Handle).utf8_to_string(), sql); }
            try
            {
                if (stmt == null || stmt.IsInvalid) return new Result();
                int np = raw.sqlite3_bind_parameter_count(stmt);
                for (int i = 1; i <= np; i++)
                {
                    var name = raw.sqlite3_bind_parameter_name(stmt, i).utf8_to_string();
                    Bind(stmt, i, lookup(name ?? ""));
                }
                var res = new Result();
                int nc = raw.sqlite3_column_count(stmt);
                res.Names = new string[nc];
                res.DeclTypes = new string?[nc];
                res.Tables = new string?[nc];
                for (int i = 0; i < nc; i++)
                {
                    res.Names[i] = raw.sqlite3_column_name(stmt, i).utf8_to_string() ?? "";
                    res.DeclTypes[i] = raw.sqlite3_column_decltype(stmt, i).utf8_to_string();
                    if (res.DeclTypes[i] == "INTEGER") res.Tables[i] = raw.sqlite3_column_table_name(stmt, i).utf8_to_string();
                }
                if (metadataOnly) return res;
                while (true)
                {
                    rc = raw.sqlite3_step(stmt);
                    if (rc == raw.SQLITE_DONE) break;
                    if (rc != raw.SQLITE_ROW) throw Translate(raw.sqlite3_errmsg(Handle).utf8_to_string(), sql);
                    if (!wantRows || (maxRows > 0 && res.Rows.Count >= maxRows)) continue;
                    var row = new object?[nc];
                    for (int i = 0; i < nc; i++) row[i] = Column(stmt, i);
                    res.Rows.Add(row);
                }
                res.Changes = raw.sqlite3_changes(Handle);
                return res;
            }
            finally { stmt.Dispose(); }
        }

        static object? Column(sqlite3_stmt s, int i) => raw.sqlite3_column_type(s, i) switch
        {
            raw.SQLITE_INTEGER => raw.sqlite3_column_int64(s, i),
            raw.SQLITE_FLOAT => raw.sqlite3_column_double(s, i),
            raw.SQLITE_TEXT => raw.sqlite3_column_text(s, i).utf8_to_string(),
            raw.SQLITE_BLOB => raw.sqlite3_column_blob(s, i).ToArray(),
            _ => null,
        };

        static void Bind(sqlite3_stmt s, int i, object? v)
        {
            switch (Values.ToSqlite(v))
            {
                case null: raw.sqlite3_bind_null(s, i); break;
                case long l: raw.sqlite3_bind_int64(s, i, l); break;
                case double d: raw.sqlite3_bind_double(s, i, d); break;
                case byte[] b: raw.sqlite3_bind_blob(s, i, b); break;
                case var o: raw.sqlite3_bind_text(s, i, (string)o); break;
            }
        }

        public long LastInsertRowId => raw.sqlite3_last_insert_rowid(Handle);

        /// <summary>A scalar query for the engine's own use (catalog, identity lookups).</summary>
        public object? Scalar(string sql, params object?[] args)
        {
            var r = Run(sql, n => int.TryParse(n.TrimStart('@', '?', ':'), out var k) && k < args.Length ? args[k] : null, true, 1);
            return r.Rows.Count > 0 && r.Rows[0].Length > 0 ? r.Rows[0][0] : null;
        }

        public List<object?[]> Rows(string sql, params object?[] args) =>
            Run(sql, n => int.TryParse(n.TrimStart('@', '?', ':'), out var k) && k < args.Length ? args[k] : null, true).Rows;

        public void NonQuery(string sql) => Run(sql, _ => null, false);

        /// <summary>SQLite's error message as the SQL Server error SqlClient would report.</summary>
        public static SqlError Translate(string? msg, string sql)
        {
            msg ??= "unknown error";
            var m = Regex.Match(msg, @"^#(\d+)#(.*)$", RegexOptions.Singleline);
            if (m.Success) return new SqlError(int.Parse(m.Groups[1].Value), m.Groups[2].Value);
            if ((m = Regex.Match(msg, @"no such table: (?:main\.|temp\.)?(.+)$")).Success)
                return new SqlError(208, $"Invalid object name '{Catalog.DisplayName(m.Groups[1].Value)}'.");
            if ((m = Regex.Match(msg, @"no such column: (.+)$")).Success)
                return new SqlError(207, $"Invalid column name '{m.Groups[1].Value}'.");
            if ((m = Regex.Match(msg, @"no such function: (.+)$")).Success)
                return new SqlError(195, $"'{m.Groups[1].Value}' is not a recognized built-in function name.");
            // This 2627 text names the columns SQLite reports. SQL Server's names the constraint,
            // the table and the duplicate key value.
            if ((m = Regex.Match(msg, @"(?:UNIQUE|PRIMARY KEY) constraint failed: (.+)$")).Success)
                return new SqlError(2627, $"Violation of PRIMARY KEY or UNIQUE constraint. Cannot insert duplicate key ({m.Groups[1].Value}).");
            if ((m = Regex.Match(msg, @"NOT NULL constraint failed: (?:[^.]+\.)?(.+)$")).Success)
                return new SqlError(515, $"Cannot insert the value NULL into column '{m.Groups[1].Value}'; column does not allow nulls. INSERT fails.");
            if ((m = Regex.Match(msg, @"table (.+) already exists")).Success)
                return new SqlError(2714, $"There is already an object named '{Catalog.DisplayName(m.Groups[1].Value.Trim('"', '[', ']'))}' in the database.");
            // SQLite's parse errors keep SQLite's own message and statement text, unlike SQL
            // Server's "Incorrect syntax near ..." message.
            if (msg.Contains("syntax error") || msg.Contains("incomplete input"))
                return new SqlError(102, "Incorrect syntax: " + msg + " [SQLite: " + sql + "]");
            if (msg.Contains("ambiguous column name"))
                return new SqlError(209, "Ambiguous column name: " + msg);
            // Any other SQLite message becomes 50000, the number SQL Server gives to user-raised
            // errors rather than to engine failures.
            return new SqlError(50000, msg);
        }

        // ---- catalog helpers used by the SQLite functions ----

        public object? ObjectIdOf(string name, int connId)
        {
            var n = Catalog.ParseName(name, out bool tempdb);
            if (n.StartsWith("#") && !n.StartsWith("##"))
            {
                var real = Catalog.TempName(n, connId);
                return Scalar("SELECT 1 FROM sqlite_temp_master WHERE type='table' AND name=@0 COLLATE NOCASE", real) != null ? Catalog.ObjectId(real) : null;
            }
            if (tempdb) return Scalar("SELECT 1 FROM sqlite_temp_master WHERE type='table' AND name=@0 COLLATE NOCASE", n) != null ? Catalog.ObjectId(n) : null;
            if (Scalar("SELECT 1 FROM sqlite_master WHERE type IN ('table','view') AND name=@0 COLLATE NOCASE", n) != null) return Catalog.ObjectId(n);
            lock (Procs) if (Procs.ContainsKey(n)) return Catalog.ObjectId(n);
            return null;
        }

        public object? ObjectProperty(long id, string prop)
        {
            string? type = null;
            foreach (var r in Rows("SELECT name, type FROM sqlite_master WHERE type IN ('table','view') UNION ALL SELECT name, type FROM sqlite_temp_master WHERE type='table'"))
                if (Catalog.ObjectId((string)r[0]!) == id) { type = (string)r[1]!; break; }
            if (type == null)
                lock (Procs) foreach (var p in Procs.Keys) if (Catalog.ObjectId(p) == id) { type = "proc"; break; }
            if (type == null) return null;
            // OBJECTPROPERTY in SQL Server gives NULL for a property name it does not know; this
            // stub gives 0 for any name but these four.
            return prop.ToLowerInvariant() switch
            {
                "isusertable" or "istable" => type == "table" ? 1L : 0L,
                "isprocedure" => type == "proc" ? 1L : 0L,
                "isview" => type == "view" ? 1L : 0L,
                _ => 0L,
            };
        }

        /// <summary>The T-SQL type of an identity column (declared "INTEGER" in SQLite): by its table
        /// when SQLite tells it, else by column name.</summary>
        public string IdentityType(string column, string? table = null) =>
            (table != null ? Scalar("SELECT type FROM __identity WHERE tbl=@0", table) as string : null)
            ?? Scalar("SELECT type FROM __identity WHERE col=@0 ORDER BY type='bigint' DESC LIMIT 1", column) as string ?? "bigint";
    }

    /// <summary>A stored procedure: its parsed CREATE statement and the text its offsets refer to.</summary>
    public sealed class ProcDef
    {
        public string Name = "";
        public string Source = "";
        public ProcedureStatementBody Body = null!;
    }
}
