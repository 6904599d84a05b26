/*
 * Expands inpatient medical orders, held as DataRow records, into timed execution entries and
 * writes them to the database through one shared Sql connection. Time slots come from walking a
 * take list in steps of (element length + 1) × 5 minutes. GetFirstUsageNum, SetMedItemTimes and
 * AddMedItem all use that same stepping, and FirstDayExpand adds extra first-day slots. For drug
 * slots, AddMedItem picks a bottle number through GetNewTpnInvNo, which first moves the time with
 * DrugToInvo. It then calls NewExpand, which inserts the order and item and raises follow-up tasks
 * via AddTaskMsg and AddTask. Several virtual members return fixed defaults unless a subclass
 * overrides them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using BRARARIO.Common.SITask;
using log4net;
using Log4Net;
using BRARARIO.Common.Expand.Log;
namespace BRARARIO.Common
{
    /// <summary>
    /// 展开公共基类
    /// </summary>
    public abstract class ExpandDB
    {
        /// <summary>
        /// Null until Query is first read or a non-null Sql is given to the constructor. Every
        /// query method here clears and refills this one object's Command, so one query must finish
        /// before the next is built on the same instance.
        /// </summary>
        private Sql _Query;

        /// <summary>
        /// 默认的数据库连接类
        /// </summary>
        internal Sql Query
        {
            get
            {
                // Lazy creation: the "HealthCare" connection is built on first access and reused
                // for every later query. If the constructor stored a Sql, that object is returned
                // instead.
                if (_Query == null)
                {
                    try
                    {
                        this._Query = new Sql("HealthCare");
                    }
                    catch
                    {
                        this._Query = new Sql("HealthCare");
                    }
                }

                return _Query;
            }
        }

        /// <summary>
        /// 无参构造函数
        /// </summary>
        public ExpandDB()
        { }

        /// <summary>
        /// 有参构造函数
        /// </summary>
        /// <param name="sql"></param>
        public ExpandDB( Sql sql )
        {
            // A null argument leaves the field unset, so Query falls back to creating its default
            // connection on first use.
            if (sql != null)
            {
                this._Query = sql;
            }
        }

        /// <summary>
        /// 同一开方时间下，统一开始时间
        /// </summary>
        /// <param name="dt">数据集</param>
        /// <returns></returns>
        protected DataTable SameStartTimeForMainOrder( DataTable dt )
        {
            // The group's main row is the one whose ItemNo equals its own PairItemNo. Its trimmed
            // PreExecTime is copied into every row so that all items of the group start together.
            // The match uses string.Equals against the raw PairItemNo cell, so only a string cell
            // with the same text counts. If no row matches, First throws, the error is logged, and
            // the table comes back unchanged.
            try
            {
                //取组套医嘱的预执行时间
                string preExecTime = dt.Rows.OfType<DataRow>()
                    .Where(n => StrHelper.Obj2Str(n["ItemNo"])
                           .Equals(n["PairItemNo"]))
                    .Select(n => StrHelper.Obj2StrTrim(n["PreExecTime"])).First();

                // 设置执行时间
                dt.Rows.OfType<DataRow>().ForEach(o => o["PreExecTime"] = preExecTime);
            }
            catch ( Exception ex )
            {
                Log4net.Error( "设置开始时间一样发生错误" , ex );
            }

            // The same DataTable instance is returned, modified in place when a main row was
            // found.
            return dt;
        }

        /// <summary>
        /// 药转嘱
        /// </summary>
        /// <param name="drRow">医嘱行</param>
        /// <param name="expandTime">展开时间</param>
        /// <param name="helper">展开帮助对象</param>
        /// <returns>药转嘱后的时间</returns>
        protected DateTime DrugToInvo( DataRow drRow, DateTime expandTime, ExpandDB helper )
        {
            #region 判断
            // 药转嘱
            // 转至开方时间
            string orderType = StrHelper.Obj2StrTrim( drRow["OrderType"] );
            // 只针对药品医嘱
            if (orderType == ((int)ItemOrderType.药品).ToString())
            {
                // Only drug orders with PIVAType "1" are changed; every other order keeps the
                // incoming expandTime. Among them, temporary or discharge-medication orders
                // (LongOrTempFlag 2 or DischargeMedication 1) always take TranTime as their
                // execution time. The remaining long-term orders go on to the PRN/CX and CheckTime
                // tests.
                string pivaType = StrHelper.Obj2StrTrim( drRow["PIVAType"] );
                if (pivaType == "1")
                {
                    #endregion

                    // 输液类药品才进行处理

                    #region 期初首日展开要用停止时间判断，不能用备药类型判断

                    // 备药类型(长期单/临时单/出院带药医嘱)
                    int? lrp = PubCommon.GetIntNumNull( drRow["LongOrTempFlag"] );

                    // 是否出院带药
                    int? dcm = PubCommon.GetIntNumNull( drRow["DischargeMedication"] );

                    #endregion
                    #region
                    // 是否为临时医嘱
                    bool isTemp = lrp == 2 || dcm == 1;

                    // 是否化疗药品
                    string isChemo = StrHelper.Obj2StrTrim( drRow["IsChemo"] );

                    #endregion

                    #region 包药机的药不用转嘱，直接在开完药后用开嘱时间作为执行时间
                    // 开嘱时间
                    DateTime tranTime = Convert.ToDateTime( drRow["TranTime"] );

                    // 执行时间是否为开嘱时间
                    if (isTemp)
                    {
                        // 执行时间就是开嘱时间
                        expandTime = tranTime;
                    }
                    else
                    {
                        #region 判断是否成点请领与补领

                        // Long-term orders that IsPRNORCX flags keep expandTime; only the others
                        // are checked against CheckTime.
                        bool isPRNorCX = PubExpanHelper.IsPRNORCX( drRow );

                        // When the row has a CheckTime column and CheckTime is later than
                        // expandTime, TranTime replaces expandTime. Example: expandTime 08:00 and
                        // CheckTime 10:30 on the same day gives TranTime, while CheckTime 07:00
                        // keeps 08:00. A table without a CheckTime column always keeps expandTime
                        // here.
                        if (!isPRNorCX)
                        {
                            #region 对时间早于断点时间的医嘱进行处理

                            // 当前医嘱转入时间与断点时间的判断
                            if (drRow.Table.Columns.Contains( "CheckTime" ))
                            {
                                // 当前医嘱转入时间
                                DateTime dCheckTime = Convert.ToDateTime( drRow["CheckTime"] );

                                // 如果当前医嘱转入时间就是昨天，则直接可以进行转嘱，不用考虑换瓶
                                if (dCheckTime.Date >= expandTime.Date)
                                {
                                    // 如果当前医嘱转入时间大于断点，说明断点后转入医嘱需要进行转嘱
                                    // 如果小于等于就意味着当前断点的结算时间已经包含了之前转入的医嘱
                                    // 则执行时间为当前医嘱的展开时间
                                    if (dCheckTime > expandTime)
                                        expandTime = tranTime;
                                }
                            }

                            #endregion
                        }

                        #endregion
                    }
                    #endregion
                }
            }

            // The row is only read; the adjusted time is the sole output. GetNewTpnInvNo uses it
            // before comparing against the bottle-change window.
            return expandTime;
        }

        /// <summary>
        /// 删除业务队列表的医嘱
        /// </summary>
        /// <param name="orderNo">医嘱号</param>
        /// <returns>操作是否成功</returns>
        internal bool DeleteExpandMedOrderQueue( string orderNo )
        {
            //构造查询命令
            Query.Command.Clear();
            // Removes every queue row for the order number, which is passed as a parameter rather
            // than spliced into the text.
            Query.Command.Add( "DELETE FROM ExpandMedOrderQueue" );
            Query.Command.Add( " WHERE OrderNo = @OrderNo" );

            Query.ParamByName( "OrderNo" ).SetString( orderNo );

            // True only when at least one row was deleted, so an order that had no queue entry
            // gives false.
            return Query.ExecuteNonQuery() > 0;
        }

        /// <summary>
        /// 按医嘱获取最后一次执行时间
        /// </summary>
        /// <param name="orderNo">医嘱代码</param>
        internal DateTime GetExpandTimeByOrder( string orderNo )
        {
            try
            {
                // Command is cleared first because Query is shared and still holds the previous
                // statement's text.
                Query.Command.Clear();
                Query.Command.Add( "SELECT TOP 1 TreatTime" );
                Query.Command.Add( "  FROM MedOrder a, MedItem b" );
                Query.Command.Add( " WHERE a.OrderNo   =  @OrderNo" );
                Query.Command.Add( "   AND b.OrderNo   =  a.OrderNo" );
                // Only this order's MedItem rows whose TreatTime is not in the past qualify; the
                // descending sort with TOP 1 picks the latest of them.
                Query.Command.Add( "   AND b.TreatTime >= GETDATE()" );
                Query.Command.Add( " ORDER BY TreatTime DESC" );

                Query.ParamByName( "OrderNo" ).SetString( orderNo );
                DataTable dt = Query.ExecuteQuery();

                // One second is added to the latest stored TreatTime. When no row qualifies,
                // Rows[0] throws; that exception and a null TreatTime both land in the catch,
                // which gives Time.MaxDateTime.
                return Convert.ToDateTime( dt.Rows[0][0] ).AddSeconds(1);
            }
            catch
            {
                return  Time.MaxDateTime;
            }
        }

        /// <summary>
        /// 处理展开时间(护士站药品明细表)
        /// </summary>
        /// <param name="dtResult">源数据集</param>
        /// <returns>数据集</returns>
        protected DataTable FormatExpandScheduleList( DataTable dtResult )
        {
            
            // 处理展开时间
            for (int i = 0; i < dtResult.Rows.Count; i++)
            {
                // 开始时间表
                DateTime preExpandDateTime = Convert.ToDateTime( dtResult.Rows[i]["PreExpandDateTime"] );
                // 结束时间表
                DateTime provideDrugTime = Convert.ToDateTime( dtResult.Rows[i]["ProvideDrugTime"] );
                // 传入时间小于开始时间,说明是当天的数据,不用处理输入的是:2014-04-17 00:00:00,输出:2014-04-17 00:00:00
                if (preExpandDateTime <= provideDrugTime)
                {
                    // 系统的时间结束时间：2014-04-17 00:00:00
                    DateTime pDate = Convert.ToDateTime( dtResult.Rows[i]["ProvideDrugTime"] );
                    // When PreExpandDateTime is not after ProvideDrugTime, the value keeps its own
                    // date and time. The rewrite only stores it back as a "yyyy/MM/dd HH:mm:ss"
                    // string, dropping any fraction of a second.
                    string result = string.Format( "{0} {1}" ,
                                                   pDate.ToString( "yyyy/MM/dd" ) ,
                                                   provideDrugTime.ToString( "HH:mm:ss" ) );
                    DateTime dNow = Convert.ToDateTime( result );
                    dtResult.Rows[i]["ProvideDrugTime"] = dNow.ToString( "yyyy/MM/dd HH:mm:ss" );
                }
                else
                {
                    #region 传入时间大于开始时间,说明是跨日的
                    // A start later than the end is treated as crossing midnight. The last row has
                    // no successor, so its date moves one day on: a start of 22:00 and an end of
                    // 06:00 on day D become 06:00 on day D+1.
                    if (i == dtResult.Rows.Count - 1)
                    {
                        // 系统的时间结束时间：2014-04-17 00:00:00
                        DateTime pDate = Convert.ToDateTime( dtResult.Rows[i]["ProvideDrugTime"] );
                        string result = string.Format( "{0} {1}" ,
                                                       pDate.AddDays( 1 ).ToString( "yyyy/MM/dd" ) ,
                                                       provideDrugTime.ToString( "HH:mm:ss" ) );
                        DateTime dNow = Convert.ToDateTime( result );
                        dtResult.Rows[i]["ProvideDrugTime"] = dNow.ToString( "yyyy/MM/dd HH:mm:ss" );
                    }
                    else
                    {
                        // 系统的时间结束时间：2014-04-17 00:00:00
                        DateTime pDate = Convert.ToDateTime( dtResult.Rows[i + 1]["ProvideDrugTime"] );
                        // Other crossing rows take the date of the next row's ProvideDrugTime with
                        // their own time of day. That next row has not been rewritten yet because
                        // rows are handled in ascending order.
                        string result = string.Format( "{0} {1}" ,
                                                       pDate.ToString( "yyyy/MM/dd" ) ,
                                                       provideDrugTime.ToString( "HH:mm:ss" ) );
                        DateTime dNow = Convert.ToDateTime( result );
                        dtResult.Rows[i]["ProvideDrugTime"] = dNow.ToString( "yyyy/MM/dd HH:mm:ss" );
                    }
                    #endregion
                }
            }
            // Every row is changed in place, and the same table is returned.
            return dtResult;
        }

        /// <summary>
        /// 修正统领医嘱的失效时间和使用量
        /// </summary>
        /// <param name="tab"></param>
        /// <returns></returns>
        protected DataTable FormatBatchOrder( DataTable tab )
        {
            // 循环每一条医嘱
            foreach (DataRow dr in tab.Rows)
            {
                // 是否是新的统领标准
                if (Convert.ToBoolean( dr["IsAddCount"] ))
                {
                    // 对失效时间和展开时间进行修正
                    if (Convert.ToInt32( dr["ExpireHour"] ) > 0)
                    {
                        // With a positive ExpireHour, the helper fixes the expiry and expansion
                        // times on the row. A false result aborts the whole pass and returns null,
                        // and rows handled before it stay changed.
                        if (!PubExpanHelper.SetDrugExpireTime( Query ,dr ))
                        {
                            return null;
                        }
                    }
                    else
                    {
                        // 取上次执行的时间
                        DataTable lastTran = PubExpanHelper.GetDrugLast2Give( Query ,dr );
                        // Without an earlier give, this stays empty and is still passed to
                        // GetTotalUsed.
                        string lastTranPreExecTime = string.Empty;
                        if (lastTran != null && lastTran.Rows.Count > 0)
                        {
                            lastTranPreExecTime = StrHelper.Obj2StrTrim( lastTran.Rows[0]["PreExecTime"] );
                        }
                        decimal used = PubExpanHelper.GetTotalUsed( Query , dr , lastTranPreExecTime );

                        // The computed total overwrites UsedQty. Rows whose IsAddCount is false
                        // are left alone; a DBNull in IsAddCount or ExpireHour makes the Convert
                        // call throw, and nothing in this method catches it.
                        dr["UsedQty"] = used;
                    }

                }
            }
            return tab;
        }

        /// <summary>
        /// 得到新的转瓶编号
        /// </summary>
        /// <param name="medOrderRow"></param>
        /// <param name="dtExpandTime"></param>
        /// <param name="invModel"></param>
        /// <returns></returns>
        protected virtual string GetNewTpnInvNo( DataRow medOrderRow , DateTime dtExpandTime , InvTemp invModel )
        {
            try
            {
                #region 已转至上一次开方的临时医嘱直接返回原瓶号
                // The time is first moved by DrugToInvo, so temporary PIVA drug orders are judged
                // at their TranTime rather than at the slot time.
                dtExpandTime = DrugToInvo( medOrderRow , dtExpandTime , this );

                // Without a bottle-change model, or for an order that is not PIVA type "1", the
                // row's current InvNo is kept.
                if (invModel == null ||
                    !StrHelper.Obj2StrTrim( medOrderRow["PIVAType"] ).Equals( "1" ))
                //医嘱没有配置转瓶时间 || 不是静脉用药调配医嘱
                {
                    return StrHelper.Obj2StrTrim( medOrderRow["InvNo"] );
                }
                DateTime dtCheckTime = Convert.ToDateTime( medOrderRow["CheckTime"] );//开方时间
                //开方时间节点与转瓶时间(转瓶时间节点不包括{转瓶时间节点：HH:mm})
                int iCheckHm = Convert.ToInt32( dtCheckTime.ToString( "HHmm" ) );
                int iExphm = Convert.ToInt32( dtExpandTime.ToString( "HHmm" ) );
                DateTime dtPreExecTime = Convert.ToDateTime( medOrderRow["PreExecTime"] );//预执行时间
                // Same-day case, with StartTime 800 and EndTime 1700 as an example. An expansion
                // at 07:30 (730) falls before the window and gets OtherInvo. An expansion at 18:00
                // (1800) falls after it and keeps InvNo only if the order was checked on the
                // PreExecTime date before 17:00; otherwise it gets OtherInvo. A time inside the
                // window falls through and keeps InvNo.
                if (dtPreExecTime.Date == dtExpandTime.Date)//预执行时间与展开时间是同一天
                {
                    //展开时间在转瓶时间的前面
                    if (invModel.StartTime > iExphm)
                    {
                        return invModel.OtherInvo;
                    }
                    //展开时间在转瓶时间的后面
                    if (invModel.EndTime < iExphm)
                    {
                        //是以前开的医嘱、以前开的医嘱比较短期
                        if (dtCheckTime.Date == dtPreExecTime.Date &&
                            iCheckHm < invModel.EndTime)
                        {
                            return StrHelper.Obj2StrTrim( medOrderRow["InvNo"] );
                        }
                        //当天开的医嘱、新开的医嘱
                        return invModel.OtherInvo;
                    }
                }
                else if (dtPreExecTime.AddDays( 1 ).Date == dtExpandTime.Date)//预执行时间与展开时间是连续两天
                {
                    //展开时间在转瓶时间的前面
                    if (invModel.StartTime > iExphm)
                    {
                        //是以前开的医嘱、以前开的医嘱比较短期
                        if (dtCheckTime.Date >= dtPreExecTime.Date &&
                            iCheckHm < invModel.EndTime)
                        {
                            // This branch covers the day after PreExecTime, before StartTime. The
                            // original bottle is kept when the order was checked no earlier than
                            // the PreExecTime date and before EndTime; otherwise OtherInvo is
                            // returned. Later times on that day, and dates further apart, keep
                            // InvNo.
                            return StrHelper.Obj2StrTrim( medOrderRow["InvNo"] );
                        }
                        return invModel.OtherInvo;
                    }
                }
                return StrHelper.Obj2StrTrim( medOrderRow["InvNo"] );
                #endregion
            }
            catch (Exception)
            {
                // Any failure, such as a missing or non-date CheckTime or PreExecTime, falls back
                // to the row's current InvNo.
                return StrHelper.Obj2StrTrim( medOrderRow["InvNo"] );
            }
        }

        /// <summary>
        /// 添加任务
        /// </summary>
        /// <param name="model">任务模型</param>
        /// <param name="obj"></param>
        public virtual void AddTask( TaskModel model, object obj = null )
        {
            //如果不主药的话，不添加任务
            if (obj != null && obj is DataRow)
            {
                DataRow dr = obj as DataRow;
                string pairItemNo = StrHelper.Obj2StrTrim( dr["PairItemNo"] ); //开出来的组套医嘱号
                string itemNo = StrHelper.Obj2StrTrim( dr["ItemNo"] );     //开出医嘱的组套号
                string orderType = StrHelper.Obj2StrTrim( dr["OrderType"] ); ;

                if (orderType == ((int)ItemOrderType.药品).ToString())
                {
                    // A drug row that belongs to a group but is not its main item (both numbers
                    // set and different) gets no task, so a group raises its task once. Any other
                    // obj, including null or a non-DataRow, always gets the task.
                    if (!string.IsNullOrWhiteSpace( itemNo )
                        && !string.IsNullOrWhiteSpace( pairItemNo )
                        && itemNo != pairItemNo)
                    {
                        return;
                    }
                }


            }
            // A new helper is created for every call, and the task is handed to it immediately.
            SITaskHelper thelper = new SITaskHelper();
            thelper.AddNewTask( model );
        }

        /// <summary>
        /// Returns null unless a subclass overrides it.
        /// </summary>
        internal virtual DataTable GetOrderData( string orderNo, string itemNo="" )
        {
            return null;
        }

        /// <summary>
        /// 得到分单医嘱
        /// </summary>
        /// <param name="orderTable"></param>
        /// <returns></returns>
        protected  DataTable VerifyDivNo( DataTable orderTable )
        {
            //获取分单主记录
            DataRow[] ddArray;
            // Rows with a DDivNo other than '0' are the split records of an order.
            ddArray = orderTable.Select( "DDivNo<>'0'" );
            if (ddArray.Length > 0)
            {
                ddArray.ForEach( o =>
                                 {
                                     string orderNo = StrHelper.Obj2StrTrim( o["OrderNo"] );
                                     // For each split record, the undivided record (DDivNo '0')
                                     // with the same OrderNo is removed, so an order with splits
                                     // keeps only its split rows. Single quotes are doubled so
                                     // that an OrderNo containing ' cannot break the filter
                                     // expression. Orders without splits pass through unchanged.
                                     DataRow[] dArray = orderTable.Select( string.Format( " OrderNo='{0}' and DDivNo='0'" , orderNo.Replace( "'", "''" ) ) );
                                     if (dArray.Length > 0)
                                     {
                                         // Rows can be removed during the walk because Select
                                         // returned an array copy, and the removed rows all have
                                         // DDivNo '0', so none of them is in ddArray. A second
                                         // split row of the same order finds nothing left to
                                         // remove.
                                         dArray.ForEach( n => { orderTable.Rows.Remove( n ); } );
                                     }
                                 } );
                
            }
            return orderTable;
        }


        /// <summary>
        /// 期初首执行设置
        /// </summary>
        /// <param name="drRow"></param>
        /// <param name="takeList"></param>
        /// <param name="tm"></param>
        /// <param name="addNum"></param>
        protected void FirstDayExpand( DataRow drRow , string[] takeList , TimeModel tm , ref int addNum )
        {
            string firstDayNum = StrHelper.Obj2StrTrim( drRow["FirstDayNum"] );
            // Returns without touching addNum or tm when FirstDayNum is blank; the next check does
            // the same for a value that converts to 0.
            if (string.IsNullOrWhiteSpace( firstDayNum )) return;
            int num = PubCommon.GetIntNum( firstDayNum );
            if (num == 0) return;
            //预执行时间
            DateTime dtPreExecTime = Convert.ToDateTime( drRow["PreExecTime"] );
            DateTime dTakeTime = dtPreExecTime.Date;
            //当天执行过的次数
            int usuedCount = GetFirstUsageNum( takeList, dTakeTime, drRow );
            // Regular slots already counted on that day are subtracted. Example: FirstDayNum 3
            // with 1 slot counted gives addNum 2. A count above FirstDayNum makes addNum negative,
            // and SetMedItemTimes then skips one eligible regular slot per unit.
            addNum = num - usuedCount;
            IList<DateTime> dateList = PubExpanHelper.NowExpadList( dTakeTime, takeList );
            int nextMintue = 0;
            for (int j = 0; j < addNum; j++)
            {
                // Extra first-day times are placed a minute apart, starting at PreExecTime.
                // Example: with PreExecTime 10:00 and 10:01 as a regular time, the loop adds
                // 10:00, then moves 10:01 to 10:02. nextMintue then becomes 1 and pushes every
                // later entry one more minute on. Each entry is flagged IsFirstDay.
                DateTime expTime = dtPreExecTime.AddMinutes( j + nextMintue );
                if (dateList.Contains( expTime ))       //如果包含常规展开时间，则向后顺延一分钟
                {
                    expTime = expTime.AddMinutes( 1 );
                    nextMintue++;
                }
                tm.ExpandTime.Add( new DTTemp() { ExpandTime = expTime, IsFirstDay = true } );
            }
        }

        /// <summary>
        /// 获取首日展开次数
        /// </summary>
        public virtual int GetFirstUsageNum( string[] takeList, DateTime dTakeTime, DataRow row )
        {
            string repeatType = StrHelper.Obj2StrTrim( row["RepeatType"] );
            if (repeatType == "W")
            {
                string repeatValue = StrHelper.Obj2StrTrim( row["RepeatValue"] );
                // For weekly repeats, digit 7 in RepeatValue is read as 0 because DayOfWeek
                // numbers Sunday as 0. If the day's digit is absent, no slot counts.
                string repStr = repeatValue.Replace( '7', '0' );
                bool isAdd = false;
                if (repStr.IndexOf( ((int)dTakeTime.DayOfWeek).ToString() ) != -1)
                {
                    isAdd = true;
                }
                if (!isAdd)
                    return 0;
            }
            int count = 0;
            DateTime dtExpandTime = Convert.ToDateTime( row["ExpandTime"] );
            // Walks the same slots as SetMedItemTimes, leaving out the last element of takeList.
            // Each step adds (length + 1) × 5 minutes, so an element of length 11 advances 60
            // minutes. Slots on ExpandTime's calendar date at or after ExpandTime are counted.
            for (int j = 0; j < takeList.Length - 1; j++)
            {
                dTakeTime = dTakeTime.AddMinutes( (takeList[j].Length + 1) * 5 );
                // Comparing ToShortDateString strings matches on the date part only.
                if (dTakeTime.ToShortDateString() == dtExpandTime.ToShortDateString())
                {
                    if (dTakeTime < dtExpandTime)
                        continue;
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// 新的医嘱展开
        /// </summary>
        /// <param name="drRow">展开医嘱</param>
        /// <param name="dTakeTime">展开时间</param>
        /// <param name="execQty">配置数量</param>
        /// <param name="totDrugQty">总量</param>
        /// <param name="totDrugUnit">总量单位</param>
        /// <param name="preExecLoc">执行位置</param>
        /// <param name="updateUser">操作员</param>
        /// <param name="log">日志</param>
        /// <returns></returns>
        protected DataResult NewExpand( DataRow drRow ,
                                       DateTime dTakeTime ,
                                       decimal? execQty ,
                                       decimal? totDrugQty ,
                                       string totDrugUnit ,
                                       string preExecLoc ,
                                       string updateUser,LogModel log )
        {
            System.Diagnostics.Stopwatch sw = new System.Diagnostics.Stopwatch();
            sw.Start();
            string orderNo = StrHelper.Obj2StrTrim( drRow["OrderNo"] );
            // The result starts as a success; RecordIdes collects the inserted order id.
            DataResult result = new DataResult( orderNo, true );

            #region 判断展开时间是否包含冻结点时间
            // 如果医嘱中的开始时间和结束时间中不包括冻结标识时间，则直接返回
            if (!PubExpanHelper.IsInsertFreezeTimeFlag( Query , dTakeTime , orderNo ))
            {
                // A time outside the order's freeze-flag range counts as success, with nothing
                // inserted and no log entry.
                result.Success = true;
                return result;
            }
            #endregion

            #region 判断业务表是否存在当前时间的展开
            // 判断当前的时间是否已经存在，如果存在则直接返回
            if (PubExpanHelper.HasExpandData( Query , dTakeTime , orderNo ))
            {
                // An existing expansion at this exact time also counts as success, so running
                // again over the same range adds no duplicate rows.
                result.Success = true;
                return result;
            }
            #endregion
            try
            {
                #region 如果不存在则插入业务
                //首先更新Med_Order表
                int orderId = PubExpanHelper.InsertExpandOrder( Query , drRow , dTakeTime , preExecLoc , updateUser );
                result.RecordIdes.Add( orderId );

                // Med_Order_Dt 信息
                MedExpanItemEntity meiEntity = new MedExpanItemEntity()
                {
                    RecordId = orderId ,
                    ExecQty = PubCommon.GetDecimalNull( execQty ) ,
                    TotDrugQty = PubCommon.GetDecimalNull( totDrugQty ) ,
                    TotDrugUnit = StrHelper.Obj2StrTrim( totDrugUnit ),
                    DrugSpec = StrHelper.Obj2StrTrim( drRow["DrugSpec"])
                };

                // 插入项目业务
                result.Success = PubExpanHelper.InsertExpandItem( Query , drRow , meiEntity );

                // 添加相关的任务到任务
                AddTaskMsg( drRow, result, meiEntity, dTakeTime );
                #endregion
            }
            catch (Exception ex)
            {
                // Any failure in the inserts or task creation is logged and turned into a failed
                // result instead of propagating. The finally block then adds one log row per
                // attempt that reached the insert, with ErrorType 1 on failure and 0 otherwise.
                Log4net.Error("展开错误", ex);
                // 异常

                result.Success = false;
                // Message and stack trace are joined into ErrorMsg, which the log row copies.
                result.ErrorMsg = ex.Message + "\r\n" + ex.StackTrace;
            }
            finally
            {
                // 记录日志到展开表
                log.MedExpandDtList.Add( new Log_MedExpandDtEntity()
                {
                    ErrorMsg = result.ErrorMsg ,
                    ErrorType = result.Success ? 0 : 1 ,
                    PreExecTime = dTakeTime ,
                    ItemName = StrHelper.Obj2StrTrim( drRow["ItemName"] ) ,
                    ItemNo = StrHelper.Obj2StrTrim( drRow["ItemNo"] ) ,
                    VisitNo = StrHelper.Obj2StrTrim( drRow["VisitNo"] ) ,
                    CharNo = StrHelper.Obj2StrTrim( drRow["ChartNo"] ) ,
                    PtName = StrHelper.Obj2StrTrim( drRow["PtName"] ) ,
                    UpdateTime = DateTime.Now
                } );
            }

            sw.Stop();
            return result;
        }

        

        /// <summary>
        /// 添加相关的任务消息
        /// </summary>
        /// <param name="drRow"></param>
        /// <param name="result"></param>
        /// <param name="meiEntity"></param>
        /// <param name="dTakeTime"></param>
        private void AddTaskMsg( DataRow drRow, DataResult result, MedExpanItemEntity meiEntity, DateTime dTakeTime )
        {
            // A failed insert raises no task.
            if (result.Success)
            {
                string orderType = StrHelper.Obj2StrTrim( drRow["OrderType"] );           
                if (orderType == ((int)ItemOrderType.药品).ToString()) // 药品
                {
                    // A drug slot raises a drug-execution task unless the item entity's FreezeFlag
                    // is 1. Passing drRow lets AddTask drop non-main items of a drug group.
                    if (meiEntity.FreezeFlag != 1)
                    {
                        AddTask( new TaskModel()
                        {
                            ChartNo = StrHelper.Obj2StrTrim( drRow["ChartNo"] ),
                            VisitNo = StrHelper.Obj2StrTrim( drRow["VisitNo"] ),
                            OtherNo1 = StrHelper.Obj2StrTrim( meiEntity.RecordId ),
                            OtherNo2 = meiEntity.PairItemNo,
                            OtherNo3 = dTakeTime.ToString( "yyyy-MM-dd HH:mm:ss" ),
                            TaskType = TaskType.住院药品医嘱执行,
                            OtherName = "住院药品医嘱执行"
                        },
                            drRow );
                    }

                }
                else
                {
                    // Every other order type gets a treatment-execution task keyed by record id,
                    // pair number and slot time to the second.
                    AddTask( new TaskModel()
                    {
                        ChartNo = StrHelper.Obj2StrTrim( drRow["ChartNo"] ),
                        VisitNo = StrHelper.Obj2StrTrim( drRow["VisitNo"] ),
                        OtherNo1 = StrHelper.Obj2StrTrim( meiEntity.RecordId ),
                        OtherNo2 = meiEntity.PairItemNo,
                        OtherNo3 = dTakeTime.ToString( "yyyy-MM-dd HH:mm:ss" ),
                        TaskType = TaskType.住院治疗医嘱执行,
                        OtherName = "住院治疗医嘱执行"
                    }, 
                    drRow);

                    // Exam orders additionally raise an exam request keyed by the item's ItemNo.
                    // It is passed without drRow, so AddTask never filters it.
                    if (orderType == ((int)ItemOrderType.检查).ToString())
                    {
                        AddTask( new TaskModel()
                        {
                            ChartNo = StrHelper.Obj2StrTrim( drRow["ChartNo"] ),
                            VisitNo = StrHelper.Obj2StrTrim( drRow["VisitNo"] ),
                            OtherNo1 = StrHelper.Obj2StrTrim( meiEntity.ItemNo ),
                            TaskType = TaskType.住院检查申请,
                            OtherName = "住院检查申请"
                        } );
                    }

                }

            }
        }

        /// <summary>
        /// 对执行时间进行处理
        /// </summary>
        /// <param name="drRow">展开医嘱</param>
        /// <param name="takeList">取用限制</param>
        /// <param name="endTime">展开结束时间</param>
        /// <param name="invModel">转瓶时间</param>
        /// <param name="tm">时间集合</param>
        /// <param name="addNum">首日数量</param>
        /// <param name="dTakeTime">执行时间</param>
        public void SetMedItemTimes( DataRow drRow ,
            string[] takeList ,
            DateTime endTime ,
            InvTemp invModel ,
            TimeModel tm ,int addNum,
            ref DateTime dTakeTime )
        {
            // onNo counts the slots added in this call, so the index-0 rule below can apply only
            // to the first of them.
            int onNo = 0;
            for (int j = 0; j < takeList.Length - 1; j++)
            {
   
                // Same stepping as GetFirstUsageNum. dTakeTime is ref, so the caller sees the last
                // time computed, including the one that ended the loop.
                dTakeTime = dTakeTime.AddMinutes( (takeList[j].Length + 1) * 5 );//根据常规时间展开

                // The walk stops at the first slot after endTime or after the row's TreatTime,
                // since every later slot would be later still.
                if (dTakeTime > endTime ||
                    dTakeTime > Convert.ToDateTime( drRow["TreatTime"] ))//生成时间大于断点时间或者大于治疗时间
                {
                    return;
                }

                if (dTakeTime < Convert.ToDateTime( drRow["ExpandTime"] )) //早于业务表的展开时间，说明已经展开过了
                {
                    continue;
                }

                // A negative addNum uses up that many eligible slots, one per increment, because
                // first-day entries from FirstDayExpand already cover them.
                if (addNum < 0)
                {
                    addNum++;
                    continue;
                }

                // index2 is normally the slot's position in takeList. The first added slot on
                // PreExecTime's date gets 0 when PreExecTime itself is one of that day's regular
                // times.
                int index2 = j;
                DateTime dtPreExecTime = Convert.ToDateTime( drRow["PreExecTime"] );
                if (dtPreExecTime.Date == dTakeTime.Date)
                {
                    if (onNo == 0)
                    {
                        DateTime dNow = dtPreExecTime.Date;
                        IList<DateTime> dateList = PubExpanHelper.NowExpadList( dNow, takeList );
                        if (dateList.Contains( dtPreExecTime ))
                            index2 = 0;

                    }
                }

                // These entries are regular slots, so IsFirstDay is false.
                tm.ExpandTime.Add( new DTTemp() { IsFirstDay = false, ExpandTime = dTakeTime, Index2 = index2 } );
                onNo++;
            }
        }

        /// <summary>
        /// 添加药品医嘱
        /// </summary>
        /// <param name="drRow">展开医嘱</param>
        /// <param name="takeList">取用频率</param>
        /// <param name="sInvNo">瓶号</param>
        /// <param name="endTime">展开结束时间</param>
        /// <param name="result">结果</param>
        /// <param name="invModel">转瓶时间</param>
        /// <param name="log">日志</param>
        /// <param name="execQty">配置数量</param>
        /// <param name="dTakeTime">执行时间</param>
        /// <param name="dUsed">使用量</param>
        protected void AddMedItem( DataRow drRow ,
                                      string[] takeList ,
                                      string sInvNo ,
                                      DateTime endTime ,
                                      DataResult result ,             //返回结果
                                      InvTemp invModel ,
                                      LogModel log,decimal? execQty,
                                      ref DateTime dTakeTime ,
                                      ref decimal dUsed)
        {
            int onCount = 0;
            for (int j = 0; j < takeList.Length - 1; j++)
            {
                // InvNo is reset to sInvNo on each pass, so every slot's bottle number is worked
                // out from the same base rather than from the previous slot's result. The row
                // keeps the last value after return.
                drRow["InvNo"] = sInvNo;

                //根据常规时间展开
                dTakeTime = dTakeTime.AddMinutes( (takeList[j].Length + 1) * 5 );
                // Same bounds as SetMedItemTimes: stop after endTime or TreatTime, and skip slots
                // before ExpandTime.
                if (dTakeTime > endTime
                    || dTakeTime > Convert.ToDateTime( drRow["TreatTime"] ))//生成时间大于断点时间或者大于治疗时间
                {
                    return;
                }

                if (dTakeTime < Convert.ToDateTime( drRow["ExpandTime"] )) //早于业务表的展开时间，说明已经展开过了
                {
                    continue;
                }

                drRow["InvNo"] = GetNewTpnInvNo( drRow , dTakeTime , invModel );

                int index2 = j;
                DateTime dtPreExecTime = Convert.ToDateTime( drRow["PreExecTime"] );
                if (dtPreExecTime.Date == dTakeTime.Date)
                {
                
                    DateTime dNow = dtPreExecTime.Date;
                    IList<DateTime> dateList = PubExpanHelper.NowExpadList( dNow, takeList );
                    // Same index rule as SetMedItemTimes: only the first handled slot on
                    // PreExecTime's date can get index 0.
                    if (dateList.Contains( dtPreExecTime ) && onCount == 0)
                        index2 = 0;
                
                }

                // The quantity is computed from dUsed, the dose accumulated over earlier slots.
                decimal qty = PubExpanHelper.GetTotQty( Query, drRow, dUsed, dTakeTime, index2 );
                string saleUnit = StrHelper.Obj2StrTrim( drRow["SaleUnit"] );
                DataResult res = NewExpand( drRow , dTakeTime , execQty , qty , saleUnit , string.Empty ,string.Empty, log );
                result.RecordIdes.AddRange( res.RecordIdes );
                // A failed slot marks the whole result failed, but the loop goes on with later
                // slots and keeps collecting record ids.
                if (!res.Success)
                {
                    result.Success = false;
                }

                onCount++;

                // dUsed grows by Dose for every slot that reached NewExpand, including slots
                // NewExpand skipped as existing or outside the freeze window. Because dUsed is
                // ref, the total goes back to the caller.
                dUsed += Convert.ToDecimal( drRow["Dose"] );   //使用量
            }
        }

        /// <summary>
        /// 按医嘱获取最后一次执行剂量
        /// </summary>
        /// <param name="orderNo">医嘱代码</param>
        /// <returns>使用剂量</returns>
        internal virtual decimal GetUseQty( string orderNo )
        {
            // Returns 0 unless a subclass overrides it.
            return 0;
        }

        /// <summary>
        /// 生成护士站执行表
        /// </summary>
        /// <param name="orderTime">开方时间</param>
        /// <param name="zone">病区</param>
        /// <param name="ward">科室</param>
        /// <param name="medType">药品类型</param>
        /// <param name="orderNo">医嘱号</param>
        /// <param name="orderType"></param>
        /// <returns></returns>
        public virtual DateTime GetOnlineExpandTime( DateTime orderTime , string zone , string ward , string medType , string orderNo ,IOrderType orderType )
        { return DateTime.Now; }


        /// <summary>
        /// 展开长期医嘱
        /// </summary>
        /// <param name="row">医嘱</param>
        /// <param name="endTime">结束时间</param>
        /// <param name="invModel">转瓶时间</param>
        /// <param name="updateUser">操作员编码</param>
        /// <param name="log">日志</param>
        /// <returns></returns>
        public virtual DataResult ExpandLongOrderProfile(System.Data.DataRow row ,
                                                            DateTime endTime , InvTemp invModel , decimal? execQty , string updateUser , LogModel log , bool bFirstTime, TimeModel tm)
        { return new DataResult( false ); }

        /// <summary>
        /// 展开临时医嘱
        /// </summary>
        /// <param name="drRow"></param>
        /// <param name="invModel"></param>
        /// <param name="expandTime"></param>
        /// <param name="log"></param>
        /// <returns></returns>
        public virtual DataResult ExpandPRNOrCXOrderProfile( DataRow drRow , InvTemp invModel , DateTime expandTime , decimal? execQty , LogModel log )
        { return new DataResult( false ); }

        /// <summary>
        /// 根据病区获取床位信息
        /// </summary>
        /// <param name="zone">病区代码</param>
        /// <param name="ward">科室代码</param>
        /// <returns>床位信息</returns>
        internal virtual DataTable GetLocationByWard( string zone , string ward )
        {
            // Returns DepartNo, BedNo and VisitNo for beds in the given ward and zone whose
            // VisitNo is non-null and non-empty. Any exception gives null rather than an empty
            // table.
            try
            {
                Query.Command.Clear();
                Query.Command.Add( "SELECT DepartNo," );
                Query.Command.Add( "       BedNo," );
                Query.Command.Add( "       VisitNo" );
                Query.Command.Add( "  FROM Bed" );
                Query.Command.Add( " WHERE Ward    = @Ward" );
                Query.Command.Add( "   AND Zone    = @Zone" );
                Query.Command.Add("   AND (VisitNo is not null and VisitNo <>'')");

                Query.ParamByName( "Ward" ).SetString( ward );
                Query.ParamByName( "Zone" ).SetString( zone );


                return Query.ExecuteQuery();
            }
            catch
            {
                return null;
            }
        }
    }
}
