/*
 * Holds one record of an order's expanded medication use as a plain serializable data object,
 * where each value sits in a private field behind a property that passes it through unchanged. No
 * member checks, converts or links values, so callers may fill and read the properties in any
 * order. Any length or format rule is enforced outside the class. Unset strings stay null, unset
 * plain DateTime values stay DateTime.MinValue, and unset nullable DateTime values stay null.
 */
using System;

namespace BRARARIO.Common
{
    /// <summary>
    /// 用法拓展
    /// </summary>
    [Serializable]
    public class MedExpanOrderEntity
    {
        /// <summary>
        /// Because the class is marked Serializable, runtime serialization such as BinaryFormatter
        /// writes these private fields by name. Renaming a field therefore stops data written
        /// before the rename from being read back, and this holds for every backing field below.
        /// </summary>
        private int id;
        /// <summary>
        /// 记录ID
        /// </summary>
        public int RecordId
        {
            get { return id; }
            // Any int is accepted, including 0 and negatives, and 0 is also what an object reports
            // when RecordId was never set.
            set { id = value; }
        }
        /// <summary>
        /// The nvarchar(50) notes in the summaries are not enforced. The setters accept null, empty
        /// or longer strings, so code that stores these in 50-character columns must trim or reject
        /// values first.
        /// </summary>
        private string orderNo;
        /// <summary>
        /// 医嘱号
        /// nvarchar(50)
        /// </summary>
        public string OrderNo
        {
            get { return orderNo; }
            set { orderNo = value; }
        }
        private string visitNo;
        /// <summary>
        /// 就诊号
        /// nvarchar(50)
        /// </summary>
        public string VisitNo
        {
            get { return visitNo; }
            set { visitNo = value; }
        }
        private string vsDrNo;
        /// <summary>
        /// 医嘱大类号
        /// varchar(50)
        /// </summary>
        public string VsDrNo
        {
            get { return vsDrNo; }
            set { vsDrNo = value; }
        }
        private string orderUser;
        /// <summary>
        /// 开嘱人
        /// nvarchar(50)
        /// </summary>
        public string OrderUser
        {
            get { return orderUser; }
            set { orderUser = value; }
        }
        /// <summary>
        /// OrderTime, ExpandTime and UpdateTime are non-nullable, so an object that never had them
        /// set reports DateTime.MinValue rather than a missing value. Code that must detect "not
        /// set" has to compare against that value.
        /// </summary>
        private DateTime orderTime;
        /// <summary>
        /// 开嘱时间
        /// </summary>
        public DateTime OrderTime
        {
            get { return orderTime; }
            set { orderTime = value; }
        }
        private DateTime expandTime;
        /// <summary>
        /// 预计用药时间
        /// </summary>
        public DateTime ExpandTime
        {
            get { return expandTime; }
            set { expandTime = value; }
        }
        /// <summary>
        /// PreExecTime, ExecTime and CreateTime are nullable, so null means no value was assigned,
        /// and readers must check HasValue before using Value.
        /// </summary>
        private DateTime? preExecTime;
        /// <summary>
        /// 预审套餐执行时间
        /// </summary>
        public DateTime? PreExecTime
        {
            get { return preExecTime; }
            set { preExecTime = value; }
        }
        private string preExecLoc;
        /// <summary>
        /// 预审执行护士站
        /// nvarchar(50)
        /// </summary>
        public string PreExecLoc
        {
            get { return preExecLoc; }
            set { preExecLoc = value; }
        }
        /// <summary>
        /// PreExecLoc and PreExecLocName are separate fields with the same summary, and setting one
        /// leaves the other untouched, so callers must assign both to keep them in step. ExecLoc
        /// and ExecLocName follow the same pattern.
        /// </summary>
        private string preExecLocName;
        /// <summary>
        /// 预审执行护士站
        /// nvarchar(50)
        /// </summary>
        public string PreExecLocName
        {
            get { return preExecLocName; }
            set { preExecLocName = value; }
        }

        private string preExecBed;
        /// <summary>
        /// 预计用药床位
        /// nvarchar(50)
        /// </summary>
        public string PreExecBed
        {
            get { return preExecBed; }
            set { preExecBed = value; }
        }

        private string medSummary;
        /// <summary>
        /// 执行摘要
        /// nvarchar(50)
        /// </summary>
        public string MedSummary
        {
            get { return medSummary; }
            set { medSummary = value; }
        }

