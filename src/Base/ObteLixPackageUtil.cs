using System.Collections.Generic;
using NSCommon;


namespace BelleRia.Base
{
    /// <summary>
    /// 处理新观装箱接口调用的相关的工具类
    /// </summary>
    public class ObteLixPackageUtil
    {
        /// <summary>
        /// 通用的获取返回结果
        /// </summary>
        /// <param name="lst"></param>
        /// <returns></returns>
        public static ObteLixResponseData GetResponseData<T>(List<T> lst)
        {
            // With no ReturnCode, a null list yields "-1" "数据为空", and an empty list still
            // succeeds.
            return GetResponseData<T>(lst, null);
        }

        /// <summary>
        /// 通用的获取返回结果
        /// </summary>
        /// <param name="lst"></param>
        /// <returns></returns>
        public static ObteLixResponseData GetResponseData<T>(NSList<T> lst) where T : NSEntityBase, new()
        {
            return GetResponseData(lst, null);
        }

        /// <summary>
        /// 通用的获取返回结果
        /// </summary>
        /// <param name="rc"></param>
        /// <returns></returns>
        public static ObteLixResponseData GetResponseData(ReturnCode rc)
        {
            // A null rc is treated as a server failure. Only a negative Code counts as an error,
            // so a Code of 0 or above succeeds and rc itself becomes the single record, counted.
            if (rc == null)
            {
                return new ObteLixResponseData("-1", "服务器执行出错");
            }
            else if (rc.Code < 0)
            {
                return new ObteLixResponseData(rc.Code.ToString(), rc.Summary);
            }
            else
            {
                ObteLixResponseData rd = new ObteLixResponseData("0000", "处理成功");
                rd.Record.Add(rc);
                rd.RecordCount = rd.Record.Count;
                return rd;
            }
        }

        /// <summary>
        /// 通用的获取返回结果
        /// </summary>
        /// <param name="lst"></param>
        /// <param name="rc"></param>
        /// <returns></returns>
        public static ObteLixResponseData GetResponseData<T>(List<T> lst, ReturnCode rc)
        {
            // A negative rc takes priority over the list contents and always reports "-1", not the
            // original code.
            if (rc != null && rc.Code < 0)
            {
                return new ObteLixResponseData("-1", rc.Summary);
            }
            else if (lst == null)
            {
                return new ObteLixResponseData("-1", "数据为空");
            }
            else
            {

                ObteLixResponseData rd = new ObteLixResponseData("0000", "处理成功");
                // RecordCount is set from the list before the records are added, and the Record
                // setter is not run, so the count stays lst.Count.
                rd.RecordCount = lst.Count;
                if (rd.Record == null)
                    rd.Record = new List<object>();
                foreach (T item in lst)
                {
                    rd.Record.Add(item);
                }
                return rd;
            }
        }


        /// <summary>
        /// 通用的获取返回结果
        /// </summary>
        /// <param name="lst"></param>
        /// <param name="rc"></param>
        /// <returns></returns>
        public static ObteLixResponseData GetResponseData<T>(NSList<T> lst, ReturnCode rc) where T : NSEntityBase, new()
        {
            if (rc != null && rc.Code < 0)
            {
                return new ObteLixResponseData("-1", rc.Summary);
            }
            else if (lst == null || lst.Count <= 0)
            {
                return new ObteLixResponseData("-1", "数据为空");
            }
            else
            {

                ObteLixResponseData rd = new ObteLixResponseData("0000", "处理成功");
                // RecordCount comes from RecodeCount, not from Count, so it can differ from the
                // number of records added.
                rd.RecordCount = lst.RecodeCount;
                if (rd.Record == null)
                    rd.Record = new List<object>();
                foreach (T item in lst)
                {
                    rd.Record.Add(item);
                }
                return rd;
            }
        }

    }
}
