/*
 * Flattens a message to one line: null becomes "", and each CR and each LF becomes a space, so
 * CRLF turns into two spaces.
 */
namespace BelleRia.Base
{
    public class PublicFrame
    {
        /// <summary>
        /// 把消息整理成一行，便于写入日志
        /// </summary>
        public string GetReplacedMessage(string message)
        {
            return PublicFuction.CNullToStr(message).Replace("\r", " ").Replace("\n", " ");
        }
    }
}
