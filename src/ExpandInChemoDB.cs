/*
 * Expands inpatient chemotherapy drug orders into execution records and looks up ward expansion
 * schedule slots. GetOrderData and GetBatchOrderByWard load order rows through the shared Query
 * object, which each method clears before adding its own SQL. ExpandLongOrderProfile has
 * LongProfile fill a TimeModel with execution times when the caller passes none. It then gives
 * each time its own InvNo and total quantity and passes it to NewExpand, mutating drRow and
 * restoring InvNo afterwards. The schedule lookups all read GetExpandScheduleList, which joins
 * UddMakeSchedule with WardExpandSchedule; the public wrappers return Time.MaxDateTime instead of
 * throwing.
 */
using BRARARIO.Common;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace BRARARIO.Common
{
    /// <summary>
    /// 住院化疗医嘱
    /// </summary>
    internal class ExpandInChemoDB : ExpandDB
    {
        /// <summary>
        /// 获取展开所需要的医嘱数据
        /// </summary>
        /// <param name="orderNo"></param>
        /// <returns></returns>
        internal override DataTable GetOrderData(string orderNo, string itemNo = "")
        {
            // The SQL text comes from StaticSql and only the OrderNo parameter is set, so itemNo
            // does not affect the query.
            string sql = StaticSql.StaticInChemoDrugOrderDataSql;
            // Query is shared by every method of this class, so the previous command text must be
            // cleared before adding new SQL.
            Query.Command.Clear();
            Query.Command.Add(sql);
            Query.ParamByName("OrderNo").SetString(orderNo);
            DataTable dtOrder = Query.ExecuteQuery();

            // The table passes through three helpers in turn, each receiving the table returned by
            // the previous one; the last one's output is the result.
            dtOrder = VerifyDivNo(dtOrder);
            dtOrder = SameStartTimeForMainOrder(dtOrder);
            return FormatBatchOrder(dtOrder);
        }

        /// <summary>
        /// 获取备药表的总体展开计划表
        /// </summary>
        /// <param name="zone"></param>
        /// <param name="nowTime"></param>
        /// <returns></returns>
        internal DataTable GetExpandScheduleList(string zone, string ward, DateTime nowTime, IOrderType orderType)
        {
            // Errors are rethrown unchanged; the schedule wrappers further down catch them and
            // fall back to Time.MaxDateTime.
            try
            {
                // Each slot's date-time strings join the date part of MakeDate with a time of day
                // from WardExpandSchedule. Only made schedules are read, with at most 10 rows, for
                // one ward and order type whose validity range covers the current server time.
                // Sorting the strings ascending is time order because the text starts with the
                // yyyy-MM-dd date.
                string sql = @" SELECT TOP 10
                                    CONVERT(VARCHAR(10), CONVERT(DATE, a.MakeDate, 120)) + ' '
                                    + CONVERT(VARCHAR(8), b.PreExpandHm) AS PreExpandDateTime ,
                                    CONVERT(VARCHAR(10), CONVERT(DATE, a.MakeDate, 120)) + ' '
                                    + CONVERT(VARCHAR(8), b.ProvideDrugTime) AS ProvideDrugTime
                            FROM    UddMakeSchedule a ,
                                    WardExpandSchedule b
                            WHERE   a.Zone = @Zone
                                    AND a.MakeDate >= @Today
                                    AND a.IsMake = '1'
                                    AND b.Zone = a.Zone
                                    AND b.Ward = @Ward
                                    AND b.OrderType = @OrderType
                                    AND b.StartDate <= GETDATE()
                                    AND b.EndDate >= GETDATE() 
                            ORDER BY PreExpandDateTime ASC
							";
                Query.Command.Clear();
                Query.Command.Add(sql);
                Query.ParamByName("Zone").SetString(zone);
                Query.ParamByName("Ward").SetString(ward);
                // The lower bound is built from the day before nowTime, so slots earlier than
                // nowTime are also returned; GetPreExpandSchedule relies on these.
                Query.ParamByName("Today").SetDateMinTime(nowTime.AddDays(-1));
                // The enum is cast to its integer value to compare against the OrderType column.
                Query.ParamByName("OrderType").SetInt32((int)orderType);
                DataTable dt = Query.ExecuteQuery();
                //当数据库没有数据时添加默认展开时间
                dt = FormatExpandScheduleList(dt);

                return dt;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// 根据病區找出在展开时间内，并且是已經標注為持續靜脈泵入(濃配化療，無菌調配)的医嘱
        /// 按中间标记，做批次号分组
        /// </summary>
        /// <param name="zone"></param>
        /// <param name="ward"></param>
        internal DataTable GetBatchOrderByWard(string zone, string ward, DateTime expandTime, InvTemp model)
        {

            // The window covers ExtendDay days counting the expand day itself, up to 23:59:59 of
            // the last day. With ExtendDay 3 and expandTime at 10:00 on day D, endTime is D+2
            // 10:00 and endTime2 is D+2 23:59:59. ExtendDay 1 gives 23:59:59 of day D.
            DateTime endTime = expandTime.AddDays(model.ExtendDay - 1);
            DateTime endTime2 = Convert.ToDateTime(endTime.ToString($"{ExpandHelper.DtFromat} 23:59:59"));
            string sql = StaticSql.StaticInChemoDrugBatchOrderByWardSql;
            Query.Command.Clear();
            Query.Command.Add(sql);
            Query.ParamByName("Zone").SetString(zone);
            Query.ParamByName("Ward").SetString(ward);
            Query.ParamByName("ExpandTime").SetDateTime(expandTime);
            Query.ParamByName("ExpandTime2").SetDateTime(endTime2);

            DataTable dt = Query.ExecuteQuery();

            // Keeps only rows whose ItemNo equals PairItemNo. The length check is needed because
            // CopyToDataTable throws on an empty sequence, so when no row matches, the unfiltered
            // query result is returned.
            DataRow[] drs = dt.Select("ItemNo=PairItemNo");
            if (drs.Length > 0)
            {
                dt = drs.CopyToDataTable();
            }

            return dt;
        }

        /// <summary>
        /// 非首日
        /// </summary>
        /// <param name="drRow"></param>
        /// <param name="endTime"></param>
        /// <param name="InvNo"></param>
        /// <returns></returns>
        public override DataResult ExpandLongOrderProfile(DataRow drRow, DateTime endTime, InvTemp invModel, decimal? execQty, string updateUser, Common.Expand.Log.LogModel log, bool bFirstTime, TimeModel tm)
        {

            // Appends the cutoff time to the log remark of this expansion run.
            log.MedExpandMt.ReMark += $"  展开截止时间点:{endTime.ToString("yyyy-MM-dd HH:mm:ss")}  ";

            // The result starts as success for this order number; the record ids of each per-time
            // expansion are appended to it.
            DataResult expandResult = new DataResult(drRow["OrderNo"].Obj2StrTrim(), true);
            System.Diagnostics.Stopwatch sw = new System.Diagnostics.Stopwatch();
            sw.Start();
            try
            {
                // LongProfile fills tm in place and its return value is ignored; a TimeModel the
                // caller already filled is used as given.
                if (!tm.ExpandTime.Any())
                {
                    LongProfile(drRow, bFirstTime, endTime, invModel, tm);
                }

                if (tm.ExpandTime.Any())
                {
                    tm.Format();
                    // The original InvNo and UsedQty are captured here. InvNo is reset before each
                    // time, so GetNewTpnInvNo always starts from the same value, and it is reset
                    // again after the loop.
                    string InvNo = drRow["InvNo"].Obj2StrTrim();
                    decimal UsedQty = Convert.ToDecimal(drRow["UsedQty"]);
                    foreach (var v in tm.ExpandTime)
                    {
                        drRow["InvNo"] = InvNo;
                        drRow["InvNo"] = GetNewTpnInvNo(drRow, v.ExpandTime, invModel);
                        // UsedQty grows by Dose after every successful time, so each total sees
                        // the earlier doses; with UsedQty 0 and Dose 2, three times pass 0, 2 and
                        // 4.
                        decimal QtyTot = PubExpanHelper.GetTotQty(Query, drRow, UsedQty, v.ExpandTime, v.Index2);
                        string saleUnit = drRow["SaleUnit"].Obj2StrTrim();
                        DataResult subResult = NewExpand(drRow, v.ExpandTime, execQty, QtyTot, saleUnit, string.Empty, string.Empty, log);
                        if (!(subResult.Success))
                        {
                            // The first failure stops the loop. Records from earlier times are not
                            // part of the returned result, and drRow keeps the InvNo generated for
                            // this time.
                            return subResult;
                        }
                        expandResult.RecordIdes.AddRange(subResult.RecordIdes);
                        UsedQty += Convert.ToDecimal(drRow["Dose"]);
                    }

                    drRow["InvNo"] = InvNo;
                }
                else
                {
                    log.MedExpandMt.ReMark += "  当次没有数据展开";
                }
            }
            catch (Exception ex)
            {
                // Any exception, including the one LongProfile throws for a bad TimePoint, becomes
                // a failed result carrying the message and stack trace.
                string errMsg = string.Format("住院化疗医嘱展开发生错误:  {0}\r\n{1}", ex.Message, ex.StackTrace);
                Log4Net.Log4net.Error(errMsg);
                expandResult.ErrorMsg = errMsg;
                expandResult.Success = false;
            }
            finally
            {
                sw.Stop();
                // The elapsed time of the whole call is written to the console, whether it
                // succeeded or failed.
                Console.WriteLine(string.Format("One LongProfile Dispose:" + sw.Elapsed, ""));
            }



            return expandResult;
        }

        /// <summary>
        /// 开立医嘱后,第一执行时间一定要小于当前时间
        /// 如果已经展开过了,再次展开时间小于等于上次最后执行时间,则展开时间从下次开始
        /// </summary>
        /// <param name="drRow"></param>
        /// <returns></returns>
        internal TimeModel LongProfile(DataRow drRow, bool bFirstTime, DateTime endTime, InvTemp invModel, TimeModel tm)
        {
            // Before times are generated, the stored expand time is moved up to PreExecTime when
            // it lies earlier, and also on a first expansion. Expansion therefore never starts
            // before the first execution time.
            DateTime ExpandTime = Convert.ToDateTime(drRow["ExpandTime"]);//上次最后展开时间一定是相应展开时间基准点
            DateTime PreExecTime = Convert.ToDateTime(drRow["PreExecTime"]);

            if (ExpandTime < PreExecTime || bFirstTime)
            {
                drRow["ExpandTime"] = PreExecTime;
            }
            // 日间标记:09001
            string[] timeArr = string.Format("{0}0", drRow["TimePoint"]).Split('1');
            // TimePoint with "0" appended is split on the character '1'. At least two pieces are
            // required, otherwise the else branch throws, and DayNum records the piece count.
            if (timeArr.Length > 1)
            {
                //展开频率如有两个09:00|15:00,则会以(+1撇除字符串自动生成的字符
                tm.DayNum = timeArr.Length;
                // firstIntNum is set by FirstDayExpand only on a first expansion; it is passed to
                // SetMedItemTimes once and then reset to 0.
                int firstIntNum = 0;
                if (bFirstTime)
                {
                    FirstDayExpand(drRow, timeArr, tm, ref firstIntNum);
                }

                DateTime hisExpand = Convert.ToDateTime(drRow["ExpandTime"]);
                string rType = drRow["RepeatType"].Obj2StrTrim();
                string rValue = drRow["RepeatValue"].Obj2StrTrim();
                // Each pass moves nextExecTime with GetTakeDate from its date part, using
                // RepeatType and RepeatValue. The loop ends once nextExecTime reaches endTime, or
                // returns early when a computed time passes it.
                DateTime nextExecTime = PubExpanHelper.GetStartExpandTime(drRow);
                DateTime startExpandTime = nextExecTime;
                while (endTime > nextExecTime)
                {
                    nextExecTime = PubExpanHelper.GetTakeDate(nextExecTime.Date, rType, rValue);//nextExecTime 这个表示的用药的下一次的时间

                    // This check runs on the first pass only, because the finally block clears
                    // bFirstTime even after continue. If the next time falls on PreExecTime's date
                    // and FirstDayNum parses to 0, that day is skipped. A parse error is only
                    // logged.
                    if (bFirstTime)
                    {
                        try
                        {
                            if (PreExecTime.Date == nextExecTime.Date)
                            {
                                //轮训取下次医嘱时间;首次次数为0，时间向后推迟
                                string FirstDayNum = drRow["FirstDayNum"].Obj2StrTrim();
                                if (!String.IsNullOrWhiteSpace(FirstDayNum))
                                {
                                    int num = PubCommon.GetIntNum(FirstDayNum);

                                    if (num == 0)
                                    {
                                        continue;
                                    }
                                }


                            }
                        }
                        catch (Exception ex)
                        {
                            Log4Net.Log4net.Error("首日次数错误", ex);
                        }
                        finally
                        {
                            bFirstTime = false;
                        }

                    }
                    //每日日间+1天，单日单次继续，单日多次，天+1（7/15）
                    if (hisExpand.Date > nextExecTime)
                    {
                        if (!(rType == "D" && Convert.ToInt32(rValue) > 1))
                        {
                            nextExecTime = nextExecTime.AddDays(1);//已经被push到tempList里面的数据，跳过来，防止出现线程问题展开过多的数据。
                        }

                    }
                    else
                    {
                        // Stops as soon as the next execution time is past the cutoff, returning
                        // the times collected so far.
                        if (nextExecTime > endTime)
                        {
                            return tm;
                        }
                        //科室医嘱
                        SetMedItemTimes(drRow, timeArr, endTime, invModel, tm, firstIntNum, ref nextExecTime);
                        firstIntNum = 0; //首日展开只执行一次

                        // A time of exactly 00:00 on day D becomes 23:59 on day D-1, so the next
                        // GetTakeDate call receives D-1 as its date.
                        if (nextExecTime.TimeOfDay.ToString().Equals("00:00:00"))
                        {
                            nextExecTime = nextExecTime.AddMinutes(-1);
                        }

                        // Reaching the start time again is only logged; the loop continues.
                        if (nextExecTime == startExpandTime)
                        {
                            Log4Net.Log4net.Error("时间点重复");
                        }

                    }
                }
            }
            else
            {
                // Thrown when TimePoint yields fewer than two pieces; ExpandLongOrderProfile
                // catches it and returns a failed result.
                throw new Exception("展开频率时间点错误,无法展开");
            }

            return tm;
        }

        /// <summary>
        /// PRN、CX医嘱展开
        /// </summary>
        /// <param name="drRow"></param>
        /// <returns></returns>
        public override DataResult ExpandPRNOrCXOrderProfile(DataRow drRow, InvTemp invModel, DateTime expandTime, decimal? execQty, Common.Expand.Log.LogModel log)
        {
            DataResult expandResult = new DataResult(drRow["OrderNo"].Obj2StrTrim(), true);
            try
            {
                string orderNo = expandResult.OrderNo;
                string itemNo = drRow["ItemNo"].Obj2StrTrim();
                // Loads the existing expansion rows for this order and item; their ExecuteUserId1
                // values decide below whether a new record is created.
                DataTable dtExpd = PubExpanHelper.GetPRNExpan(Query, orderNo, itemNo);

                // 只处理已经保存到数据库里面库存（一级库、药房）、成分表（包括已经分单）
                // 已经发药的药品不展开
                // 已经保存到数据库里面库存
                IEnumerable<DataRow> invDrs = from DataRow row in dtExpd.Rows
                                              where string.IsNullOrEmpty(row["ExecuteUserId1"].Obj2StrTrim())
                                              select row;

                //只要有一条数据取药注射了，就跳过这个医嘱id的
                // If any existing record still has no ExecuteUserId1, nothing new is expanded and
                // a success result with no records is returned.
                if (invDrs.Any())
                {
                    return expandResult;
                }

                // A single record is expanded at expandTime. Its total quantity is computed with
                // index 0 from UsedQty, and NewExpand's result replaces the initial success
                // result.
                drRow["InvNo"] = GetNewTpnInvNo(drRow, expandTime, invModel);

                decimal baseQty = Convert.ToDecimal(drRow["UsedQty"]);
                decimal QtyTot = PubExpanHelper.GetTotQty(Query, drRow, baseQty, expandTime, 0);
                string saleUnit = drRow["SaleUnit"].Obj2StrTrim();
                expandResult = NewExpand(drRow, expandTime, execQty, QtyTot, saleUnit, string.Empty, string.Empty, log);

            }
            catch (Exception ex)
            {
                // Unlike the long-order path, a failure here is logged without setting ErrorMsg on
                // the result.
                Log4Net.Log4net.Error(string.Format("住院临时医嘱展开发生错误:  {0}\r\n{1}", ex.Message, ex.StackTrace));
                expandResult.Success    = false;
            }
            return expandResult;
        }

        /// <summary>
        /// Expands a temporary order once, at PreExecTime, which is logged as both the start and
        /// the end time. The total quantity and unit are read directly from TotDrugQty and
        /// TotDrugUnit instead of being computed by GetTotQty.
        /// </summary>
        internal DataResult ExpandTempOrderProfile(DataRow drRow, InvTemp invModel, decimal? execQty, Common.Expand.Log.LogModel log,ExpandDB helper)
        {
            DataResult expandResult = new DataResult(true);
            try
            {
                expandResult.OrderNo = drRow["OrderNo"].Obj2StrTrim();
                DateTime orderTime = Convert.ToDateTime(drRow["OrderTime"]);
                DateTime PreExecTime = Convert.ToDateTime(drRow["PreExecTime"]);
                log.MedExpandMt.ExpandStartTime = PreExecTime;
                log.MedExpandMt.ExpandEndTime = PreExecTime;

                drRow["InvNo"] = GetNewTpnInvNo(drRow, PreExecTime, invModel);
                decimal QtyTot = PubCommon.GetDecNum(drRow["TotDrugQty"]);
                string totDrugUnit = drRow["TotDrugUnit"].Obj2StrTrim();
                expandResult = NewExpand(drRow, PreExecTime, execQty, QtyTot, totDrugUnit, string.Empty, string.Empty, log);
                if (!(expandResult.Success))
                {
                    return expandResult;
                }
            }
            catch (Exception ex)
            {
                // Exceptions, including conversion errors on OrderTime or PreExecTime, turn into a
                // failed result with Success false.
                Log4Net.Log4net.Error(string.Format("住院化疗医嘱展开发生错误:  {0}\r\n{1}", ex.Message, ex.StackTrace));
                expandResult.Success = false;
            }
            return expandResult;
        }

        /// <summary>
        /// 获取最近下次展开时间
        /// </summary>
        internal DateTime GetNextWardExpandSchedule(string zone, string ward, DateTime orderTime, IOrderType orderType)
        {
            try
            {
                DataTable dtSchedule = GetExpandScheduleList(zone, ward, orderTime, orderType);
                // PreExpandDateTime is text, so the filter and sort compare strings; this matches
                // time order only while both sides keep the yyyy-MM-dd HH:mm:ss layout.
                string filter = string.Format("PreExpandDateTime > '{0}'", orderTime.ToString("yyyy-MM-dd HH:mm:ss"));
                DataRow[] dr = dtSchedule.Select(filter, "PreExpandDateTime ASC");
                // When no slot is later than orderTime, dr[0] throws and the catch returns
                // Time.MaxDateTime.
                return Convert.ToDateTime(dr[0]["PreExpandDateTime"]);
            }
            catch
            {
                return Time.MaxDateTime;
            }
        }

        /// <summary>
        /// 获取下次配药时间
        /// </summary>
        internal DateTime GetProvideDrugTime(string Zone, string Ward, DateTime NowTime, IOrderType orderType)
        {
            try
            {
                DataTable dtSchedule = GetExpandScheduleList(Zone, Ward, NowTime, orderType);
                // Seconds are truncated to 00, so with NowTime 08:30:45 the cutoff is 08:30:00.
                // The result is the ProvideDrugTime of the first slot after that cutoff.
                string filter = string.Format("PreExpandDateTime > '{0}'", NowTime.ToString("yyyy-MM-dd HH:mm:00"));
                DataRow[] dr = dtSchedule.Select(filter, "PreExpandDateTime ASC");
                return Convert.ToDateTime(dr[0]["ProvideDrugTime"]);
            }
            catch
            {
                return Time.MaxDateTime;
            }
        }

        /// <summary>
        /// 获取前一次展开时间
        /// </summary>
        internal DateTime GetPreExpandSchedule(string Zone, string Ward, DateTime OrderTime, IOrderType orderType)
        {
            try
            {
                DataTable dtSchedule = GetExpandScheduleList(Zone, Ward, OrderTime, orderType);
                // Sorting descending makes dr[0] the most recent slot before OrderTime; when there
                // is none, the separate query below is used.
                string filter = string.Format("PreExpandDateTime < '{0}'", OrderTime.ToString("yyyy-MM-dd HH:mm:ss"));
                DataRow[] dr = dtSchedule.Select(filter, "PreExpandDateTime DESC");
                if (dr != null && dr.Length > 0)
                {
                    return Convert.ToDateTime(dr[0]["PreExpandDateTime"]);
                }

                DateTime preDateTime = GetPreExpandScheduleByNowTime(Zone, Ward, OrderTime);
                return preDateTime;
            }
            catch
            {
                return Time.MaxDateTime;
            }

        }

        /// <summary>
        /// Takes the latest made schedule whose MakeDate is before NowTime's date, formatted with
        /// ExpandHelper.DtFromat. This query filters IsMake = 'true' and has no OrderType
        /// condition. An empty result makes Rows[0] throw, which GetPreExpandSchedule turns into
        /// Time.MaxDateTime.
        /// </summary>
        private DateTime GetPreExpandScheduleByNowTime(string Zone, string Ward, DateTime NowTime)
        {
            Query.Command.Clear();
            Query.Command.Add("SELECT TOP 1 CONVERT(VARCHAR(10), CONVERT(date,a.MakeDate,120))+  ' ' + CONVERT(VARCHAR(10), b.PreExpandHm) as PreExpandDateTime,");
            Query.Command.Add("       CONVERT(VARCHAR(10), CONVERT(date,a.MakeDate,120))+ ' ' + CONVERT(VARCHAR(8), b.ProvideDrugTime) as ProvideDrugTime");
            Query.Command.Add("  FROM UddMakeSchedule a, WardExpandSchedule b");
            Query.Command.Add(" WHERE a.Zone = @Zone");
            Query.Command.Add("   AND a.MakeDate < @NowTime");
            Query.Command.Add("   AND a.IsMake = 'true'");
            Query.Command.Add("   AND b.Zone = a.Zone");
            Query.Command.Add("   AND b.Ward = @Ward");
            Query.Command.Add("   AND b.StartDate <= GETDATE()");
            Query.Command.Add("   AND b.EndDate >= GETDATE()");
            Query.Command.Add(" ORDER BY MakeDate DESC");
            Query.ParamByName("Zone").SetString(Zone);
            Query.ParamByName("Ward").SetString(Ward);
            Query.ParamByName("NowTime").SetDateTime(NowTime.ToString(ExpandHelper.DtFromat));
            DataTable dtSchedule = Query.ExecuteQuery();
            return Convert.ToDateTime(dtSchedule.Rows[0]["PreExpandDateTime"]);
        }

        /// <summary>
        /// Special medication types use the order's own expand time. Otherwise the next slot after
        /// orderTime is returned when it falls on another day or later than orderTime. Failing
        /// both, the ProvideDrugTime of the slot after that one is returned.
        /// </summary>
        public override DateTime GetOnlineExpandTime(DateTime orderTime, string zone, string ward, string medType, string orderNo, IOrderType orderType)
        {
            try
            {
                if (PubExpanHelper.IsSpecialMedType(Convert.ToInt32(medType)))
                {
                    return GetExpandTimeByOrder(orderNo.Obj2StrTrim());
                }

                DateTime nextExpand = GetNextWardExpandSchedule(zone, ward, orderTime, orderType);

                //如果不是同一天
                if (orderTime.Date != nextExpand.Date)
                {
                    return nextExpand;
                }

                //如果开立医嘱时间小于下一次展开时间
                if (orderTime.CompareTo(nextExpand) == -1)
                {
                    return nextExpand;
                }
                return GetNextWardProvideDrugByExpandDate(zone, ward, nextExpand, orderType);
            }
            catch
            {
                return Time.MaxDateTime;
            }
        }
        /// <summary>
        /// Same decision order as the overload above, but medType is already an integer and orderNo
        /// is passed without trimming.
        /// </summary>
        public DateTime GetOnlineExpandTime(DateTime orderTime, string zone, string ward, int medType, string orderNo, IOrderType orderType)
        {
            try
            {
                if (PubExpanHelper.IsSpecialMedType(medType))
                {
                    return GetExpandTimeByOrder(orderNo);
                }

                DateTime nextExpand = GetNextWardExpandSchedule(zone, ward, orderTime, orderType);

                //如果不是同一天
                if (orderTime.Date != nextExpand.Date)
                {
                    return nextExpand;
                }

                //如果开立医嘱时间小于下一次展开时间
                if (orderTime < nextExpand)
                {
                    return nextExpand;
                }
                return GetNextWardProvideDrugByExpandDate(zone, ward, nextExpand, orderType);
            }
            catch
            {
                return Time.MaxDateTime;
            }
        }

        /// <summary>
        /// Called with a slot time instead of an order time; returns the ProvideDrugTime of the
        /// first slot strictly after it, or Time.MaxDateTime when there is none.
        /// </summary>
        private DateTime GetNextWardProvideDrugByExpandDate(string Zone, string Ward, DateTime OrderTime, IOrderType orderType)
        {
            try
            {
                DataTable dtSchedule = GetExpandScheduleList(Zone, Ward, OrderTime, orderType);
                string filter = string.Format("PreExpandDateTime > '{0}'", OrderTime.ToString("yyyy-MM-dd HH:mm:ss"));
                DataRow[] dr = dtSchedule.Select(filter, "PreExpandDateTime ASC");
                return Convert.ToDateTime(dr[0]["ProvideDrugTime"]);
            }
            catch
            {
                return Time.MaxDateTime;
            }
        }
    }
}
