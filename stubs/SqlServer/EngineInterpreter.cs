// A replacement for SQL Server for this project, not a SQL Server: one client connection of the
// T-SQL engine. It parses each batch with ScriptDom and runs the control flow (DECLARE, SET, IF,
// WHILE, TRY/CATCH, transactions, EXEC, procedures) here in C#; queries and data statements go to
// SQLite through the Rewriter. Temp tables and table variables are SQLite TEMP tables renamed per
// connection.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn
{
    internal sealed class Variable
    {
        public string Type = "";      // T-SQL type, lower case; "table" for table variables
        public object? Value;
        public string? Table;         // a table variable's SQLite table
    }

    /// <summary>The scope of a batch, a procedure call or a dynamic SQL string.</summary>
    internal sealed class Frame
    {
        public readonly string Source;
        public readonly IResultSink Sink;
        public readonly Dictionary<string, Variable> Vars = new(StringComparer.OrdinalIgnoreCase);
        public readonly List<string> TableVars = new();
        public readonly List<string> TempTables = new();
        public bool IsProc;
        public string? ProcName;
        public int Return;
        public Frame(string source, IResultSink sink) { Source = source; Sink = sink; }
    }

    internal enum Flow { Normal, Break, Continue, Return }

    /// <summary>An argument of a procedure call.</summary>
    internal sealed class Arg
    {
        public string? Name;
        public object? Value;
        public bool IsDefault;
        public bool Output;
        public object? OutValue;
    }

    public sealed class EngineConnection : IEngineConnection
    {
        static int nextId;
        public readonly int Id;
        readonly Database db;
        public string Database => db.Name;
        public int TranCount { get; private set; }
        public long RowCount;
        public long? LastIdentity;
        public int LastError;
        public SqlError? CurrentError;
        int rowcountLimit, tableVarSeq, nesting;
        string? identityInsert; // the table whose IDENTITY_INSERT is ON (real name)
        bool fmtOnly, disposed;

        public EngineConnection(Database db, bool system = false)
        {
            this.db = db;
            Id = system ? 0 : Interlocked.Increment(ref nextId);
        }

        public string TempName(string name) => Catalog.TempName(name, Id);

        readonly HashSet<Database> enteredOthers = new(), heldOthers = new();

        /// <summary>[db].dbo.T from this connection's database: the other database attached, and its lock taken too.</summary>
        public string Attach(string name)
        {
            var other = db.Attach(name, TranCount > 0);
            if (enteredOthers.Add(other)) { other.Enter(this); heldOthers.Add(other); }
            return name;
        }

        void ExitOthers()
        {
            foreach (var o in enteredOthers) o.Exit(this);
            enteredOthers.Clear();
            if (TranCount == 0) { foreach (var o in heldOthers) o.ReleaseIfIdle(this); heldOthers.Clear(); }
        }

        internal string TableVarName(Frame f, string name) =>
            f.Vars.TryGetValue(name, out var v) && v.Table != null ? v.Table : throw new SqlError(1087, $"Must declare the table variable \"{name}\".");

        // ---------------- IEngineConnection ----------------

        public void ExecuteBatch(string sql, IReadOnlyList<Param> parameters, IResultSink sink)
        {
            // results are kept until the database lock is let go, so a slow client never holds it
            var buf = new BufferSink();
            Locked(buf, () =>
            {
                var f = new Frame(sql, buf);
                try
                {
                    foreach (var p in parameters)
                        f.Vars[p.Name.StartsWith("@") ? p.Name : "@" + p.Name] = new Variable { Type = TypeOfParam(p), Value = Values.ToSqlite(p.Value) };
                    RunText(sql, f, 0);
                    foreach (var p in parameters.Where(p => p.IsOutput))
                        buf.OutputParam(OutParam(p, f.Vars[p.Name.StartsWith("@") ? p.Name : "@" + p.Name].Value));
                }
                finally { EndFrame(f); }
            });
            buf.Replay(sink);
        }

        public void ExecuteProcedure(string name, IReadOnlyList<Param> parameters, IResultSink sink)
        {
            var buf = new BufferSink();
            Locked(buf, () =>
            {
                var pname = Catalog.ParseName(name, out _);
                var args = parameters.Select(p => new Arg
                {
                    Name = string.IsNullOrEmpty(p.Name) ? null : p.Name.StartsWith("@") ? p.Name : "@" + p.Name,
                    Value = Values.ToSqlite(p.Value),
                    Output = p.IsOutput,
                }).ToList();
                int rc;
                if (pname.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase)) rc = ExecuteSql(args, buf);
                else
                {
                    ProcDef? def;
                    lock (db.Procs) db.Procs.TryGetValue(pname, out def);
                    if (def == null) throw new SqlError(2812, $"Could not find stored procedure '{pname}'.");
                    rc = CallProc(def, args, buf);
                }
                buf.ReturnStatus(rc);
                for (int i = 0; i < parameters.Count; i++)
                    if (parameters[i].IsOutput) buf.OutputParam(OutParam(parameters[i], args[i].OutValue));
            });
            buf.Replay(sink);
        }

        /// <summary>Runs work under the database lock; an error that nothing caught ends the batch, and
        /// a transaction the batch itself began is then rolled back, so it cannot keep the lock.</summary>
        void Locked(IResultSink buf, Action work)
        {
            try { db.Enter(this); }
            catch (SqlError e) { buf.Error(e.Number, e.Message, e.Line); return; }
            int startTran = TranCount;
            try { work(); }
            catch (Exception e)
            {
                if (e is SqlError se) buf.Error(se.Number, se.Message, se.Line);
                else buf.Error(50000, e.Message, 0);
                // An error that nothing caught ends the rest of the batch here, and a transaction
                // the batch itself began is rolled back. SQL Server does otherwise: unless
                // XACT_ABORT is ON, most errors end only the failing statement, the batch goes on
                // with the next one, and the transaction stays open.
                if (startTran == 0 && TranCount > 0) try { RollbackTran(); } catch (SqlError) { }
            }
            finally { ExitOthers(); db.Exit(this); }
        }

        /// <summary>Records what a batch sends, to pass on after the lock is let go.</summary>
        sealed class BufferSink : IResultSink
        {
            readonly List<Action<IResultSink>> calls = new();
            public void Columns(IReadOnlyList<ColumnInfo> columns) => calls.Add(s => s.Columns(columns));
            public void Row(object?[] values) => calls.Add(s => s.Row(values));
            public void Done(long? rowCount) => calls.Add(s => s.Done(rowCount));
            public void Error(int number, string message, int line) => calls.Add(s => s.Error(number, message, line));
            public void ReturnStatus(int value) => calls.Add(s => s.ReturnStatus(value));
            public void OutputParam(Param p) => calls.Add(s => s.OutputParam(p));
            public void Replay(IResultSink sink) { foreach (var c in calls) c(sink); }
        }

        static Param OutParam(Param p, object? value)
        {
            Values.TryToClr(value, p.Kind, 10, out var v);
            return new Param { Name = p.Name, Kind = p.Kind, IsOutput = true, Value = v };
        }

        public void BeginTransaction() { db.Enter(this); try { Begin(); } finally { db.Exit(this); } }
        public void Commit() { db.Enter(this); try { CommitTran(); } finally { ExitOthers(); db.Exit(this); } }
        public void Rollback() { db.Enter(this); try { RollbackTran(); } finally { ExitOthers(); db.Exit(this); } }

        public void Reset()
        {
            db.Enter(this);
            try
            {
                if (TranCount > 0) RollbackTran();
                DropOwnTemps();
                RowCount = 0; LastIdentity = null; LastError = 0; CurrentError = null; rowcountLimit = 0; fmtOnly = false; identityInsert = null;
            }
            finally { ExitOthers(); db.Exit(this); }
        }

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            try { Reset(); } catch (SqlError) { }
        }

        void DropOwnTemps()
        {
            var names = db.Rows("SELECT name FROM sqlite_temp_master WHERE type='table' AND (name LIKE @0 OR name LIKE @1)", "%~" + Id, "%~" + Id + "~%");
            foreach (var r in names) DropTable((string)r[0]!);
        }

        void DropTable(string real)
        {
            db.NonQuery("DROP TABLE IF EXISTS " + Catalog.Quote(real));
            db.Run("DELETE FROM __identity WHERE tbl = @0", n => real, false);
        }

        public IReadOnlyList<ColumnInfo> DescribeTable(string table)
        {
            db.Enter(this);
            try { var (real, temp) = Resolve(table); return Catalog.Describe(db, real, temp); }
            finally { db.Exit(this); }
        }

        public void BulkInsert(string table, IReadOnlyList<string> columns, IEnumerable<object?[]> rows, bool keepNulls)
        {
            db.Enter(this);
            try
            {
                var (real, temp) = Resolve(table);
                var names = columns.Select(c => Catalog.ParseName(c, out _)).ToList();
                // without KEEP_NULLS a null takes the column's default, as SQL Server does
                var defaults = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                if (!keepNulls)
                    foreach (var r in db.Rows($"SELECT name, dflt_value FROM pragma_table_info(@0, '{(temp ? "temp" : "main")}') WHERE dflt_value IS NOT NULL", real))
                        defaults[(string)r[0]!] = (string)r[1]!;
                var sql = "INSERT INTO " + Catalog.Quote(real) + " (" + string.Join(", ", names.Select(Catalog.Quote)) + ") VALUES (" +
                          string.Join(", ", names.Select((n, i) => defaults.TryGetValue(n, out var d) ? $"COALESCE(@{i}, ({d}))" : "@" + i)) + ")";
                bool own = TranCount == 0;
                if (own) db.NonQuery("BEGIN");
                try
                {
                    foreach (var row in rows) db.Run(sql, n => int.TryParse(n.TrimStart('@'), out var k) && k < row.Length ? row[k] : null, false);
                    if (own) db.NonQuery("COMMIT");
                }
                catch { if (own) db.NonQuery("ROLLBACK"); throw; }
            }
            finally { db.Exit(this); }
        }

        (string real, bool temp) Resolve(string table)
        {
            var n = Catalog.ParseName(table, out _);
            if (n.StartsWith("#") && !n.StartsWith("##")) return (TempName(n), true);
            return (n, db.Scalar("SELECT 1 FROM sqlite_master WHERE type='table' AND name=@0 COLLATE NOCASE", n) == null &&
                       db.Scalar("SELECT 1 FROM sqlite_temp_master WHERE type='table' AND name=@0 COLLATE NOCASE", n) != null);
        }

        static string TypeOfParam(Param p) =>
            p.Kind == SqlKind.Decimal && p.Precision > 0 ? $"decimal({p.Precision},{p.Scale})" : TypeOfKind(p.Kind);

        static string TypeOfKind(SqlKind k) => k switch
        {
            SqlKind.Int => "int", SqlKind.BigInt => "bigint", SqlKind.Bit => "bit", SqlKind.Decimal => "decimal(38,15)",
            SqlKind.Float => "float", SqlKind.DateTime => "datetime", SqlKind.VarBinary => "varbinary(-1)", _ => "nvarchar(-1)",
        };

        // ---------------- transactions ----------------

        void Begin()
        {
            if (TranCount == 0) db.NonQuery("BEGIN");
            TranCount++;
        }

        void CommitTran()
        {
            if (TranCount == 0) throw new SqlError(3902, "The COMMIT TRANSACTION request has no corresponding BEGIN TRANSACTION.");
            if (TranCount == 1) db.NonQuery("COMMIT");
            TranCount--;
        }

        void RollbackTran()
        {
            if (TranCount == 0) throw new SqlError(3903, "The ROLLBACK TRANSACTION request has no corresponding BEGIN TRANSACTION.");
            // ROLLBACK always undoes the whole transaction and sets the count to zero, even when
            // it names a savepoint. SQL Server, given a savepoint name set by SAVE TRANSACTION,
            // rolls back only to that savepoint and leaves @@TRANCOUNT as it was.
            TranCount = 0;
            db.NonQuery("ROLLBACK");
        }

        // ---------------- batches ----------------

        void RunText(string sql, Frame f, int lineOffset)
        {
            var parser = new TSql160Parser(true);
            var script = parser.Parse(new StringReader(sql), out var errors) as TSqlScript;
            if (errors.Count > 0)
                throw new SqlError(102, errors[0].Message, Math.Max(1, errors[0].Line - lineOffset));
            if (script == null) return;
            foreach (var b in script.Batches)
                if (ExecList(b.Statements, f) == Flow.Return) break;
        }

        void EndFrame(Frame f)
        {
            foreach (var t in f.TableVars) try { DropTable(t); } catch (SqlError) { }
            if (f.IsProc) foreach (var t in f.TempTables) try { DropTable(t); } catch (SqlError) { }
        }

        Flow ExecList(IList<TSqlStatement>? list, Frame f)
        {
            if (list == null) return Flow.Normal;
            foreach (var s in list)
            {
                var r = Exec(s, f);
                if (r != Flow.Normal) return r;
            }
            return Flow.Normal;
        }

        Rewriter RW(Frame f) => new Rewriter(f.Source, this, f);

        object? Lookup(Frame f, string name)
        {
            if (f.Vars.TryGetValue(name, out var v)) return v.Value;
            throw new SqlError(137, $"Must declare the scalar variable \"{name}\".");
        }

        Database.Result Run(Frame f, string sql, bool rows = false, int max = 0, bool metaOnly = false) =>
            db.Run(sql, n => Lookup(f, n), rows, max, metaOnly);

        object? Eval(ScalarExpression e, Frame f)
        {
            switch (e)
            {
                case NullLiteral: return null;
                case IntegerLiteral i when long.TryParse(i.Value, out var l): return l;
                case StringLiteral s: return s.Value;
                case VariableReference v: return Lookup(f, v.Name);
                case ParenthesisExpression p: return Eval(p.Expression, f);
            }
            var r = Run(f, RW(f).Scalar(e), true, 1);
            return r.Rows.Count > 0 ? r.Rows[0][0] : null;
        }

        bool Test(BooleanExpression b, Frame f)
        {
            var r = Run(f, RW(f).Predicate(b), true, 1);
            return r.Rows.Count > 0 && r.Rows[0][0] is long l && l != 0;
        }

        void Assign(Frame f, string name, object? value)
        {
            if (!f.Vars.TryGetValue(name, out var v)) throw new SqlError(137, $"Must declare the scalar variable \"{name}\".");
            v.Value = v.Type == "" || v.Type == "sql_variant" ? value : Values.ConvertTo(value, v.Type);
        }

        static string DeclaredType(DataTypeReference dt)
        {
            var t = Rewriter.TypeName(dt);
            if (Catalog.IsText(t) && t.IndexOf('(') < 0)
                return dt is ParameterizedDataTypeReference p && p.Parameters.Any(x => x is MaxLiteral) ? t + "(-1)" : (t == "sysname" ? "nvarchar(128)" : t is "text" or "ntext" or "xml" or "uniqueidentifier" ? t : t + "(1)");
            return t;
        }

        Flow Exec(TSqlStatement s, Frame f)
        {
            try
            {
                try { return ExecStatement(s, f); }
                catch (Exception ex) when (ex is not SqlError) { throw new SqlError(50000, ex.Message, s.StartLine); }
            }
            catch (SqlError e)
            {
                if (e.Line == 0) e.Line = s.StartLine;
                e.Procedure ??= f.ProcName;
                LastError = e.Number;
                throw;
            }
        }

        Flow ExecStatement(TSqlStatement s, Frame f)
        {
            var sink = f.Sink;
            switch (s)
            {
                case DeclareVariableStatement d:
                    foreach (var el in d.Declarations)
                    {
                        var name = el.VariableName.Value;
                        var type = DeclaredType(el.DataType);
                        // A second DECLARE of a name already in the frame is accepted here:
                        // without an initializer it keeps the old variable and value, and with one
                        // it replaces the variable. SQL Server rejects a variable declared twice
                        // in the same batch or procedure with error 134.
                        if (f.Vars.TryGetValue(name, out var old) && el.Value == null) continue;
                        f.Vars[name] = new Variable { Type = type };
                        if (el.Value != null) Assign(f, name, Eval(el.Value, f));
                    }
                    return Flow.Normal;

                case DeclareTableVariableStatement dt:
                    {
                        var name = dt.Body.VariableName.Value;
                        if (f.Vars.TryGetValue(name, out var old) && old.Table != null) return Flow.Normal;
                        var real = name + "~" + Id + "~" + (++tableVarSeq);
                        CreateTable(real, dt.Body.Definition, true, f);
                        f.Vars[name] = new Variable { Type = "table", Table = real };
                        f.TableVars.Add(real);
                        return Flow.Normal;
                    }

                case SetVariableStatement sv:
                    {
                        var name = sv.Variable.Name;
                        if (sv.Expression == null) throw new SqlError(102, "Unsupported SET statement.");
                        object? value;
                        if (sv.AssignmentKind == AssignmentKind.Equals) value = Eval(sv.Expression, f);
                        else
                        {
                            var rw = RW(f);
                            var e = rw.R(sv.Expression);
                            var expr = sv.AssignmentKind switch
                            {
                                AssignmentKind.AddEquals => $"tsql_add({name}, {e})",
                                AssignmentKind.SubtractEquals => $"({name} - ({e}))",
                                AssignmentKind.MultiplyEquals => $"({name} * ({e}))",
                                AssignmentKind.DivideEquals => $"({name} / ({e}))",
                                _ => throw new SqlError(102, "Unsupported compound assignment."),
                            };
                            var r = Run(f, "SELECT " + expr, true, 1);
                            value = r.Rows[0][0];
                        }
                        Assign(f, name, value);
                        RowCount = 1;
                        return Flow.Normal;
                    }

                case SetRowCountStatement rc:
                    rowcountLimit = (int)Convert.ToInt64(Values.ConvertTo(Eval(rc.NumberRows, f), "int") ?? 0L);
                    return Flow.Normal;

                case PredicateSetStatement ps:
                    if (ps.Options.HasFlag(SetOptions.FmtOnly)) fmtOnly = ps.IsOn;
                    return Flow.Normal;

                case SetIdentityInsertStatement si:
                    SetIdentityInsert(si, f);
                    return Flow.Normal;

                // These SET options, including NOCOUNT, XACT_ABORT, ANSI settings, TEXTSIZE and
                // the isolation level, are parsed and then have no effect in this stub. SQL Server
                // applies each of them to the connection.
                case SetOnOffStatement or SetTransactionIsolationLevelStatement or SetCommandStatement or SetTextSizeStatement or SetErrorLevelStatement:
                    return Flow.Normal;

                case SelectStatement sel:
                    ExecSelect(sel, f);
                    return Flow.Normal;

                case InsertStatement ins:
                    ExecInsert(ins, f);
                    return Flow.Normal;

                case UpdateStatement up:
                    DataStatement(RW(f).Update(up), f);
                    return Flow.Normal;

                case DeleteStatement del:
                    DataStatement(RW(f).Delete(del), f);
                    return Flow.Normal;

                case IfStatement ifs:
                    if (Test(ifs.Predicate, f)) return Exec(ifs.ThenStatement, f);
                    return ifs.ElseStatement != null ? Exec(ifs.ElseStatement, f) : Flow.Normal;

                case WhileStatement ws:
                    while (Test(ws.Predicate, f))
                    {
                        var r = Exec(ws.Statement, f);
                        if (r == Flow.Break) break;
                        if (r == Flow.Return) return r;
                    }
                    return Flow.Normal;

                case BeginEndBlockStatement be:
                    return ExecList(be.StatementList?.Statements, f);

                case BreakStatement: return Flow.Break;
                case ContinueStatement: return Flow.Continue;

                case TryCatchStatement tc:
                    try { return ExecList(tc.TryStatements?.Statements, f); }
                    catch (SqlError e)
                    {
                        var prev = CurrentError;
                        CurrentError = e;
                        try { return ExecList(tc.CatchStatements?.Statements, f); }
                        finally { CurrentError = prev; }
                    }

                case BeginTransactionStatement: Begin(); return Flow.Normal;
                case CommitTransactionStatement: CommitTran(); return Flow.Normal;
                case RollbackTransactionStatement: RollbackTran(); return Flow.Normal;
                // SAVE TRANSACTION records nothing in this stub, so there is no savepoint for a
                // later ROLLBACK to stop at. SQL Server creates a named savepoint inside the open
                // transaction.
                case SaveTransactionStatement: return Flow.Normal;

                case ReturnStatement ret:
                    f.Return = ret.Expression != null ? (int)Convert.ToInt64(Values.ConvertTo(Eval(ret.Expression, f), "int") ?? 0L) : 0;
                    return Flow.Return;

                case ExecuteStatement ex:
                    ExecExecute(ex.ExecuteSpecification, f);
                    return Flow.Normal;

                case ProcedureStatementBody pb when pb is CreateProcedureStatement or AlterProcedureStatement or CreateOrAlterProcedureStatement:
                    {
                        var name = pb.ProcedureReference.Name.BaseIdentifier.Value;
                        lock (db.Procs)
                        {
                            if (pb is CreateProcedureStatement && db.Procs.ContainsKey(name))
                                throw new SqlError(2714, $"There is already an object named '{name}' in the database.");
                            db.Procs[name] = new ProcDef { Name = name, Source = f.Source, Body = pb };
                        }
                        db.Run("INSERT OR IGNORE INTO __procs(name) VALUES (@0)", n => name, false);
                        return Flow.Normal;
                    }

                case DropProcedureStatement dp:
                    foreach (var o in dp.Objects)
                    {
                        var name = o.BaseIdentifier.Value;
                        bool had;
                        lock (db.Procs) had = db.Procs.Remove(name);
                        if (!had && !dp.IsIfExists) throw new SqlError(3701, $"Cannot drop the procedure '{name}', because it does not exist or you do not have permission.");
                        db.Run("DELETE FROM __procs WHERE name = @0", n => name, false);
                    }
                    return Flow.Normal;

                case DropTableStatement dtb:
                    foreach (var o in dtb.Objects)
                    {
                        var real = RW(f).RealName(o);
                        bool exists = db.Scalar("SELECT 1 FROM sqlite_master WHERE type='table' AND name=@0 COLLATE NOCASE UNION ALL SELECT 1 FROM sqlite_temp_master WHERE type='table' AND name=@0 COLLATE NOCASE", real) != null;
                        if (!exists)
                        {
                            if (dtb.IsIfExists) continue;
                            throw new SqlError(3701, $"Cannot drop the table '{o.BaseIdentifier.Value}', because it does not exist or you do not have permission.");
                        }
                        DropTable(real);
                    }
                    return Flow.Normal;

                case CreateTableStatement ct:
                    {
                        var real = RW(f).RealName(ct.SchemaObjectName);
                        bool temp = ct.SchemaObjectName.BaseIdentifier.Value.StartsWith("#");
                        CreateTable(real, ct.Definition, temp, f);
                        if (temp) f.TempTables.Add(real);
                        return Flow.Normal;
                    }

                case TruncateTableStatement tt:
                    {
                        var real = RW(f).RealName(tt.TableName);
                        Run(f, "DELETE FROM " + Catalog.Quote(real));
                        try { db.Run("DELETE FROM sqlite_sequence WHERE name = @0", n => real, false); } catch (SqlError) { }
                        try { db.Run("DELETE FROM temp.sqlite_sequence WHERE name = @0", n => real, false); } catch (SqlError) { }
                        return Flow.Normal;
                    }

                case CreateIndexStatement ci:
                    {
                        var table = RW(f).RealName(ci.OnName);
                        var cols = string.Join(", ", ci.Columns.Select(c => Catalog.Quote(c.Column.MultiPartIdentifier.Identifiers[^1].Value)));
                        // The index is created with IF NOT EXISTS and takes only the plain key
                        // columns, so sort order, INCLUDE columns and a filter are dropped. A
                        // second index with an existing name on the same table is silently
                        // skipped. SQL Server raises an error for the duplicate name and keeps
                        // those options.
                        Run(f, $"CREATE {(ci.Unique ? "UNIQUE " : "")}INDEX IF NOT EXISTS {Catalog.Quote(table + "_" + ci.Name.Value)} ON {Catalog.Quote(table)} ({cols})");
                        return Flow.Normal;
                    }

                case AlterTableAddTableElementStatement at:
                    {
                        var table = RW(f).RealName(at.SchemaObjectName);
                        foreach (var cd in at.Definition.ColumnDefinitions)
                        {
                            var col = ColumnOf(cd, f);
                            // NOT NULL is written only when the new column also has a default, so
                            // a NOT NULL column added without one ends up nullable here. SQL
                            // Server keeps NOT NULL: it adds such a column to an empty table and
                            // enforces the rule from then on.
                            var text = "ALTER TABLE " + Catalog.Quote(table) + " ADD COLUMN " + Catalog.Quote(col.Name) + " " + col.Type +
                                       (col.Default != null ? " DEFAULT (" + col.Default + ")" : "") + (col.NotNull && col.Default != null ? " NOT NULL" : "") +
                                       (Catalog.IsText(col.Type) ? " COLLATE TSQLCI" : Catalog.IsDate(col.Type) ? " COLLATE TSQLDATE" : "");
                            Run(f, text);
                        }
                        foreach (var k in at.Definition.TableConstraints.OfType<DefaultConstraintDefinition>())
                            if (k.Column != null) AddDefault(table, k.Column.Value, RW(f).R(k.Expression));
                        return Flow.Normal;
                    }

                // ALTER TABLE ... CHECK or NOCHECK CONSTRAINT and similar constraint switches are
                // accepted and ignored here. SQL Server turns the constraint's checking on or off.
                case AlterTableConstraintModificationStatement:
                    return Flow.Normal;

                case CreateViewStatement cv:
                    {
                        var name = RW(f).RealName(cv.SchemaObjectName);
                        var cols = cv.Columns.Count > 0 ? "(" + string.Join(", ", cv.Columns.Select(c => Catalog.Quote(c.Value))) + ")" : "";
                        Run(f, "CREATE VIEW " + Catalog.Quote(name) + cols + " AS " + RW(f).R(cv.SelectStatement.QueryExpression));
                        return Flow.Normal;
                    }

                case DropViewStatement dv:
                    foreach (var o in dv.Objects) Run(f, "DROP VIEW " + (dv.IsIfExists ? "IF EXISTS " : "") + Catalog.Quote(o.BaseIdentifier.Value));
                    return Flow.Normal;

                case RaiseErrorStatement re:
                    {
                        var first = Eval(re.FirstParameter, f);
                        var sev = (int)Convert.ToInt64(Values.ConvertTo(Eval(re.SecondParameter, f), "int") ?? 16L);
                        var state = (int)Convert.ToInt64(Values.ConvertTo(Eval(re.ThirdParameter, f), "int") ?? 1L);
                        var args = re.OptionalParameters.Select(p => Eval(p, f)).ToList();
                        // A numeric message id gives only the text "Error n" here. SQL Server
                        // takes the message text for that number from sys.messages and fails if
                        // the number is not defined there. With a text message, the arguments are
                        // put in by Format.
                        var msg = first is long num ? $"Error {num}" : Format(Values.ToText(first), args);
                        // Severity 10 or lower returns without sending anything to the client. SQL
                        // Server sends such a RAISERROR as an informational message.
                        if (sev <= 10) return Flow.Normal;
                        throw new SqlError(first is long n2 ? (int)n2 : 50000, msg) { Severity = sev, State = state };
                    }

                case ThrowStatement th:
                    if (th.ErrorNumber == null)
                    {
                        if (CurrentError == null) throw new SqlError(10704, "To rethrow an error, a THROW statement must be used inside a CATCH block.");
                        throw CurrentError;
                    }
                    throw new SqlError((int)Convert.ToInt64(Eval(th.ErrorNumber, f) ?? 50000L), Values.ToText(Eval(th.Message, f)))
                    { State = (int)Convert.ToInt64(Values.ConvertTo(Eval(th.State, f), "int") ?? 1L) };

                // PRINT sends nothing, and USE leaves the connection on its own database. SQL
                // Server returns PRINT text to the client as an informational message, and USE
                // switches the connection's current database.
                case PrintStatement:
                case UseStatement:
                    return Flow.Normal;

                default:
                    throw new SqlError(40000, $"The SQL Server stand-in does not support this statement ({s.GetType().Name}).");
            }
        }

        static string Format(string fmt, List<object?> args)
        {
            var sb = new StringBuilder();
            int k = 0;
            for (int i = 0; i < fmt.Length; i++)
            {
                // Flags, width and precision after a percent sign are skipped, and the argument is
                // written with Values.ToText whatever the conversion letter is. For example, %5x
                // with 255 gives "255". SQL Server's RAISERROR applies width and flags, and writes
                // %x and %X as hexadecimal and %o as octal.
                if (fmt[i] != '%' || i + 1 >= fmt.Length) { sb.Append(fmt[i]); continue; }
                if (fmt[i + 1] == '%') { sb.Append('%'); i++; continue; }
                int j = i + 1;
                while (j < fmt.Length && "-+ #0123456789.lhI64".IndexOf(fmt[j]) >= 0) j++;
                if (j < fmt.Length && "sdiuoxX".IndexOf(fmt[j]) >= 0)
                {
                    sb.Append(k < args.Count ? Values.ToText(args[k]) : "(null)");
                    k++; i = j;
                }
                else sb.Append(fmt[i]);
            }
            return sb.ToString();
        }

        // ---------------- tables ----------------

        ColDef ColumnOf(ColumnDefinition cd, Frame f)
        {
            var c = new ColDef { Name = cd.ColumnIdentifier.Value, Type = cd.DataType != null ? DeclaredType(cd.DataType) : "nvarchar" };
            c.Identity = cd.IdentityOptions != null;
            foreach (var k in cd.Constraints)
            {
                if (k is NullableConstraintDefinition n) c.NotNull = !n.Nullable;
                else if (k is UniqueConstraintDefinition u) { if (u.IsPrimaryKey) { c.PrimaryKey = true; c.NotNull = true; } else c.Unique = true; }
            }
            if (cd.DefaultConstraint != null) c.Default = RW(f).R(cd.DefaultConstraint.Expression);
            return c;
        }

        /// <summary>ALTER TABLE ... ADD DEFAULT ... FOR col: SQLite keeps defaults in the table's CREATE text,
        /// which SQLite allows to be edited for this kind of change (writable_schema).</summary>
        void AddDefault(string table, string column, string expr)
        {
            var sql = db.Scalar("SELECT sql FROM sqlite_master WHERE type='table' AND name=@0 COLLATE NOCASE", table) as string
                      ?? throw new SqlError(4902, $"Cannot find the object \"{table}\" because it does not exist or you do not have permissions.");
            var key = Catalog.Quote(column) + " ";
            int at = -1;
            for (int i = sql.IndexOf(key, StringComparison.OrdinalIgnoreCase); i >= 0; i = sql.IndexOf(key, i + 1, StringComparison.OrdinalIgnoreCase))
                if (i > 0 && (sql[i - 1] == '(' || sql[i - 1] == ' ' && sql[i - 2] == ',')) { at = i; break; }
            if (at < 0) throw new SqlError(1752, $"Column '{column}' in table '{table}' is invalid for creating a default constraint.");
            int depth = 0, end = at;
            bool quoted = false;
            for (; end < sql.Length; end++)
            {
                char ch = sql[end];
                if (ch == '\'') quoted = !quoted;
                else if (quoted) continue;
                else if (ch == '(') depth++;
                else if (ch == ')') { if (depth == 0) break; depth--; }
                else if (ch == ',' && depth == 0) break;
            }
            var colDef = System.Text.RegularExpressions.Regex.Replace(sql.Substring(at, end - at), @" DEFAULT \((?:[^()']|'[^']*'|\((?:[^()']|'[^']*'|\([^()]*\))*\))*\)", "");
            var newSql = sql.Substring(0, at) + colDef + " DEFAULT (" + expr + ")" + sql.Substring(end);
            var version = Convert.ToInt64(db.Scalar("PRAGMA schema_version"));
            db.NonQuery("PRAGMA writable_schema = ON");
            try
            {
                db.Run("UPDATE sqlite_master SET sql = @0 WHERE type = 'table' AND name = @1 COLLATE NOCASE", n => n == "@0" ? newSql : table, false);
                db.NonQuery("PRAGMA schema_version = " + (version + 1));
            }
            finally { db.NonQuery("PRAGMA writable_schema = OFF"); }
        }

        void CreateTable(string real, TableDefinition def, bool temp, Frame f)
        {
            var cols = def.ColumnDefinitions.Select(cd => ColumnOf(cd, f)).ToList();
            var extra = new List<string>();
            foreach (var k in def.TableConstraints)
                if (k is UniqueConstraintDefinition u)
                {
                    var names = u.Columns.Select(c => c.Column.MultiPartIdentifier.Identifiers[^1].Value).ToList();
                    if (u.IsPrimaryKey)
                    {
                        foreach (var c in cols) if (names.Contains(c.Name, StringComparer.OrdinalIgnoreCase)) { c.PrimaryKey = true; c.NotNull = true; }
                    }
                    else extra.Add("UNIQUE (" + string.Join(", ", names.Select(Catalog.Quote)) + ")");
                }
            // a primary key other than the identity column stays unique
            if (cols.Any(c => c.Identity))
                foreach (var c in cols) if (c.PrimaryKey && !c.Identity && cols.Count(x => x.PrimaryKey) == 1) { c.PrimaryKey = false; c.Unique = true; }
            foreach (var sql in Catalog.CreateTable(real, cols, extra, temp)) Run(f, sql);
        }

        // ---------------- SELECT ----------------

        void ExecSelect(SelectStatement s, Frame f)
        {
            var rw = RW(f);
            if (s.Into != null) { SelectInto(s, f); return; }
            var qs = s.QueryExpression as QuerySpecification;
            if (qs != null && qs.SelectElements.Any(e => e is SelectSetVariable))
            {
                rw.Assigning = true;
                var r = Run(f, rw.Select(s), true, rowcountLimit);
                foreach (var row in r.Rows)
                    for (int i = 0; i < qs.SelectElements.Count; i++)
                        if (qs.SelectElements[i] is SelectSetVariable sv)
                        {
                            object? v = row[i];
                            if (sv.AssignmentKind != AssignmentKind.Equals)
                            {
                                var cur = Lookup(f, sv.Variable.Name);
                                var rr = db.Run(sv.AssignmentKind == AssignmentKind.AddEquals ? "SELECT tsql_add(@0, @1)" : "SELECT @0 " + sv.AssignmentKind switch
                                { AssignmentKind.SubtractEquals => "-", AssignmentKind.MultiplyEquals => "*", _ => "/" } + " @1",
                                    n => n == "@0" ? cur : v, true, 1);
                                v = rr.Rows[0][0];
                            }
                            Assign(f, sv.Variable.Name, v);
                        }
                RowCount = r.Rows.Count;
                return;
            }
            var res = Run(f, rw.Select(s), true, rowcountLimit, fmtOnly);
            var (cols, rows) = Catalog.Shape(db, res, ExpectedNames(s.QueryExpression), Hints(s.QueryExpression, f));
            f.Sink.Columns(cols);
            foreach (var row in rows) f.Sink.Row(row);
            f.Sink.Done(rows.Count);
            RowCount = rows.Count;
        }

        /// <summary>The column names SQL Server gives: an unnamed expression has none.</summary>
        static string?[]? ExpectedNames(QueryExpression q)
        {
            while (q is BinaryQueryExpression b) q = b.FirstQueryExpression;
            if (q is QueryParenthesisExpression p) return ExpectedNames(p.QueryExpression);
            if (q is not QuerySpecification qs || qs.SelectElements.Any(e => e is not SelectScalarExpression)) return null;
            return qs.SelectElements.Cast<SelectScalarExpression>().Select(e =>
                e.ColumnName != null ? (e.ColumnName.Value ?? e.ColumnName.Identifier?.Value) :
                e.Expression is ColumnReferenceExpression c && c.MultiPartIdentifier != null ? c.MultiPartIdentifier.Identifiers[^1].Value : "").ToArray();
        }

        /// <summary>The T-SQL types of select-list expressions that SQLite cannot tell (CAST, variables,
        /// date functions, aggregates and ISNULL over the FROM tables' columns).</summary>
        string?[]? Hints(QueryExpression q, Frame f)
        {
            while (q is BinaryQueryExpression b) q = b.FirstQueryExpression;
            if (q is QueryParenthesisExpression p) return Hints(p.QueryExpression, f);
            if (q is not QuerySpecification qs) return null;
            var tables = new List<(string alias, string real, bool temp)>();
            var sources = new List<TableReference>();
            if (qs.FromClause != null)
                foreach (var t in qs.FromClause.TableReferences) { CollectTables(t, tables); Flatten(t, sources); }
            var hints = new List<string?>();
            foreach (var e in qs.SelectElements)
            {
                if (e is SelectScalarExpression se) hints.Add(Hint(se.Expression, f, tables));
                else if (e is SelectStarExpression star && StarHints(star, sources, f) is { } more) hints.AddRange(more);
                else return null;
            }
            return hints.ToArray();
        }

        static void Flatten(TableReference t, List<TableReference> list)
        {
            if (t is JoinTableReference j) { Flatten(j.FirstTableReference, list); Flatten(j.SecondTableReference, list); }
            else if (t is JoinParenthesisTableReference jp) Flatten(jp.Join, list);
            else list.Add(t);
        }

        /// <summary>The hints of the columns a `*` or `T.*` stands for: a derived table's own hints, none
        /// for a table's columns (their declared types come with them); null when not known.</summary>
        string?[]? StarHints(SelectStarExpression star, List<TableReference> sources, Frame f)
        {
            var qualifier = star.Qualifier?.Identifiers[^1].Value;
            var hints = new List<string?>();
            foreach (var t in sources)
            {
                string? alias = t is TableReferenceWithAlias a ? a.Alias?.Value : null;
                if (t is NamedTableReference n) alias ??= n.SchemaObject.BaseIdentifier.Value;
                if (qualifier != null && !string.Equals(qualifier, alias, StringComparison.OrdinalIgnoreCase)) continue;
                if (t is QueryDerivedTable d && Hints(d.QueryExpression, f) is { } inner) hints.AddRange(inner);
                else if (t is NamedTableReference nt && nt.SchemaObject.DatabaseIdentifier == null)
                {
                    var (real, temp) = Resolve(nt.SchemaObject.BaseIdentifier.Value);
                    var count = Convert.ToInt32(db.Scalar($"SELECT COUNT(*) FROM pragma_table_info(@0, '{(temp ? "temp" : "main")}')", real));
                    if (count == 0) return null;
                    hints.AddRange(new string?[count]);
                }
                else return null;
            }
            return hints.Count > 0 ? hints.ToArray() : null;
        }

        void CollectTables(TableReference t, List<(string alias, string real, bool temp)> tables)
        {
            switch (t)
            {
                case JoinTableReference j: CollectTables(j.FirstTableReference, tables); CollectTables(j.SecondTableReference, tables); break;
                case JoinParenthesisTableReference jp: CollectTables(jp.Join, tables); break;
                case NamedTableReference n:
                    var (real, temp) = Resolve(n.SchemaObject.BaseIdentifier.Value);
                    tables.Add((n.Alias?.Value ?? n.SchemaObject.BaseIdentifier.Value, real, temp));
                    break;
            }
        }

        /// <summary>The declared T-SQL type of a column of the FROM tables, when one table has it.</summary>
        string? DeclaredColumnType(ColumnReferenceExpression c, List<(string alias, string real, bool temp)> tables)
        {
            var ids = c.MultiPartIdentifier?.Identifiers;
            if (ids == null || ids.Count == 0 || c.ColumnType != ColumnType.Regular) return null;
            string col = ids[^1].Value, qualifier = ids.Count > 1 ? ids[^2].Value : "";
            string? found = null;
            foreach (var t in tables)
            {
                if (qualifier != "" && !qualifier.Equals(t.alias, StringComparison.OrdinalIgnoreCase)) continue;
                var type = db.Scalar($"SELECT type FROM pragma_table_info(@0, '{(t.temp ? "temp" : "main")}') WHERE name = @1 COLLATE NOCASE", t.real, col) as string;
                if (type == null) continue;
                if (found != null) return null; // ambiguous
                found = type == "INTEGER" ? db.Scalar("SELECT type FROM __identity WHERE tbl=@0", t.real) as string ?? "bigint" : type;
            }
            return found;
        }

        string? Hint(ScalarExpression e, Frame f, List<(string alias, string real, bool temp)> tables) => e switch
        {
            ParenthesisExpression p => Hint(p.Expression, f, tables),
            CastCall c => Rewriter.TypeName(c.DataType),
            ConvertCall c => Rewriter.TypeName(c.DataType),
            VariableReference v => f.Vars.TryGetValue(v.Name, out var x) ? x.Type : null,
            ColumnReferenceExpression c => DeclaredColumnType(c, tables),
            IntegerLiteral => "int",
            NumericLiteral n => $"decimal(38,{(n.Value.Contains('.') ? n.Value.Length - n.Value.IndexOf('.') - 1 : 0)})",
            BinaryExpression b => ArithmeticType(Hint(b.FirstExpression, f, tables), Hint(b.SecondExpression, f, tables), b.BinaryExpressionType),
            UnaryExpression u => Hint(u.Expression, f, tables),
            CoalesceExpression c => c.Expressions.Select(x => Hint(x, f, tables)).FirstOrDefault(h => h != null),
            FunctionCall fc => fc.FunctionName.Value.ToUpperInvariant() switch
            {
                "GETDATE" or "DATEADD" or "GETUTCDATE" or "SYSDATETIME" => "datetime",
                "ISNULL" or "MAX" or "MIN" => fc.Parameters.Count > 0 ? Hint(fc.Parameters[0], f, tables) : null,
                "SUM" or "AVG" => fc.Parameters.Count > 0 ? SumType(Hint(fc.Parameters[0], f, tables), fc.FunctionName.Value.Equals("AVG", StringComparison.OrdinalIgnoreCase)) : null,
                "COUNT" or "LEN" or "CHARINDEX" or "DATEDIFF" or "DATEPART" or "YEAR" or "MONTH" or "DAY" or "DATALENGTH" => "int",
                "ROW_NUMBER" or "RANK" or "DENSE_RANK" or "COUNT_BIG" => "bigint",
                "NEWID" => "uniqueidentifier",
                "SCOPE_IDENTITY" or "IDENT_CURRENT" => "decimal(38,0)",
                _ => null,
            },
            GlobalVariableExpression g => g.Name.ToUpperInvariant() switch
            {
                "@@IDENTITY" => "decimal(38,0)",
                "@@ROWCOUNT" or "@@TRANCOUNT" or "@@ERROR" or "@@FETCH_STATUS" or "@@SPID" => "int",
                _ => null,
            },
            _ => null,
        };

        /// <summary>The type of a + b, a - b, a * b, a / b when both sides' types are known and numeric
        /// (or datetime plus or minus a number); text and unknown sides are left to the values.</summary>
        static string? ArithmeticType(string? a, string? b, BinaryExpressionType op)
        {
            if (a == null || b == null) return null;
            var ka = Values.KindOf(a, out _, out byte sa);
            var kb = Values.KindOf(b, out _, out byte sb);
            if (ka == SqlKind.NVarChar || kb == SqlKind.NVarChar || ka == SqlKind.VarBinary || kb == SqlKind.VarBinary) return null;
            if (ka == SqlKind.DateTime || kb == SqlKind.DateTime)
                return op is BinaryExpressionType.Add or BinaryExpressionType.Subtract && !(ka == SqlKind.DateTime && kb == SqlKind.DateTime) ? "datetime" : null;
            if (ka == SqlKind.Float || kb == SqlKind.Float) return "float";
            if (ka == SqlKind.Decimal || kb == SqlKind.Decimal)
            {
                int scale = op switch
                {
                    BinaryExpressionType.Multiply => sa + sb,
                    BinaryExpressionType.Divide => Math.Max(6, sa + sb),
                    _ => Math.Max(sa, sb),
                };
                return $"decimal(38,{Math.Min(scale, 38)})";
            }
            return ka == SqlKind.BigInt || kb == SqlKind.BigInt ? "bigint" : "int";
        }

        /// <summary>SUM and AVG: int stays int, bigint bigint, decimal(p,s) becomes decimal(38,s)
        /// (AVG: at least 6 decimals), float float.</summary>
        static string? SumType(string? arg, bool avg)
        {
            if (arg == null) return null;
            var kind = Values.KindOf(arg, out _, out byte scale);
            return kind switch
            {
                SqlKind.Int or SqlKind.Bit => "int",
                SqlKind.BigInt => "bigint",
                SqlKind.Decimal => $"decimal(38,{(avg ? Math.Max((int)scale, 6) : scale)})",
                SqlKind.Float => "float",
                _ => null,
            };
        }

        void SelectInto(SelectStatement s, Frame f)
        {
            var rw = RW(f);
            var sql = rw.Select(s);
            var meta = Run(f, sql, metaOnly: true);
            var real = rw.RealName(s.Into);
            bool temp = s.Into.BaseIdentifier.Value.StartsWith("#");
            var qs = s.QueryExpression as QuerySpecification;
            bool single = qs?.FromClause != null && qs.FromClause.TableReferences.Count == 1 && qs.FromClause.TableReferences[0] is NamedTableReference && qs.GroupByClause == null;
            var names = ExpectedNames(s.QueryExpression);
            var hints = Hints(s.QueryExpression, f);
            var cols = new List<ColDef>();
            for (int i = 0; i < meta.Names.Length; i++)
            {
                var name = names != null && i < names.Length && !string.IsNullOrEmpty(names[i]) ? names[i]! : meta.Names[i];
                var decl = meta.DeclTypes[i];
                var c = new ColDef { Name = name, Type = decl ?? (hints != null && i < hints.Length ? hints[i] : null) ?? "" };
                if (decl == "INTEGER")
                {
                    c.Type = db.IdentityType(meta.Names[i], meta.Tables[i]);
                    c.Identity = single && !cols.Any(x => x.Identity);
                }
                cols.Add(c);
            }
            foreach (var stmt in Catalog.CreateTable(real, cols, new List<string>(), temp)) Run(f, stmt);
            if (temp) f.TempTables.Add(real);
            var r = Run(f, "INSERT INTO " + Catalog.Quote(real) + " " + sql);
            RowCount = r.Changes;
            f.Sink.Done(r.Changes);
        }

        // ---------------- INSERT / UPDATE / DELETE ----------------

        void DataStatement(string sql, Frame f)
        {
            if (fmtOnly) return;
            var r = Run(f, sql);
            RowCount = r.Changes;
            f.Sink.Done(r.Changes);
        }

        /// <summary>SET IDENTITY_INSERT T ON|OFF: on for one table of the connection at a time.</summary>
        void SetIdentityInsert(SetIdentityInsertStatement si, Frame f)
        {
            if (si.Table.DatabaseIdentifier != null) return; // another database's table: not tracked
            var real = RW(f).RealName(si.Table);
            string name = si.Table.BaseIdentifier.Value;
            if (db.Scalar("SELECT col FROM __identity WHERE tbl = @0", real) == null)
            {
                if (db.Scalar("SELECT 1 FROM sqlite_master WHERE type='table' AND name=@0 COLLATE NOCASE UNION ALL SELECT 1 FROM sqlite_temp_master WHERE type='table' AND name=@0 COLLATE NOCASE", real) == null)
                    throw new SqlError(208, $"Invalid object name '{name}'.");
                throw new SqlError(8106, $"Table '{name}' does not have the identity property. Cannot perform SET operation.");
            }
            bool same = string.Equals(identityInsert, real, StringComparison.OrdinalIgnoreCase);
            if (si.IsOn && identityInsert != null && !same)
                throw new SqlError(8107, $"IDENTITY_INSERT is already ON for table '{Catalog.DisplayName(identityInsert)}'. Cannot perform SET operation for table '{name}'.");
            if (si.IsOn) identityInsert = real;
            else if (same) identityInsert = null;
        }

        void ExecInsert(InsertStatement ins, Frame f)
        {
            if (fmtOnly) return;
            var rw = RW(f);
            var spec = ins.InsertSpecification;
            // an identity column takes an explicit value only while IDENTITY_INSERT is ON for its table
            if (spec.Target is NamedTableReference target && target.SchemaObject.DatabaseIdentifier == null && spec.Columns.Count > 0)
            {
                var real = rw.RealName(target.SchemaObject);
                if (!string.Equals(identityInsert, real, StringComparison.OrdinalIgnoreCase)
                    && db.Scalar("SELECT col FROM __identity WHERE tbl = @0", real) is string idCol
                    && spec.Columns.Any(c => c.MultiPartIdentifier != null && string.Equals(c.MultiPartIdentifier.Identifiers[^1].Value, idCol, StringComparison.OrdinalIgnoreCase)))
                    throw new SqlError(544, $"Cannot insert explicit value for identity column in table '{target.SchemaObject.BaseIdentifier.Value}' when IDENTITY_INSERT is set to OFF.");
            }
            Database.Result r;
            if (spec.InsertSource is ExecuteInsertSource eis)
            {
                var cap = new CaptureSink();
                var inner = new Frame(f.Source, cap);
                foreach (var kv in f.Vars) inner.Vars[kv.Key] = kv.Value;
                ExecExecute(eis.Execute, inner);
                int n = cap.Rows.Count == 0 ? 0 : cap.Rows[0].Length;
                var text = rw.Insert(ins, "VALUES (" + string.Join(", ", Enumerable.Range(0, n).Select(i => "@__c" + i)) + ")");
                int changes = 0;
                foreach (var row in cap.Rows)
                    changes += db.Run(text, name => name.StartsWith("@__c") ? row[int.Parse(name.Substring(4))] : Lookup(f, name), false).Changes;
                r = new Database.Result { Changes = changes };
            }
            else r = Run(f, rw.Insert(ins));
            RowCount = r.Changes;
            if (r.Changes > 0 && spec.Target is NamedTableReference or VariableTableReference)
            {
                var real = spec.Target is NamedTableReference nt ? rw.RealName(nt.SchemaObject) : TableVarName(f, ((VariableTableReference)spec.Target).Variable.Name);
                if (db.Scalar("SELECT 1 FROM __identity WHERE tbl = @0", real) != null) LastIdentity = db.LastInsertRowId;
            }
            f.Sink.Done(r.Changes);
        }

        sealed class CaptureSink : IResultSink
        {
            public readonly List<object?[]> Rows = new();
            public void Columns(IReadOnlyList<ColumnInfo> columns) { }
            public void Row(object?[] values) => Rows.Add(values.Select(Values.ToSqlite).ToArray());
            public void Done(long? rowCount) { }
            public void Error(int number, string message, int line) { }
            public void ReturnStatus(int value) { }
            public void OutputParam(Param p) { }
        }

        // ---------------- EXEC ----------------

        void ExecExecute(ExecuteSpecification spec, Frame f)
        {
            if (spec.ExecutableEntity is ExecutableStringList sl)
            {
                var text = string.Concat(sl.Strings.Select(x => Values.ToText(Eval(x, f))));
                var sub = new Frame(text, f.Sink) { IsProc = true, ProcName = f.ProcName };
                try { Nest(() => RunText(text, sub, 0)); }
                finally { EndFrame(sub); }
                return;
            }
            if (spec.ExecutableEntity is not ExecutableProcedureReference pr || pr.ProcedureReference?.ProcedureReference?.Name == null)
                throw new SqlError(40000, "The SQL Server stand-in does not support this form of EXEC.");
            var name = pr.ProcedureReference.ProcedureReference.Name.BaseIdentifier.Value;
            var args = pr.Parameters.Select(p => new Arg
            {
                Name = p.Variable?.Name,
                IsDefault = p.ParameterValue is DefaultLiteral,
                Value = p.ParameterValue is DefaultLiteral ? null : Eval(p.ParameterValue, f),
                Output = p.IsOutput,
            }).ToList();
            int rc;
            switch (name.ToLowerInvariant())
            {
                case "sp_executesql": rc = ExecuteSql(args, f.Sink); break;
                // Extended properties are accepted and dropped, with return status 0, so nothing
                // can read them back. SQL Server stores them on the object they name.
                case "sp_addextendedproperty":
                case "sp_updateextendedproperty":
                case "sp_dropextendedproperty":
                    rc = 0;
                    break;
                case "sp_tablecollations_100":
                case "sp_tablecollations_90":
                    TableCollations(Values.ToText(args.FirstOrDefault()?.Value), f.Sink);
                    rc = 0;
                    break;
                default:
                    ProcDef? def;
                    lock (db.Procs) db.Procs.TryGetValue(name, out def);
                    if (def == null) throw new SqlError(2812, $"Could not find stored procedure '{name}'.");
                    rc = CallProc(def, args, f.Sink);
                    break;
            }
            for (int i = 0; i < args.Count; i++)
                if (args[i].Output && pr.Parameters[i].ParameterValue is VariableReference vr) Assign(f, vr.Name, args[i].OutValue);
            if (spec.Variable != null) Assign(f, spec.Variable.Name, (long)rc);
        }

        void Nest(Action a)
        {
            if (++nesting > 32) { nesting--; throw new SqlError(217, "Maximum stored procedure, function, trigger, or view nesting level exceeded (limit 32)."); }
            int savedRowcount = rowcountLimit;
            try { a(); } finally { nesting--; rowcountLimit = savedRowcount; }
        }

        /// <summary>sp_executesql: the statement, its parameter declaration, then the values (an anonymous procedure).</summary>
        int ExecuteSql(List<Arg> args, IResultSink sink)
        {
            if (args.Count == 0) throw new SqlError(201, "Procedure or function 'sp_executesql' expects parameter '@statement', which was not supplied.");
            var stmt = Values.ToText(args[0].Value);
            var decl = args.Count > 1 && args[1].Name is null or "@params" ? Values.ToText(args[1].Value) : "";
            var text = "CREATE PROCEDURE [sp_executesql] " + decl + " AS\n" + stmt;
            var parsed = new TSql160Parser(true).Parse(new StringReader(text), out var errors) as TSqlScript;
            if (errors.Count > 0) throw new SqlError(102, errors[0].Message, Math.Max(1, errors[0].Line - 1));
            var body = parsed!.Batches[0].Statements[0] as ProcedureStatementBody ?? throw new SqlError(102, "Incorrect syntax in sp_executesql.");
            var def = new ProcDef { Name = "sp_executesql", Source = text, Body = body };
            var rest = args.Skip(decl.Length > 0 || args.Count > 1 ? 2 : 1).ToList();
            int rc = CallProc(def, rest, sink);
            if (args.Count > 1) { args[0].OutValue = args[0].Value; args[1].OutValue = args[1].Value; }
            return rc;
        }

        int CallProc(ProcDef def, List<Arg> args, IResultSink sink)
        {
            var f = new Frame(def.Source, sink) { IsProc = true, ProcName = def.Name == "sp_executesql" ? null : def.Name };
            var ps = def.Body.Parameters;
            var used = new bool[args.Count];
            var binding = new List<(string name, int arg)>();
            for (int k = 0; k < ps.Count; k++)
            {
                var p = ps[k];
                var pname = p.VariableName.Value;
                var type = DeclaredType(p.DataType);
                f.Vars[pname] = new Variable { Type = type };
                int ai = args.FindIndex(a => a.Name != null && a.Name.Equals(pname, StringComparison.OrdinalIgnoreCase));
                if (ai < 0 && k < args.Count && args[k].Name == null) ai = k;
                if (ai >= 0 && !args[ai].IsDefault)
                {
                    used[ai] = true;
                    Assign(f, pname, args[ai].Value);
                    binding.Add((pname, ai));
                }
                else if (p.Value != null)
                {
                    if (ai >= 0) { used[ai] = true; binding.Add((pname, ai)); }
                    Assign(f, pname, Eval(p.Value, f));
                }
                else throw new SqlError(201, $"Procedure or function '{def.Name}' expects parameter '{pname}', which was not supplied.");
            }
            for (int i = 0; i < args.Count; i++)
                if (!used[i] && args[i].Name != null)
                    throw new SqlError(8145, $"{args[i].Name} is not a parameter for procedure {def.Name}.");
                else if (!used[i]) throw new SqlError(8144, $"Procedure or function {def.Name} has too many arguments specified.");
            try
            {
                Nest(() => ExecList(def.Body.StatementList?.Statements, f));
                foreach (var (pname, ai) in binding)
                    if (args[ai].Output) args[ai].OutValue = f.Vars[pname].Value;
            }
            finally { EndFrame(f); }
            return f.Return;
        }

        void TableCollations(string table, IResultSink sink)
        {
            var (real, temp) = Resolve(table);
            var rows = db.Rows($"SELECT cid, name, type FROM pragma_table_info(@0, '{(temp ? "temp" : "main")}')", real);
            sink.Columns(new List<ColumnInfo>
            {
                new() { Name = "colid", Kind = SqlKind.Int }, new() { Name = "name", Kind = SqlKind.NVarChar },
                new() { Name = "tds_collation_100", Kind = SqlKind.VarBinary }, new() { Name = "collation_name", Kind = SqlKind.NVarChar },
            });
            foreach (var r in rows)
            {
                bool text = Catalog.IsText((string?)r[2] ?? "");
                // Every text column reports the same fixed collation bytes and name, and every
                // other column reports null. SQL Server reports each column's own collation.
                sink.Row(new object?[] { (long)r[0]! + 1, r[1], text ? new byte[] { 0x04, 0x08, 0xD0, 0x00, 0x00 } : null, text ? "Chinese_PRC_CI_AS" : null });
            }
            sink.Done(rows.Count);
        }
    }
}
