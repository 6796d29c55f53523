// A replacement for SQL Server for this project, not a SQL Server: reading and writing TDS data
// (the byte order, TYPE_INFO, values and tokens that SqlClient exchanges with a server).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Numerics;
using System.Text;

namespace SqlServerStandIn
{
    /// <summary>A TYPE_INFO as a client sends it (RPC parameters, bulk load columns).</summary>
    public sealed class TdsType
    {
        public byte Type;
        public int MaxLen;
        public byte Precision, Scale;
        public bool Plp;
    }

    /// <summary>Reads a request message (little-endian).</summary>
    public sealed class TdsReader
    {
        readonly byte[] b;
        public int Pos;
        public TdsReader(byte[] bytes) { b = bytes; }
        public bool End => Pos >= b.Length;
        public byte Peek() => b[Pos];
        public byte Byte() => b[Pos++];
        public int UShort() { int v = b[Pos] | b[Pos + 1] << 8; Pos += 2; return v; }
        public int Int() { int v = BitConverter.ToInt32(b, Pos); Pos += 4; return v; }
        public ulong ULong() { ulong v = BitConverter.ToUInt64(b, Pos); Pos += 8; return v; }
        public byte[] Bytes(int n) { var r = new byte[n]; Buffer.BlockCopy(b, Pos, r, 0, n); Pos += n; return r; }
        public string Ucs2(int chars) { var s = Encoding.Unicode.GetString(b, Pos, chars * 2); Pos += chars * 2; return s; }
        public string BVarChar() => Ucs2(Byte());
        public string Rest() => Ucs2((b.Length - Pos) / 2);
        /// <summary>ALL_HEADERS (transaction descriptor...): its total length comes first.</summary>
        public void SkipAllHeaders() { int n = Int(); Pos = n; }
    }

    /// <summary>Builds a token stream (little-endian).</summary>
    public sealed class TdsWriter
    {
        public static readonly byte[] Collation = { 0x04, 0x08, 0xD0, 0x00, 0x00 }; // Chinese_PRC_CI_AS
        public const string ServerName = "standin";
        public readonly MemoryStream Buf = new MemoryStream();

        public void Byte(int v) => Buf.WriteByte((byte)v);
        public void UShort(int v) { Byte(v); Byte(v >> 8); }
        public void Int(int v) { UShort(v); UShort(v >> 16); }
        public void Long(long v) { Int((int)v); Int((int)(v >> 32)); }
        public void Bytes(byte[] v) => Buf.Write(v, 0, v.Length);
        public void Ucs2(string s) => Bytes(Encoding.Unicode.GetBytes(s));
        public void BVarChar(string s) { if (s.Length > 255) s = s.Substring(0, 255); Byte(s.Length); Ucs2(s); }
        public void USVarChar(string s) { if (s.Length > 65535) s = s.Substring(0, 65535); UShort(s.Length); Ucs2(s); }

        /// <summary>Starts a token with a 2-byte length; EndLen fills the length in.</summary>
        public long BeginLen(int token) { Byte(token); long p = Buf.Position; UShort(0); return p; }
        public void EndLen(long p)
        {
            long end = Buf.Position;
            Buf.Position = p; UShort((int)(end - p - 2)); Buf.Position = end;
        }

        public void EnvChange(int type, string newValue, string oldValue)
        {
            long p = BeginLen(0xE3); Byte(type); BVarChar(newValue); BVarChar(oldValue); EndLen(p);
        }

        public void EnvChange(int type, byte[] newValue, byte[] oldValue)
        {
            long p = BeginLen(0xE3); Byte(type);
            Byte(newValue.Length); Bytes(newValue); Byte(oldValue.Length); Bytes(oldValue);
            EndLen(p);
        }

        /// <summary>DONE (0xFD), DONEPROC (0xFE) or DONEINPROC (0xFF).</summary>
        public void Done(int token, int status, int curCmd, long count)
        {
            Byte(token); UShort(status); UShort(curCmd); Long(count);
        }

