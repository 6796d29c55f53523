/*
 * Request model with one integer ID, which stays zero until set.
 */
namespace BelleRia.Base
{
    public class AjaxRequest
    {
        /// <summary>
        /// 子帐套配置ID
        /// </summary>
        public int SubDBConfigID { get; set; }

        public AjaxRequest()
        {
        }
    }
}
