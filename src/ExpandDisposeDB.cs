/*
 * Turns treatment medication orders into timed expansion records and reads ward expansion
 * schedules to pick the next expansion or drug-issue time. Every query reuses the inherited Query
 * object: it clears the command text, adds its SQL and sets named parameters before it runs.
 * Long-term orders get their execution times from LongProfile, which fills the TimeModel, and then
 * one NewExpand call per time. Temporary, PRN and discharge orders get a single NewExpand call.
 * The schedule helpers all read GetExpandScheduleList and filter its rows by time, and they fall
 * back to Time.MaxDateTime on any error.
 */
using log4net;
using BRARARIO.Common.Expand;
using BRARARIO.Common.Expand.Log;
using BRARARIO.Common.SITask;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Diagnostics;
using BRARARIO.Common;

namespace BRARARIO.Common
{
  /// <summary>
  /// Replaces GetOrderData and the long and PRN/discharge expansion steps of ExpandDB with
  /// treatment-order versions, and adds the ward schedule lookups.
  /// </summary>
  internal class ExpandDisposeDB : ExpandDB
  {
    public ExpandDisposeDB() : base() { }
    public ExpandDisposeDB(Sql dbHelper) : base(dbHelper) { }

    /// <summary>
    /// The ItemNo filter and its parameter are added only under the same non-blank test, so the
    /// command text and its parameters always match. The rows then pass through VerifyDivNo and
    /// SameStartTimeForMainOrder, in that order.
    /// </summary>
    internal override DataTable GetOrderData(string orderNo, string itemNo = "")
    {
      string sql = StaticSql.StaticDisposeOrderDataSql;
      if (!string.IsNullOrWhiteSpace(itemNo))
      {
        // The appended clause begins with "and", so it relies on the static SQL already ending
        // inside a WHERE clause.
        sql += "  and ItemNo=@ItemNo";
      }
      Query.Command.Clear();
      Query.Command.Add(sql);
      Query.ParamByName("OrderNo").SetString(orderNo);
      if (!string.IsNullOrWhiteSpace(itemNo))
      {
        Query.ParamByName("ItemNo").SetString(itemNo);
      }
      DataTable result = Query.ExecuteQuery();
      result = VerifyDivNo(result);
      result = SameStartTimeForMainOrder(result);
      return result;
    }

    /// <summary>
    /// 获取展开的配药与发药计划
    /// </summary>
    /// <param name="zone"></param>
    /// <param name="ward"></param>
    /// <returns></returns>
    internal DataTable GetExpandScheduleList(string zone, string ward, DateTime nowTime,
        IOrderType orderType)
    {
      try
      {
        // Each active UddMakeSchedule day of the zone is paired with each ward schedule row of the
        // order type that is valid now. The day's date and PreExpandHm are joined into one text
        // value. The rows are sorted by that text, and only the first ten are kept.
        string sql = @"SELECT TOP 10
									CONVERT(VARCHAR(10), CONVERT(DATE, a.MakeDate, 120)) + ' '
									+ CONVERT(VARCHAR(8), b.PreExpandHm) AS PreExpandDateTime 
									--,CONVERT(VARCHAR(10), CONVERT(DATE, a.MakeDate, 120)) + ' '
									--+ CONVERT(VARCHAR(8), b.ProvideDrugTime) AS ProvideDrugTime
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
        // The lower bound is the day before nowTime, so a slot from yesterday that is still
        // running stays in the list.
        Query.ParamByName("Today").SetDateMinTime(nowTime.AddDays(-1));
        Query.ParamByName("OrderType").SetInt32((int)orderType);
        DataTable dtSch = Query.ExecuteQuery();
        return dtSch;
      }
      catch (Exception ex)
      {
        throw ex;
      }
    }