        public void Error(int number, string message, int line, string procedure)
        {
            long p = BeginLen(0xAA);
            // Every error goes out with state 1 and class 16 whatever its number, while SQL Server
            // sends each error's own state and severity.
            Int(number); Byte(1); Byte(16);
            // The server name in each ERROR token is the fixed ServerName, where SQL Server gives
            // its own name.
            USVarChar(message); BVarChar(ServerName); BVarChar(procedure); Int(line);
            EndLen(p);
        }

        public void ColMetaData(IReadOnlyList<ColumnInfo> cols)
        {
            Byte(0x81); UShort(cols.Count);
            foreach (var c in cols)
            {
                Int(0);
                UShort(0x01 | 0x08 | (c.Identity ? 0x10 : 0)); // always nullable: Mono reads a NOT NULL INTN wrongly
                TypeInfo(c.Kind, c.Precision, c.Scale);
                BVarChar(c.Name);
            }
        }

        public void Row(IReadOnlyList<ColumnInfo> cols, object?[] values)
        {
            Byte(0xD1);
            for (int i = 0; i < cols.Count; i++)
                Value(cols[i].Kind, cols[i].Precision, cols[i].Scale, i < values.Length ? values[i] : null);
        }

        /// <summary>RETURNVALUE: an output parameter's value.</summary>
        public void ReturnValue(int ordinal, Param p, byte precision, byte scale)
        {
            Byte(0xAC); UShort(ordinal);
            BVarChar(p.Name.StartsWith("@") ? p.Name : "@" + p.Name);
            Byte(0x01); Int(0); UShort(0x01);
            TypeInfo(p.Kind, precision, scale);
            Value(p.Kind, precision, scale, p.Value);
        }

        /// <summary>
        /// Columns are described by kind alone, unlike SQL Server, which reports each column's
        /// declared type and length. All text becomes NVARCHAR(MAX) and all binary VARBINARY(MAX).
        /// Dates go out as an 8-byte DATETIMEN and integers as an INTN of 4 or 8 bytes.
        /// </summary>
        public void TypeInfo(SqlKind kind, byte precision, byte scale)
        {
            switch (kind)
            {
                case SqlKind.Int: Byte(0x26); Byte(4); break;
                case SqlKind.BigInt: Byte(0x26); Byte(8); break;
                case SqlKind.Bit: Byte(0x68); Byte(1); break;
                case SqlKind.Float: Byte(0x6D); Byte(8); break;
                case SqlKind.DateTime: Byte(0x6F); Byte(8); break;
                case SqlKind.Decimal:
                    Fix(ref precision, ref scale);
                    Byte(0x6A); Byte(17); Byte(precision); Byte(scale); // 17 whatever the precision, as SQL Server
                    break;                                                // does: SqlClient's bulk copy sends 17 bytes
                case SqlKind.VarBinary: Byte(0xA5); UShort(0xFFFF); break;
                default: Byte(0xE7); UShort(0xFFFF); Bytes(Collation); break; // NVARCHAR(MAX)
            }
        }

        static void Fix(ref byte precision, ref byte scale)
        {
            if (precision < 1 || precision > 38) precision = 38;
            if (scale > precision) scale = precision;
        }

