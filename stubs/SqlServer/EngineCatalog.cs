// A replacement for SQL Server for this project, not a SQL Server: the catalog the library reads
// (sysobjects, syscolumns, object_id, OBJECTPROPERTY) built from SQLite's own catalog, the tables
// as SQLite creates them (T-SQL type names kept as declared types, identity columns as rowid
// aliases), and the result column metadata sent back (ColumnInfo).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace SqlServerStandIn
{
    internal sealed class ColDef
    {
        public string Name = "";
        public string Type = "nvarchar";   // T-SQL type, lower case, e.g. "varchar(50)"
        public bool Identity;
        public bool NotNull;
        public bool PrimaryKey;
        public bool Unique;
        public string? Default;            // SQLite expression text
    }

    internal static class Catalog
    {
        public static string Quote(string name) => "[" + name + "]";

        public static long ObjectId(string name)
        {
            // Object ids here are an FNV-1a hash of the lower-cased name, kept in
            // 1000..1073742823, not numbers SQL Server assigns. The same name gets the same id in
            // every database, and two names can share one id.
            uint h = 2166136261;
            foreach (var ch in name.ToLowerInvariant()) { h ^= ch; h *= 16777619; }
            return (h & 0x3FFFFFFF) + 1000;
        }

        public static string TempName(string name, int connId) => name + "~" + connId;

        /// <summary>A table's name as the client wrote it: per-connection suffixes taken off.</summary>
        public static string DisplayName(string real)
        {
            var n = real.Trim().Trim('[', ']', '"');
            int p = n.IndexOf('~');
            return p > 0 ? n.Substring(0, p) : n;
        }

        /// <summary>The object part of a name such as N'[dbo].[T]' or 'tempdb..#T'.</summary>
        public static string ParseName(string name, out bool tempdb)
        {
            var parts = new List<string>();
            var sb = new StringBuilder();
            bool inBr = false;
            foreach (var ch in name.Trim())
            {
                if (ch == '[' && !inBr) { inBr = true; continue; }
                if (ch == ']' && inBr) { inBr = false; continue; }
                if (ch == '.' && !inBr) { parts.Add(sb.ToString()); sb.Clear(); continue; }
                sb.Append(ch);
            }
            parts.Add(sb.ToString());
            tempdb = parts.Count > 1 && parts[0].Equals("tempdb", StringComparison.OrdinalIgnoreCase);
            return parts[^1].Trim().Trim('"');
        }

        public static int TypeId(string type) => Values.BaseType(type) switch
        {
            "int" => 56, "bigint" or "integer" => 127, "smallint" => 52, "tinyint" => 48, "bit" => 104,
            "decimal" => 106, "numeric" => 108, "money" => 60, "float" => 62, "real" => 59,
            "datetime" => 61, "smalldatetime" => 58, "date" => 40, "char" => 175, "varchar" => 167,
            "nchar" => 239, "nvarchar" => 231, "text" => 35, "ntext" => 99, "uniqueidentifier" => 36,
            "varbinary" => 165, "image" => 34, _ => 231,
        };

        public static int TypeLength(string type)
        {
            var b = Values.BaseType(type);
            var m = Regex.Match(type, @"\((\d+)");
            int n = m.Success ? int.Parse(m.Groups[1].Value) : -1;
            // In this stub decimal and numeric are always 9 bytes, where SQL Server stores 5, 9,
            // 13 or 17 bytes by precision.
            return b switch
            {
                "int" => 4, "bigint" or "integer" => 8, "smallint" => 2, "tinyint" or "bit" => 1,
                "datetime" or "float" or "money" => 8, "smalldatetime" or "real" => 4, "date" => 3,
                "decimal" or "numeric" => 9, "uniqueidentifier" => 16,
                "nchar" or "nvarchar" => n > 0 ? n * 2 : -1,
                _ => n > 0 ? n : -1,
            };
        }

        /// <summary>sysobjects as a SQLite subquery (user tables 'U', procedures 'P', views 'V').</summary>
        public static string SysObjectsSql(bool tempdb)
        {
            // Only tables, views and procedures are listed, all owned by uid 1. SQL Server's
            // sysobjects also lists constraints, triggers and defaults.
            if (tempdb)
                return "SELECT name, tsql_objid(name) AS id, 'U' AS xtype, 'U' AS type, 1 AS uid, 0 AS parent_obj, 0 AS category " +
                       "FROM sqlite_temp_master WHERE type='table'";
            return "SELECT name, tsql_objid(name) AS id, CASE type WHEN 'view' THEN 'V' ELSE 'U' END AS xtype, CASE type WHEN 'view' THEN 'V' ELSE 'U' END AS type, " +
                   "1 AS uid, 0 AS parent_obj, 0 AS category FROM sqlite_master WHERE type IN ('table','view') AND name NOT LIKE 'sqlite%' AND substr(name,1,2) <> '__' " +
                   "UNION ALL SELECT name, tsql_objid(name), 'P', 'P', 1, 0, 0 FROM __procs";
        }

        /// <summary>syscolumns as a SQLite subquery.</summary>
        public static string SysColumnsSql(bool tempdb)
        {
            var master = tempdb ? "sqlite_temp_master" : "sqlite_master";
            var schema = tempdb ? "'temp'" : "'main'";
            return "SELECT p.name AS name, tsql_objid(m.name) AS id, p.cid + 1 AS colid, p.cid + 1 AS colorder, " +
                   "tsql_typeid(p.type) AS xtype, tsql_typeid(p.type) AS xusertype, tsql_typelen(p.type) AS length, " +
                   "CASE WHEN p.\"notnull\" = 1 OR p.pk = 1 AND p.type = 'INTEGER' THEN 0 ELSE 1 END AS isnullable, p.type AS typename " +
                   $"FROM {master} m JOIN pragma_table_info(m.name, {schema}) p WHERE m.type = 'table' AND m.name NOT LIKE 'sqlite%' AND substr(m.name,1,2) <> '__'";
        }

        public static bool IsText(string type) => Values.BaseType(type) is "char" or "varchar" or "nchar" or "nvarchar" or "text" or "ntext" or "sysname" or "uniqueidentifier" or "xml";
        public static bool IsNumber(string type) => Values.BaseType(type) is "int" or "bigint" or "smallint" or "tinyint" or "bit"
            or "decimal" or "numeric" or "money" or "smallmoney" or "float" or "real";

        public static bool IsDate(string type) => Values.BaseType(type) is "datetime" or "smalldatetime" or "date" or "datetime2";

        /// <summary>The SQLite statements that create a table (and keep its identity and datetime columns right).</summary>
        public static List<string> CreateTable(string realName, List<ColDef> cols, List<string> constraints, bool temp)
        {
            var sb = new StringBuilder();
            sb.Append(temp ? "CREATE TEMP TABLE " : "CREATE TABLE ").Append(Quote(realName)).Append(" (");
            var ident = cols.FirstOrDefault(c => c.Identity);
            for (int i = 0; i < cols.Count; i++)
            {
                var c = cols[i];
                if (i > 0) sb.Append(", ");
                sb.Append(Quote(c.Name)).Append(' ');
                // In this stub an identity column of any declared type becomes SQLite's 64-bit
                // rowid alias, with no seed or increment, so an empty table starts at 1 and steps
                // by 1. A declared primary key on other columns then becomes UNIQUE instead, below
                // and at the composite key.
                if (c.Identity) { sb.Append("INTEGER PRIMARY KEY AUTOINCREMENT"); continue; }
                sb.Append(c.Type);
                if (c.PrimaryKey && ident == null && cols.Count(x => x.PrimaryKey) == 1) sb.Append(" PRIMARY KEY");
                else if (c.PrimaryKey || c.Unique) sb.Append(" UNIQUE");
                if (c.NotNull) sb.Append(" NOT NULL");
                if (c.Default != null) sb.Append(" DEFAULT (").Append(c.Default).Append(')');
                if (IsText(c.Type)) sb.Append(" COLLATE TSQLCI");
                else if (IsDate(c.Type)) sb.Append(" COLLATE TSQLDATE");
            }
            var pkCols = cols.Where(c => c.PrimaryKey && !c.Identity).ToList();
            if (pkCols.Count > 1) sb.Append(ident == null ? ", PRIMARY KEY (" : ", UNIQUE (").Append(string.Join(", ", pkCols.Select(c => Quote(c.Name)))).Append(')');
            foreach (var k in constraints) sb.Append(", ").Append(k);
            sb.Append(')');
            var list = new List<string> { sb.ToString() };
            if (ident != null)
                list.Add($"INSERT OR REPLACE INTO __identity(tbl, col, type) VALUES ('{realName.Replace("'", "''")}', '{ident.Name.Replace("'", "''")}', '{Values.BaseType(ident.Type)}')");
            // text put into a datetime or numeric column is converted as SQL Server converts it
            // ('' to 0, '2024-1-2' to a datetime), or the statement fails (245 'abc' to int); a
            // number is cut to the column's type (2.7 in an int is 2, 1.005 in a decimal(18,2) 1.01)
            var dates = cols.Where(c => !c.Identity && IsDate(c.Type)).Select(c => Quote(c.Name)).ToList();
            var numbers = cols.Where(c => !c.Identity && IsNumber(c.Type)).ToList();
            if (dates.Count > 0 || numbers.Count > 0)
            {
                var when = string.Join(" OR ", dates.Select(d => $"(typeof(NEW.{d}) = 'text' AND NEW.{d} IS NOT tsql_dtnorm(NEW.{d}))")
                    .Concat(numbers.Select(c => $"(typeof(NEW.{Quote(c.Name)}) IN ('text', 'real') AND NEW.{Quote(c.Name)} IS NOT tsql_convert('{c.Type.Replace("'", "''")}', NEW.{Quote(c.Name)}))")));
                var set = string.Join(", ", dates.Select(d => $"{d} = tsql_dtnorm({d})")
                    .Concat(numbers.Select(c => $"{Quote(c.Name)} = tsql_convert('{c.Type.Replace("'", "''")}', {Quote(c.Name)})")));
                var tt = temp ? "TEMP " : "";
                foreach (var ev in new[] { "INSERT", "UPDATE" })
                    list.Add($"CREATE {tt}TRIGGER {Quote("__dt_" + ev + "_" + realName)} AFTER {ev} ON {Quote(realName)} FOR EACH ROW WHEN {when} " +
                             $"BEGIN UPDATE {Quote(realName)} SET {set} WHERE rowid = NEW.rowid; END");
            }
            return list;
        }

        /// <summary>The columns of a table (SqlBulkCopy's metadata).</summary>
        public static List<ColumnInfo> Describe(Database db, string realName, bool temp)
        {
            var rows = db.Rows($"SELECT name, type, \"notnull\", pk FROM pragma_table_info(@0, '{(temp ? "temp" : "main")}')", realName);
            if (rows.Count == 0) throw new SqlError(208, $"Invalid object name '{DisplayName(realName)}'.");
            var list = new List<ColumnInfo>();
            foreach (var r in rows)
            {
                var type = (string?)r[1] ?? "";
                bool ident = type == "INTEGER" && Convert.ToInt64(r[3]) == 1;
                if (ident) type = db.Scalar("SELECT type FROM __identity WHERE tbl=@0", realName) as string ?? "bigint";
                var ci = new ColumnInfo { Name = (string)r[0]!, Identity = ident, Nullable = !ident && Convert.ToInt64(r[2]) == 0 };
                ci.Kind = Values.KindOf(type, out ci.Precision, out ci.Scale);
                list.Add(ci);
            }
            return list;
        }

        /// <summary>The metadata of a result set and its rows as the C# values Contract.cs lists.</summary>
        public static (List<ColumnInfo>, List<object?[]>) Shape(Database db, Database.Result r, string?[]? names, string?[]? hints = null)
        {
            var cols = new List<ColumnInfo>();
            int n = r.Names.Length;
            for (int i = 0; i < n; i++)
            {
                var ci = new ColumnInfo { Name = names != null && i < names.Length && names[i] != null ? names[i]! : r.Names[i] };
                var decl = r.DeclTypes[i];
                if (decl == "INTEGER") { ci.Identity = true; ci.Nullable = false; decl = db.IdentityType(r.Names[i], i < r.Tables.Length ? r.Tables[i] : null); }
                if (string.IsNullOrEmpty(decl) && hints != null && i < hints.Length) decl = hints[i];
                SqlKind kind;
                if (!string.IsNullOrEmpty(decl)) kind = Values.KindOf(decl, out ci.Precision, out ci.Scale);
                else kind = FromValues(r.Rows, i);
                // a declared type whose values do not fit (SQLite stores anything anywhere) falls back to the values' own
                if (!r.Rows.All(row => Values.TryToClr(row[i], kind, ci.Scale, out _))) { kind = FromValues(r.Rows, i); ci.Precision = 18; ci.Scale = 0; }
                if (kind == SqlKind.Int && r.Rows.Any(row => row[i] is long l && (l > int.MaxValue || l < int.MinValue))) kind = SqlKind.BigInt;
                ci.Kind = kind;
                cols.Add(ci);
            }
            var rows = new List<object?[]>(r.Rows.Count);
            foreach (var row in r.Rows)
            {
                var o = new object?[n];
                for (int i = 0; i < n; i++)
                    o[i] = Values.TryToClr(row[i], cols[i].Kind, cols[i].Scale, out var v) ? v : Values.ToText(row[i]);
                rows.Add(o);
            }
            return (cols, rows);
        }

        static readonly Regex StoredDate = new(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3}$");

        /// <summary>
        /// Expressions with no declared type get a type guessed from their values, where SQL Server
        /// derives it from the query. For example, text in the stored datetime form alone gives
        /// DateTime, and blobs mixed with numbers give NVarChar. A column of nulls only, or an
        /// empty result, gives NVarChar.
        /// </summary>
        static SqlKind FromValues(List<object?[]> rows, int i)
        {
            bool anyText = false, anyReal = false, anyInt = false, anyBlob = false, big = false;
            foreach (var row in rows)
                switch (row[i])
                {
                    case string: anyText = true; break;
                    case double: anyReal = true; break;
                    case long l: anyInt = true; if (l > int.MaxValue || l < int.MinValue) big = true; break;
                    case byte[]: anyBlob = true; break;
                }
            if (anyText)
                return !anyReal && !anyInt && !anyBlob && rows.All(row => row[i] is not string s || StoredDate.IsMatch(s)) ? SqlKind.DateTime : SqlKind.NVarChar;
            if (anyBlob) return anyInt || anyReal ? SqlKind.NVarChar : SqlKind.VarBinary;
            if (anyReal) return SqlKind.Float;
            if (anyInt) return big ? SqlKind.BigInt : SqlKind.Int;
            return SqlKind.NVarChar;
        }
    }
}
