/*
 * Gives the logged-in user's id from the session.
 */
using System.Web;

namespace BelleRia.Base
{
    /// <summary>
    /// 当前登录用户
    /// </summary>
    public class SystemUsers
    {
        /// <summary>
        /// Session["UserID"]，未登录为 0
        /// </summary>
        public static long UserID
        {
            get
            {
                // Returns 0 when there is no request (e.g. a background thread) or no session
                // state.
                if (HttpContext.Current == null || HttpContext.Current.Session == null)
                {
                    return 0;
                }
                // A missing or non-numeric Session value also converts to 0.
                return PublicFuction.CNullToInt64(HttpContext.Current.Session["UserID"]);
            }
        }
    }
}
