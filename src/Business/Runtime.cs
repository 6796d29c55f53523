/*
 * Process-wide cache of table structures, keyed by table name.
 */
using System.Collections;

namespace BelleRia.Business
{
    /// <summary>
    /// 运行时缓存：表结构
    /// </summary>
    public class Runtime
    {
        /// <summary>
        /// The private constructor makes Buffer the only instance, so every caller of getStructures
        /// shares one table.
        /// </summary>
        public static readonly Runtime Buffer = new Runtime();

        /// <summary>
        /// The Synchronized wrapper makes each single read or write thread-safe. A separate lookup
        /// followed by an insert is not atomic, so two threads may both build the same entry.
        /// </summary>
        private Hashtable structures = Hashtable.Synchronized(new Hashtable());

        private Runtime() { }

        /// <summary>
        /// 表名 → 表结构（DataTable）
        /// </summary>
        public Hashtable getStructures()
        {
            return structures;
        }
    }
}
