/*
 * Maps rows of an inpatient query to properties: identity and demographics, bed and ward,
 * department and division, admission and discharge times, status flags, insurance codes and nurser
 * details. SelectStr lists the columns in the same order as the backing fields below, and its
 * trailing where 1=1 lets callers append conditions that each begin with AND without
 * special-casing the first. Property names match the column names, so a mapper that matches by
 * name can fill an instance from that query. The class is Serializable and its members are
 * virtual.
 */
using System;

namespace BRARARIO.Common.Expand
{ 
	/// <summary>
	/// V_Select_InPatientEntity object.
	/// </summary>
	[Serializable]
	public class V_Select_InPatientEntity 
	{

        /// <summary>
        /// A public static field rather than a constant, so any code can reassign it and change
        /// every query later built from it. It reads from V_Select_InPatientNoNurse, a name that
        /// differs from the class name, and its leading and trailing spaces let clauses be joined
        /// on directly.
        /// </summary>
        public static string SelectStr = @"   SELECT VisitNo,BedNo,RoomBed,PtName,Ward,Sex,IdNo,Age,AdmitDays,BirthDay,ChartNo,DepartNo,DepartName,DivNo,DivName,VisitType,AdmitTime,CheckInTime,DischargeTime,PreDischargeTime,InHospitalStatus,InfantFlag,MotherVisitNo,DrNo,VisitZone,NhiTypeCode,NhiTypeName,NhiClassCode,NhiClassName,Nurser,NurserName,MedicalGroupNo FROM V_Select_InPatientNoNurse  where 1=1  ";

		#region Member Variables
		
		private string _visitno;
		private string _bedno;
		private string _roombed;
		private string _ptname;
		private string _ward;
		private string _sex;
		private string _idno;
		/// <summary>
		/// Age is text while AdmitDays is a nullable int, so ages must be parsed before they are
		/// compared or sorted as numbers.
		/// </summary>
		private string _age;
		private int? _admitdays;
		/// <summary>
		/// BirthDay and the four time fields below are non-nullable DateTime, so a null from the
		/// query cannot be held as null here; an unset value reads as DateTime.MinValue.
		/// </summary>
		private DateTime _birthday;
		private string _chartno;
		private string _departno;
		private string _departname;
		private string _divno;
		private string _divname;
		private string _visittype;
		private DateTime _admittime;
		private DateTime _checkintime;
		private DateTime _dischargetime;
		private DateTime _predischargetime;
		private int? _inhospitalstatus;
		private int? _infantflag;
		private string _mothervisitno;
		private string _drno;
		private string _visitzone;
		private string _nhitypecode;
		private string _nhitypename;
		private string _nhiclasscode;
		private string _nhiclassname;
		private string _nurser;
		private string _nursername;
		private string _medicalgroupno;
		
		#endregion

