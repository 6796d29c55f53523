using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls; 

namespace BelleRia.Base
{
    /// <summary>
    /// One selectable database. IsChecked is 1 for the user's current choice.
    /// </summary>
    public class DBAccess
    {
        public long DBAccessID;
        public string DBAccessName;
        public string ConnStr;
        public int IsChecked;
    }
}