        public void Value(SqlKind kind, byte precision, byte scale, object? v)
        {
            if (v is DBNull) v = null;
            switch (kind)
            {
                case SqlKind.Int:
                    if (v == null) Byte(0); else { Byte(4); Int(checked((int)TdsConvert.ToLong(v))); }
                    break;
                case SqlKind.BigInt:
                    if (v == null) Byte(0); else { Byte(8); Long(TdsConvert.ToLong(v)); }
                    break;
                case SqlKind.Bit:
                    if (v == null) Byte(0); else { Byte(1); Byte(TdsConvert.ToBool(v) ? 1 : 0); }
                    break;
                case SqlKind.Float:
                    if (v == null) Byte(0); else { Byte(8); Long(BitConverter.DoubleToInt64Bits(TdsConvert.ToDouble(v))); }
                    break;
                case SqlKind.DateTime:
                    if (v == null) { Byte(0); break; }
                    DateTime d = TdsConvert.ToDateTime(v);
                    int days = (d.Date - new DateTime(1900, 1, 1)).Days;
                    long t300 = (long)Math.Round(d.TimeOfDay.Ticks * 300.0 / TimeSpan.TicksPerSecond);
                    if (t300 >= 300L * 86400) { days++; t300 -= 300L * 86400; }
                    Byte(8); Int(days); Int((int)t300);
                    break;
                case SqlKind.Decimal:
                    if (v == null) { Byte(0); break; }
                    Fix(ref precision, ref scale);
                    decimal m = Math.Round(TdsConvert.ToDecimal(v), Math.Min((int)scale, 28), MidpointRounding.AwayFromZero);
                    int[] bits = decimal.GetBits(m);
                    var mag = ((BigInteger)(uint)bits[2] << 64) | ((BigInteger)(uint)bits[1] << 32) | (uint)bits[0];
                    mag *= BigInteger.Pow(10, scale - ((bits[3] >> 16) & 0xFF));
                    byte[] mb = mag.ToByteArray(isUnsigned: true);
                    if (mb.Length > 16 || mag >= BigInteger.Pow(10, precision)) throw new OverflowException($"{m} does not fit decimal({precision},{scale})");
                    Byte(17); Byte(m < 0 ? 0 : 1);
                    for (int i = 0; i < 16; i++) Byte(i < mb.Length ? mb[i] : 0);
                    break;
                case SqlKind.VarBinary:
                    Plp(v == null ? null : v is byte[] bytes ? bytes : Encoding.Unicode.GetBytes(TdsConvert.ToText(v)));
                    break;
                default:
                    Plp(v == null ? null : Encoding.Unicode.GetBytes(TdsConvert.ToText(v)));
                    break;
            }
        }

        /// <summary>A value of a MAX type: total length, chunks, terminator; or the PLP null.</summary>
        void Plp(byte[]? data)
        {
            if (data == null) { Long(-1); return; }
            Long(data.Length);
            if (data.Length > 0) { Int(data.Length); Bytes(data); }
            Int(0);
        }
    }

    /// <summary>TYPE_INFO and values as the client sends them.</summary>
    public static class TdsTypes
    {
        public static readonly Encoding Gbk = GetGbk();

        static Encoding GetGbk()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            return Encoding.GetEncoding(936);
        }

        static int FixedLength(byte type) => type switch
        {
            0x1F => 0, 0x30 => 1, 0x32 => 1, 0x34 => 2, 0x38 => 4, 0x3A => 4, 0x3B => 4,
            0x7A => 4, 0x3C => 8, 0x3D => 8, 0x3E => 8, 0x7F => 8, _ => -1,
        };

        public static TdsType ReadTypeInfo(TdsReader r)
        {
            var t = new TdsType { Type = r.Byte() };
            int fixedLen = FixedLength(t.Type);
            if (fixedLen >= 0) { t.MaxLen = fixedLen; return t; }
            switch (t.Type)
            {
                case 0x24: case 0x26: case 0x68: case 0x6D: case 0x6E: case 0x6F:
                case 0x25: case 0x27: case 0x2D: case 0x2F:
                    t.MaxLen = r.Byte(); break;
                case 0x37: case 0x3F: case 0x6A: case 0x6C:
                    t.MaxLen = r.Byte(); t.Precision = r.Byte(); t.Scale = r.Byte(); break;
                case 0x28: break;                                   // DATEN
                case 0x29: case 0x2A: case 0x2B: t.Scale = r.Byte(); break; // TIMEN, DATETIME2N, DATETIMEOFFSETN
                case 0xA5: case 0xAD:
                    t.MaxLen = r.UShort(); t.Plp = t.MaxLen == 0xFFFF; break;
                case 0xA7: case 0xAF: case 0xE7: case 0xEF:
                    // The five collation bytes are read past and never used. Non-Unicode text is
                    // then decoded with the Gbk encoding whatever collation the client sent,
                    // whereas SQL Server follows the collation given.
                    t.MaxLen = r.UShort(); t.Plp = t.MaxLen == 0xFFFF; r.Bytes(5); break;
                case 0x22: t.MaxLen = r.Int(); break;               // IMAGE
                case 0x23: case 0x63: t.MaxLen = r.Int(); r.Bytes(5); break; // TEXT, NTEXT
                // Types with no case here throw, such as xml, sql_variant and user-defined types,
                // though SQL Server accepts them as parameters.
                default: throw new NotSupportedException($"TDS type 0x{t.Type:X2} is not supported by this stand-in");
            }
            return t;
        }

