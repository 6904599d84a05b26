/*
 * Bundles one master log entity with its list of detail entities so they travel as a unit. The
 * constructor fills both, stamping the master's UpdateTime with the current local time, so neither
 * is null on a new instance.
 */
using System;
using System.Collections.Generic;

namespace BRARARIO.Common.Expand.Log
{
    /// <summary>
    /// 日志model
    /// </summary>
    public  class LogModel
    {
          public LogModel()
        {
            MedExpandMt = new Log_MedExpandMtEntity() { UpdateTime = DateTime.Now };
            MedExpandDtList = new List<Log_MedExpandDtEntity>();
        }
       /// <summary>
        /// 运营日志详情表
       /// </summary>
        private  Log_MedExpandMtEntity medExpandMt;
        public Log_MedExpandMtEntity MedExpandMt
        {
            get { return medExpandMt; }
            set { medExpandMt = value; }
        }
        /// <summary>
        /// 运营日志详情
        /// </summary>
        private IList<Log_MedExpandDtEntity> medExpandDtList;
        public IList<Log_MedExpandDtEntity> MedExpandDtList
        {
            get { return medExpandDtList; }
            set { medExpandDtList = value; }
        }
    }
}
