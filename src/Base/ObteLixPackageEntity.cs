/*
 * Defines the envelope types for a request and a response. A header of five strings is shared by
 * both directions, the request body is held as an untyped object, and the response body carries a
 * result code, a message, a record count and a list of records. The only behaviour is in
 * ObteLixResponseData: the two-argument constructor starts an empty record list, and assigning
 * Record also sets RecordCount to that list's size.
 */
using System.Collections.Generic;

namespace BelleRia.Base
{
    /// <summary>
    /// 用于接收请求数据的处理类
    /// </summary>
    public class ObteLixRequestPackage
    {
        private ObteLixHead _head;
        /// <summary>
        /// Untyped, so the body can be any object; nothing here checks or converts it.
        /// </summary>
        private object _data;

        public ObteLixHead Head
        {
            get { return _head; }
            set { _head = value; }
        }
        public object Data
        {
            get { return _data; }
            set { _data = value; }
        }
    }

    /// <summary>
    /// 数据包
    /// </summary>
    public class ObteLixHead
    {
        /// <summary>
        /// All five header values start as null and are plain stored strings.
        /// </summary>
        private string _NWVersion;
        private string _NWCode;
        private string _NWGUID;
        private string _NWExID;
        private string _NWPartner;

        /// <summary>
        /// 版本
        /// </summary>
        public string NWVersion
        {
            get { return _NWVersion; }
            set { _NWVersion = value; }
        }

        /// <summary>
        /// 功能代码
        /// </summary>
        public string NWCode
        {
            get { return _NWCode; }
            set { _NWCode = value; }
        }

        /// <summary>
        /// 安全密钥
        /// </summary>
        public string NWGUID
        {
            get { return _NWGUID; }
            set { _NWGUID = value; }
        }
        /// <summary>
        /// 扩展参数
        /// </summary>
        public string NWExID
        {
            get { return _NWExID; }
            set { _NWExID = value; }
        }
        /// <summary>
        /// 操作标识
        /// </summary>
        public string NWPartner
        {
            get { return _NWPartner; }
            set { _NWPartner = value; }
        }
    }

    /// <summary>
    /// 请求数据包装的抽象类
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class ObteLixRequestData<T>
    {
        /// <summary>
        /// A public field rather than a property; the caller fixes T.
        /// </summary>
        public T Data;
    }

    /// <summary>
    /// 请求返回的数据包装处理类
    /// </summary>
    public class ObteLixRsponsePackage
    {
        private ObteLixHead _head;
        private ObteLixResponseData _data;

        public ObteLixHead Head
        {
            get { return _head; }
            set { _head = value; }
        }

        public ObteLixResponseData Data
        {
            get { return _data; }
            set { _data = value; }
        }
    }

    /// <summary>
    /// 返回结果数据包装
    /// </summary>
    public class ObteLixResponseData
    {
        private string _code;
        private string _msg;
        private int _recordCount;
        private List<object> _Record;

        /// <summary>
        /// Leaves Record null and RecordCount 0, so Record.Add throws until Record is assigned. The
        /// two-argument constructor starts an empty list instead.
        /// </summary>
        public ObteLixResponseData()
        { }

        public ObteLixResponseData(string cd, string msg)
        {
            _code = cd;
            _msg = msg;
            _Record = new List<object>();
        }

        /// <summary>
        /// 网络索取运行结果码
        /// </summary>
        public string NWRespCode
        {
            get { return _code; }
            set { _code = value; }
        }
        /// <summary>
        /// 错误信息
        /// </summary>
        public string NWErrMsg
        {
            get { return _msg; }
            set { _msg = value; }
        }

        /// <summary>
        /// 记录条数
        /// </summary>
        public int RecordCount
        {
            // Settable on its own, so it equals Record.Count only when Record was just assigned or
            // both were kept in step.
            get { return _recordCount; }
            set { _recordCount = value; }
        }
        public List<object> Record
        {
            get { return _Record; }
            set
            {
                // Assigning a list of 3 sets RecordCount to 3, but later Add calls on that list
                // leave it at 3. Assigning null throws at value.Count before either field changes.
                this.RecordCount = value.Count;
                this._Record = value;
            }
        }

    }

}