        public static SqlKind KindOf(TdsType t) => t.Type switch
        {
            0x30 or 0x34 or 0x38 => SqlKind.Int,
            0x7F => SqlKind.BigInt,
            0x26 => t.MaxLen == 8 ? SqlKind.BigInt : SqlKind.Int,
            0x32 or 0x68 => SqlKind.Bit,
            0x37 or 0x3F or 0x6A or 0x6C or 0x3C or 0x7A or 0x6E => SqlKind.Decimal,
            0x3B or 0x3E or 0x6D => SqlKind.Float,
            0x3A or 0x3D or 0x6F or 0x28 or 0x2A or 0x2B => SqlKind.DateTime,
            0x22 or 0x25 or 0x2D or 0xA5 or 0xAD => SqlKind.VarBinary,
            _ => SqlKind.NVarChar,
        };

        public static object? ReadValue(TdsReader r, TdsType t)
        {
            byte[]? data;
            int fixedLen = FixedLength(t.Type);
            if (fixedLen >= 0) data = fixedLen == 0 ? null : r.Bytes(fixedLen);
            else if (t.Plp) data = ReadPlp(r);
            else if (t.Type >= 0xA5) { int n = r.UShort(); data = n == 0xFFFF ? null : r.Bytes(n); }
            else if (t.Type is 0x22 or 0x23 or 0x63) { int n = r.Int(); data = n == -1 ? null : r.Bytes(n); }
            else { int n = r.Byte(); data = n == 0 && t.Type is not (0x27 or 0x2F or 0x25 or 0x2D) ? null : r.Bytes(n); }
            return data == null ? null : Decode(t, data);
        }

        static byte[]? ReadPlp(TdsReader r)
        {
            if (r.ULong() == ulong.MaxValue) return null;
            var ms = new MemoryStream();
            for (int n; (n = r.Int()) != 0;) ms.Write(r.Bytes(n), 0, n);
            return ms.ToArray();
        }

