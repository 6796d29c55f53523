// A replacement for SQL Server for this project, not a SQL Server: one client connection. It reads
// TDS messages (PRELOGIN, LOGIN7, SQL batch, RPC, transaction manager, bulk load), hands the work to
// the engine and answers with token streams.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace SqlServerStandIn
{
    public sealed class TdsSession
    {
        static int lastSpid = 50;
        static readonly Regex BulkMetaQuery = new Regex(
            @"^\s*select\s+@@trancount\s*;\s*SET\s+FMTONLY\s+ON\s+select\s+\*\s+from\s+(.+?)\s+SET\s+FMTONLY\s+OFF",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);
        static readonly Regex InsertBulk = new Regex(@"^\s*insert\s+bulk\s+(.+?)\s*\(", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        static readonly Regex KeepNulls = new Regex(@"\)\s*with\s*\([^)]*\bKEEP_NULLS\b", RegexOptions.IgnoreCase);
        static readonly Regex NamePart = new Regex(@"\[((?:[^\]]|\]\])*)\]|""([^""]*)""|([^.\s\[\]""]+)");

        readonly TcpClient client;
        readonly Stream stream;
        readonly IEngine engine;
        readonly int spid = Interlocked.Increment(ref lastSpid);
        IEngineConnection? conn;
        int packetSize = 4096;
        long tranId, lastTranId;
        string? bulkTable;
        bool bulkKeepNulls;

        public TdsSession(TcpClient client, IEngine engine)
        {
            this.client = client;
            this.engine = engine;
            stream = client.GetStream();
        }

        public void Run()
        {
            try
            {
                while (ReadMessage(out byte type, out byte status, out byte[] msg))
                {
                    var w = new TdsWriter();
                    int newPacketSize = packetSize;
                    if (type == 0x12) PreLogin(w);
                    else if (type == 0x10) newPacketSize = Login(msg, w);
                    else if (type == 0x06) w.Done(0xFD, 0x20, 0, 0); // attention: acknowledged
                    else if (conn == null) break;
                    else
                    {
                        try
                        {
                            if ((status & 0x08) != 0) { conn.Reset(); tranId = 0; } // pooled connection reused: its transaction is gone
                            switch (type)
                            {
                                case 0x01: Batch(new TdsReader(msg), w); break;
                                case 0x03: Rpc(new TdsReader(msg), w); break;
                                case 0x0E: TransactionRequest(new TdsReader(msg), w); break;
                                case 0x07: BulkLoad(new TdsReader(msg), w); break;
                                default: throw new NotSupportedException($"TDS message type 0x{type:X2} is not supported by this stand-in");
                            }
                        }
                        catch (Exception e) // a request it cannot read: the whole message was read, so answer an error
                        {
                            w = new TdsWriter();
                            w.Error(50000, e.Message, 1, "");
                            w.Done(0xFD, 0x02, 0, 0);
                        }
                    }
                    Send(w);
                    packetSize = newPacketSize;
                }
            }
            catch (Exception e) when (e is IOException || e is SocketException || e is ObjectDisposedException) { }
            catch (Exception e) { Console.Error.WriteLine(e); }
            finally
            {
                try { conn?.Dispose(); } catch (Exception e) { Console.Error.WriteLine(e); }
                client.Close();
            }
        }

        bool ReadMessage(out byte type, out byte status, out byte[] msg)
        {
            var body = new MemoryStream();
            var header = new byte[8];
            type = status = 0;
            msg = Array.Empty<byte>();
            for (bool first = true; ; first = false)
            {
                if (!ReadExactly(header)) return false;
                if (first) { type = header[0]; status = header[1]; }
                var data = new byte[(header[2] << 8 | header[3]) - 8];
                if (!ReadExactly(data)) return false;
                body.Write(data, 0, data.Length);
                if ((header[1] & 0x01) != 0) break;
            }
            msg = body.ToArray();
            return true;
        }

        bool ReadExactly(byte[] buffer)
        {
            for (int got = 0, n; got < buffer.Length; got += n)
                if ((n = stream.Read(buffer, got, buffer.Length - got)) == 0) return false;
            return true;
        }

        /// <summary>Sends a token stream as a reply message in packets of the agreed size.</summary>
        void Send(TdsWriter w)
        {
            byte[] data = w.Buf.ToArray();
            var output = new MemoryStream();
            int max = packetSize - 8, offset = 0;
            byte packetId = 1;
            do
            {
                int n = Math.Min(max, data.Length - offset);
                int length = n + 8;
                bool last = offset + n >= data.Length;
                output.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)(length >> 8), (byte)length,
                    (byte)(spid >> 8), (byte)spid, packetId++, 0 }, 0, 8);
                output.Write(data, offset, n);
                offset += n;
            } while (offset < data.Length);
            output.Position = 0;
            output.CopyTo(stream);
            stream.Flush();
        }

        static void PreLogin(TdsWriter w)
        {
            // Options VERSION, ENCRYPTION (NOT_SUP: no TLS), INSTOPT, THREADID, MARS; then their data.
            byte[][] data = { new byte[] { 12, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 0x02 }, new byte[] { 0 }, new byte[4], new byte[] { 0 } };
            int offset = data.Length * 5 + 1;
            for (int i = 0; i < data.Length; i++)
            {
                w.Byte(i); w.Byte(offset >> 8); w.Byte(offset); w.Byte(0); w.Byte(data[i].Length);
                offset += data[i].Length;
            }
            w.Byte(0xFF);
            foreach (var d in data) w.Bytes(d);
        }

        /// <summary>LOGIN7: opens the database it names; returns the packet size agreed.</summary>
        int Login(byte[] m, TdsWriter w)
        {
            // Only the packet size and database name are read from LOGIN7. The user name and
            // password are never checked, unlike SQL Server, which rejects a login whose
            // credentials fail authentication.
            int requested = BitConverter.ToInt32(m, 8);
            int dbOffset = m[68] | m[69] << 8, dbLength = m[70] | m[71] << 8;
            // An empty database name opens master here, whereas SQL Server opens the login's
            // default database, which need not be master.
            string db = dbLength > 0 ? Encoding.Unicode.GetString(m, dbOffset, dbLength * 2) : "master";
            try { conn = engine.Open(db); }
            catch (Exception e)
            {
                w.Error(4060, $"Cannot open database \"{db}\" requested by the login. {e.Message}", 1, "");
                w.Done(0xFD, 0x02, 0, 0);
                return packetSize;
            }
            int size = requested >= 512 && requested <= 32767 ? requested : 4096;
            w.EnvChange(1, conn.Database, "master");
            w.EnvChange(7, TdsWriter.Collation, Array.Empty<byte>());
            long p = w.BeginLen(0xAD);
            w.Byte(1); w.Bytes(new byte[] { 0x74, 0, 0, 4 });                       // TDS 7.4
            w.BVarChar("Microsoft SQL Server"); w.Bytes(new byte[] { 12, 0, 0x07, 0xD0 });
            w.EndLen(p);
            w.EnvChange(4, size.ToString(), packetSize.ToString());
            w.Done(0xFD, 0, 0, 0);
            return size;
        }

        void Batch(TdsReader r, TdsWriter w)
        {
            r.SkipAllHeaders();
            string sql = r.Rest();
            var sink = new TdsSink(w, false, "");
            Match m;
            if ((m = BulkMetaQuery.Match(sql)).Success) Run(sink, () => BulkMetadata(LastPart(m.Groups[1].Value), sink));
            else if ((m = InsertBulk.Match(sql)).Success) { bulkTable = LastPart(m.Groups[1].Value); bulkKeepNulls = KeepNulls.IsMatch(sql); }
            else Run(sink, () => conn!.ExecuteBatch(sql, Array.Empty<Param>(), sink));
            SyncTransaction(w, 0);
            sink.Finish(0xFD, false);
        }

        void Rpc(TdsReader r, TdsWriter w)
        {
            r.SkipAllHeaders();
            while (true)
            {
                int nameLength = r.UShort();
                // Of the system procedure ids, only 10 is mapped (to sp_executesql). Any other id
                // runs under a placeholder name, while SQL Server also serves ids such as
                // sp_prepare and sp_execute.
                string name = nameLength != 0xFFFF ? r.Ucs2(nameLength) : r.UShort() == 10 ? "sp_executesql" : "(unsupported system procedure)";
                r.UShort(); // option flags
                var ps = new List<Param>();
                var types = new List<TdsType>();
                while (!r.End && r.Peek() != 0x80 && r.Peek() != 0xFF)
                {
                    string pname = r.BVarChar();
                    byte status = r.Byte();
                    var t = TdsTypes.ReadTypeInfo(r);
                    object? value = TdsTypes.ReadValue(r, t);
                    if (status == 0x02) continue; // an input left at the procedure's default: not passed
                    ps.Add(new Param { Name = pname, Kind = TdsTypes.KindOf(t), Value = value, IsOutput = (status & 1) != 0, Precision = t.Precision, Scale = t.Scale });
                    types.Add(t);
                }
                bool last = r.End;
                if (!last) r.Byte(); // the separator before the next RPC of a batch of RPCs
                var sink = new TdsSink(w, true, name);
                bool executeSql = LastPart(name).Equals("sp_executesql", StringComparison.OrdinalIgnoreCase);
                if (executeSql)
                {
                    string sql = ps.Count > 0 ? ps[0].Value as string ?? "" : "";
                    var args = ps.Count > 2 ? ps.GetRange(2, ps.Count - 2) : new List<Param>();
                    Run(sink, () => conn!.ExecuteBatch(sql, args, sink));
                }
                else Run(sink, () => conn!.ExecuteProcedure(name, ps, sink));
                sink.CloseResult();
                if (!executeSql && sink.Status == null) sink.Status = 0;
                if (sink.Status != null) { w.Byte(0x79); w.Int(sink.Status.Value); }
                for (int i = 0; i < ps.Count; i++)
                {
                    if (!ps[i].IsOutput) continue;
                    var result = sink.Outputs.Find(o => string.Equals(o.Name.TrimStart('@'), ps[i].Name.TrimStart('@'), StringComparison.OrdinalIgnoreCase));
                    var p = new Param { Name = ps[i].Name, Kind = ps[i].Kind, Value = result != null ? result.Value : ps[i].Value, IsOutput = true };
                    w.ReturnValue(i, p, types[i].Precision, types[i].Scale);
                }
                SyncTransaction(w, 0);
                sink.Finish(0xFE, !last);
                if (last) break;
            }
        }

        void TransactionRequest(TdsReader r, TdsWriter w)
        {
            r.SkipAllHeaders();
            int request = r.UShort();
            var sink = new TdsSink(w, false, "");
            var c = conn!;
            int force = 0;
            switch (request)
            {
                case 5: // TM_BEGIN_XACT
                    if (Run(sink, c.BeginTransaction)) force = 8;
                    break;
                case 7: // TM_COMMIT_XACT
                    if (c.TranCount > 0) Run(sink, c.Commit);
                    force = 9;
                    break;
                case 8: // TM_ROLLBACK_XACT (to a savepoint when named: not kept here)
                    if (r.End || r.BVarChar().Length == 0)
                    {
                        if (c.TranCount > 0) Run(sink, c.Rollback);
                        force = 10;
                    }
                    break;
            }
            SyncTransaction(w, force);
            sink.Finish(0xFD, false);
        }

        /// <summary>Tells SqlClient of a transaction begun or ended (ENVCHANGE 8, 9, 10): on a
        /// transaction manager request (force), or when a batch changed the engine's transaction.</summary>
        void SyncTransaction(TdsWriter w, int force)
        {
            int count = conn!.TranCount;
            if (force == 8 || (force == 0 && count > 0 && tranId == 0))
            {
                tranId = ++lastTranId;
                w.EnvChange(8, BitConverter.GetBytes(tranId), Array.Empty<byte>());
            }
            else if ((force == 9 || force == 10 || (force == 0 && count == 0)) && tranId != 0)
            {
                w.EnvChange(force == 9 ? 9 : 10, Array.Empty<byte>(), BitConverter.GetBytes(tranId));
                tranId = 0;
            }
        }

        /// <summary>SqlBulkCopy's first batch: @@trancount, the table's columns, their collations.</summary>
        void BulkMetadata(string table, TdsSink sink)
        {
            var cols = conn!.DescribeTable(table);
            if (cols.Count == 0) { sink.Error(208, $"Invalid object name '{table}'.", 1); return; }
            sink.Columns(new[] { new ColumnInfo { Name = "", Kind = SqlKind.Int } });
            sink.Row(new object?[] { (long)conn.TranCount });
            sink.Done(1);
            sink.Columns(cols);
            sink.Done(0);
            sink.Columns(new[]
            {
                new ColumnInfo { Name = "colid", Kind = SqlKind.Int },
                new ColumnInfo { Name = "name", Kind = SqlKind.NVarChar },
                new ColumnInfo { Name = "tds_collation", Kind = SqlKind.VarBinary },
                new ColumnInfo { Name = "collation_name", Kind = SqlKind.NVarChar },
            });
            for (int i = 0; i < cols.Count; i++)
            {
                bool text = cols[i].Kind == SqlKind.NVarChar;
                // Every NVarChar column reports the collation name Chinese_PRC_CI_AS and the
                // single TdsWriter.Collation value, whereas SQL Server reports each column's own
                // collation.
                sink.Row(new object?[] { (long)(i + 1), cols[i].Name, text ? TdsWriter.Collation : null, text ? "Chinese_PRC_CI_AS" : null });
            }
            sink.Done(cols.Count);
        }

        /// <summary>BulkLoad (0x07): COLMETADATA then ROW tokens for the table of the last `insert bulk`.</summary>
        void BulkLoad(TdsReader r, TdsWriter w)
        {
            var sink = new TdsSink(w, false, "");
            Run(sink, () =>
            {
                if (bulkTable == null || r.Byte() != 0x81) throw new InvalidDataException("bulk load without `insert bulk` and COLMETADATA");
                int n = r.UShort();
                var types = new TdsType[n];
                var names = new string[n];
                for (int i = 0; i < n; i++)
                {
                    r.Int(); r.UShort(); // user type, flags
                    types[i] = TdsTypes.ReadTypeInfo(r);
                    if (types[i].Type is 0x22 or 0x23 or 0x63) for (int parts = r.Byte(); parts > 0; parts--) r.Ucs2(r.UShort());
                    names[i] = r.BVarChar();
                }
                var rows = new List<object?[]>();
                while (!r.End && r.Peek() == 0xD1)
                {
                    r.Byte();
                    var row = new object?[n];
                    for (int i = 0; i < n; i++) row[i] = TdsTypes.ReadValue(r, types[i]);
                    rows.Add(row);
                }
                conn!.BulkInsert(bulkTable, names, rows, bulkKeepNulls);
                sink.Done(rows.Count);
            });
            SyncTransaction(w, 0);
            sink.Finish(0xFD, false);
        }

        /// <summary>Runs engine work; an exception it throws becomes an ERROR token.</summary>
        static bool Run(TdsSink sink, Action work)
        {
            try { work(); return true; }
            catch (Exception e) { sink.Error(50000, e.Message, 1); return false; }
        }

        /// <summary>The object name of `[db].[dbo].[T]`, `dbo.T` or `T`: T.</summary>
        static string LastPart(string name)
        {
            string last = name.Trim();
            foreach (Match m in NamePart.Matches(name))
                last = m.Groups[1].Success ? m.Groups[1].Value.Replace("]]", "]") : m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value;
            return last;
        }
    }

    /// <summary>Writes what the engine reports as tokens: COLMETADATA, ROW, DONE/DONEINPROC, ERROR.</summary>
    sealed class TdsSink : IResultSink
    {
        readonly TdsWriter w;
        readonly bool inProc;
        readonly string procedure;
        IReadOnlyList<ColumnInfo>? columns;
        bool resultOpen, errorPending;
        long rows;
        public int? Status;
        public readonly List<Param> Outputs = new List<Param>();

        public TdsSink(TdsWriter w, bool inProc, string procedure)
        {
            this.w = w;
            this.inProc = inProc;
            this.procedure = procedure;
        }

        public void Columns(IReadOnlyList<ColumnInfo> cols)
        {
            if (resultOpen) Done(rows);
            columns = cols;
            w.ColMetaData(cols);
            resultOpen = true;
            rows = 0;
        }

        public void Row(object?[] values)
        {
            if (columns == null || !resultOpen) return;
            long start = w.Buf.Position;
            try { w.Row(columns, values); rows++; }
            catch (Exception e)
            {
                w.Buf.SetLength(start);
                Error(245, "Conversion failed: " + e.Message, 1);
            }
        }

        public void Done(long? rowCount)
        {
            if (rowCount == null && !resultOpen && !errorPending) return;
            int status = 0x01 | (rowCount != null ? 0x10 : 0) | (errorPending ? 0x02 : 0);
            w.Done(inProc ? 0xFF : 0xFD, status, resultOpen ? 0xC1 : 0, rowCount ?? 0);
            resultOpen = errorPending = false;
        }

        public void Error(int number, string message, int line)
        {
            w.Error(number, message, line, procedure);
            errorPending = true;
        }

        public void ReturnStatus(int value) => Status = value;

        public void OutputParam(Param p) => Outputs.Add(p);

        /// <summary>Ends a result set the engine left open.</summary>
        public void CloseResult() { if (resultOpen) Done(rows); }

        /// <summary>The closing DONE (batch) or DONEPROC (RPC); `more` when another RPC follows.</summary>
        public void Finish(int token, bool more)
        {
            CloseResult();
            w.Done(token, (more ? 0x01 : 0) | (errorPending ? 0x02 : 0), 0, 0);
        }
    }
}
