using System;

namespace BelleRia.Base
{
    /// <summary>
    /// 编码特性
    /// </summary>
    public class CodeAttribute : Attribute
    {
        /// <summary>
        /// 编码
        /// </summary>
        public string Code = string.Empty;

        /// <summary>
        /// 初始化一个<see cref="CodeAttribute"/>类型的新实例。
        /// </summary>
        /// <param name="code">编码</param>
        public CodeAttribute(string code)
        {
            // Code starts empty, but the constructor always overwrites it, null included.
            Code = code;
        }
    }
}