        static object Decode(TdsType t, byte[] d)
        {
            switch (t.Type)
            {
                case 0x30: case 0x34: case 0x38: case 0x7F: case 0x26:
                    return d.Length switch
                    {
                        1 => (long)d[0], 2 => (long)BitConverter.ToInt16(d, 0),
                        4 => (long)BitConverter.ToInt32(d, 0), _ => BitConverter.ToInt64(d, 0),
                    };
                case 0x32: case 0x68: return d[0] != 0;
                case 0x3B: case 0x3E: case 0x6D:
                    return d.Length == 4 ? (double)BitConverter.ToSingle(d, 0) : BitConverter.ToDouble(d, 0);
                case 0x3C: case 0x7A: case 0x6E:
                    long money = d.Length == 4 ? BitConverter.ToInt32(d, 0)
                        : ((long)BitConverter.ToInt32(d, 0) << 32) | BitConverter.ToUInt32(d, 4);
                    return money / 10000m;
                case 0x3A: case 0x3D: case 0x6F:
                    if (d.Length == 4)
                        return new DateTime(1900, 1, 1).AddDays(BitConverter.ToUInt16(d, 0)).AddMinutes(BitConverter.ToUInt16(d, 2));
                    return new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(d, 0))
                        .AddMilliseconds(Math.Round(BitConverter.ToUInt32(d, 4) * 10 / 3.0)); // to the nearest millisecond, as stored
                case 0x37: case 0x3F: case 0x6A: case 0x6C:
                    var m = new byte[16];
                    Array.Copy(d, 1, m, 0, Math.Min(16, d.Length - 1));
                    // Values that need more than 96 bits, or have a scale above 28, throw here,
                    // whereas SQL Server accepts decimals up to precision 38.
                    if (BitConverter.ToInt32(m, 12) != 0 || t.Scale > 28) throw new OverflowException("decimal value out of range");
                    return new decimal(BitConverter.ToInt32(m, 0), BitConverter.ToInt32(m, 4), BitConverter.ToInt32(m, 8), d[0] == 0, t.Scale);
                case 0x28: return DateOf(d, 0);
                // For DATETIMEOFFSETN the two offset bytes after the date are never read. The
                // result is the stored UTC date and time with the offset dropped, unlike SQL
                // Server, which keeps it.
                case 0x2A: case 0x2B:
                    int timeLen = d.Length - 3 - (t.Type == 0x2B ? 2 : 0);
                    var units = new byte[8];
                    Array.Copy(d, units, timeLen);
                    long ticks = BitConverter.ToInt64(units, 0);
                    for (int i = t.Scale; i < 7; i++) ticks *= 10;
                    return DateOf(d, timeLen).AddTicks(ticks);
                case 0x29:
                    var tu = new byte[8];
                    Array.Copy(d, tu, d.Length);
                    long tt = BitConverter.ToInt64(tu, 0);
                    for (int i = t.Scale; i < 7; i++) tt *= 10;
                    // A TIME value comes back as text in the "c" format rather than as a time
                    // value as in SQL Server.
                    return new TimeSpan(tt).ToString("c", CultureInfo.InvariantCulture);
                // A uniqueidentifier comes back as an upper-case string rather than as a Guid.
                case 0x24: return new Guid(d).ToString().ToUpperInvariant();
                case 0x27: case 0x2F: case 0xA7: case 0xAF: case 0x23: return Gbk.GetString(d);
                case 0xE7: case 0xEF: case 0x63: return Encoding.Unicode.GetString(d);
                default: return d;
            }
        }

        static DateTime DateOf(byte[] d, int at) => new DateTime(1, 1, 1).AddDays(d[at] | d[at + 1] << 8 | d[at + 2] << 16);
    }

    /// <summary>Turns the engine's values into what a column's kind needs.</summary>
    public static class TdsConvert
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public static long ToLong(object v) => v switch
        {
            bool b => b ? 1 : 0,
            double d => (long)Math.Truncate(d),
            float f => (long)Math.Truncate(f),
            decimal m => (long)decimal.Truncate(m),
            string s => s.Contains('.') || s.Contains('E') || s.Contains('e')
                ? (long)decimal.Truncate(decimal.Parse(s, NumberStyles.Float, Inv)) : long.Parse(s.Trim(), Inv),
            DateTime t => (t - new DateTime(1900, 1, 1)).Days,
            _ => Convert.ToInt64(v, Inv),
        };

        public static bool ToBool(object v) => v switch
        {
            bool b => b,
            string s => s.Trim() is var x && (x == "1" || x.Equals("true", StringComparison.OrdinalIgnoreCase))
                || (!x.Equals("false", StringComparison.OrdinalIgnoreCase) && x != "0" && decimal.Parse(x, Inv) != 0),
            _ => Convert.ToDecimal(v, Inv) != 0,
        };

        public static double ToDouble(object v) => v switch
        {
            bool b => b ? 1 : 0,
            string s => double.Parse(s, NumberStyles.Float, Inv),
            _ => Convert.ToDouble(v, Inv),
        };

        public static decimal ToDecimal(object v) => v switch
        {
            bool b => b ? 1 : 0,
            string s => decimal.Parse(s, NumberStyles.Float, Inv),
            double d => (decimal)d,
            _ => Convert.ToDecimal(v, Inv),
        };

        public static DateTime ToDateTime(object v) => v switch
        {
            DateTime t => t,
            string s => DateTime.Parse(s, Inv, DateTimeStyles.AllowWhiteSpaces),
            double d => new DateTime(1900, 1, 1).AddDays(d),
            _ => new DateTime(1900, 1, 1).AddDays(ToLong(v)),
        };

        public static string ToText(object v) => v switch
        {
            string s => s,
            DateTime t => t.ToString("yyyy-MM-dd HH:mm:ss.fff", Inv),
            bool b => b ? "1" : "0",
            double d => d.ToString("R", Inv),
            byte[] bytes => "0x" + Convert.ToHexString(bytes),
            _ => Convert.ToString(v, Inv) ?? "",
        };
    }
}
