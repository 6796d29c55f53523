/*
 * Carries an operation's result code and its text. Code defaults to 0, and Summary starts as ""
 * rather than null, so callers can concatenate or test it directly.
 */
namespace BelleRia.Base
{
    /// <summary>
    /// 操作返回结果：Code 为返回码（负数为失败），Summary 为说明
    /// </summary>
    public class ReturnCode
    {
        private int _code;

        public int Code
        {
            get { return _code; }
            set { _code = value; }
        }

        private string _summary = string.Empty;

        public string Summary
        {
            get { return _summary; }
            set { _summary = value; }
        }
    }
}
