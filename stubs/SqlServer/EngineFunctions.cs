// A replacement for SQL Server for this project, not a SQL Server: the T-SQL built-in functions
// that the library and its sql/ scripts use, as SQLite functions, and the value conversions
// between T-SQL types and SQLite's storage (datetimes as 'yyyy-MM-dd HH:mm:ss.fff' text, bits
// as 0/1, decimals as REAL).
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    internal static class Values
    {
        public const string DateFormat = "yyyy-MM-dd HH:mm:ss.fff";
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        static readonly string[] DateFormats =
        {
            "yyyy-MM-dd HH:mm:ss.fff", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm", "yyyy-MM-dd",
            "yyyy-MM-dd HH:mm:ss.FFFFFFF", "yyyy-MM-ddTHH:mm:ss.FFFFFFF", "yyyy-MM-ddTHH:mm:ss",
            "yyyy-M-d H:m:s.FFFFFFF", "yyyy-M-d H:m:s", "yyyy-M-d H:m", "yyyy-M-d", "yyyyMMdd", "yyyyMMdd HH:mm:ss",
            "yyyy/M/d H:m:s.FFFFFFF", "yyyy/M/d H:m:s", "yyyy/M/d H:m", "yyyy/M/d", "yyyy.M.d", "M/d/yyyy", "M/d/yyyy H:m:s",
        };

        /// <summary>
        /// Datetimes are written to the exact millisecond here, while SQL Server's datetime rounds
        /// to steps of .000, .003 and .007 seconds, so GETDATE() and CAST results can differ in the
        /// last digit.
        /// </summary>
        public static string FormatDate(DateTime d) => d.ToString(DateFormat, Inv);

        public static bool TryParseDate(object? v, out DateTime d)
        {
            d = default;
            if (v is DateTime dt) { d = dt; return true; }
            if (v is not string s) return false;
            s = s.Trim();
            if (s.Length < 8) return false;
            if (DateTime.TryParseExact(s, DateFormats, Inv, DateTimeStyles.AllowWhiteSpaces, out d)) return true;
            if ((s.IndexOf('-') > 0 || s.IndexOf('/') > 0 || s.IndexOf(':') > 0) && !char.IsLetter(s[0])
                && DateTime.TryParse(s, Inv, DateTimeStyles.AllowWhiteSpaces, out d)) return true;
            return false;
        }

        /// <summary>A value as SQLite stores it: null, long, double, string or byte[].</summary>
        public static object? ToSqlite(object? v) => v switch
        {
            null or DBNull => null,
            bool b => b ? 1L : 0L,
            long or double or string or byte[] => v,
            int i => (long)i,
            short s => (long)s,
            byte b => (long)b,
            decimal m => (double)m,
            float f => (double)f,
            DateTime d => FormatDate(d),
            Guid g => g.ToString().ToUpperInvariant(),
            char c => c.ToString(),
            _ => Convert.ToString(v, Inv),
        };

        public static bool IsNumber(object? v) => v is long || v is double;

        public static bool TryNumber(object? v, out double d, out bool isInt)
        {
            d = 0; isInt = false;
            switch (v)
            {
                case long l: d = l; isInt = true; return true;
                case double x: d = x; return true;
                case string s:
                    s = s.Trim();
                    if (long.TryParse(s, NumberStyles.AllowLeadingSign, Inv, out var li)) { d = li; isInt = true; return true; }
                    return s.Length > 0 && double.TryParse(s, NumberStyles.Float, Inv, out d);
            }
            return false;
        }

        public static string ToText(object? v) => v switch
        {
            null => "",
            string s => s,
            double d => d.ToString("0.############", Inv),
            byte[] b => Encoding.UTF8.GetString(b),
            _ => Convert.ToString(v, Inv) ?? "",
        };

        /// <summary>The T-SQL type name of a declaration, lower case, e.g. "varchar(50)", "decimal(18,2)", "int".</summary>
        public static string BaseType(string type)
        {
            var t = type.Trim().ToLowerInvariant();
            int p = t.IndexOf('(');
            return (p < 0 ? t : t.Substring(0, p)).Trim();
        }

        static int[] TypeArgs(string type)
        {
            int p = type.IndexOf('('), q = type.LastIndexOf(')');
            if (p < 0 || q < p) return Array.Empty<int>();
            return type.Substring(p + 1, q - p - 1).Split(',').Select(x => int.TryParse(x.Trim(), out var n) ? n : -1).ToArray();
        }

        public static SqlKind KindOf(string? declType, out byte precision, out byte scale)
        {
            precision = 18; scale = 0;
            if (string.IsNullOrEmpty(declType)) return SqlKind.NVarChar;
            var b = BaseType(declType);
            switch (b)
            {
                case "int": case "smallint": case "tinyint": return SqlKind.Int;
                case "bigint": case "integer": return SqlKind.BigInt;
                case "bit": return SqlKind.Bit;
                case "float": case "real": case "double": return SqlKind.Float;
                case "datetime": case "date": case "smalldatetime": case "datetime2": case "time": return SqlKind.DateTime;
                case "varbinary": case "binary": case "image": case "timestamp": case "rowversion": case "blob": return SqlKind.VarBinary;
                case "money": precision = 19; scale = 4; return SqlKind.Decimal;
                case "smallmoney": precision = 10; scale = 4; return SqlKind.Decimal;
                case "decimal": case "numeric":
                    var a = TypeArgs(declType);
                    if (a.Length > 0 && a[0] > 0) precision = (byte)Math.Min(38, a[0]);
                    if (a.Length > 1 && a[1] >= 0) scale = (byte)Math.Min(precision, a[1]);
                    return SqlKind.Decimal;
                default: return SqlKind.NVarChar;
            }
        }

        /// <summary>Converts a SQLite value to the C# type Contract.cs lists for the kind; false if it does not fit.</summary>
        public static bool TryToClr(object? v, SqlKind kind, byte scale, out object? r)
        {
            r = null;
            if (v == null) return true;
            switch (kind)
            {
                case SqlKind.Int:
                case SqlKind.BigInt:
                    if (v is long) { r = v; return true; }
                    if (v is double dd && dd == Math.Floor(dd) && Math.Abs(dd) < 9e18) { r = (long)dd; return true; }
                    if (v is string si && long.TryParse(si.Trim(), NumberStyles.AllowLeadingSign, Inv, out var li)) { r = li; return true; }
                    return false;
                case SqlKind.Bit:
                    if (TryNumber(v, out var bd, out _)) { r = bd != 0; return true; }
                    if (v is string sb && bool.TryParse(sb, out var bb)) { r = bb; return true; }
                    return false;
                case SqlKind.Decimal:
                    {
                        decimal m;
                        if (v is string ms) { if (!decimal.TryParse(ms.Trim(), NumberStyles.Float, Inv, out m)) return false; }
                        else if (TryNumber(v, out var md, out _) && !double.IsNaN(md) && Math.Abs(md) < 7.9e27) m = (decimal)md;
                        else return false;
                        // rounded to the column's scale and shown with it (100 -> 100.00), as SQL Server sends it
                        r = Math.Round(m, scale, MidpointRounding.AwayFromZero) + new decimal(0, 0, 0, false, scale);
                        return true;
                    }
                case SqlKind.Float:
                    if (TryNumber(v, out var fd, out _)) { r = fd; return true; }
                    return false;
                case SqlKind.DateTime:
                    if (TryParseDate(v, out var dt)) { r = dt; return true; }
                    return false;
                case SqlKind.VarBinary:
                    if (v is byte[]) { r = v; return true; }
                    if (v is string sx) { r = Encoding.UTF8.GetBytes(sx); return true; }
                    return false;
                default:
                    r = ToText(v);
                    return true;
            }
        }

        /// <summary>Converts a value to a declared T-SQL type (CAST/CONVERT, assignment to a variable).</summary>
        public static object? ConvertTo(object? v, string type, int style = -1)
        {
            if (v == null) return null;
            var b = BaseType(type);
            var args = TypeArgs(type);
            switch (b)
            {
                case "int": case "bigint": case "smallint": case "tinyint": case "integer":
                    if (v is long) return v;
                    if (v is double d) return (long)Math.Truncate(d);
                    if (v is string s)
                    {
                        s = s.Trim();
                        if (s.Length == 0) return 0L;
                        if (long.TryParse(s, NumberStyles.AllowLeadingSign, Inv, out var l)) return l;
                        throw Conversion(s, b);
                    }
                    return v;
                case "bit":
                    if (TryNumber(v, out var bd, out _)) return bd != 0 ? 1L : 0L;
                    if (v is string bs) { if (bs.Equals("true", StringComparison.OrdinalIgnoreCase)) return 1L; if (bs.Equals("false", StringComparison.OrdinalIgnoreCase)) return 0L; throw Conversion(bs, b); }
                    return v;
                case "decimal": case "numeric": case "money": case "smallmoney":
                    {
                        // An empty string gives 0 here, where SQL Server rejects CAST('' AS
                        // decimal) with error 8114; other unconvertible text raises this stub's
                        // error 245 rather than SQL Server's 8114.
                        if (!TryNumber(v, out var n, out _)) { if (v is string es && es.Trim().Length == 0) return 0.0; throw Conversion(ToText(v), b); }
                        // Only the scale is read from the declaration. The precision is ignored,
                        // so a value too large for decimal(p,s) is kept here, where SQL Server
                        // raises an arithmetic overflow error.
                        int sc = b == "decimal" || b == "numeric" ? (args.Length > 1 ? args[1] : 0) : 4;
                        int digits = Math.Max(0, Math.Min(15, sc));
                        // rounded as a decimal, so that 1.005 (binary 1.00499...) becomes 1.01 as in SQL Server
                        var r = Math.Abs(n) < 7.9e27 ? (double)Math.Round((decimal)n, digits, MidpointRounding.AwayFromZero)
                                                     : Math.Round(n, digits, MidpointRounding.AwayFromZero);
                        return sc == 0 ? (object)(double)r : r;
                    }
                case "float": case "real":
                    if (TryNumber(v, out var f, out _)) return f;
                    throw Conversion(ToText(v), b);
                // Any year DateTime can hold is accepted here, while SQL Server rejects datetime
                // values before 1753 as out of range. smalldatetime keeps its seconds here, where
                // SQL Server rounds them to the minute.
                case "datetime": case "smalldatetime": case "datetime2": case "date":
                    if (v is string ds && ds.Trim().Length == 0) return FormatDate(new DateTime(1900, 1, 1));
                    if (TryParseDate(v, out var dt)) return FormatDate(b == "date" ? dt.Date : dt);
                    if (v is long days) return FormatDate(new DateTime(1900, 1, 1).AddDays(days));
                    if (v is double fdays) return FormatDate(new DateTime(1900, 1, 1).AddDays(fdays));
                    throw new SqlError(241, "Conversion failed when converting date and/or time from character string.");
                // uniqueidentifier is treated as plain text here, so malformed text passes. SQL
                // Server rejects a string that is not in GUID form.
                case "char": case "varchar": case "nchar": case "nvarchar": case "text": case "ntext": case "sysname": case "uniqueidentifier": case "xml":
                    {
                        string t;
                        if (style >= 0 && v is string ts && TryParseDate(ts, out var sd)) t = FormatStyle(sd, style);
                        else t = ToText(v);
                        // A missing length means 30 for every use here. SQL Server uses 30 only in
                        // CAST and CONVERT; a variable declared as varchar or char with no length
                        // holds one character.
                        int len = args.Length > 0 ? args[0] : (b == "uniqueidentifier" || b == "text" || b == "ntext" || b == "xml" ? -1 : 30);
                        if (len > 0 && t.Length > len) t = t.Substring(0, len);
                        if ((b == "char" || b == "nchar") && len > 0 && t.Length < len) t = t.PadRight(len);
                        return t;
                    }
                case "varbinary": case "binary": case "image":
                    return v is string vs ? Encoding.UTF8.GetBytes(vs) : v;
                default:
                    return v;
            }
        }

        static SqlError Conversion(string s, string type) =>
            new SqlError(245, $"Conversion failed when converting the varchar value '{s}' to data type {type}.");

        /// <summary>
        /// SQL Server pads the day and the hour of its default style to two places with spaces, for
        /// example 'Jan  2 2024  8:00AM', and raises error 281 for a style it does not know. This
        /// stub writes single spaces and uses the default format for every style not listed.
        /// </summary>
        public static string FormatStyle(DateTime d, int style) => style switch
        {
            120 or 20 => d.ToString("yyyy-MM-dd HH:mm:ss", Inv),
            121 or 21 or 25 => d.ToString("yyyy-MM-dd HH:mm:ss.fff", Inv),
            23 => d.ToString("yyyy-MM-dd", Inv),
            112 => d.ToString("yyyyMMdd", Inv),
            12 => d.ToString("yyMMdd", Inv),
            111 => d.ToString("yyyy/MM/dd", Inv),
            102 => d.ToString("yyyy.MM.dd", Inv),
            101 => d.ToString("MM/dd/yyyy", Inv),
            103 => d.ToString("dd/MM/yyyy", Inv),
            108 or 8 or 24 => d.ToString("HH:mm:ss", Inv),
            114 => d.ToString("HH:mm:ss:fff", Inv),
            126 or 127 => d.ToString("yyyy-MM-ddTHH:mm:ss.fff", Inv),
            _ => d.ToString("MMM d yyyy h:mmtt", Inv),
        };

        /// <summary>
        /// Only these units are known here. SQL Server also accepts units such as microsecond,
        /// nanosecond and iso_week, which throw error 155 in this stub.
        /// </summary>
        public static string DateUnit(string unit) => unit.Trim().Trim('\'', '"').ToLowerInvariant() switch
        {
            "year" or "yy" or "yyyy" => "year",
            "quarter" or "qq" or "q" => "quarter",
            "month" or "mm" or "m" => "month",
            "dayofyear" or "dy" or "y" => "dayofyear",
            "day" or "dd" or "d" => "day",
            "week" or "wk" or "ww" => "week",
            "weekday" or "dw" or "w" => "weekday",
            "hour" or "hh" => "hour",
            "minute" or "mi" or "n" => "minute",
            "second" or "ss" or "s" => "second",
            "millisecond" or "ms" => "millisecond",
            var u => throw new SqlError(155, $"'{u}' is not a recognized datepart option."),
        };

        public static DateTime DateAdd(string unit, long n, DateTime d) => DateUnit(unit) switch
        {
            "year" => d.AddYears((int)n),
            "quarter" => d.AddMonths((int)n * 3),
            "month" => d.AddMonths((int)n),
            "day" or "dayofyear" or "weekday" => d.AddDays(n),
            "week" => d.AddDays(7 * n),
            "hour" => d.AddHours(n),
            "minute" => d.AddMinutes(n),
            "second" => d.AddSeconds(n),
            _ => d.AddMilliseconds(n),
        };

        /// <summary>DATEDIFF: the number of unit boundaries crossed from a to b.</summary>
        public static long DateDiff(string unit, DateTime a, DateTime b)
        {
            // The result is a long here. SQL Server's DATEDIFF returns int and raises an overflow
            // error when the count does not fit, as it can for milliseconds over a span of a few
            // weeks.
            switch (DateUnit(unit))
            {
                case "year": return b.Year - a.Year;
                case "quarter": return (b.Year * 4 + (b.Month - 1) / 3) - (a.Year * 4 + (a.Month - 1) / 3);
                case "month": return (b.Year * 12 + b.Month) - (a.Year * 12 + a.Month);
                case "day": case "dayofyear": case "weekday": return (long)(b.Date - a.Date).TotalDays;
                case "week":
                    {   // weeks start on Sunday
                        var sa = a.Date.AddDays(-(int)a.DayOfWeek); var sb = b.Date.AddDays(-(int)b.DayOfWeek);
                        return (long)(sb - sa).TotalDays / 7;
                    }
                case "hour": return (long)(Trunc(b, TimeSpan.TicksPerHour) - Trunc(a, TimeSpan.TicksPerHour)) / TimeSpan.TicksPerHour;
                case "minute": return (long)(Trunc(b, TimeSpan.TicksPerMinute) - Trunc(a, TimeSpan.TicksPerMinute)) / TimeSpan.TicksPerMinute;
                case "second": return (long)(Trunc(b, TimeSpan.TicksPerSecond) - Trunc(a, TimeSpan.TicksPerSecond)) / TimeSpan.TicksPerSecond;
                default: return (long)(Trunc(b, TimeSpan.TicksPerMillisecond) - Trunc(a, TimeSpan.TicksPerMillisecond)) / TimeSpan.TicksPerMillisecond;
            }
        }

        static long Trunc(DateTime d, long unit) => d.Ticks - d.Ticks % unit;

        /// <summary>
        /// Sunday is always day 1 for weekday and the start of a week here. In SQL Server both
        /// follow the SET DATEFIRST setting.
        /// </summary>
        public static long DatePart(string unit, DateTime d) => DateUnit(unit) switch
        {
            "year" => d.Year,
            "quarter" => (d.Month - 1) / 3 + 1,
            "month" => d.Month,
            "dayofyear" => d.DayOfYear,
            "day" => d.Day,
            "week" => CultureInfo.InvariantCulture.Calendar.GetWeekOfYear(d, CalendarWeekRule.FirstDay, DayOfWeek.Sunday),
            "weekday" => (int)d.DayOfWeek + 1,
            "hour" => d.Hour,
            "minute" => d.Minute,
            "second" => d.Second,
            _ => d.Millisecond,
        };

        /// <summary>T-SQL comparison of strings under a case-insensitive collation: trailing spaces ignored.</summary>
        /// <summary>The collation of datetime columns: text compared with them is read as a date, as SQL
        /// Server converts it ('2024-1-2', '2024/01/02 08:00' against the stored form).</summary>
        public static int CompareDates(string? a, string? b)
        {
            a ??= ""; b ??= "";
            if (!(IsStoredDate(a) && IsStoredDate(b)) && TryParseDate(a, out var x) && TryParseDate(b, out var y))
                return x.CompareTo(y);
            return string.CompareOrdinal(a, b);
        }

        static bool IsStoredDate(string s) => s.Length == 23 && s[4] == '-' && s[10] == ' ' && s[19] == '.';

        /// <summary>
        /// The order is code-point order after case folding. A SQL Server case-insensitive
        /// collation orders linguistically, so punctuation and accented letters can sort
        /// differently.
        /// </summary>
        public static int CompareCI(string? a, string? b) =>
            string.Compare((a ?? "").TrimEnd(' '), (b ?? "").TrimEnd(' '), StringComparison.OrdinalIgnoreCase);
    }

    internal static class Functions
    {
        static object? A(object?[] a, int i) => i < a.Length && a[i] is not DBNull ? a[i] : null;

        static DateTime Date(object? v)
        {
            if (Values.TryParseDate(v, out var d)) return d;
            if (v is long l) return new DateTime(1900, 1, 1).AddDays(l);
            if (v is double x) return new DateTime(1900, 1, 1).AddDays(x);
            throw new SqlError(241, "Conversion failed when converting date and/or time from character string.");
        }

        static long Int(object? v) => Values.TryNumber(v, out var d, out _) ? (long)d : throw new SqlError(245, $"Conversion failed when converting the varchar value '{v}' to data type int.");

        /// <summary>Registers the functions on the database's one SQLite connection.</summary>
        public static void Register(SqliteConnection c, Database db)
        {
            void F(string name, Func<object?[], object?> f, bool det = true) =>
                c.CreateFunction<object?>(name, a => { try { return f(a); } catch (SqlError e) { throw new SqliteException("#" + e.Number + "#" + e.Message, 1); } }, det);

            c.CreateCollation("TSQLCI", (x, y) => Values.CompareCI(x, y));
            c.CreateCollation("TSQLDATE", (x, y) => Values.CompareDates(x, y));

            F("tsql_add", a =>
            {
                object? x = A(a, 0), y = A(a, 1);
                if (x == null || y == null) return null;
                if (x is string xs && y is string ys) return xs + ys;
                if (x is byte[] || y is byte[]) return Values.ToText(x) + Values.ToText(y);
                if (x is string s1 && Values.IsNumber(y))
                {
                    if (Values.TryNumber(s1, out var n1, out var i1)) return y is long ly && i1 ? (long)n1 + ly : n1 + Convert.ToDouble(y);
                    if (Values.TryParseDate(s1, out var d1)) return Values.FormatDate(d1.AddDays(Convert.ToDouble(y)));
                    // Text that is neither a number nor a date is joined to the number here. SQL
                    // Server instead tries to convert the varchar to the number's type and fails,
                    // as in 'abc' + 1.
                    return s1 + Values.ToText(y);
                }
                if (y is string s2 && Values.IsNumber(x))
                {
                    if (Values.TryNumber(s2, out var n2, out var i2)) return x is long lx && i2 ? lx + (long)n2 : Convert.ToDouble(x) + n2;
                    return Values.ToText(x) + s2;
                }
                if (x is long a1 && y is long b1) return a1 + b1;
                return Convert.ToDouble(x) + Convert.ToDouble(y);
            });
            F("tsql_div", a =>
            {
                object? x = A(a, 0), y = A(a, 1);
                if (x == null || y == null) return null;
                if (!Values.TryNumber(x, out var n, out var xi) || !Values.TryNumber(y, out var d, out var yi)) throw new SqlError(8114, "Error converting data type varchar to numeric.");
                if (d == 0) throw new SqlError(8134, "Divide by zero error encountered.");
                return xi && yi ? (object)((long)n / (long)d) : n / d;
            });
            F("tsql_mod", a =>
            {
                object? x = A(a, 0), y = A(a, 1);
                if (x == null || y == null) return null;
                if (!Values.TryNumber(x, out var n, out var xi) || !Values.TryNumber(y, out var d, out var yi)) throw new SqlError(8114, "Error converting data type varchar to numeric.");
                if (d == 0) throw new SqlError(8134, "Divide by zero error encountered.");
                return xi && yi ? (object)((long)n % (long)d) : n % d;
            });
            F("tsql_concat", a => string.Concat(a.Select(v => Values.ToText(v is DBNull ? null : v))));
            F("tsql_len", a => A(a, 0) is { } v ? (object)(long)Values.ToText(v).TrimEnd(' ').Length : null);
            // Every integer counts 8 bytes here, where SQL Server gives 4 for int. Text counts one
            // byte per ASCII character and two per other character, regardless of column type or
            // code page.
            F("tsql_datalength", a => A(a, 0) switch
            {
                null => null,
                byte[] b => (long)b.Length,
                long => 8L,
                double => 8L,
                var v => (long)Values.ToText(v).Sum(ch => ch < 0x80 ? 1 : 2),
            });
            F("tsql_left", a =>
            {
                if (A(a, 0) is not { } v || A(a, 1) is not { } n) return null;
                var s = Values.ToText(v); var k = Int(n);
                if (k < 0) throw new SqlError(536, "Invalid length parameter passed to the left function.");
                return k >= s.Length ? s : s.Substring(0, (int)k);
            });
            F("tsql_right", a =>
            {
                if (A(a, 0) is not { } v || A(a, 1) is not { } n) return null;
                var s = Values.ToText(v); var k = Int(n);
                if (k < 0) throw new SqlError(536, "Invalid length parameter passed to the right function.");
                return k >= s.Length ? s : s.Substring(s.Length - (int)k);
            });
            F("tsql_substring", a =>
            {
                if (A(a, 0) is not { } v || A(a, 1) is not { } st || A(a, 2) is not { } ln) return null;
                var s = Values.ToText(v); long start = Int(st), len = Int(ln);
                if (len < 0) throw new SqlError(537, "Invalid length parameter passed to the substring function.");
                long from = Math.Max(1, start), to = Math.Min(s.Length + 1, start + len);
                return to <= from ? "" : s.Substring((int)from - 1, (int)(to - from));
            });
            F("tsql_charindex", a =>
            {
                if (A(a, 0) is not { } f || A(a, 1) is not { } v) return null;
                var s = Values.ToText(v); var find = Values.ToText(f);
                long start = A(a, 2) is { } st ? Math.Max(1, Int(st)) : 1;
                if (find.Length == 0 || start > s.Length) return 0L;
                return (long)(s.IndexOf(find, (int)start - 1, StringComparison.OrdinalIgnoreCase) + 1);
            });
            F("tsql_replace", a =>
            {
                if (A(a, 0) is not { } v || A(a, 1) is not { } f || A(a, 2) is not { } r) return null;
                var find = Values.ToText(f);
                return find.Length == 0 ? Values.ToText(v) : Values.ToText(v).Replace(find, Values.ToText(r), StringComparison.OrdinalIgnoreCase);
            });
            F("tsql_stuff", a =>
            {
                if (A(a, 0) is not { } v || A(a, 1) is not { } st || A(a, 2) is not { } ln) return null;
                var s = Values.ToText(v); long start = Int(st), len = Int(ln);
                if (start < 1 || start > s.Length || len < 0) return null;
                var ins = Values.ToText(A(a, 3));
                int cut = (int)Math.Min(len, s.Length - start + 1);
                return s.Substring(0, (int)start - 1) + ins + s.Substring((int)start - 1 + cut);
            });
            F("tsql_replicate", a =>
            {
                if (A(a, 0) is not { } v || A(a, 1) is not { } n) return null;
                var k = Int(n); if (k < 0) return null;
                return new StringBuilder().Insert(0, Values.ToText(v), (int)k).ToString();
            });
            F("tsql_str", a =>
            {
                if (A(a, 0) is not { } v || !Values.TryNumber(v, out var d, out _)) return null;
                int len = A(a, 1) is { } l ? (int)Int(l) : 10, dec = A(a, 2) is { } k ? (int)Int(k) : 0;
                var t = Math.Round(d, Math.Min(dec, 16), MidpointRounding.AwayFromZero).ToString("F" + dec, CultureInfo.InvariantCulture);
                return t.Length > len ? new string('*', len) : t.PadLeft(len);
            });
            F("tsql_reverse", a => A(a, 0) is { } v ? new string(Values.ToText(v).Reverse().ToArray()) : null);
            F("tsql_upper", a => A(a, 0) is { } v ? Values.ToText(v).ToUpperInvariant() : null);
            F("tsql_lower", a => A(a, 0) is { } v ? Values.ToText(v).ToLowerInvariant() : null);
            F("tsql_ltrim", a => A(a, 0) is { } v ? Values.ToText(v).TrimStart(' ') : null);
            F("tsql_rtrim", a => A(a, 0) is { } v ? Values.ToText(v).TrimEnd(' ') : null);
            // Only text that parses as a long or a double counts here. SQL Server's ISNUMERIC also
            // returns 1 for strings such as '$', '+' or '1,000'.
            F("tsql_isnumeric", a => A(a, 0) is { } v && Values.TryNumber(v, out _, out _) ? 1L : 0L);
            F("tsql_newid", a => Guid.NewGuid().ToString().ToUpperInvariant(), false);
            F("tsql_getdate", a => Values.FormatDate(DateTime.Now), false);
            F("tsql_getutcdate", a => Values.FormatDate(DateTime.UtcNow), false);
            F("tsql_dtnorm", a => A(a, 0) is string s && Values.TryParseDate(s, out var d) ? Values.FormatDate(d) : A(a, 0));
            F("tsql_dateadd", a =>
            {
                if (A(a, 1) is not { } n || A(a, 2) is not { } d) return null;
                return Values.FormatDate(Values.DateAdd(Values.ToText(A(a, 0)), Int(n), Date(d)));
            });
            F("tsql_datediff", a =>
            {
                if (A(a, 1) is not { } x || A(a, 2) is not { } y) return null;
                return Values.DateDiff(Values.ToText(A(a, 0)), Date(x), Date(y));
            });
            F("tsql_datepart", a => A(a, 1) is { } d ? Values.DatePart(Values.ToText(A(a, 0)), Date(d)) : null);
            F("tsql_convert", a =>
            {
                var style = A(a, 2) is { } st ? (int)Int(st) : -1;
                return Values.ConvertTo(A(a, 1), Values.ToText(A(a, 0)), style);
            });
            F("tsql_round", a =>
            {
                if (A(a, 0) is not { } v || A(a, 1) is not { } n) return null;
                if (!Values.TryNumber(v, out var d, out var isInt)) throw new SqlError(8114, "Error converting data type varchar to numeric.");
                var k = (int)Int(n);
                bool trunc = A(a, 2) is { } t && Int(t) != 0;
                double r;
                if (k >= 0) { var m = (decimal)Math.Pow(10, Math.Min(k, 15)); var dm = (decimal)d * m; r = (double)((trunc ? Math.Truncate(dm) : Math.Round(dm, MidpointRounding.AwayFromZero)) / m); }
                else { var m = Math.Pow(10, -k); r = (trunc ? Math.Truncate(d / m) : Math.Round(d / m, MidpointRounding.AwayFromZero)) * m; }
                return isInt ? (object)(long)r : r;
            });
            F("tsql_ceiling", a => A(a, 0) is { } v && Values.TryNumber(v, out var d, out var i) ? (i ? (object)(long)d : Math.Ceiling(d)) : null);
            F("tsql_floor", a => A(a, 0) is { } v && Values.TryNumber(v, out var d, out var i) ? (i ? (object)(long)d : Math.Floor(d)) : null);
            F("tsql_power", a => A(a, 0) is { } v && A(a, 1) is { } p && Values.TryNumber(v, out var d, out var i) && Values.TryNumber(p, out var e, out _)
                ? (i ? (object)(long)Math.Pow(d, e) : Math.Pow(d, e)) : null);
            F("tsql_objid", a => A(a, 0) is { } n ? (object)Catalog.ObjectId(Values.ToText(n)) : null);
            F("tsql_object_id", a => A(a, 0) is { } n ? db.ObjectIdOf(Values.ToText(n), (int)Int(A(a, 1))) : null, false);
            F("tsql_objectproperty", a => A(a, 0) is { } id && A(a, 1) is { } p ? db.ObjectProperty(Int(id), Values.ToText(p)) : null, false);
            F("tsql_typeid", a => (long)Catalog.TypeId(Values.ToText(A(a, 0))));
            F("tsql_typelen", a => (long)Catalog.TypeLength(Values.ToText(A(a, 0))));
        }
    }
}
