/*
 * Turns emergency-ward drug orders into execution records and looks up the ward's dispensing
 * schedule. Long orders are first given their time points in a TimeModel by LongProfile, and
 * ExpandLongOrderProfile then calls NewExpand once per point. As-needed and temporary orders each
 * get a single NewExpand call. The schedule lookups all read GetExpandScheduleList, filter the
 * rows by time and take the first match, returning Time.MaxDateTime when nothing matches or a call
 * throws. Every query reuses the shared Query object, so each method clears its command text and
 * rebinds its parameters before running.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using BRARARIO.Common.Expand;
using BRARARIO.Common.Expand.Log;
using System.Data;
using Log4Net;
using System.Diagnostics;

namespace BRARARIO.Common
{
    /// <summary>
    /// 急诊病区展开类
    /// </summary>
    class ExpandEmgDB : ExpandDB
    {
        #region 急诊批次配药SQL语句
        /// <summary>
        /// 查询医嘱信息
        /// </summary>
        /// <param name="orderNo">医嘱号</param>
        /// <param name="itemNo">医嘱项</param>
        /// <returns>医嘱信息</returns>
        internal override DataTable GetOrderData(string orderNo, string itemNo = "")
        {
            string sql = StaticSql.StaticEmgDrugOrderDataSql;
            // The shared command is cleared first so that only this statement's text is sent.
            Query.Command.Clear();
            Query.Command.Add(sql);
            Query.ParamByName("OrderNo").SetString(orderNo);
            DataTable dtbl = Query.ExecuteQuery();
            // The rows pass through three base-class steps in this order, and each step receives
            // the previous step's table.
            dtbl = VerifyDivNo(dtbl);
            dtbl = SameStartTimeForMainOrder(dtbl);
            return FormatBatchOrder(dtbl);
        }
        /// <summary>
        /// 查询病区的退药时间与配药时间
        /// </summary>
        /// <param name="zone"></param>
        /// <param name="ward"></param>
        /// <returns></returns>
        internal DataTable GetExpandScheduleList(string zone, string ward, DateTime nowTime, IOrderType orderType)
        {
            try
            {
                // Each make day of the zone on or after @Today is paired with every schedule row
                // of the ward that is valid now for the order type. Both columns are built as
                // "yyyy-MM-dd HH:mm:ss" text, so sorting the text also sorts by time. For example,
                // a make day with PreExpandHm 08:30:00 yields that day's date followed by "
                // 08:30:00".
                string sql = @"
							SELECT TOP 20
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
                // The lower bound is two days before nowTime, so recent past schedules are
                // included. GetPreExpandSchedule needs them to look backward.
                Query.ParamByName("Today").SetDateMinTime(nowTime.AddDays(-2));
                Query.ParamByName("OrderType").SetInt32((int)orderType);
                DataTable dtbl = Query.ExecuteQuery();
                dtbl = FormatExpandScheduleList(dtbl);
                return dtbl;
            }
            catch (Exception)
            {

                // Errors are re-thrown to the lookup methods, which catch them and return
                // Time.MaxDateTime.
                throw;
            }
        }
        #endregion

        #region  急诊长期医嘱处理
        /// <summary>
        /// 急诊长期医嘱处理
        /// </summary>
        /// <param name="drRow">当前展开医嘱</param>
        /// <param name="endTime">展开截止时间</param>
        /// <param name="invModel">关联的药品</param>
        /// <param name="execQty">药品数量</param>
        /// <param name="updateUser">更新者</param>
        /// <param name="log">日志记录实体</param>
        /// <param name="bFirstTime">是否第一次展开</param>
        /// <param name="tm">展开时间实体</param>
        /// <returns>展开结果</returns>
        public override DataResult ExpandLongOrderProfile(DataRow drRow, DateTime endTime, InvTemp invModel,
            decimal? execQty, string updateUser, LogModel log
            , bool bFirstTime, TimeModel tm)
        {
            string msg = String.Empty;
            log.MedExpandMt.ReMark += string.Format("  展开截止时间点:{0}  ",
                      endTime.ToString("yyyy-MM-dd HH:mm:ss"));
            // The result starts as a success keyed by OrderNo, and it gathers the record ids from
            // each NewExpand call.
            DataResult result = new DataResult(StrHelper.Obj2StrTrim(drRow["OrderNo"]), true);
            var stopWatch = new Stopwatch();
            stopWatch.Start();
            try
            {
                // Time points are computed only when tm arrives empty, so a caller that fills tm
                // beforehand skips LongProfile.
                if (!tm.ExpandTime.Any())
                {
                    LongProfile(drRow, bFirstTime, endTime, invModel, tm);
                }
                if (tm.ExpandTime.Any())
                {
                    tm.Format();
                    // The original InvNo is saved so the row can be restored after each per-point
                    // substitution. The used quantity then grows by Dose after every point. For
                    // example, with UsedQty 0, Dose 2 and three points, GetTotQty receives 0, 2
                    // and 4.
                    string invNo = StrHelper.Obj2StrTrim(drRow["InvNo"]);
                    decimal used = Convert.ToDecimal(drRow["UsedQty"]);
                    foreach (var x in tm.ExpandTime)
                    {
                        // InvNo is reset to the original before each lookup, so each point starts
                        // from the order's own drug and not from the previous point's replacement.
                        drRow["InvNo"] = invNo; drRow["InvNo"] = GetNewTpnInvNo(drRow, x.ExpandTime, invModel);
                        decimal totQty = PubExpanHelper.GetTotQty(Query, drRow, used, x.ExpandTime, x.Index2);
                        string totUnit = StrHelper.Obj2StrTrim(drRow["SaleUnit"]);
                        DataResult logresult = NewExpand(drRow, x.ExpandTime, execQty, totQty, totUnit, String.Empty, String.Empty, log);
                        // At the first failed point the row's InvNo is restored and that failed
                        // result is returned. Record ids gathered from earlier points are not part
                        // of the returned result.
                        if (!logresult.Success)
                        {
                            drRow["InvNo"] = invNo;
                            return logresult;
                        }
                        result.RecordIdes.AddRange(logresult.RecordIdes);
                        used += Convert.ToDecimal(drRow["Dose"]);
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
                // An exception is turned into a failed result whose ErrorMsg holds the message and
                // the stack trace.
                msg = string.Format("急诊长期医嘱展开发生错误:  {0}\r\n{1}", ex.Message, ex.StackTrace);
                Log4net.Error(msg);
                result.ErrorMsg = msg;
                result.Success = false;
            }
            finally
            {
                stopWatch.Stop();
                // The elapsed time is written to the console whether the expansion succeeded or
                // not.
                Console.WriteLine(string.Format("One LongProfile Dispose:" + stopWatch.Elapsed));
            }
            return result;
        }

        /// <summary>
        /// 急诊长期医嘱抽取
        /// </summary>
        /// <param name="drRow">当前展开医嘱</param>
        /// <param name="bFirstTime">是否第一次展开</param>
        /// <param name="endTime">展开截止时间</param>
        /// <param name="invModel">关联的药品</param>
        /// <param name="tm">展开时间节点分装实体</param>
        /// <returns>时间节点分装实体</returns>
        internal TimeModel LongProfile(DataRow drRow, bool bFirstTime, DateTime endTime, InvTemp invModel, TimeModel tm)
        {
            DateTime expandTime = Convert.ToDateTime(drRow["ExpandTime"]);
            DateTime execTime = Convert.ToDateTime(drRow["PreExecTime"]);
            // The expansion start is moved up to PreExecTime when it lies earlier or when this is
            // the first expansion.
            if (expandTime < execTime || bFirstTime)
            {
                drRow["ExpandTime"] = execTime;
            }
            // A "0" is appended and the text is split on '1'. The piece count is therefore the
            // number of '1' characters plus one, and the last piece is never empty. For example,
            // "0101" becomes "01010" and splits into three pieces. A TimePoint with no '1',
            // including a null one, gives a single piece and reaches the exception below.
            string[] timePointS = string.Format("{0}0", drRow["TimePoint"])
                                                .Split(new char[] { '1' });
            if (timePointS.Length > 1)
            {
                tm.DayNum = (timePointS.Length);              //设置时间数组长度；
                int iFirstDayExpand = 0;
                if (bFirstTime)
                {
                    // FirstDayExpand may set iFirstDayExpand through ref. That value reaches
                    // SetMedItemTimes only for the first day that is processed.
                    FirstDayExpand(drRow, timePointS, tm, ref iFirstDayExpand);
                }
                // This is read again here because the earlier steps may have rewritten ExpandTime.
                DateTime expandTime1 = Convert.ToDateTime(drRow["ExpandTime"]);
                string repeatType = StrHelper.Obj2StrTrim(drRow["RepeatType"]);
                string repeatValue = StrHelper.Obj2StrTrim(drRow["RepeatValue"]);
                DateTime deTime = PubExpanHelper.GetStartExpandTime(drRow);
                // oldtime keeps only the starting value, so the check further down compares each
                // step against that start and not against the previous step.
                DateTime oldtime = deTime;
                while (endTime > deTime)
                {
                    // Each pass moves to the next take date, counted from the date part of deTime
                    // and following the repeat type and value.
                    deTime = PubExpanHelper.GetTakeDate(deTime.Date, repeatType, repeatValue);
                    // This block runs only on the first pass, because the finally clears
                    // bFirstTime even when continue leaves the pass. If that take date falls on
                    // the exec day and FirstDayNum parses to 0, the day is skipped. A parse error
                    // is logged and the day is processed normally.
                    if (bFirstTime)
                    {
                        try
                        {
                            if (execTime.Date == deTime.Date)
                            {
                                string firstDayNum = StrHelper.Obj2StrTrim(drRow["FirstDayNum"]);
                                if (!string.IsNullOrWhiteSpace(firstDayNum))
                                {
                                    int firstday = PubCommon.GetIntNum(firstDayNum);
                                    if (firstday == 0) continue;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Log4net.Error("首日次数错误", ex);
                        }
                        finally
                        {
                            bFirstTime = false;
                        }

                    }
                    // Take dates before the expansion date are skipped. Repeat type and value can
                    // be read only at run time, so they are not known here.
                    if (expandTime1.Date > deTime)
                    {
                        // Because && short-circuits, RepeatValue is converted to int only when the
                        // repeat type is "D". A non-numeric value under any other type therefore
                        // does not throw here.
                        if (!(repeatType == "D" && Convert.ToInt32(repeatValue) > 1))
                        {
                            deTime = deTime.AddDays(1);
                        }
                        continue;
                    }
                    if (deTime > endTime)
                    {
                        return tm;
                    }
                    // SetMedItemTimes adds this day's points to tm and moves deTime forward
                    // through ref.
                    SetMedItemTimes(drRow, timePointS, endTime, invModel, tm, iFirstDayExpand, ref deTime);
                    iFirstDayExpand = 0; //首日展开只执行一次
                    // A deTime of exactly midnight is pulled back one minute. The next GetTakeDate
                    // call then starts from the previous date instead of the new day's date.
                    if (deTime.TimeOfDay.ToString().Equals("00:00:00"))
                    {
                        deTime = deTime.AddMinutes(-1);
                    }
                    // A repeated time is only logged, and the loop keeps running.
                    if (deTime == oldtime)
                    {
                        Log4net.Error("时间点重复");
                    }
                }
            }
            else
            {
                // The exception is caught in ExpandLongOrderProfile and becomes a failed result.
                throw new Exception("展开频率时间点错误,无法展开");
            }

            return tm;
        }

        #endregion

        #region  急诊长期临时医嘱处理
        /// <summary>
        /// 急诊长期临时医嘱处理
        /// </summary>
        /// <param name="drRow">当前展开医嘱</param>
        /// <param name="invModel">药品信息</param>
        /// <param name="endTime">展开截止时间</param>
        /// <param name="execQty">指定执行数量</param>
        /// <param name="log">日志记录实体</param>
        /// <returns>展开结果</returns>
        public override DataResult ExpandPRNOrCXOrderProfile(DataRow drRow, InvTemp invModel,
            DateTime endTime, decimal? execQty, LogModel log)
        {
            DataResult result = new DataResult(StrHelper.Obj2StrTrim(drRow["OrderNo"]), true);
            try
            {
                string itemNo = StrHelper.Obj2StrTrim(drRow["ItemNo"]);
                // If any existing record of this order item has no ExecuteUserId1, a success is
                // returned with no new record. That keeps at most one pending record per item.
                DataTable dt = PubExpanHelper.GetPRNExpan(Query, result.OrderNo, itemNo);
                IEnumerable<DataRow> rows = dt.Rows.Cast<DataRow>();
                // The rows are put into an array so that the filter and Count do not enumerate the
                // table rows twice.
                DataRow[] array = rows as DataRow[] ?? rows.ToArray();
                rows = array.Where(n => string.IsNullOrEmpty(StrHelper.Obj2StrTrim(n["ExecuteUserId1"])));
                int count = rows.Count();
                if (count > 0)
                {
                    return result;
                }
                decimal used = Convert.ToDecimal(drRow["UsedQty"]);
                decimal totQty = PubExpanHelper.GetTotQty(Query, drRow, used, endTime, 0);
                string totUnit = StrHelper.Obj2StrTrim(drRow["SaleUnit"]);
                // The result is replaced by NewExpand's own result, including its success flag.
                result = NewExpand(drRow, endTime, execQty, totQty, totUnit, String.Empty, String.Empty, log);

            }
            catch (Exception ex)
            {
                Log4net.Error(string.Format("住院临时医嘱展开发生错误:  {0}\r\n{1}", ex.Message, ex.StackTrace));
                // Unlike the long-order path, the failure is flagged here without setting
                // ErrorMsg.
                result.Success = false;
            }
            return result;
        }

        #endregion

        #region  急诊临时医嘱处理
        /// <summary>
        /// 急诊处理门急诊临时医嘱
        /// </summary>
        /// <param name="drRow">当前展开医嘱</param>
        /// <param name="execQty">指定执行数量</param>
        /// <param name="log">日志记录实体</param>
        /// <param name="helper">接口定义，用于调用</param>
        /// <returns>展开结果</returns>
        internal DataResult ExpandTempOrderProfile(DataRow drRow, decimal? execQty,
            LogModel log, ExpandDB helper)
        {
            DataResult result = new DataResult(true);
            try
            {
                result.OrderNo = StrHelper.Obj2StrTrim(drRow["OrderNo"]);
                DateTime time = Convert.ToDateTime(drRow["PreExecTime"]);
                // A temporary order is expanded once at PreExecTime, so the logged start and end
                // are the same time.
                log.MedExpandMt.ExpandStartTime = time;
                log.MedExpandMt.ExpandEndTime = time;
                // The quantity and unit come straight from the order's total-drug columns, not
                // from GetTotQty and SaleUnit as in the long-order path.
                decimal totQty = PubCommon.GetDecNum(drRow["TotDrugQty"]);
                string totUnit = StrHelper.Obj2StrTrim(drRow["TotDrugUnit"]);
                result = NewExpand(drRow, time, execQty, totQty, totUnit, String.Empty, String.Empty, log);
                if (!result.Success)
                {
                    return result;
                }
            }
            catch (Exception ex)
            {
                Log4net.Error(string.Format("急诊临时医嘱展开发生错误:  {0}\r\n{1}", ex.Message, ex.StackTrace));
                result.Success = false;
            }
            return result;
        }


        #endregion

        #region 急诊批次配药
        /// <summary>
        /// Loads the ward's batch orders between expandTime and the end of the last day covered by
        /// the InvTemp's ExtendDay.
        /// </summary>
        internal DataTable GetBatchOrderByWard(string zone, string ward, DateTime expandTime, InvTemp model)
        {
            // The upper bound is the end of day ExtendDay − 1 after expandTime. With ExtendDay 1
            // it is 23:59:59 of the same day, and with ExtendDay 2 it is 23:59:59 of the next day.
            DateTime time = expandTime.AddDays(model.ExtendDay - 1);
            DateTime expTime2date = Convert.ToDateTime(time.ToString(ExpandHelper.DtFromat + " 23:59:59"));
            string sql = StaticSql.StaticEmgDrugBatchOrderByWardSql;
            Query.Command.Clear();
            Query.Command.Add(sql);
            Query.ParamByName("Zone").SetString(zone);
            Query.ParamByName("Ward").SetString(ward);
            Query.ParamByName("ExpandTime").SetDateTime(expandTime);
            Query.ParamByName("ExpandTime2").SetDateTime(expTime2date);
            DataTable dtbl = Query.ExecuteQuery();
            // Only rows whose ItemNo equals PairItemNo are kept. If no row matches, the whole
            // unfiltered table is returned.
            DataRow[] drows = dtbl.Select("ItemNo=PairItemNo");
            if (drows.Length > 0)
            {
                dtbl = drows.CopyToDataTable();
            }
            return dtbl;
        }
        #endregion

        #region 获取病区展开时间节点
        /// <summary>
        /// 获取病区展开时间节点
        /// </summary>
        /// <param name="orderTime">下达医嘱时间</param>
        /// <param name="zone">住院区域</param>
        /// <param name="ward">病区</param>
        /// <param name="medType">医嘱类型</param>
        /// <param name="orderNo">医嘱号</param>
        /// <param name="orderType">药品类型</param>
        /// <returns>展开时间点</returns>
        public override DateTime GetOnlineExpandTime(DateTime orderTime, string zone, string ward
            , string medType, string orderNo, IOrderType orderType)
        {
            try
            {
                // Special medication types take their time from the order itself instead of from
                // the ward schedule.
                if (PubExpanHelper.IsSpecialMedType(medType))
                {
                    return GetExpandTimeByOrder(orderNo);
                }
                DateTime nextExpandTime = GetNextWardExpandSchedule(zone, ward, orderTime, orderType);
                // When the next schedule falls on another day, or still lies ahead of the order
                // time, that schedule time is returned.
                if (orderTime.Date != nextExpandTime.Date)
                {
                    return nextExpandTime;
                }
                if (orderTime < nextExpandTime)
                {
                    return nextExpandTime;
                }
                // In every other case the result is the provide-drug time of the first schedule
                // after nextExpandTime.
                return GetNextWardProvideDrugByExpandDate(zone, ward, nextExpandTime, orderType);
            }
            catch
            {
                // Any failure yields Time.MaxDateTime, which callers can read as no available
                // time.
                return Time.MaxDateTime;
            }
        }
        #endregion

        #region 获取下一配药时间
        /// <summary>
        /// 获取下一配药时间
        /// </summary>
        /// <param name="Zone">住院区域</param>
        /// <param name="Ward">病区</param>
        /// <param name="OrderTime">下达医嘱时间</param>
        /// <returns>下一配药时间</returns>
        private DateTime GetNextWardProvideDrugByExpandDate(string Zone, string Ward, DateTime OrderTime, IOrderType orderType)
        {
            try
            {
                DataTable dtbl = GetExpandScheduleList(Zone, Ward, OrderTime, orderType);
                // The filter text uses the same "yyyy-MM-dd HH:mm:ss" layout that the query
                // builds. If no row matches, drows[0] throws, and the catch returns
                // Time.MaxDateTime.
                string strFilter = string.Format("PreExpandDateTime > '{0}'", OrderTime.ToString("yyyy-MM-dd HH:mm:ss"));
                DataRow[] drows = dtbl.Select(strFilter, "PreExpandDateTime ASC");
                return Convert.ToDateTime(drows[0]["ProvideDrugTime"]);
            }
            catch
            {
                return Time.MaxDateTime;
            }
        }
        #endregion

        #region 获取下一个时间点
        /// <summary>
        /// Returns the pre-expand time of the earliest schedule after orderTime, or
        /// Time.MaxDateTime if there is none or a call fails.
        /// </summary>
        internal DateTime GetNextWardExpandSchedule(string zone, string ward, DateTime orderTime, IOrderType orderType)
        {
            try
            {
                DataTable dtbl = GetExpandScheduleList(zone, ward, orderTime, orderType);
                string strFilter = string.Format("PreExpandDateTime > '{0}'", orderTime.ToString("yyyy-MM-dd HH:mm:ss"));
                DataRow[] drows = dtbl.Select(strFilter, "PreExpandDateTime ASC");
                return Convert.ToDateTime(drows[0]["PreExpandDateTime"]);
            }
            catch
            {
                return Time.MaxDateTime;
            }
        }
        #endregion

        /// <summary>
        /// Returns the provide-drug time of the first schedule after nowTime, with the seconds cut
        /// off.
        /// </summary>
        internal DateTime GetProvideDrugTime(string zone, string ward, DateTime nowTime, IOrderType orderType)
        {
            try
            {
                DataTable dtbl = GetExpandScheduleList(zone, ward, nowTime, orderType);
                // The seconds are replaced by 00. For example, a nowTime of 10:15:42 filters on
                // 10:15:00, so a 10:15:00 schedule is left out and a 10:16:00 schedule is kept.
                string strFilter = string.Format("PreExpandDateTime > '{0}'", nowTime.ToString("yyyy-MM-dd HH:mm:00"));
                DataRow[] drows = dtbl.Select(strFilter, "PreExpandDateTime ASC");
                return Convert.ToDateTime(drows[0]["ProvideDrugTime"]);
            }
            catch
            {
                return Time.MaxDateTime;
            }
        }
        /// <summary>
        /// Returns the pre-expand time of the latest schedule before OrderTime, or Time.MaxDateTime
        /// if the lookup fails.
        /// </summary>
        internal DateTime GetPreExpandSchedule(string Zone, string Ward, DateTime OrderTime, IOrderType orderType)
        {
            try
            {
                DataTable dtbl = GetExpandScheduleList(Zone, Ward, OrderTime, orderType);
                string strFilter = string.Format("PreExpandDateTime < '{0}'", OrderTime.ToString("yyyy-MM-dd HH:mm:ss"));
                DataRow[] drows = dtbl.Select(strFilter, "PreExpandDateTime DESC");
                // The list reaches back only two days. When no earlier schedule is found there,
                // the direct query below is used.
                if (drows != null && drows.Length > 0) return Convert.ToDateTime(drows[0]["PreExpandDateTime"]);
                var preExpandDateTime = GetPreExpandScheduleByNowTime(Zone, Ward, OrderTime);
                return preExpandDateTime;
            }
            catch
            {
                return Time.MaxDateTime;
            }
        }
        /// <summary>
        /// Reads the pre-expand time of the most recent make day before NowTime directly from the
        /// database. An empty result throws on Rows[0], and GetPreExpandSchedule turns that into
        /// Time.MaxDateTime.
        /// </summary>
        private DateTime GetPreExpandScheduleByNowTime(string Zone, string Ward, DateTime NowTime)
        {
            // Unlike GetExpandScheduleList, this query does not limit rows by order type. It takes
            // one row, ordered by MakeDate with the latest first.
            string sql = @"SELECT TOP 1
                        CONVERT(VARCHAR(10), CONVERT(DATE, a.MakeDate, 120)) + ' '
                        + CONVERT(VARCHAR(10), b.PreExpandHm) AS PreExpandDateTime ,
                        CONVERT(VARCHAR(10), CONVERT(DATE, a.MakeDate, 120)) + ' '
                        + CONVERT(VARCHAR(8), b.ProvideDrugTime) AS ProvideDrugTime
                    FROM   UddMakeSchedule a ,
                        WardExpandSchedule b
                    WHERE  a.Zone = @Zone
                        AND a.MakeDate < @NowTime
                        AND a.IsMake = 'true'
                        AND b.Zone = a.Zone
                        AND b.Ward = @Ward
                        AND b.StartDate <= GETDATE()
                        AND b.EndDate >= GETDATE()
                    ORDER BY MakeDate DESC ";
            Query.Command.Clear();
            Query.Command.Add(sql);
            Query.ParamByName("Zone").SetString(Zone);
            Query.ParamByName("Ward").SetString(Ward);
            // NowTime is bound as text formatted with ExpandHelper.DtFromat, not as a DateTime
            // value.
            Query.ParamByName("NowTime").SetDateTime(NowTime.ToString(ExpandHelper.DtFromat));
            DataTable dt = Query.ExecuteQuery();
            return Convert.ToDateTime(dt.Rows[0]["PreExpandDateTime"]);
        }
    }
}
