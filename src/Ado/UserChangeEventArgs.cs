/*
 * Carries the old and new account, the old and new department ID and the user ID to handlers of an
 * event about a user change. Each property only reads or writes its own backing field, with no
 * checks, so any of the strings may be null, and UserID is a long.
 */
using System;
using System.Web;
using System.Data.SqlClient;
using System.Web.SessionState;


namespace BelleRia.Ado
{
	///<summary>
	/// 当修改用户持有的部门时触发的事件参数
	///</summary>
	public class UserChangeEventArgs : EventArgs
	{
		private string  _oldAccount;
		private string  _newAccount;
		private long    _userID;	
        private string _oldDepartmentID;
        private string _newDepartmentID;

		/// <summary>
		/// 旧账号
		/// </summary>
		public string OldAccount
		{
			get{ return _oldAccount; }
			set{ _oldAccount = value; }
		}
		
		/// <summary>
		/// 新账号
		/// </summary>
		public string NewAccount
		{
			get{ return _newAccount; }
			set{ _newAccount = value; }
		}

        /// <summary>
        /// 旧的部门char
        /// </summary>
        public string OldDepartmentID
        {
            get { return _oldDepartmentID; }
            set { _oldDepartmentID = value; }
        }
        /// <summary>
        /// 新的部门char
        /// </summary>
        public string NewDepartmentID
        {
            get { return _newDepartmentID; }
            set { _newDepartmentID = value; }
        }

		/// <summary>
		/// 用户ID
		/// </summary>
		public long UserID 
		{
			get{ return _userID; }
			set{ _userID = value; }
		}
	}
	
}
