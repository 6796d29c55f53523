using System.Collections.Generic;
using System.Data;

namespace BelleRia.Matrix
{
    /// <summary>
    /// 矩阵：编号、名称及维度信息（条件列在前、结果列在后）
    /// </summary>
    public class MatrixModule
    {
        /// <summary>
        /// 矩阵编号
        /// </summary>
        public string MID { get; set; }

        /// <summary>
        /// 矩阵名称
        /// </summary>
        public string MName { get; set; }

        /// <summary>
        /// 维度信息：MID, DID, Name, OrderBy, Type（0 条件，1 结果）
        /// </summary>
        public DataTable TitleInfo { get; set; }
    }

    /// <summary>
    /// 矩阵查询请求：{"M":"矩阵名称","R":"结果列名称","C":[{"条件列名称":"值"}, ...]}
    /// </summary>
    public class MatrixSelectModule
    {
        /// <summary>
        /// 矩阵名称
        /// </summary>
        public string M { get; set; }

        /// <summary>
        /// 结果列名称
        /// </summary>
        public string R { get; set; }

        /// <summary>
        /// 条件组：每项是一个 JSON 对象（反序列化后 ToString 即其 JSON 文本）
        /// </summary>
        public List<object> C { get; set; }
    }

    /// <summary>
    /// 矩阵的完整数据：名称、条件列、结果列和格子数据
    /// </summary>
    public class MatrixShowModule
    {
        /// <summary>
        /// 矩阵编号
        /// </summary>
        public string MID { get; set; }

        /// <summary>
        /// 矩阵名称
        /// </summary>
        public string MatrixName { get; set; }

        /// <summary>
        /// 排序
        /// </summary>
        public int OrderBy { get; set; }

        /// <summary>
        /// 条件列
        /// </summary>
        public List<MatrixConditionModule> C { get; set; } = new List<MatrixConditionModule>();

        /// <summary>
        /// 结果列
        /// </summary>
        public List<MatrixResultModule> R { get; set; } = new List<MatrixResultModule>();

        /// <summary>
        /// 格子数据
        /// </summary>
        public List<MatrixFinalModule> F { get; set; } = new List<MatrixFinalModule>();
    }

    /// <summary>
    /// 条件列
    /// </summary>
    public class MatrixConditionModule
    {
        /// <summary>
        /// 条件列编号
        /// </summary>
        public string CID { get; set; }

        /// <summary>
        /// 条件列名称
        /// </summary>
        public string ConditionName { get; set; }

        /// <summary>
        /// 排序
        /// </summary>
        public int OrderBy { get; set; }
    }

    /// <summary>
    /// 结果列
    /// </summary>
    public class MatrixResultModule
    {
        /// <summary>
        /// 结果列编号
        /// </summary>
        public string RID { get; set; }

        /// <summary>
        /// 结果列名称
        /// </summary>
        public string ResultName { get; set; }

        /// <summary>
        /// 排序
        /// </summary>
        public int OrderBy { get; set; }
    }

    /// <summary>
    /// 矩阵格子：按值比较（所有成员相等即相等）
    /// </summary>
    public class MatrixFinalModule
    {
        /// <summary>
        /// 所属列编号（CID 或 RID）
        /// </summary>
        public string DID { get; set; }

        /// <summary>
        /// 行号
        /// </summary>
        public int RowNum { get; set; }

        /// <summary>
        /// 列号
        /// </summary>
        public int ColumnNum { get; set; }

        /// <summary>
        /// 格子值
        /// </summary>
        public string LatticeValue { get; set; }

        public string KeyID { get; set; }

        public string Code { get; set; }

        public string Name { get; set; }

        public override bool Equals(object obj)
        {
            MatrixFinalModule m = obj as MatrixFinalModule;
            if (m == null)
            {
                return false;
            }
            return DID == m.DID
                && RowNum == m.RowNum
                && ColumnNum == m.ColumnNum
                && LatticeValue == m.LatticeValue
                && KeyID == m.KeyID
                && Code == m.Code
                && Name == m.Name;
        }

        public override int GetHashCode()
        {
            unchecked
            {
                int hash = 17;
                hash = hash * 31 + (DID == null ? 0 : DID.GetHashCode());
                hash = hash * 31 + RowNum;
                hash = hash * 31 + ColumnNum;
                hash = hash * 31 + (LatticeValue == null ? 0 : LatticeValue.GetHashCode());
                hash = hash * 31 + (KeyID == null ? 0 : KeyID.GetHashCode());
                hash = hash * 31 + (Code == null ? 0 : Code.GetHashCode());
                hash = hash * 31 + (Name == null ? 0 : Name.GetHashCode());
                return hash;
            }
        }
    }
}
