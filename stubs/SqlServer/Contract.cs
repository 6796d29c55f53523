// A replacement for SQL Server for this project, not a SQL Server: the types that the TDS
// front end (Tds*.cs) and the T-SQL engine over SQLite (Engine*.cs) hand to each other.
using System;
using System.Collections.Generic;

namespace SqlServerStandIn
{
    /// <summary>The SQL Server types that go over the wire.</summary>
    public enum SqlKind { Int, BigInt, Bit, Decimal, Float, DateTime, NVarChar, VarBinary }

    public sealed class ColumnInfo
    {
        public string Name = "";
        public SqlKind Kind = SqlKind.NVarChar;
        public byte Precision = 18;
        public byte Scale = 0;
        public bool Nullable = true;
        public bool Identity;
    }

    /// <summary>A parameter of an RPC call or of sp_executesql. Values are null, long, bool,
    /// decimal, double, DateTime, string or byte[].</summary>
    public sealed class Param
    {
        public string Name = "";   // with its '@'
        public SqlKind Kind;
        public object? Value;
        public bool IsOutput;
        /// <summary>A decimal's precision and scale as the client declared them.</summary>
        public byte Precision = 38, Scale = 15;
    }

    /// <summary>What a batch or a procedure sends back, in order.</summary>
    public interface IResultSink
    {
        /// <summary>A result set starts (followed by Row calls).</summary>
        void Columns(IReadOnlyList<ColumnInfo> columns);
        void Row(object?[] values);
        /// <summary>A statement ended: the rows of the result set just sent, or the rows affected;
        /// null when the statement counts nothing (DECLARE, SET...).</summary>
        void Done(long? rowCount);
        /// <summary>A failure; the batch stops after it unless a CATCH takes it.</summary>
        void Error(int number, string message, int line);
        /// <summary>The value a procedure RETURNs (0 when it returns none).</summary>
        void ReturnStatus(int value);
        /// <summary>An output parameter's value after a procedure ran.</summary>
        void OutputParam(Param p);
    }

    public interface IEngineConnection : IDisposable
    {
        string Database { get; }
        int TranCount { get; }
        /// <summary>A SQL batch, or sp_executesql's statement with its parameters.</summary>
        void ExecuteBatch(string sql, IReadOnlyList<Param> parameters, IResultSink sink);
        /// <summary>An RPC call of a procedure by name.</summary>
        void ExecuteProcedure(string name, IReadOnlyList<Param> parameters, IResultSink sink);
        void BeginTransaction();
        void Commit();
        void Rollback();
        /// <summary>A pooled connection reused: drop its temp tables and variables.</summary>
        void Reset();
        /// <summary>The columns of a table, for SqlBulkCopy's metadata.</summary>
        IReadOnlyList<ColumnInfo> DescribeTable(string table);
        /// <summary>Rows of an `insert bulk`, identity values kept; a null takes the column's
        /// default unless keepNulls (SqlBulkCopyOptions.KeepNulls, `with (KEEP_NULLS)`).</summary>
        void BulkInsert(string table, IReadOnlyList<string> columns, IEnumerable<object?[]> rows, bool keepNulls);
    }

    public interface IEngine
    {
        /// <summary>Opens a connection on a database, created on first use and given the schema.</summary>
        IEngineConnection Open(string database);
    }
}
