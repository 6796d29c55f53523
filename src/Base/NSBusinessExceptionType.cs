/*
 * Three severity levels for business exceptions, numbered from Default as 0.
 */
namespace BelleRia.Base
{
    /// <summary>
    /// 业务异常类型
    /// </summary>
    public enum NSBusinessExceptionType
    {
        Default,
        Warning,
        Error
    }
}