    /// <summary>
    /// 住院长期医嘱展开
    /// </summary>
    /// <param name="drRow"> 医嘱行</param>
    /// <param name="endTime"> 医嘱展开截至时间</param>
    /// <param name="invModel">库存信息,用于Tpn产生唯一编号,其它的任意</param>
    /// <param name="bFirstTime"> 是否第一次展开</param>
    /// <param name="updateUser"> 操作员</param>
    /// <param name="log"> 日志</param>
    /// <returns></returns>
    public override DataResult ExpandLongOrderProfile(DataRow drRow, DateTime endTime,
        InvTemp invModel, decimal? execQty, string updateUser, LogModel log, bool bFirstTime, TimeModel tm)
    {
      // The cutoff is appended to the log remark before any work, so it is recorded even when
      // expansion fails.
      log.MedExpandMt.ReMark += string.Format("  展开截止时间点:{0}  ", endTime.ToString("yyyy-MM-dd HH:mm:ss"));
      DataResult result = new DataResult(StrHelper.Obj2StrTrim(drRow["OrderNo"]), true);
      Stopwatch sw = new Stopwatch();
      sw.Start();
      try
      {
        #region 当次没有展开数据
        // The second check below is a separate if, not an else, so a TimeModel that LongProfile
        // has just filled is expanded in the same call.
        if (!tm.ExpandTime.Any())
        {
          LongProfile(drRow, bFirstTime, endTime, invModel, tm);
        }
        #endregion
        #region 当次有展开数据
        if (tm.ExpandTime.Any())
        {
          tm.Format();
          string strInvNo = StrHelper.Obj2StrTrim(drRow["InvNo"]);
          string strOrderType = StrHelper.Obj2StrTrim(drRow["OrderType"]);
          // For TPN orders (OrderType "2") the running quantity starts at UsedQty and grows by
          // Dose after each time. With UsedQty 3, Dose 1 and three times, the quantities passed in
          // are 3, 4 and 5.
          decimal decUsedQty = 1;
          if (strOrderType == "2")
          {
            decUsedQty = Convert.ToDecimal(drRow["UsedQty"]);
          }

          foreach (DTTemp item in tm.ExpandTime)
          {
            decimal? decModQty = 1;
            string strUnit = StrHelper.Obj2StrTrim(drRow["SaleUnit"]);
            //如果当前医嘱是TPN
            if (strOrderType == "2")
            {
              // InvNo is reset to the row's original value before each new TPN number is made, so
              // each number comes from the original and not from the previous pass. The value is
              // restored again after the loop.
              drRow["InvNo"] = strInvNo;
              drRow["InvNo"] = GetNewTpnInvNo(drRow, item.ExpandTime, invModel);
              PubExpanHelper.GetTotQty(Query, drRow, decUsedQty, item.ExpandTime, item.Index2);
            }
            // On the first failed time, tempResult is returned, so the RecordIdes gathered so far
            // in result are not passed back.
            DataResult tempResult = NewExpand(drRow, item.ExpandTime, execQty, decModQty, strUnit, string.Empty, string.Empty, log);
            if (!tempResult.Success)
            {
              return tempResult;
            }
            result.RecordIdes.AddRange(tempResult.RecordIdes);
            decUsedQty += Convert.ToDecimal(drRow["Dose"]);
          }
          drRow["InvNo"] = strInvNo;
        }
        else
        {
          log.MedExpandMt.ReMark += "  当次没有数据展开";
        }
        #endregion
      }
      catch (Exception ex)
      {
        // Any exception becomes a failed result that carries the message and stack trace. The
        // finally block still prints the elapsed time.
        string msg = string.Format("治疗医嘱展开发生错误:  {0}\r\n{1}", ex.Message, ex.StackTrace);
        Log4Net.Log4net.Error(msg);
        result.ErrorMsg = msg;
        result.Success = false;
      }
      finally
      {
        sw.Stop();
        Console.WriteLine(string.Format("One LongProfile Dispose:" + sw.Elapsed));
      }
      return result;
    }

