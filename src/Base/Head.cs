namespace BelleRia.Base
{
    /// <summary>
    /// Plain settable header for service messages; every property starts unset, so string members
    /// are null and NWCode is zero until assigned.
    /// </summary>
    public class Head
    {
        /// <summary>
        /// 版本号
        /// </summary>
        public string NWVersion { get; set; }


        /// <summary>
        /// 消息码
        /// </summary>
        public int NWCode { get; set; }

        /// <summary>
        /// Token
        /// </summary>
        public string NWGUID { get; set; }


        /// <summary>
        /// 调用外部接口ID
        /// </summary>
        public string NWExID { get; set; }

        public Head()
        {
        }
    }
}
