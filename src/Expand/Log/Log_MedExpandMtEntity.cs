/*
 * Holds the master row of a log: start and end times, a department's number, code and name,
 * integer type and status codes, a remark and an update time. LogModel creates one of these per
 * instance with UpdateTime set to DateTime.Now and pairs it with a list of detail rows. Each
 * property is a virtual wrapper over a private field with no checks.
 */
using System;

namespace BRARARIO.Common.Expand.Log
{
	/// <summary>
	/// Log_MedExpandMtEntity object.
	/// </summary>
	[Serializable]
	public class Log_MedExpandMtEntity 
	{
		#region Member Variables
		
		private string _logmtid;
		/// <summary>
		/// Both times are nullable, so a start can be recorded with no end; nothing here checks
		/// that the end comes after the start.
		/// </summary>
		private DateTime? _expandstarttime;
		private DateTime? _expandendtime;
		private DateTime _updatetime;
		private string _departno;
		private string _departcode;
		private string _departname;
		/// <summary>
		/// Both are ints and read as 0 when unset; no set of valid values is defined in this class.
		/// </summary>
		private int _expandtype;
		private int _expandstatus;
		private string _remark;
		
		#endregion

        /// <summary>
        /// 运营日志ID
        /// </summary>
		public virtual string LogMtID
		{
			get { return _logmtid; }
			set { _logmtid = value; }
		}
        /// <summary>
        /// 运营开始时间
        /// </summary>
		public virtual DateTime? ExpandStartTime
		{
            get { return _expandstarttime; }
            set { _expandstarttime = value; }
		}
        /// <summary>
        /// 运营结束时间
        /// </summary>
		public virtual DateTime? ExpandEndTime
		{
            get { return _expandendtime; }
            set { _expandendtime = value; }
		}
        /// <summary>
        /// 更新时间
        /// </summary>
		public virtual DateTime UpdateTime
		{
            get { return _updatetime; }
            set { _updatetime = value; }
		}
        /// <summary>
        /// 科室编号
        /// </summary>
		public virtual string DepartNo
		{
            get { return _departno; }
            set { _departno = value; }
		}
        /// <summary>
        /// 科室code
        /// </summary>
		public virtual string DepartCode
		{
            get { return _departcode; }
            set { _departcode = value; }
		}
        /// <summary>
        /// 科室名称
        /// </summary>
		public virtual string DepartName
		{
            get { return _departname; }
            set { _departname = value; }
		}
        /// <summary>
        /// 日志类型
        /// </summary>
		public virtual int ExpandType
		{
            get { return _expandtype; }
            set { _expandtype = value; }
		}
        /// <summary>
        /// 运营状态
        /// </summary>
		public virtual int ExpandStatus
		{
            get { return _expandstatus; }
            set { _expandstatus = value; }
		}
        /// <summary>
        /// 备注
        /// </summary>
		public virtual string ReMark
		{
            get { return _remark; }
            set { _remark = value; }
		}

    }
}