        private string medOptions;
        /// <summary>
        /// 用药选项
        /// nvarchar(50)
        /// </summary>
        public string MedOptions
        {
            get { return medOptions; }
            set { medOptions = value; }
        }
        /// <summary>
        /// ExecNo, ExecTime, ExecLoc and ExecLocName parallel the PreExec group but are stored
        /// independently, and nothing here copies values from one group to the other.
        /// </summary>
        private string execNo;
        /// <summary>
        /// 执行套餐号
        /// nvarchar(50)
        /// </summary>
        public string ExecNo
        {
            get { return execNo; }
            set { execNo = value; }
        }
        private DateTime? execTime;
        /// <summary>
        /// 执行时间
        /// </summary>
        public DateTime? ExecTime
        {
            get { return execTime; }
            set { execTime = value; }
        }
        private string execLoc;
        /// <summary>
        /// 执行护士站
        /// nvarchar(50)
        /// </summary>
        public string ExecLoc
        {
            get { return execLoc; }
            set { execLoc = value; }
        }

        private string execLocName;
        /// <summary>
        /// 执行护士站
        /// nvarchar(50)
        /// </summary>
        public string ExecLocName
        {
            get { return execLocName; }
            set { execLocName = value; }
        }

        private string createUser;
        /// <summary>
        /// 创建人
        /// nvarchar(50)
        /// </summary>
        public string CreateUser
        {
            get { return createUser; }
            set { createUser = value; }
        }
        private DateTime? createTime;
        /// <summary>
        /// 创建时间
        /// </summary>
        public DateTime? CreateTime
        {
            get { return createTime; }
            set { createTime = value; }
        }
        private string updateUser;
        /// <summary>
        /// 最后修改人
        /// nvarchar(50)
        /// </summary>
        public string UpdateUser
        {
            get { return updateUser; }
            set { updateUser = value; }
        }
        private DateTime updateTime;
        /// <summary>
        /// 最后修改时间
        /// </summary>
        public DateTime UpdateTime
        {
            get { return updateTime; }
            set { updateTime = value; }
        }
        private string zone;
        /// <summary>
        /// 院区
        /// nvarchar(50)
        /// </summary>
        public string Zone
        {
            get { return zone; }
            set { zone = value; }
        }


        /// <summary>
        /// This is held as one string although its summary speaks of a set of IDs. The class does
        /// no splitting, joining or decoding, so the layout is whatever the setting code chooses.
        /// </summary>
        private string cipherPrescriptionID;
        /// <summary>
        /// 处方ID集合
        /// </summary>
        public string CipherPrescriptionID
        {
            get { return cipherPrescriptionID; }
            set { cipherPrescriptionID = value; }
        }

        private string doctorAdvise;
        /// <summary>
        /// 医嘱诊断
        /// </summary>
        public string DoctorAdvise
        {
            get { return doctorAdvise; }
            set { doctorAdvise = value; }
        }

        private string ptDivNo;
        /// <summary>
        /// 病区编码
        /// </summary>
        public string PtDivNo
        {
            get { return ptDivNo; }
            set { ptDivNo = value; }
        }

        /// <summary>
        /// PtDepartNo and PtDivNo belong to the using side, while the Order department and division
        /// fields belong to the ordering side. The class never compares the two pairs or derives
        /// one from the other, so they may differ.
        /// </summary>
        private string ptDepartNo;
        /// <summary>
        /// 科室编码（用药科室）
        /// </summary>
        public string PtDepartNo
        {
            get { return ptDepartNo; }
            set { ptDepartNo = value; }
        }

        private string orderDepartNo;
        /// <summary>
        /// 开嘱科室编码
        /// </summary>
        public string OrderDepartNo
        {
            get { return orderDepartNo; }
            set { orderDepartNo = value; }
        }

        private string orderDivNo;
        /// <summary>
        /// 开嘱科室病区编码
        /// </summary>
        public string OrderDivNo
        {
            get { return orderDivNo; }
            set { orderDivNo = value; }
        }

        private string orderDepartName;
        /// <summary>
        /// 开嘱科室名称
        /// </summary>
        public string OrderDepartName
        {
            get { return orderDepartName; }
            set { orderDepartName = value; }
        }

        private string orderDivName;
        /// <summary>
        /// 开嘱科室病区名称
        /// </summary>
        public string OrderDivName
        {
            // OrderDivName is not looked up from OrderDivNo, so the two can disagree if a caller
            // updates only one.
            get { return orderDivName; }
            set { orderDivName = value; }
        }
    }
}
