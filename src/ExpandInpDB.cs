/*
 * Reads inpatient drug orders and ward dispensing schedules, and expands orders into dated
 * executions. Every method runs its SQL through the same Query object: it clears the command text,
 * adds the new SQL, binds named parameters and executes. Long-term orders go through
 * ExpandLongOrderProfile, which calls LongProfile to fill a TimeModel with expand times and then
 * calls NewExpand once per time. Temporary and PRN/CX orders expand once at a single time. The
 * schedule lookups build on GetExpandScheduleList and return Time.MaxDateTime when no matching
 * time is found or any step throws.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using BRARARIO.Common.Expand.Log;
using Log4Net;

namespace BRARARIO.Common
{
    /// <summary>
    /// Inpatient variant of ExpandDB; the constructor taking a Sql helper passes it straight to the
    /// base class.
    /// </summary>
    internal class ExpandInpDB : ExpandDB
    {
        public ExpandInpDB() { }
        public ExpandInpDB(Sql dbHelper)
            : base(dbHelper)
        { }

        /// <summary>
        /// 获取医嘱明细
        /// </summary>
        internal override DataTable GetOrderData(string orderNo, string itemNo = "")
        {
            #region 遍历医嘱 拿到明细
            string sql = StaticSql.StaticInDrugOrderDataSql;
            // Query is shared by all methods here, so its command text is cleared before new SQL
            // is added; otherwise the previous call's text would stay in the command.
            Query.Command.Clear();
            Query.Command.Add(sql);
            Query.ParamByName("OrderNo").SetString(orderNo);
            DataTable dt = Query.ExecuteQuery();
            // Each step returns a new DataTable that replaces dt, so the three run in this fixed
            // order on the order's rows.
            dt = VerifyDivNo(dt);
            dt = SameStartTimeForMainOrder(dt);
            return FormatBatchOrder(dt);
            #endregion
        }

        internal override decimal GetUseQty(string orderNo)
        {
            string sql = StaticSql.StaticDrugUseDose;
            Query.Command.Clear();
            Query.Command.Add(sql);
            Query.ParamByName("OrderNo").SetString(orderNo);
            DataTable dt = Query.ExecuteQuery();
            dt = VerifyDivNo(dt);
            dt = FormatBatchOrder(dt);
            // Reads UsedQty from the first row of the formatted table; if the order returns no
            // rows, Rows[0] throws and the caller gets the exception.
            return Convert.ToDecimal(dt.Rows[0]["UsedQty"]);
        }


        
        /// <summary>
        /// 取得獨特的ExpandSchedule清單
        /// </summary>
        /// <param name="zone"></param>
        /// <param name="ward"></param>
        /// <param name="nowTime"></param>
        /// <param name="orderType"></param>
        /// <returns></returns>
        internal DataTable GetExpandScheduleList(string zone, string ward, DateTime nowTime, IOrderType orderType)
        {
            try
            {
                ////取得ExpandSchedule 清單
                string sqlExpandScheduleList = @"SELECT TOP 20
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

                // The query pairs each made schedule day of the zone with the ward's active
                // schedule for this order type. It joins the date part of MakeDate and the time
                // strings into PreExpandDateTime and ProvideDrugTime, and returns at most 20 rows
                // in ascending order.
                Query.Command.Clear();
                Query.Command.Add(sqlExpandScheduleList);
                Query.ParamByName("Zone").SetString(zone);
                Query.ParamByName("Ward").SetString(ward);
                // The lower bound on MakeDate is two days before nowTime, so schedules of the two
                // previous days are still returned. For example, a nowTime on day D admits
                // MakeDate from day D-2 onward.
                Query.ParamByName("Today").SetDateMinTime(nowTime.AddDays(-2));
                // The order type is bound as the enum's integer value.
                Query.ParamByName("OrderType").SetInt32((int)orderType);

                
                DataTable dtExpandScheduleList = Query.ExecuteQuery();
                dtExpandScheduleList = FormatExpandScheduleList(dtExpandScheduleList);

                return dtExpandScheduleList;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        #region 长期医嘱展开
        public override DataResult ExpandLongOrderProfile(DataRow drRow, DateTime endTime,
            InvTemp invModel, decimal? execQty, string updateUser, LogModel log, bool bFirstTime, TimeModel tm)
        {
            // The cutoff time is appended to the log remark on every call, even when nothing is
            // expanded.
            log.MedExpandMt.ReMark += string.Format("  展开截止时间点:{0}  ",
                    endTime.ToString("yyyy-MM-dd HH:mm:ss"));
            // The result starts as successful for this OrderNo and collects the record ids of each
            // expansion below.
            DataResult result = new DataResult(StrHelper.Obj2StrTrim(drRow["OrderNo"]), true);
            var ssw = new System.Diagnostics.Stopwatch();
            ssw.Start();
            try
            {
                try
                {
                    // LongProfile runs only when the caller's TimeModel has no expand times yet; a
                    // model that already holds times is used as given.
                    if (!tm.ExpandTime.Any())
                    {
                        LongProfile(drRow, bFirstTime, endTime, invModel, tm);
                    }
                    if (tm.ExpandTime.Any())
                    {
                        tm.Format();
                        // The original InvNo and UsedQty are captured so InvNo can be restored,
                        // and so the used amount can grow locally across the loop.
                        string invNo = StrHelper.Obj2StrTrim(drRow["InvNo"]);
                        decimal used = Convert.ToDecimal(drRow["UsedQty"]);
                        foreach (var time in tm.ExpandTime)
                        {
                            // InvNo is reset before each pass, so GetNewTpnInvNo always starts
                            // from the original value and not from the previous pass's result.
                            drRow["InvNo"] = invNo;
                            drRow["InvNo"] = GetNewTpnInvNo(drRow, time.ExpandTime, invModel);
                            var lastTotQty = PubExpanHelper.GetTotQty(Query, drRow, used, time.ExpandTime, time.Index2);
                            string saleUnit = StrHelper.Obj2StrTrim(drRow["SaleUnit"]);
                            var jr = NewExpand(drRow, time.ExpandTime, execQty, lastTotQty, saleUnit,
                                string.Empty, string.Empty, log);
                            // On the first failed expansion, InvNo is restored and that failure is
                            // returned; record ids gathered in result so far are not returned.
                            if (!jr.Success)
                            {
                                drRow["InvNo"] = invNo;
                                return jr;
                            }
                            result.RecordIdes.AddRange(jr.RecordIdes);
                            // The running used amount grows by one Dose per expanded time. For
                            // example, UsedQty 2 and Dose 0.5 over three times gives GetTotQty the
                            // values 2, 2.5 and 3.
                            used = used + Convert.ToDecimal(drRow["Dose"]);
                        }
                        drRow["InvNo"] = invNo;
                    }
                    else
                    {
                        log.MedExpandMt.ReMark += "  当次没有数据展开";
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions do not propagate; they are logged and returned as a failed result
                    // carrying the message and stack trace.
                    string errorStr = string.Format("住院医嘱展开发生错误:  {0}\r\n{1}", ex.Message, ex.StackTrace);
                    Log4net.Error(errorStr);
                    result.ErrorMsg = errorStr;
                    result.Success = false;
                }
            }
            finally
            {
                // The elapsed time is written to the console on every exit, including the early
                // return on failure.
                ssw.Stop();
                Console.WriteLine(string.Format("One LongProfile Dispose:" + ssw.Elapsed));
            }
            return result;
        }

        internal TimeModel LongProfile(DataRow drRow, bool bFirstTime, DateTime endTime,
                InvTemp invModel, TimeModel tm)
        {
            DateTime lastExpandTime = Convert.ToDateTime(drRow["ExpandTime"]);
            DateTime execTime = Convert.ToDateTime(drRow["PreExecTime"]);
            // The stored expand time is moved up to PreExecTime when it is earlier, or always on
            // the first expansion.
            if (lastExpandTime < execTime || bFirstTime)
            {
                drRow["ExpandTime"] = execTime;
            }
            // A "0" is appended and the pattern is split on '1'. For example, "0100010" becomes
            // "01000100" and splits into "0", "000", "00".
            string[] timePoints = 
                    string.Format("{0}0", drRow["TimePoint"]).Split('1');
            // A pattern with no '1' (or an empty TimePoint, which becomes "0") gives one piece and
            // cannot be expanded.
            if (timePoints.Length <= 1)
            {
                throw new Exception("展开频率时间点错误,无法展开");
            }
            // DayNum is the number of pieces of the time-point pattern, one more than its '1'
            // flags (4 for three flags); TimeModel.Format takes the extra one off again.
            tm.DayNum = timePoints.Length;
            int iFirstDayExpand = 0; //展开时间标识
            if (bFirstTime) ////第一次展开
            {
                FirstDayExpand(drRow, timePoints, tm, ref iFirstDayExpand);
            }
            // Read only after the two steps above, which may have changed ExpandTime in the row.
            DateTime expandTime = Convert.ToDateTime(drRow["ExpandTime"]); //最后一次展开时间  
            string repeatType = StrHelper.Obj2StrTrim(drRow["RepeatType"]);
            string repeatValue = StrHelper.Obj2StrTrim(drRow["RepeatValue"]);
            DateTime takeStartDate = PubExpanHelper.GetStartExpandTime(drRow);


            // lastTime keeps the starting take date and is not updated inside the loop.
            DateTime lastTime = takeStartDate;
            while (endTime > takeStartDate)
            {
                // Each pass derives the next take date from the date part of the current one,
                // using the repeat type and value.
                takeStartDate = PubExpanHelper.GetTakeDate(takeStartDate.Date, repeatType, repeatValue);
                if (bFirstTime)
                {
                    try
                    {
                        // This check runs only on the first pass. If the take date is the
                        // execution day and FirstDayNum parses to 0, that day is skipped. The
                        // finally block still clears bFirstTime when continue leaves the try.
                        if (execTime.Date == takeStartDate.Date)
                        {
                            string firstDayStr = StrHelper.Obj2StrTrim(drRow["FirstDayNum"]);
                            if (!string.IsNullOrWhiteSpace(firstDayStr))
                            {
                                int firstDayNum = PubCommon.GetIntNum(firstDayStr);
                                if (firstDayNum == 0)
                                {
                                    continue;
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A bad FirstDayNum is only logged; the loop goes on and treats the day as
                        // a normal one.
                        Log4net.Error("首日次数错误", ex);
                    }
                    finally
                    {
                        bFirstTime = false;
                    }
                }
                if (expandTime.Date > takeStartDate)  //展开的在计算的下次时间之前，就过滤掉
                {
                    // The repeat value is parsed only for type "D", through short-circuit
                    // evaluation. For a "D" repeat of more than one day, the step to the next date
                    // is left to GetTakeDate instead of adding one day.
                    if (!(repeatType == "D" && Convert.ToInt32(repeatValue) > 1))
                    {
                        takeStartDate = takeStartDate.AddDays(1);
                    }
                }
                else
                {
                    // A take date past the cutoff ends the loop with the times collected so far.
                    if (takeStartDate > endTime)
                    {
                        return tm;
                    }
                    ///得到医嘱信息
                    SetMedItemTimes(drRow, timePoints, endTime, invModel, tm, iFirstDayExpand,
                        ref takeStartDate);
                    // A result at exactly midnight is pulled back one minute, so the next pass
                    // uses the previous day's date. For example, 00:00 on day D+1 becomes 23:59 on
                    // day D.
                    if (takeStartDate.TimeOfDay.ToString().Equals("00:00:00")) //为了0点展开的数据归到前一天统计
                    {
                        takeStartDate = takeStartDate.AddMinutes(-1);
                    }
                    // A take date equal to the starting value is only logged; the loop continues.
                    if (takeStartDate == lastTime)
                    {
                        Log4net.Error("时间点重复");
                    }
                    // iFirstDayExpand is set only by FirstDayExpand. It is reset after the first day that
                    // gets expanded, so the first-day handling applies once.
                    iFirstDayExpand = 0; //首日展开只执行一次
                }
            }
            return tm;
        }
        #endregion

        #region 临时医嘱展开
        internal DataResult ExpandTempOrderProfile(DataRow drRow, InvTemp invModel, decimal? execQty,
            LogModel log, ExpandDB helper)
        {
            // jr starts as successful; OrderNo is set inside the try so it is filled even if a
            // later step throws.
            DataResult jr = new DataResult(true);
            try
            {
                jr.OrderNo = StrHelper.Obj2StrTrim(drRow["OrderNo"]);
                DateTime orderTime = Convert.ToDateTime(drRow["OrderTime"]);
                DateTime expandTime = Convert.ToDateTime(drRow["PreExecTime"]);

                // Start and end are both the PreExecTime, because a temporary order expands at one
                // point only.
                log.MedExpandMt.ExpandStartTime = expandTime;
                log.MedExpandMt.ExpandEndTime = expandTime;

                //取得濃餵藥品的InvNo 
                drRow["InvNo"] = GetNewTpnInvNo(drRow, expandTime, invModel);
                ////总的药品用量
                decimal totDrugQty = PubCommon.GetDecNum(drRow["TotDrugQty"]);
                string totDrugUnit = StrHelper.Obj2StrTrim(drRow["TotDrugUnit"]);

                // Unlike long-term orders, the quantity and unit come straight from TotDrugQty and
                // TotDrugUnit, not from GetTotQty and SaleUnit.
                jr = NewExpand(drRow, expandTime, execQty, totDrugQty, totDrugUnit, string.Empty, string.Empty, log);
                if (!jr.Success)
                {
                    return jr;
                }

                return jr;

            }
            catch (Exception ex)
            {
                // The error is only logged here; jr is marked failed but gets no ErrorMsg.
                string errorStr = string.Format("住院临时医嘱展开发生错误:  {0}\r\n{1}", ex.Message, ex.StackTrace);
                Log4net.Error(errorStr);
                jr.Success = false;
            }
            return jr;
        }
        #endregion

        public override DataResult ExpandPRNOrCXOrderProfile(DataRow drRow, InvTemp invModel, DateTime expandTime,
            decimal? execQty, LogModel log)
        {
            DataResult jr = new DataResult(StrHelper.Obj2StrTrim(drRow["OrderNo"]), true);
            try
            {
                string itemNo = StrHelper.Obj2StrTrim(drRow["ItemNo"]);
                // Fetches the expansion rows already stored for this order and item.
                var dt = PubExpanHelper.GetPRNExpan(Query, jr.OrderNo, itemNo);
                var rs = dt.Rows.Cast<DataRow>();
                // The Cast sequence is turned into an array once, so the filter and Count below do
                // not enumerate the DataTable again.
                var rs1 = (rs as DataRow[] ?? rs.ToArray());
                rs = from n in rs1
                     where string.IsNullOrEmpty(StrHelper.Obj2StrTrim(n["ExecuteUserId1"]))
                     select n;

                int count = rs.Count();
                // If any stored expansion has no executing user yet, the method returns success
                // without expanding again, so one pending expansion at a time is kept per order
                // item.
                if (count > 0)
                {
                    return jr;
                }

                // InvNo in the caller's row is overwritten and, unlike the long-term path, not
                // restored.
                drRow["InvNo"] = GetNewTpnInvNo(drRow, expandTime, invModel);


                decimal used = Convert.ToDecimal(drRow["UsedQty"]);
                // Index 0 is passed because a PRN/CX order expands a single time here.
                decimal lastTotQty = PubExpanHelper.GetTotQty(Query, drRow, used, expandTime, 0);
                string saleUnit = StrHelper.Obj2StrTrim(drRow["SaleUnit"]);

                jr = NewExpand(drRow, expandTime, execQty, lastTotQty, saleUnit, string.Empty, string.Empty, log);
            }
            catch (Exception ex)
            {
                Log4net.Error(string.Format("住院临时医嘱展开发生错误:  {0}\r\n{1}", ex.Message, ex.StackTrace));
                jr.Success = false;
            }
            return jr;
        }

        /// <summary>
        /// 取得指定病区,指定预计展开时间的整组医嘱
        /// </summary>
        /// <param name="zone"></param>
        /// <param name="ward"></param>
        /// <param name="expandTime"></param>
        /// <param name="model"></param>
        /// <returns></returns>
        internal DataTable GetBatchOrderByWard(
            string zone, string ward, DateTime expandTime, InvTemp model)
        {
            // The window ends ExtendDay-1 days after expandTime at 23:59:59. For example,
            // ExtendDay 1 ends the same day and ExtendDay 3 ends two days later.
            DateTime addexpandTime = expandTime.AddDays(model.ExtendDay - 1);
            DateTime addtime = Convert.ToDateTime(addexpandTime.ToString(ExpandHelper.DtFromat + " 23:59:59"));
            string sql = StaticSql.StaticInDrugBatchOrderByWardSql;
            Query.Command.Clear();
            Query.Command.Add(sql);
            Query.ParamByName("Zone").SetString(zone);
            Query.ParamByName("Ward").SetString(ward);
            Query.ParamByName("ExpandTime").SetDateTime(expandTime);
            Query.ParamByName("ExpandTime2").SetDateTime(addtime);
            DataTable dt = Query.ExecuteQuery();
            // Only rows whose ItemNo equals PairItemNo are kept. If none match, the unfiltered
            // table is returned, because CopyToDataTable throws on an empty array.
            var dts = dt.Select("ItemNo=PairItemNo");
            if (dts.Length > 0)
            {
                dt = dts.CopyToDataTable();
            }
            return dt;
        }
        /// <summary>
        /// 根据药嘱获取药嘱下次提药时间
        /// </summary>
        /// <param name="orderTime"></param>
        /// <param name="zone"></param>
        /// <param name="ward"></param>
        /// <param name="medType"></param>
        /// <param name="orderNo"></param>
        /// <param name="orderType"></param>
        /// <returns></returns>
        public override DateTime GetOnlineExpandTime(DateTime orderTime, string zone, string ward,
            string medType, string orderNo, IOrderType orderType)
        {
            try
            {
                // Special medicine types take their time from the order itself. A non-numeric
                // medType throws, which the catch turns into Time.MaxDateTime.
                if (PubExpanHelper.IsSpecialMedType(Convert.ToInt32(medType)))
                {
                    return GetExpandTimeByOrder(StrHelper.Obj2StrTrim(orderNo));
                }
                //取得下次的展开时间
                DateTime expandTime = GetNextWardExpandSchedule(zone, ward, orderTime, orderType);
                //同一天的,有可能已经过了病区 预排计划时间点  eg:时间点测试 15-5-5 11:00 下的临嘱 第二天就按这个提药时间算
                if (orderTime.Date != expandTime.Date)
                {
                    // On a different day from the order, the scheduled expand time itself is
                    // returned.
                    return expandTime;
                }
                //根据 展开时间那一天的核药时间，或者之后
                if (orderTime.CompareTo(expandTime) == -1)
                {
                    return expandTime;
                }
                // Otherwise the result is the provide-drug time of the next schedule after the
                // expand time, not an expand time.
                return GetNextWardProvideDrugByExpandDate(zone, ward, expandTime, orderType);
            }
            catch
            {
                // Any failure yields Time.MaxDateTime, which callers get in place of a real time.
                return Time.MaxDateTime;
            }

        }

        /// <summary>
        /// 根据展开时间获取药嘱下次提药时间
        /// </summary>
        /// <param name="Zone"></param>
        /// <param name="Ward"></param>
        /// <param name="OrderTime"></param>
        /// <param name="orderType"></param>
        /// <returns></returns>
        private DateTime GetNextWardProvideDrugByExpandDate(string Zone, string Ward, DateTime OrderTime, IOrderType orderType)
        {
            try
            {
                DataTable dtExpandScheduleList = GetExpandScheduleList(Zone, Ward, OrderTime, orderType);
                // The time is written as a quoted literal into the DataTable filter, and the
                // matches are sorted ascending, so dr[0] is the nearest later schedule.
                string filter = string.Format("PreExpandDateTime > '{0}'", OrderTime.ToString("yyyy-MM-dd HH:mm:ss"));
                DataRow[] dr = dtExpandScheduleList.Select(filter, "PreExpandDateTime ASC");
                // With no later schedule, dr[0] throws and the catch returns Time.MaxDateTime.
                return Convert.ToDateTime(dr[0]["ProvideDrugTime"]);
            }
            catch
            {
                return Time.MaxDateTime;
            }
        }

        /// <summary>
        /// 取得 该时间点之后下次的预计划
        /// </summary>
        /// <param name="zone"></param>
        /// <param name="ward"></param>
        /// <param name="orderTime"></param>
        /// <param name="orderType"></param>
        /// <returns></returns>
        internal DateTime GetNextWardExpandSchedule(string zone, string ward, DateTime orderTime, IOrderType orderType)
        {
            try
            {
                DataTable dtExpandScheduleList = GetExpandScheduleList(zone, ward, orderTime, orderType);
                string filter = string.Format("PreExpandDateTime > '{0}'", orderTime.ToString("yyyy-MM-dd HH:mm:ss"));
                DataRow[] dr = dtExpandScheduleList.Select(filter, "PreExpandDateTime ASC");

                // Returns the expand time, not the provide time, of the nearest schedule after
                // orderTime; an empty match falls to the catch.
                return Convert.ToDateTime(dr[0]["PreExpandDateTime"]);
            }
            catch
            {
                return Time.MaxDateTime;
            }
        }

        /// <summary>
        /// 获取药嘱指定提药时间点所在时间段的下一个提药时间点
        /// 类似于病区铁门开放时间,最后一个提药时间后的第一个提药时间
        /// </summary>
        /// <param name="Zone"></param>
        /// <param name="Ward"></param>
        /// <param name="NowTime"></param>
        /// <param name="orderType"></param>
        /// <returns></returns>
        internal DateTime GetProvideDrugTime(string Zone, string Ward, DateTime NowTime, IOrderType orderType)
        {
            try
            {
                DataTable dtExpandScheduleList = GetExpandScheduleList(Zone, Ward, NowTime, orderType);

                // Seconds are zeroed before comparing. For example, 10:15:42 becomes 10:15:00, so
                // a schedule at 10:15:30 still counts as later.
                string filter = string.Format("PreExpandDateTime > '{0}'", NowTime.ToString("yyyy-MM-dd HH:mm:00"));
                DataRow[] dr = dtExpandScheduleList.Select(filter, "PreExpandDateTime ASC");
                return Convert.ToDateTime(dr[0]["ProvideDrugTime"]);
            }
            catch
            {
                return Time.MaxDateTime;
            }
        }

        internal DateTime GetPreExpandSchedule(string Zone, string Ward, DateTime OrderTime, IOrderType orderType)
        {
            try
            {
                DataTable dtExpandScheduleList = GetExpandScheduleList(Zone, Ward, OrderTime, orderType);
                string filter = string.Format("PreExpandDateTime < '{0}'", OrderTime.ToString("yyyy-MM-dd HH:mm:ss"));
                // Sorted descending, so dr[0] is the latest schedule before OrderTime.
                DataRow[] dr = dtExpandScheduleList.Select(filter, "PreExpandDateTime DESC");
                if (dr != null && dr.Length > 0)
                {
                    return Convert.ToDateTime(dr[0]["PreExpandDateTime"]);
                }
                else
                {
                    // When the list has no earlier schedule, a separate query over earlier make
                    // dates is used.
                    var results = GetPreExpandScheduleByNowTime(Zone, Ward, OrderTime);
                    return results;
                }
            }
            catch
            {
                return Time.MaxDateTime;
            }

        }

        private DateTime GetPreExpandScheduleByNowTime(string Zone, string Ward, DateTime NowTime)
        {


            Query.Command.Clear();
            // Unlike the list query, this one has no order-type filter, compares IsMake with
            // 'true', and takes only the newest row before the given date.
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

            // Only the date part of NowTime, formatted with ExpandHelper.DtFromat, is bound, so
            // MakeDate must fall before that day.
            Query.ParamByName("NowTime").SetDateTime(NowTime.ToString(ExpandHelper.DtFromat));

            DataTable dtExpand = Query.ExecuteQuery();

            // With no matching row, Rows[0] throws; GetPreExpandSchedule catches this and returns
            // Time.MaxDateTime.
            return Convert.ToDateTime(dtExpand.Rows[0]["PreExpandDateTime"]);

        }
    }
}
