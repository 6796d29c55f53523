using System.Collections.Generic;

namespace NSCommon
{
    /// <summary>
    /// 实体基类
    /// </summary>
    public class NSEntityBase
    {
    }

    /// <summary>
    /// 实体列表；RecodeCount 为总记录数，分页时可与 Count 不同
    /// </summary>
    public class NSList<T> : List<T> where T : NSEntityBase, new()
    {
        public int RecodeCount;
    }
}