    /// <summary>
    /// 展开长期医嘱的数据
    /// </summary>
    /// <param name="drRow">医嘱行</param>
    /// <param name="bFirstTime">是否第一次展开该医嘱</param>
    /// <param name="endTime">展开截至时间</param>
    /// <param name="invModel">展开的唯一编号模型</param>
    /// <param name="tm">此次展开的时间集合</param>
    /// <returns>增加了时间的时间信息</returns>
    internal TimeModel LongProfile(DataRow drRow, bool bFirstTime, DateTime endTime,
        InvTemp invModel, TimeModel tm)
    {
      // The row is changed in place: ExpandTime is pulled back to PreExecTime when it is earlier,
      // or when this is the first expansion.
      DateTime expandTime = Convert.ToDateTime(drRow["ExpandTime"]);//展开医嘱的时间
      DateTime preExecTime = Convert.ToDateTime(drRow["PreExecTime"]);//最开始时间

      //如果展开医嘱时间 小于医嘱最开始时间，重置展开时间
      //医嘱第一次展开也要重置展开时间
      if (expandTime < preExecTime || bFirstTime)
      {
        drRow["ExpandTime"] = preExecTime;
      }

      //转已统一换成整型数，时间点之间无间隔用0表示
      string[] arrTimePoint = string.Format("{0}0", drRow["TimePoint"]).Split('1');

      //如果转换后的整型数组长度大于0，表示时间点不为空
      if (arrTimePoint.Length > 1)
      {
        // A "0" is appended and the text is split on '1', so the length is one more than the
        // number of '1' characters. For example, "0100100" becomes "01001000", which splits into
        // three pieces, so DayNum is 3. An empty TimePoint leaves one piece and goes to the
        // exception below.
        tm.DayNum = arrTimePoint.Length;//展开医嘱允许的次数

        // Only the first expansion fills this through FirstDayExpand. It is then handed to every
        // SetMedItemTimes call.
        int iFirstDayExpand = 0; //首日需要展开的次数，首日展开医嘱的数据
        //如果是医嘱第一次展开，医嘱首次展开收药日
        if (bFirstTime)
        {
          FirstDayExpand(drRow, arrTimePoint, tm, ref iFirstDayExpand);
        }
        //医嘱展开时间
        DateTime expandStartTime = Convert.ToDateTime(drRow["ExpandTime"]);

        //其它相关参数
        string repeatType = StrHelper.Obj2StrTrim(drRow["RepeatType"]); //医嘱重复类型
        string repeatValue = StrHelper.Obj2StrTrim(drRow["RepeatValue"]); //医嘱重复类型值

        //医嘱每次展开的开始时间
        DateTime startExpandTime = PubExpanHelper.GetStartExpandTime(drRow);

        // The starting value is kept only for the duplicate-time log check at the end of each
        // pass.
        DateTime PreTempTime = startExpandTime;
        // Each pass asks GetTakeDate for the next date from the date part of the current time.
        // SetMedItemTimes then moves startExpandTime forward by ref, which is what ends the loop.
        while (endTime > startExpandTime)
        {
          //根据重复类型值,得到当前配置中的下个展开时间
          startExpandTime = PubExpanHelper.GetTakeDate(startExpandTime.Date, repeatType, repeatValue);

          // The finally block clears bFirstTime even when the continue runs. The first-day check
          // therefore applies to the first pass only, and a FirstDayNum of 0 skips just the day
          // that matches PreExecTime's date.
          if (bFirstTime) //如果是第一次展开医嘱,
          {
            try
            {
              //如果移动次数不为0，判断当前时间是否为收药日的首日
              if (preExecTime.Date == startExpandTime.Date)
              {
                //如果首日展开次数有规定，跳过首日后续要展开的时间点
                //如果首日不能配药，应该不按时间点展开
                string firstDayNum = StrHelper.Obj2StrTrim(drRow["FirstDayNum"]);
                if (!string.IsNullOrWhiteSpace(firstDayNum))
                {
                  int iFirstDayNum = PubCommon.GetIntNum(firstDayNum);
                  if (iFirstDayNum == 0)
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
          // When the date taken falls before the expansion start day, no times are added. A repeat
          // type other than "D", or "D" with a value of 1 or less, advances one day. For "D" only,
          // repeatValue must be numeric, or Convert.ToInt32 throws.
          if (expandStartTime.Date > startExpandTime)
          {
            //(两种情况访问此介入) 1 PreTempTime 等于 startExpandTime  2 PreTempTime 大于 startExpandTime 
            //等于的话应该是只有一个时间点,1次打针/日
            //大于的话 应该按最下一个有效点继续循环取出下一个时间点
            if (repeatType != "D" || Convert.ToInt32(repeatValue) <= 1)
            {
              startExpandTime = startExpandTime.AddDays(1);
            }
          }
          else
          {
            //截止到此时比较，因为医嘱的开始时间本身会在医嘱本身的连续时间之内，所以要保证下面设定的时间要小于你本身的endTime，
            //如果大于此时间，直接产生新的配伍号及补计数，防止药品一直不用调取补计数
            if (startExpandTime > endTime)
            {
              // The loop stops here once the next date is past the cutoff, and returns the times
              // collected so far.
              return tm;
            }

            // This adds the time points for the day to tm and moves startExpandTime forward by
            // ref.
            SetMedItemTimes(drRow, arrTimePoint, endTime, invModel, tm, iFirstDayExpand, ref startExpandTime);

            // A result at midnight drops back to 23:59 of the day before, so the next pass takes
            // that earlier date. For example, 00:00 of one day becomes 23:59 of the previous day.
            if (startExpandTime.TimeOfDay.ToString().Equals("00:00:00"))
            {
              startExpandTime = startExpandTime.AddMinutes(-1); //第二天的0点时间减1，转换为24:00
            }
            if (startExpandTime == PreTempTime)
            {
              Log4Net.Log4net.Error("时间点重复");
            }
          }
        }
      }
      else
      {
        throw new Exception("展开频率时间点错误,无法展开");
      }
      return tm;
    }

    /// <summary>
    /// 展开住院临时和出院带药医嘱
    /// </summary>
    /// <param name="drRow">医嘱行</param>
    /// <param name="invModel">唯一编号模型</param>
    /// <param name="endTime">展开截至时间</param>
    /// <param name="execQty">当次展开次数</param>
    /// <param name="log">展开日志</param>
    /// <returns>展开结果</returns>
    public override DataResult ExpandPRNOrCXOrderProfile(DataRow drRow, InvTemp invModel, DateTime endTime, decimal? execQty, LogModel log)
    {
      // If an expansion row exists with an empty ExecuteUserId1, the order counts as already
      // expanded and success is returned without a new record. Otherwise a single record is made
      // with the total dose and its unit.
      DataResult result = new DataResult(StrHelper.Obj2StrTrim(drRow["OrderNo"]), true);
      try
      {
        //PRN医嘱只产生1笔数据
        string itemNo = StrHelper.Obj2StrTrim(drRow["ItemNo"]);
        //判断是否已经展开过
        DataTable dtExpan = PubExpanHelper.GetPRNExpan(Query, result.OrderNo, itemNo);

        var rowExpan = from n in dtExpan.Rows.Cast<DataRow>()
                       where string.IsNullOrEmpty(StrHelper.Obj2StrTrim(n["ExecuteUserId1"]))
                       select n;
        int expanCnt = rowExpan.Count();

        if (expanCnt > 0)
        {
          return result;
        }
        decimal? totQty = PubCommon.GetDecimalNull(drRow["TotDrugQty"]); //医嘱总剂量
        string strUnit = StrHelper.Obj2StrTrim(drRow["TotDrugUnit"]); //给药单位

        return NewExpand(drRow, endTime, execQty, totQty, strUnit, null, null, log);
      }
      catch (Exception ex)
      {
        Log4Net.Log4net.Error(string.Format("住院临时医嘱展开发生错误:  {0}\r\n{1}", ex.Message, ex.StackTrace));
        // Unlike the long-order path, the failure sets no ErrorMsg, so only the log holds the
        // details.
        result.Success = false;
      }
      return result;
    }

    /// <summary>
    /// 展开治疗性医嘱
    /// </summary>
    /// <param name="drRow"></param>
    /// <returns></returns>
    internal DataResult ExpandTempOrderProfile(DataRow drRow, decimal? execQty, string preExecLoc,
        DateTime? preExecTime, string updateUser, LogModel log)
    {
      DataResult result = new DataResult(true);
      try
      {
        result.OrderNo = StrHelper.Obj2StrTrim(drRow["OrderNo"]);
        // A passed preExecTime overrides the row's PreExecTime. The log's start and end are both
        // set to that one time, because only one record is made.
        DateTime tempExecTime = preExecTime ?? Convert.ToDateTime(drRow["PreExecTime"]);
        log.MedExpandMt.ExpandStartTime = tempExecTime;
        log.MedExpandMt.ExpandEndTime = tempExecTime;
        decimal? totQty = PubCommon.GetDecimalNull(drRow["TotDrugQty"]); //医嘱总剂量
        string strUnit = StrHelper.Obj2StrTrim(drRow["TotDrugUnit"]); //给药单位

        result = NewExpand(drRow, tempExecTime, execQty, totQty, strUnit, preExecLoc, updateUser, log);

        if (!result.Success)
        {
          return result;
        }
        return result;
      }
      catch (Exception ex)
      {
        Log4Net.Log4net.Error(string.Format("治疗医嘱展开发生错误:  {0}\r\n{1}", ex.Message, ex.StackTrace));
        result.Success = false;
      }
      return result;
    }

    internal DataTable GetBatchOrderByWard(string Ward, string Zone, DateTime ExpandTime)
    {
      try
      {
        string sql = StaticSql.StaticDisposeBatchOrderByWardSql;
        Query.Command.Clear();
        Query.Command.Add(sql);
        Query.ParamByName("Zone").SetString(Zone);
        Query.ParamByName("Ward").SetString(Ward);
        Query.ParamByName("ExpandTime").SetDateTime(ExpandTime);
        DataTable dt = Query.ExecuteQuery();
        // Only rows whose ItemNo equals PairItemNo are kept. When none match, the unfiltered table
        // is returned, since CopyToDataTable cannot take an empty array. On any error the method
        // returns null, so callers must handle null.
        DataRow[] drows = dt.Select("ItemNo=PairItemNo");
        if (drows.Length > 0)
        {
          dt = drows.CopyToDataTable();
        }
        return dt;
      }
      catch
      {
        return null;
      }
    }

    /// <summary>
    /// On Line医嘱,根据时间得到最近的一个展开日期
    /// </summary>
    /// <param name="orderTime">医嘱时间</param>
    /// <param name="zone">病区</param>
    /// <returns></returns>
    internal DateTime GetOnlineExpandTime(DateTime orderTime, string zone, string ward, string orderNo,
        IOrderType orderType)
    {
      try
      {
        // An error in the helper yields Time.MaxDateTime. Its date differs from orderTime's, so
        // that value is returned by the first check.
        DateTime nextExpandDate = GetNextWardExpandSchedule(zone, ward, orderTime, orderType);
        //下一个展开日期比医嘱时间还大时直接返回
        if (orderTime.Date != nextExpandDate.Date)
        {
          return nextExpandDate;
        }
        if (orderTime < nextExpandDate)
        {
          return nextExpandDate;
        }
        //根据下一个展开日期,得到下个发药时间
        return GetNextWardProvideDrugByExpandDate(zone, ward, nextExpandDate, orderType);
      }
      catch
      {
        return Time.MaxDateTime;
      }
    }

    /// <summary>
    /// 下一个配药日展开时间
    /// </summary>
    /// <param name="zone"> 病区 </param>
    /// <param name="orderType"> OrderType </param>
    /// <returns></returns>
    internal DateTime GetNextWardProvideDrugByExpandDate(string zone, string ward, DateTime orderTime, IOrderType orderType)
    {
      try
      {
        DataTable schedule = GetExpandScheduleList(zone, ward, orderTime, orderType);
        // Select compares text, so the order matches time order only while both sides use the same
        // "yyyy-MM-dd HH:mm:ss" layout.
        string expression = string.Format("PreExpandDateTime > '{0}'", orderTime.ToString("yyyy-MM-dd HH:mm:ss"));
        DataRow[] drows = schedule.Select(expression, "PreExpandDateTime ASC");
        // Index 1 skips the nearest later slot and takes the one after it. With fewer than two
        // matching rows the index throws, and the catch returns Time.MaxDateTime.
        return Convert.ToDateTime(drows[1]["PreExpandDateTime"]);
      }
      catch
      {
        return Time.MaxDateTime;
      }
    }

    /// <summary>
    /// 下一个展开日期
    /// </summary>
    /// <param name="zone"> 病区 </param>
    /// <param name="orderType"> OrderType </param>
    /// <returns></returns>
    internal DateTime GetNextWardExpandSchedule(string zone, string ward, DateTime orderTime, IOrderType orderType)
    {
      try
      {
        DataTable schedule = GetExpandScheduleList(zone, ward, orderTime, orderType);
        string expression = string.Format("PreExpandDateTime > '{0}'", orderTime.ToString("yyyy-MM-dd HH:mm:ss"));
        DataRow[] drows = schedule.Select(expression, "PreExpandDateTime ASC");
        // This takes the nearest slot after orderTime. With no later slot the index throws, and
        // the caller gets Time.MaxDateTime.
        return Convert.ToDateTime(drows[0]["PreExpandDateTime"]);
      }
      catch
      {
        return Time.MaxDateTime;
      }
    }

    /// <summary>
    /// 获取发药时间,下一个发药时间
    /// </summary>
    /// <param name="zone"></param>
    /// <param name="ward"></param>
    /// <param name="nowTime"></param>
    /// <param name="orderType">医嘱类型</param>
    /// <returns></returns>
    internal DateTime GetProvideDrugTime(string zone, string ward, DateTime nowTime, IOrderType orderType)
    {
      try
      {
        DataTable schedule = GetExpandScheduleList(zone, ward, nowTime, orderType);
        string expression =
            string.Format("PreExpandDateTime > '{0}'", nowTime.ToString("yyyy-MM-dd HH:mm:00"));
        DataRow[] drows = schedule.Select(expression, "PreExpandDateTime ASC");
        return Convert.ToDateTime(drows[0]["PreExpandDateTime"]);
      }
      catch
      {
        return Time.MaxDateTime;
      }
    }
  }
}
