namespace BelleRia.Matrix
{
    /// <summary>
    /// 矩阵编辑操作类型（OpMatrix 的 opType 参数按数值转换为本枚举）
    /// </summary>
    public enum OpType
    {
        /// <summary>
        /// 保存名称及维度
        /// </summary>
        AddNameAndDimension = 0,
        /// <summary>
        /// 保存名称
        /// </summary>
        MatrixName = 1,
        /// <summary>
        /// 保存维度（重建条件列、结果列，清空数据）
        /// </summary>
        MatrixDimension = 2,
        /// <summary>
        /// 修改维度名称
        /// </summary>
        MatrixDimensionName = 3,
        /// <summary>
        /// 保存数据
        /// </summary>
        MatrixData = 4,
        /// <summary>
        /// 删除矩阵（数据、维度、矩阵）
        /// </summary>
        DelMatrix = 5,
        /// <summary>
        /// 删除维度（数据、维度）
        /// </summary>
        DelDimension = 6,
        /// <summary>
        /// 删除数据
        /// </summary>
        DelData = 7
    }
}