        /// <summary>
        /// 就诊号
        /// </summary>
		public virtual string VisitNo
		{
			get { return _visitno; }
			set { _visitno = value; }
		}
        /// <summary>
        /// 床号
        /// </summary>
		public virtual string BedNo
		{
			get { return _bedno; }
			set { _bedno = value; }
		}
        /// <summary>
        /// 床位号
        /// </summary>
		public virtual string RoomBed
		{
            // RoomBed is stored apart from BedNo and Ward; nothing here derives one from another.
            get { return _roombed; }
            set { _roombed = value; }
		}
        /// <summary>
        /// 姓名
        /// </summary>
		public virtual string PtName
		{
            get { return _ptname; }
            set { _ptname = value; }
		}
        /// <summary>
        /// 病房号
        /// </summary>
		public virtual string Ward
		{
            get { return _ward; }
            set { _ward = value; }
		}
        /// <summary>
        /// 性别
        /// </summary>
		public virtual string Sex
		{
            get { return _sex; }
            set { _sex = value; }
		}
        /// <summary>
        /// 身份证号
        /// </summary>
		public virtual string IdNo
		{
            get { return _idno; }
            set { _idno = value; }
		}
        /// <summary>
        /// 年龄
        /// </summary>
		public virtual string Age
		{
            get { return _age; }
            set { _age = value; }
		}
        /// <summary>
        /// 住院天数
        /// </summary>
		public virtual int? AdmitDays
		{
            // Nullable, unlike the time fields, and taken as given rather than computed from
            // AdmitTime in this class.
            get { return _admitdays; }
            set { _admitdays = value; }
		}
        /// <summary>
        /// 出生日期
        /// </summary>
		public virtual DateTime BirthDay
		{
            get { return _birthday; }
            set { _birthday = value; }
		}
        /// <summary>
        /// 病历号
        /// </summary>
		public virtual string ChartNo
		{
            get { return _chartno; }
            set { _chartno = value; }
		}
        /// <summary>
        /// 科室号
        /// </summary>
		public virtual string DepartNo
		{
            get { return _departno; }
            set { _departno = value; }
		}
        /// <summary>
        /// 科室名
        /// </summary>
		public virtual string DepartName
		{
            get { return _departname; }
            set { _departname = value; }
		}
        /// <summary>
        /// 病区号
        /// </summary>
		public virtual string DivNo
		{
            get { return _divno; }
            set { _divno = value; }
		}
        /// <summary>
        /// 病区名
        /// </summary>
		public virtual string DivName
		{
            get { return _divname; }
            set { _divname = value; }
		}
        /// <summary>
        /// 就诊类型
        /// </summary>
		public virtual string VisitType
		{
            get { return _visittype; }
            set { _visittype = value; }
		}
        /// <summary>
        /// 入院时间
        /// </summary>
		public virtual DateTime AdmitTime
		{
            get { return _admittime; }
            set { _admittime = value; }
		}
        /// <summary>
        /// 登记时间
        /// </summary>
		public virtual DateTime CheckInTime
		{
            get { return _checkintime; }
            set { _checkintime = value; }
		}
        /// <summary>
        /// 出院时间
        /// </summary>
		public virtual DateTime DischargeTime
		{
            get { return _dischargetime; }
            set { _dischargetime = value; }
		}
        /// <summary>
        /// 预出院时间
        /// </summary>
		public virtual DateTime PreDischargeTime
		{
            // Like DischargeTime, this cannot be null, so a patient with no planned discharge
            // still carries a value, by default DateTime.MinValue.
            get { return _predischargetime; }
            set { _predischargetime = value; }
		}
        /// <summary>
        /// 在院状态：    0= 挂号，1= 在院，2=预结算，3=已结算，4= 出院，5= 外诊
        /// </summary>
		public virtual int? InHospitalStatus
		{
            // Reads null when never set, which is not the same as the code 0; check HasValue
            // before comparing with the listed codes.
            get { return _inhospitalstatus; }
            set { _inhospitalstatus = value; }
		}
        /// <summary>
        /// 是否是婴儿。 0=非婴儿，1= 婴儿
        /// </summary>
		public virtual int? InfantFlag
		{
            // Nullable like the status, so null means not set rather than non-infant; nothing here
            // requires MotherVisitNo to be filled when this is 1.
            get { return _infantflag; }
            set { _infantflag = value; }
		}
        /// <summary>
        /// 母亲就诊号
        /// </summary>
		public virtual string MotherVisitNo
		{
            get { return _mothervisitno; }
            set { _mothervisitno = value; }
		}
        /// <summary>
        /// 主任医生编码
        /// </summary>
		public virtual string DrNo
		{
            get { return _drno; }
            set { _drno = value; }
		}
        /// <summary>
        /// 院区
        /// </summary>
		public virtual string VisitZone
		{
            get { return _visitzone; }
            set { _visitzone = value; }
		}
        /// <summary>
        /// 医保险种编码
        /// </summary>
		public virtual string NhiTypeCode
		{
            get { return _nhitypecode; }
            set { _nhitypecode = value; }
		}
        /// <summary>
        /// 医保险种名称
        /// </summary>
		public virtual string NhiTypeName
		{
            get { return _nhitypename; }
            set { _nhitypename = value; }
		}
        /// <summary>
        /// 医保结算类别编码
        /// </summary>
		public virtual string NhiClassCode
		{
            get { return _nhiclasscode; }
            set { _nhiclasscode = value; }
		}
        /// <summary>
        /// 医保结算类别名称
        /// </summary>
		public virtual string NhiClassName
		{
            get { return _nhiclassname; }
            set { _nhiclassname = value; }
		}
        /// <summary>
        /// 营养师
        /// </summary>
		public virtual string Nurser
		{
            // The code and the display name are set separately, so nothing keeps Nurser and
            // NurserName consistent with each other.
            get { return _nurser; }
            set { _nurser = value; }
		}
        /// <summary>
        /// 营养师姓名
        /// </summary>
		public virtual string NurserName
		{
            get { return _nursername; }
            set { _nursername = value; }
		}
        /// <summary>
        /// 医疗组号
        /// </summary>
		public virtual string MedicalGroupNo
		{
            get { return _medicalgroupno; }
            set { _medicalgroupno = value; }
		}

    }
}
