// A replacement for SQL Server for this project, not a SQL Server: turns the T-SQL of one
// statement (a ScriptDom fragment) into SQLite's SQL. Each fragment is rendered from its source
// text with its children rendered in turn (by their StartOffset/FragmentLength); the fragments
// SQLite lacks (names, TOP, +, CONVERT, built-ins, FOR XML PATH, UPDATE/DELETE ... FROM ...) are
// rebuilt here.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn
{
    /// <summary>
    /// Turns one parsed statement into SQLite text. R is the dispatcher: each node kind SQLite
    /// lacks is rebuilt by a dedicated method, and any other node goes to Default. Default copies
    /// the node's source span and calls R again for each child fragment it finds by reflection.
    /// Data statements (Insert, Update, Delete) build the whole statement themselves. Names of
    /// temporary tables, table variables and other databases are resolved through the connection
    /// and frame passed to the constructor.
    /// </summary>
    internal sealed class Rewriter
    {
        readonly string src;
        readonly EngineConnection conn;
        readonly Frame frame;
        /// <summary>Set while rendering an assignment SELECT: @v = expr renders as expr.</summary>
        public bool Assigning;

        public Rewriter(string src, EngineConnection conn, Frame frame) { this.src = src; this.conn = conn; this.frame = frame; }

        public string Text(TSqlFragment f) => f.StartOffset < 0 ? "" : src.Substring(f.StartOffset, f.FragmentLength);

        // ---------------- generic rendering ----------------

        static readonly ConcurrentDictionary<Type, PropertyInfo[]> propCache = new();

        static PropertyInfo[] Props(Type t) => propCache.GetOrAdd(t, ty => ty.GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.GetIndexParameters().Length == 0 && p.Name != "ScriptTokenStream" &&
                        (typeof(TSqlFragment).IsAssignableFrom(p.PropertyType) ||
                         (p.PropertyType.IsGenericType && p.PropertyType.GetGenericArguments().Length == 1 &&
                          typeof(TSqlFragment).IsAssignableFrom(p.PropertyType.GetGenericArguments()[0]))))
            .ToArray());

        /// <summary>The fragment's text with each child replaced by its rendering.</summary>
        string Default(TSqlFragment f)
        {
            if (f.StartOffset < 0) return "";
            int s = f.StartOffset, e = s + f.FragmentLength;
            var kids = new List<(int start, int end, TSqlFragment frag, string prop)>();
            foreach (var p in Props(f.GetType()))
            {
                var v = p.GetValue(f);
                if (v is TSqlFragment c) Add(c, p.Name);
                else if (v is IEnumerable en) foreach (var x in en) if (x is TSqlFragment cc) Add(cc, p.Name);
            }
            void Add(TSqlFragment c, string prop)
            {
                if (c.StartOffset < s || c.FragmentLength <= 0 || c.StartOffset + c.FragmentLength > e) return;
                int start = c.StartOffset;
                if (c is ExistsPredicate) start = Math.Max(s, KeywordBefore(c, TSqlTokenType.Exists));
                kids.Add((start, c.StartOffset + c.FragmentLength, c, prop));
            }
            kids.Sort((a, b) => a.start != b.start ? a.start.CompareTo(b.start) : b.end.CompareTo(a.end));
            var sb = new StringBuilder();
            int pos = s;
            foreach (var k in kids)
            {
                if (k.start < pos) continue;
                sb.Append(src, pos, k.start - pos);
                // Every COLLATE clause becomes TSQLCI whatever collation it names. SQL Server uses
                // the named collation, which may be case-sensitive.
                sb.Append(k.prop == "Collation" ? "TSQLCI" : R(k.frag));
                pos = k.end;
            }
            sb.Append(src, pos, e - pos);
            return sb.ToString();
        }

        /// <summary>The offset of a keyword that ScriptDom leaves out of a fragment (EXISTS before its subquery).</summary>
        static int KeywordBefore(TSqlFragment f, TSqlTokenType type)
        {
            var toks = f.ScriptTokenStream;
            for (int i = f.FirstTokenIndex - 1; toks != null && i >= 0; i--)
            {
                var t = toks[i];
                if (t.TokenType == type) return t.Offset;
                if (t.TokenType != TSqlTokenType.WhiteSpace && t.TokenType != TSqlTokenType.SingleLineComment && t.TokenType != TSqlTokenType.MultilineComment) break;
            }
            return f.StartOffset;
        }

        public string R(TSqlFragment? f)
        {
            switch (f)
            {
                case null: return "";
                case Identifier id: return Catalog.Quote(id.Value);
                case SchemaObjectName son: return TableName(son);
                case MultiPartIdentifier mpi: return Catalog.Quote(MapQualifier(mpi.Identifiers[^1].Value));
                case ColumnReferenceExpression cr: return Column(cr);
                case VariableReference v: return v.Name;
                case GlobalVariableExpression g: return Global(g.Name);
                case StringLiteral sl: return Lit(sl.Value);
                case BinaryLiteral bl: return "X'" + bl.Value.Substring(2) + "'";
                case MoneyLiteral ml: return ml.Value.TrimStart('$');
                // DEFAULT renders as NULL here, whereas SQL Server stores the column's declared
                // default.
                case DefaultLiteral: return "NULL";
                case BinaryExpression be when be.BinaryExpressionType == BinaryExpressionType.Add:
                    return "tsql_add(" + R(be.FirstExpression) + ", " + R(be.SecondExpression) + ")";
                case BinaryExpression bd when bd.BinaryExpressionType is BinaryExpressionType.Divide or BinaryExpressionType.Modulo:
                    return (bd.BinaryExpressionType == BinaryExpressionType.Divide ? "tsql_div(" : "tsql_mod(") + R(bd.FirstExpression) + ", " + R(bd.SecondExpression) + ")";
                case FunctionCall fc: return Function(fc);
                case LeftFunctionCall lf: return "tsql_left(" + string.Join(", ", lf.Parameters.Select(R)) + ")";
                case RightFunctionCall rf: return "tsql_right(" + string.Join(", ", rf.Parameters.Select(R)) + ")";
                case CastCall cc: return "tsql_convert(" + Lit(TypeName(cc.DataType)) + ", " + R(cc.Parameter) + ")";
                case TryCastCall tc: return "tsql_convert(" + Lit(TypeName(tc.DataType)) + ", " + R(tc.Parameter) + ")";
                case ConvertCall cv: return "tsql_convert(" + Lit(TypeName(cv.DataType)) + ", " + R(cv.Parameter) + (cv.Style != null ? ", " + R(cv.Style) : "") + ")";
                case TryConvertCall tv: return "tsql_convert(" + Lit(TypeName(tv.DataType)) + ", " + R(tv.Parameter) + (tv.Style != null ? ", " + R(tv.Style) : "") + ")";
                case IIfCall iif: return "(CASE WHEN " + R(iif.Predicate) + " THEN " + R(iif.ThenExpression) + " ELSE " + R(iif.ElseExpression) + " END)";
                // Every parameterless call other than CURRENT_TIMESTAMP (USER, SESSION_USER,
                // SYSTEM_USER) gives the fixed 'dbo'. SQL Server returns the actual user or login
                // name.
                case ParameterlessCall pc: return pc.ParameterlessCallType == ParameterlessCallType.CurrentTimestamp ? "tsql_getdate()" : "'dbo'";
                case NamedTableReference nt: return TableRef(nt);
                case VariableTableReference vt: return Catalog.Quote(conn.TableVarName(frame, vt.Variable.Name)) + (vt.Alias != null ? " AS " + R(vt.Alias) : "");
                case QuerySpecification qs: return Query(qs);
                case QueryParenthesisExpression qp: return "SELECT * FROM (" + R(qp.QueryExpression) + ")";
                case BinaryQueryExpression bq: return Binary(bq);
                case SelectScalarExpression se:
                    return R(se.Expression) + (se.ColumnName != null ? " AS " + Catalog.Quote(se.ColumnName.Value ?? se.ColumnName.Identifier?.Value ?? "") : "");
                case SelectSetVariable sv when Assigning: return R(sv.Expression);
                case SelectSetVariable: throw new SqlError(141, "A SELECT statement that assigns a value to a variable must not be combined with data-retrieval operations.");
                case SelectStarExpression ss: return (ss.Qualifier != null ? R(ss.Qualifier) + "." : "") + "*";
                case WithCtesAndXmlNamespaces w: return "WITH RECURSIVE " + string.Join(", ", w.CommonTableExpressions.Select(R));
                case TopRowFilter: return "";
                case ExistsPredicate ep: return "EXISTS " + R(ep.Subquery);
                // strings compare case-insensitively (Chinese_PRC_CI_AS): a column brings its own
                // TSQLCI collation; between two expressions the collation is given here
                case BooleanComparisonExpression bc when !IsColumn(bc.FirstExpression) && !IsColumn(bc.SecondExpression):
                    return "(" + R(bc.FirstExpression) + ") COLLATE TSQLCI " + CompareOp(bc.ComparisonType) + " " + R(bc.SecondExpression);
                case InPredicate ip when !IsColumn(ip.Expression):
                    return "(" + R(ip.Expression) + ") COLLATE TSQLCI" + (ip.NotDefined ? " NOT IN " : " IN ") +
                           (ip.Subquery != null ? R(ip.Subquery) : "(" + string.Join(", ", ip.Values.Select(R)) + ")");
                default: return Default(f);
            }
        }

        static bool IsColumn(ScalarExpression e) => e is ColumnReferenceExpression || e is ParenthesisExpression p && IsColumn(p.Expression);

        static string CompareOp(BooleanComparisonType t) => t switch
        {
            BooleanComparisonType.Equals => "=",
            BooleanComparisonType.GreaterThan => ">",
            BooleanComparisonType.LessThan => "<",
            BooleanComparisonType.GreaterThanOrEqualTo or BooleanComparisonType.NotLessThan => ">=",
            BooleanComparisonType.LessThanOrEqualTo or BooleanComparisonType.NotGreaterThan => "<=",
            _ => "<>",
        };

        static string Lit(string s) => "'" + s.Replace("'", "''") + "'";

        public static string TypeName(DataTypeReference dt)
        {
            var name = dt.Name.BaseIdentifier.Value.ToLowerInvariant();
            if (dt is ParameterizedDataTypeReference p && p.Parameters.Count > 0)
            {
                if (p.Parameters.Any(x => x is MaxLiteral)) return name;
                name += "(" + string.Join(",", p.Parameters.Select(x => x.Value)) + ")";
            }
            return name;
        }

        string MapQualifier(string name) => name.StartsWith("#") && !name.StartsWith("##") ? conn.TempName(name) : name;

        public string TableName(SchemaObjectName son)
        {
            var dbName = son.DatabaseIdentifier?.Value;
            if (!string.IsNullOrEmpty(dbName) && !dbName.Equals("tempdb", StringComparison.OrdinalIgnoreCase) &&
                !dbName.Equals(conn.Database, StringComparison.OrdinalIgnoreCase))
                return Catalog.Quote(conn.Attach(dbName)) + "." + Catalog.Quote(son.BaseIdentifier.Value);
            return Catalog.Quote(RealName(son));
        }

        public string RealName(SchemaObjectName son)
        {
            var b = son.BaseIdentifier.Value;
            return b.StartsWith("#") && !b.StartsWith("##") ? conn.TempName(b) : b;
        }

        string Column(ColumnReferenceExpression cr)
        {
            var ids = cr.MultiPartIdentifier?.Identifiers;
            if (cr.ColumnType == ColumnType.Wildcard)
                return ids != null && ids.Count > 0 ? Catalog.Quote(MapQualifier(ids[^1].Value)) + ".*" : "*";
            if (ids == null || ids.Count == 0) return Default(cr);
            if (ids.Count == 1) return Catalog.Quote(ids[0].Value);
            return Catalog.Quote(MapQualifier(ids[^2].Value)) + "." + Catalog.Quote(ids[^1].Value);
        }

        string Global(string name) => name.ToUpperInvariant() switch
        {
            "@@ROWCOUNT" => conn.RowCount.ToString(),
            "@@TRANCOUNT" => conn.TranCount.ToString(),
            "@@IDENTITY" => conn.LastIdentity?.ToString() ?? "NULL",
            "@@ERROR" => conn.LastError.ToString(),
            "@@SPID" => conn.Id.ToString(),
            "@@SERVERNAME" or "@@SERVICENAME" => "'SQLSTANDIN'",
            "@@VERSION" => "'SQL Server stand-in over SQLite'",
            "@@LANGUAGE" => "'us_english'",
            "@@FETCH_STATUS" => "-1",
            _ => "NULL",
        };

        // ---------------- functions ----------------

        string Function(FunctionCall fc)
        {
            var name = fc.FunctionName.Value.ToUpperInvariant();
            var ps = fc.Parameters;
            string Args(int from = 0) => string.Join(", ", ps.Skip(from).Select(R));
            string Unit() => Lit(Values.DateUnit(Text(ps[0])));
            // (SELECT ... FOR XML PATH(''), TYPE).value('.', type): the text of the XML
            if (fc.CallTarget is ExpressionCallTarget xt && name == "VALUE") return R(xt.Expression);
            if (fc.CallTarget != null)
                throw new SqlError(4121, $"Cannot find either column \"{Text(fc.CallTarget)}\" or the user-defined function or aggregate \"{Text(fc)}\", or the name is ambiguous.");
            // DATENAME is rendered as the same call as DATEPART, although SQL Server returns a
            // character string for it, such as a month name. SCOPE_IDENTITY and IDENT_CURRENT both
            // give the connection's last identity and ignore any table argument. SQL Server's
            // IDENT_CURRENT reports the named table. XACT_STATE gives only 1 or 0, never SQL
            // Server's -1 for an uncommittable transaction. The user functions give 'dbo', and
            // HOST_NAME and APP_NAME give an empty string.
            string call = name switch
            {
                "ISNULL" => "ifnull(" + Args() + ")",
                "LEN" => "tsql_len(" + Args() + ")",
                "DATALENGTH" => "tsql_datalength(" + Args() + ")",
                "SUBSTRING" => "tsql_substring(" + Args() + ")",
                "CHARINDEX" => "tsql_charindex(" + Args() + ")",
                "STUFF" => "tsql_stuff(" + Args() + ")",
                "REPLACE" => "tsql_replace(" + Args() + ")",
                "REPLICATE" => "tsql_replicate(" + Args() + ")",
                "SPACE" => "tsql_replicate(' ', " + Args() + ")",
                "REVERSE" => "tsql_reverse(" + Args() + ")",
                "STR" => "tsql_str(" + Args() + ")",
                "UPPER" => "tsql_upper(" + Args() + ")",
                "LOWER" => "tsql_lower(" + Args() + ")",
                "LTRIM" => "tsql_ltrim(" + Args() + ")",
                "RTRIM" => "tsql_rtrim(" + Args() + ")",
                "ISNUMERIC" => "tsql_isnumeric(" + Args() + ")",
                "CONCAT" => "tsql_concat(" + Args() + ")",
                "NEWID" => "tsql_newid()",
                "GETDATE" or "SYSDATETIME" or "CURRENT_TIMESTAMP" => "tsql_getdate()",
                "GETUTCDATE" or "SYSUTCDATETIME" => "tsql_getutcdate()",
                "DATEADD" => "tsql_dateadd(" + Unit() + ", " + Args(1) + ")",
                "DATEDIFF" => "tsql_datediff(" + Unit() + ", " + Args(1) + ")",
                "DATEPART" or "DATENAME" => "tsql_datepart(" + Unit() + ", " + Args(1) + ")",
                "YEAR" or "MONTH" or "DAY" => "tsql_datepart('" + name.ToLowerInvariant() + "', " + Args() + ")",
                "ROUND" => "tsql_round(" + Args() + ")",
                "CEILING" => "tsql_ceiling(" + Args() + ")",
                "FLOOR" => "tsql_floor(" + Args() + ")",
                "POWER" => "tsql_power(" + Args() + ")",
                "ASCII" or "UNICODE" => "unicode(" + Args() + ")",
                "NCHAR" => "char(" + Args() + ")",
                "COUNT_BIG" => "count(" + (fc.UniqueRowFilter == UniqueRowFilter.Distinct ? "DISTINCT " : "") + Args() + ")",
                "SCOPE_IDENTITY" or "IDENT_CURRENT" => conn.LastIdentity?.ToString() ?? "NULL",
                "OBJECT_ID" => "tsql_object_id(" + R(ps[0]) + ", " + conn.Id + ")",
                "OBJECTPROPERTY" => "tsql_objectproperty(" + Args() + ")",
                "ERROR_MESSAGE" => conn.CurrentError != null ? Lit(conn.CurrentError.Message) : "NULL",
                "ERROR_NUMBER" => conn.CurrentError?.Number.ToString() ?? "NULL",
                "ERROR_SEVERITY" => conn.CurrentError?.Severity.ToString() ?? "NULL",
                "ERROR_STATE" => conn.CurrentError?.State.ToString() ?? "NULL",
                "ERROR_LINE" => conn.CurrentError?.Line.ToString() ?? "NULL",
                "ERROR_PROCEDURE" => conn.CurrentError?.Procedure != null ? Lit(conn.CurrentError.Procedure) : "NULL",
                "DB_NAME" => Lit(conn.Database),
                "XACT_STATE" => conn.TranCount > 0 ? "1" : "0",
                "USER_NAME" or "SUSER_NAME" or "SUSER_SNAME" or "SYSTEM_USER" => "'dbo'",
                "HOST_NAME" or "APP_NAME" => "''",
                _ => fc.FunctionName.Value + "(" + (fc.UniqueRowFilter == UniqueRowFilter.Distinct ? "DISTINCT " : "") + Args() + ")",
            };
            return fc.OverClause != null ? call + " " + R(fc.OverClause) : call;
        }

        // ---------------- tables ----------------

        string TableRef(NamedTableReference nt)
        {
            var son = nt.SchemaObject;
            var b = son.BaseIdentifier.Value.ToLowerInvariant();
            var schema = son.SchemaIdentifier?.Value.ToLowerInvariant();
            bool tempdb = son.DatabaseIdentifier?.Value.Equals("tempdb", StringComparison.OrdinalIgnoreCase) == true;
            string? sub = null;
            if (b == "sysobjects" || schema == "sys" && (b == "objects" || b == "tables" || b == "procedures"))
                sub = Catalog.SysObjectsSql(tempdb);
            else if (b == "syscolumns" || schema == "sys" && b == "columns")
                sub = Catalog.SysColumnsSql(tempdb);
            if (sub != null)
            {
                if (schema == "sys")
                    sub = b == "columns" ? "SELECT name, id AS object_id, colid AS column_id, xtype AS system_type_id, isnullable AS is_nullable FROM (" + sub + ")"
                        : "SELECT name, id AS object_id, xtype AS type, 1 AS schema_id, 0 AS parent_object_id FROM (" + sub + ")" +
                          (b == "tables" ? " WHERE type = 'U'" : b == "procedures" ? " WHERE type = 'P'" : "");
                return "(" + sub + ") AS " + (nt.Alias != null ? R(nt.Alias) : Catalog.Quote(son.BaseIdentifier.Value));
            }
            return TableName(son) + (nt.Alias != null ? " AS " + R(nt.Alias) : "");
        }

        /// <summary>The real table (and its alias or name) that a DML target names, looked up in the FROM clause.</summary>
        TableReference? FindInFrom(IEnumerable<TableReference> refs, string name)
        {
            foreach (var t in refs)
            {
                switch (t)
                {
                    case NamedTableReference n:
                        if (n.Alias != null ? n.Alias.Value.Equals(name, StringComparison.OrdinalIgnoreCase)
                                            : n.SchemaObject.BaseIdentifier.Value.Equals(name, StringComparison.OrdinalIgnoreCase)) return n;
                        break;
                    case VariableTableReference v:
                        if (v.Alias != null ? v.Alias.Value.Equals(name, StringComparison.OrdinalIgnoreCase)
                                            : v.Variable.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) return v;
                        break;
                    case JoinTableReference j:
                        var r = FindInFrom(new[] { j.FirstTableReference, j.SecondTableReference }, name);
                        if (r != null) return r;
                        break;
                    case JoinParenthesisTableReference jp:
                        var r2 = FindInFrom(new[] { jp.Join }, name);
                        if (r2 != null) return r2;
                        break;
                }
            }
            return null;
        }

        string TargetName(TableReference t) => t switch
        {
            NamedTableReference n => TableName(n.SchemaObject),
            VariableTableReference v => Catalog.Quote(conn.TableVarName(frame, v.Variable.Name)),
            _ => throw new SqlError(102, "Unsupported DML target: " + Text(t)),
        };

        static string TargetKey(TableReference t) => t switch
        {
            NamedTableReference n => n.SchemaObject.BaseIdentifier.Value,
            VariableTableReference v => v.Variable.Name,
            _ => "",
        };

        string Qualifier(TableReference t) => t switch
        {
            NamedTableReference { Alias: not null } n => R(n.Alias),
            VariableTableReference { Alias: not null } v => R(v.Alias),
            _ => TargetName(t),
        };

        // ---------------- queries ----------------

        string Query(QuerySpecification qs)
        {
            var sb = new StringBuilder("SELECT ");
            if (qs.UniqueRowFilter == UniqueRowFilter.Distinct) sb.Append("DISTINCT ");
            bool forXml = qs.ForClause is XmlForClause;
            if (forXml)
            {
                // FOR XML PATH(''): the rows' text run together (string aggregation)
                var first = qs.SelectElements[0] as SelectScalarExpression;
                // Only the first select element is kept. SQL Server's FOR XML PATH('') emits every
                // column, wrapping named ones in elements.
                sb.Append(first != null ? R(first.Expression) : R(qs.SelectElements[0])).Append(" AS [__xml]");
            }
            else sb.Append(string.Join(", ", qs.SelectElements.Select(R)));
            if (qs.FromClause != null) sb.Append(' ').Append(R(qs.FromClause));
            if (qs.WhereClause != null) sb.Append(' ').Append(R(qs.WhereClause));
            if (qs.GroupByClause != null) sb.Append(' ').Append(R(qs.GroupByClause));
            if (qs.HavingClause != null) sb.Append(' ').Append(R(qs.HavingClause));
            if (qs.OrderByClause != null) sb.Append(' ').Append(R(qs.OrderByClause));
            sb.Append(Limit(qs.TopRowFilter, qs.OffsetClause));
            // Without TYPE the text comes back as XML, with &, < and > escaped; TYPE keeps it as it is
            // for .value('.', ...).
            if (forXml && ((XmlForClause)qs.ForClause).Options.Any(o => o.OptionKind == XmlForClauseOptions.Type))
                return "SELECT group_concat([__xml], '') FROM (" + sb + ")";
            if (forXml) return "SELECT replace(replace(replace(group_concat([__xml], ''), '&', '&amp;'), '<', '&lt;'), '>', '&gt;') FROM (" + sb + ")";
            return sb.ToString();
        }

        string Limit(TopRowFilter? top, OffsetClause? off)
        {
            if (off != null)
                return " LIMIT " + (off.FetchExpression != null ? R(off.FetchExpression) : "-1") + " OFFSET " + R(off.OffsetExpression);
            if (top != null)
            {
                // TOP ... PERCENT adds no limit, so every row comes back. SQL Server returns only
                // that percentage of the rows.
                if (top.Percent) return "";
                return " LIMIT " + R(top.Expression);
            }
            return "";
        }

        string Binary(BinaryQueryExpression bq)
        {
            string op = bq.BinaryQueryExpressionType switch
            {
                BinaryQueryExpressionType.Union => bq.All ? " UNION ALL " : " UNION ",
                BinaryQueryExpressionType.Except => " EXCEPT ",
                _ => " INTERSECT ",
            };
            string Part(QueryExpression q) => q is QuerySpecification s && (s.OrderByClause != null || s.TopRowFilter != null)
                ? "SELECT * FROM (" + R(q) + ")" : R(q);
            var text = Part(bq.FirstQueryExpression) + op + Part(bq.SecondQueryExpression);
            if (bq.OrderByClause != null) text += " " + R(bq.OrderByClause);
            return text + Limit(null, bq.OffsetClause);
        }

        public string Select(SelectStatement s) =>
            (s.WithCtesAndXmlNamespaces != null ? R(s.WithCtesAndXmlNamespaces) + " " : "") + R(s.QueryExpression);

        // ---------------- data statements ----------------

        public string Insert(InsertStatement s, string? sourceOverride = null)
        {
            var spec = s.InsertSpecification;
            var sb = new StringBuilder();
            if (s.WithCtesAndXmlNamespaces != null) sb.Append(R(s.WithCtesAndXmlNamespaces)).Append(' ');
            sb.Append("INSERT INTO ").Append(TargetName(spec.Target));
            if (spec.Columns.Count > 0)
                sb.Append(" (").Append(string.Join(", ", spec.Columns.Select(c => Catalog.Quote(c.MultiPartIdentifier.Identifiers[^1].Value)))).Append(')');
            sb.Append(' ');
            if (sourceOverride != null) sb.Append(sourceOverride);
            else switch (spec.InsertSource)
            {
                case ValuesInsertSource v when v.IsDefaultValues: sb.Append("DEFAULT VALUES"); break;
                case ValuesInsertSource v:
                    sb.Append("VALUES ").Append(string.Join(", ", v.RowValues.Select(r => "(" + string.Join(", ", r.ColumnValues.Select(R)) + ")")));
                    break;
                case SelectInsertSource sel: sb.Append(R(sel.Select)); break;
                default: throw new SqlError(102, "Unsupported INSERT source.");
            }
            return sb.ToString();
        }

        public string Update(UpdateStatement s)
        {
            var spec = s.UpdateSpecification;
            var with = s.WithCtesAndXmlNamespaces != null ? R(s.WithCtesAndXmlNamespaces) + " " : "";
            var found = spec.FromClause != null ? FindInFrom(spec.FromClause.TableReferences, TargetKey(spec.Target)) : null;
            // Only +=, -=, *= and /= are computed from the column. Any other compound assignment,
            // such as %=, falls to the default arm and stores just the right-hand value. SQL
            // Server combines it with the column's current value.
            string Value(AssignmentSetClause a, string? qual)
            {
                var v = R(a.NewValue);
                var col = (qual != null ? qual + "." : "") + Catalog.Quote(a.Column.MultiPartIdentifier.Identifiers[^1].Value);
                return a.AssignmentKind switch
                {
                    AssignmentKind.AddEquals => "tsql_add(" + col + ", " + v + ")",
                    AssignmentKind.SubtractEquals => "(" + col + " - " + v + ")",
                    AssignmentKind.MultiplyEquals => "(" + col + " * " + v + ")",
                    AssignmentKind.DivideEquals => "(" + col + " / " + v + ")",
                    _ => v,
                };
            }
            var sets = spec.SetClauses.Select(c => c as AssignmentSetClause ?? throw new SqlError(102, "Unsupported SET clause.")).ToList();
            if (sets.Any(c => c.Column == null)) throw new SqlError(102, "Unsupported SET @variable = column in UPDATE.");
            if (found != null)
            {
                // UPDATE a SET ... FROM T a JOIN ...: the values computed over the FROM clause, matched back by rowid
                var real = TargetName(found);
                var qual = Qualifier(found);
                var sb = new StringBuilder(with);
                sb.Append("UPDATE ").Append(real).Append(" SET ");
                sb.Append(string.Join(", ", sets.Select((c, i) => Catalog.Quote(c.Column.MultiPartIdentifier.Identifiers[^1].Value) + " = [__u].[__v" + i + "]")));
                sb.Append(" FROM (SELECT ").Append(qual).Append(".rowid AS [__rid]");
                for (int i = 0; i < sets.Count; i++) sb.Append(", ").Append(Value(sets[i], qual)).Append(" AS [__v").Append(i).Append(']');
                sb.Append(' ').Append(R(spec.FromClause));
                if (spec.WhereClause != null) sb.Append(' ').Append(R(spec.WhereClause));
                sb.Append(") AS [__u] WHERE ").Append(real).Append(".rowid = [__u].[__rid]");
                return sb.ToString();
            }
            var t = TargetName(spec.Target);
            var text = with + "UPDATE " + t + " SET " + string.Join(", ", sets.Select(c => Catalog.Quote(c.Column.MultiPartIdentifier.Identifiers[^1].Value) + " = " + Value(c, null)));
            if (spec.FromClause != null) text += " " + R(spec.FromClause);
            if (spec.WhereClause != null) text += " " + R(spec.WhereClause);
            if (spec.TopRowFilter != null) text = with + "UPDATE " + t + " SET " + string.Join(", ", sets.Select(c => Catalog.Quote(c.Column.MultiPartIdentifier.Identifiers[^1].Value) + " = " + Value(c, null)))
                + " WHERE rowid IN (SELECT rowid FROM " + t + (spec.WhereClause != null ? " " + R(spec.WhereClause) : "") + Limit(spec.TopRowFilter, null) + ")";
            return text;
        }

        public string Delete(DeleteStatement s)
        {
            var spec = s.DeleteSpecification;
            var with = s.WithCtesAndXmlNamespaces != null ? R(s.WithCtesAndXmlNamespaces) + " " : "";
            var where = spec.WhereClause != null ? " " + R(spec.WhereClause) : "";
            if (spec.FromClause == null)
            {
                var t = TargetName(spec.Target);
                if (spec.TopRowFilter != null) return with + "DELETE FROM " + t + " WHERE rowid IN (SELECT rowid FROM " + t + where + Limit(spec.TopRowFilter, null) + ")";
                return with + "DELETE FROM " + t + where;
            }
            var found = FindInFrom(spec.FromClause.TableReferences, TargetKey(spec.Target));
            if (found != null)
                return with + "DELETE FROM " + TargetName(found) + " WHERE rowid IN (SELECT " + Qualifier(found) + ".rowid " + R(spec.FromClause) + where + ")";
            return with + "DELETE FROM " + TargetName(spec.Target) + " WHERE EXISTS (SELECT 1 " + R(spec.FromClause) + where + ")";
        }

        /// <summary>A predicate as a 0/1 query.</summary>
        public string Predicate(BooleanExpression b) => "SELECT CASE WHEN " + R(b) + " THEN 1 ELSE 0 END";

        public string Scalar(ScalarExpression e) => "SELECT " + R(e);
    }
}
