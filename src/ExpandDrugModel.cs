/*
 * Carries the values for one drug expansion between callers: the Sql helper to use, order and item
 * identifiers, quantity, several timing values, a log record and a DataSet. Each value is exposed
 * as a plain get/set property with no checks.
 */
using BRARARIO.Common.Expand.Log;
using System;
using System.Data;

namespace BRARARIO.Common
{
    /// <summary>
    /// Nothing is validated. The nullable fields stay null until set, DeleteQueue starts false, and
    /// the reference fields start null.
    /// </summary>
    internal class ExpandDrugModel
    {
        private Sql dbSql;
        private bool deleteQueue;
        private DateTime? endTime;
        private decimal? execQty;
        private string itemNo;
        private LogModel log;
        private DateTime? nowExpandTime;
        private string orderNo;
        private string preExecLoc;
        private DateTime? preExecTime;
        private string updateUser;
        private int expandType;
        private DataSet frozenDataSet;

        /// <summary>
        /// ExpandType defaults to 1, so a caller that never sets it gets that type. Every other
        /// member keeps its default value.
        /// </summary>
        public ExpandDrugModel()
        {
            ExpandType = 1;
        }
        /// <summary>
        /// Holds a reference to the Sql helper, not a copy, so its Command state is shared with any
        /// other code using the same instance.
        /// </summary>
        public Sql DbSql
        {
            get { return this.dbSql; }
            set { this.dbSql = value; }
        }

        public bool DeleteQueue
        {
            get { return this.deleteQueue; }
            set { this.deleteQueue = value; }
        }

        public DateTime? EndTime
        {
            get { return this.endTime; }
            set { this.endTime = value; }
        }

        public decimal? ExecQty
        {
            get { return this.execQty; }
            set { this.execQty = value; }
        }

        public string ItemNo
        {
            get { return this.itemNo; }
            set { this.itemNo = value; }
        }
        public LogModel Log
        {
            get { return this.log; }
            set { this.log = value; }
        }

        public DateTime? NowExpandTime
        {
            get { return this.nowExpandTime; }
            set { this.nowExpandTime = value; }
        }

        public string OrderNo
        {
            get { return this.orderNo; }
            set { this.orderNo = value; }
        }

        public string PreExecLoc
        {
            get { return this.preExecLoc; }
            set { this.preExecLoc = value; }
        }

        public DateTime? PreExecTime
        {
            get { return this.preExecTime; }
            set { this.preExecTime = value; }
        }

        public string UpdateUser
        {
            get { return this.updateUser; }
            set { this.updateUser = value; }
        }
        public int ExpandType
        {
            get { return this.expandType; }
            set { this.expandType = value; }
        }

        /// <summary>
        /// Stores the DataSet reference as given, so changes made through another reference to it
        /// are visible here.
        /// </summary>
        public DataSet FrozenDataSet
        {
            get { return this.frozenDataSet; }
            set { this.frozenDataSet = value; }
        }
    }
}
