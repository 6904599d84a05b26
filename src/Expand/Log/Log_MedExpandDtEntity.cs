/*
 * Holds one detail row of a log: patient identifiers, an item code and name, an optional
 * pre-execution time, an integer error type, an error message, a remark and an update time.
 * LogModel pairs a list of these with one master entity, and both types expose a LogMtID string.
 * Each property is a virtual wrapper over a private field with no validation, and the class is
 * marked Serializable.
 */
using System;

namespace BRARARIO.Common.Expand.Log
{
	/// <summary>
	/// Log_MedExpandDtEntity object.
	/// </summary>
	[Serializable]
	public class Log_MedExpandDtEntity 
	{
		#region Member Variables
		
		private string _logdtid;
		private string _logmtid;
		private string _ptname;
		private string _visitno;
		private string _charno;
		private string _itemno;
		private string _itemname;
		/// <summary>
		/// Nullable, so a row can carry no pre-execution time; the other time field on this class
		/// is a plain DateTime and cannot be null.
		/// </summary>
		private DateTime? _preexectime;
		/// <summary>
		/// An int, so it reads as 0 when never set; this class defines no meaning for any value.
		/// </summary>
		private int _errortype;
		private string _errormsg;
		private string _remark;
		/// <summary>
		/// LogModel's constructor stamps only the master's UpdateTime, not this one, so a detail
		/// row added without setting it reads as DateTime.MinValue.
		/// </summary>
		private DateTime _updatetime;
		
		#endregion
        /// <summary>
        /// 日志ID
        /// </summary>
		public virtual string LogDtID
		{
			get { return _logdtid; }
			set { _logdtid = value; }
		}
        /// <summary>
        /// 日志ID
        /// </summary>
		public virtual string LogMtID
		{
            get { return _logmtid; }
            set { _logmtid = value; }
		}
        /// <summary>
        /// 患者姓名
        /// </summary>
		public virtual string PtName
		{
            get { return _ptname; }
            set { _ptname = value; }
		}
        /// <summary>
        /// 患者就诊号
        /// </summary>
		public virtual string VisitNo
		{
            get { return _visitno; }
            set { _visitno = value; }
		}
        /// <summary>
        /// 患者病历号
        /// </summary>
		public virtual string CharNo
		{
            get { return _charno; }
            set { _charno = value; }
		}
        /// <summary>
        /// 项目编码
        /// </summary>
		public virtual string ItemNo
		{
            get { return _itemno; }
            set { _itemno = value; }
		}
        /// <summary>
        /// 项目名称
        /// </summary>
		public virtual string ItemName
		{
            get { return _itemname; }
            set { _itemname = value; }
		}
        /// <summary>
        /// 预处方时间
        /// </summary>
		public virtual DateTime? PreExecTime
		{
            get { return _preexectime; }
            set { _preexectime = value; }
		}
        /// <summary>
        /// 日志类型
        /// </summary>
		public virtual int ErrorType
		{
            get { return _errortype; }
            set { _errortype = value; }
		}
        /// <summary>
        /// 错误信息
        /// </summary>
		public virtual string ErrorMsg
		{
            get { return _errormsg; }
            set { _errormsg = value; }
		}
        /// <summary>
        /// 备注
        /// </summary>
		public virtual string Remark
		{
            get { return _remark; }
            set { _remark = value; }
		}
        /// <summary>
        /// 操作时间
        /// </summary>
		public virtual DateTime UpdateTime
		{
            get { return _updatetime; }
            set { _updatetime = value; }
		}

    }
}
