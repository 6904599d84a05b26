/*
 * Expands hospital orders into execution records up to a cut-off time, for treatment orders,
 * emergency-observation drugs, ordinary inpatient drugs and chemotherapy drugs. Public per-order
 * overloads fill in defaults and funnel into a full-parameter *ProfileByOrder method, which loads
 * frozen data, builds a model, makes sure a log model exists and hands off to a private worker.
 * Each worker loads the order's group rows and sorts the order into temporary or discharge, PRN or
 * continuous, or long-term. It computes the cut-off through GetExpandTime and SetEndTime, then
 * writes the whole group inside one TransactionScope and writes back ExpandTime. Ward batch
 * methods and ExpandOnLine reuse the same workers.
 */
using System;
using System.Data;
using System.Linq;
using System.Transactions;

namespace BRARARIO.Common
{
    /// <summary>
    /// 住院医嘱展开类
    /// </summary>
    public class ExpandHelper
    {
        /// <summary>
        /// Success line for ExpandOnLine: {0} is the order number, {1} the run's start time and {2}
        /// the category label ("治疗", "急诊药品", "化疗药品" or "普通药品"). It ends in CRLF so several lines
        /// can be joined into one report.
        /// </summary>
        private readonly string SuccMsgFromat = "医嘱号[{0}]于[{1}]{2}展开成功\r\n";
        /// <summary>
        /// Error counterpart of SuccMsgFromat with the same three placeholders; ExpandOnLine passes
        /// it to SetErr when SetLog reports failure for an order.
        /// </summary>
        private readonly string ErrMsgFromat = "医嘱号[{0}]于[{1}]展开{2}时发生错误\r\n";
        /// <summary>
        /// Date-only format passed to DateEqual whenever a computed cut-off is compared with
        /// Time.MaxDateTime, so the sentinel check works at day precision and ignores the clock
        /// part.
        /// </summary>
        public static readonly string DtFromat = "yyyy-MM-dd";
        /// <summary>
        /// Typed null quantity handed to the ward re-expansion paths, so PRNOrCXExpand and
        /// ExpandLongOrderProfile get no execution quantity; under PRNOrCXExpand a continuous-use
        /// row is then skipped.
        /// </summary>
        private static readonly decimal? nullExecQty = null;

        /// <summary>
        /// Expands one treatment order using the database server time as NowExpandTime, so
        /// GetExpandTime returns that instant instead of consulting the schedule. It passes expand
        /// type 1 and deleteQueue false, and forwards the caller's pre-exec location and time.
        /// </summary>
        public DataResult ExpandDisposeByOrder(string orderNo, decimal? execQty, Sql helper, string preExecLoc, DateTime preExecTime, string updateUser, BRARARIO.Common.Expand.Log.LogModel log = null)
        {
            DateTime dtSysTime = PubExpanHelper.GetSysDateTime(helper);

            DataResult dr = ExpandDisposeProfileByOrder(orderNo, false, dtSysTime, execQty, helper,
                                                        preExecLoc, preExecTime, updateUser, null, string.Empty,
                                                        log, 1, null);
            return dr;
        }


        /// <summary>
        /// Same as the overload above, but passes itemNo, so IsTreatment and GetOrderData in
        /// ExpandDispose work on that item instead of an empty item filter.
        /// </summary>
        public DataResult ExpandDisposeByOrder(string orderNo,string itemNo, decimal? execQty, Sql helper, string preExecLoc, DateTime preExecTime, string updateUser, BRARARIO.Common.Expand.Log.LogModel log = null)
        {
            DateTime dtSysTime = PubExpanHelper.GetSysDateTime(helper);

            DataResult dr = ExpandDisposeProfileByOrder(orderNo, false, dtSysTime, execQty, helper,
                                                        preExecLoc, preExecTime, updateUser, null, itemNo,
                                                        log, 1, null);
            return dr;
        }

        /// <summary>
        /// 按实际执行完成时间，标识本次医嘱展开的截至时间点。
        /// </summary>
        /// <param name="orderNo"></param>
        /// <param name="execQty"></param>
        /// 
        /// <param name="dbSql"></param>
        public DataResult ExpandDisposeCxByOrder(string orderNo, decimal? execQty, BRARARIO.Common.Expand.Log.LogModel log = null, Sql dbSql = null)
        {
            // Fills in StaticStr.UpdateUser as the updating user and delegates. The dbSql may stay
            // null and is forwarded unchanged.
            return ExpandDisposeCxByOrder(orderNo, execQty, StaticStr.UpdateUser,log,dbSql);
        }

        /// <summary>
        /// 按实际执行完成时间，标识本次医嘱展开的截至时间点。
        /// </summary>
        /// <param name="orderNo"></param>
        /// <param name="execQty"></param>
        /// <param name="updateUser"></param>
        /// <param name="dbSql"></param>
        public DataResult ExpandDisposeCxByOrder(string orderNo, decimal? execQty, string updateUser, BRARARIO.Common.Expand.Log.LogModel log = null, Sql dbSql = null)
        {
            // Server time becomes NowExpandTime, which makes it both the cut-off for long-term
            // orders and the moment compared against TreatTime in the PRN branch.
            DateTime dtSysTime = PubExpanHelper.GetSysDateTime(dbSql);

            // Expand type 3, no pre-exec location or time, no explicit end time and an empty item
            // number. Frozen data is null here, so ExpandDisposeProfileByOrder loads it through
            // VisitVerFrozen.
            DataResult dr = ExpandDisposeProfileByOrder(orderNo, false, dtSysTime, execQty, dbSql, null, null, updateUser, null, "", log, 3, null);

            return dr;
        }

        /// <summary>
        /// 按统一输入的执行完成时间，标识本次医嘱展开的截至时间点。
        /// </summary>
        /// <param name="orderNo"></param>
        /// <param name="execQty"></param>
        /// <param name="updateUser"></param>
        /// <param name="execTime"></param>
        /// <param name="dbSql"></param>
        /// <returns></returns>
        public DataResult ExpandDisposeCxByOrder(string orderNo, decimal? execQty, string updateUser, DateTime execTime, BRARARIO.Common.Expand.Log.LogModel log = null, Sql dbSql = null,DataSet frozenDs=null)
        {
            // Uses the caller's execTime instead of server time as NowExpandTime, and passes
            // frozenDs through so a caller that already holds the frozen set avoids a reload.
            DataResult dr = ExpandDisposeProfileByOrder(orderNo, false, execTime, execQty, dbSql, null, null, updateUser, null, "", log, 3, frozenDs);

            return dr;
        }

        public DataResult ExpandDisposePrnByOrder(string orderNo, BRARARIO.Common.Expand.Log.LogModel log = null, Sql dbSql = null)
        {
            // Defaults the user to StaticStr.UpdateUser.
            return ExpandDisposePrnByOrder(orderNo, StaticStr.UpdateUser, log, dbSql);
        }

        public DataResult ExpandDisposePrnByOrder(string orderNo, string updateUser, BRARARIO.Common.Expand.Log.LogModel log = null, Sql dbSql = null)
        {
            DateTime dtSysTime = PubExpanHelper.GetSysDateTime(dbSql);

            // Passes an execution quantity of 0. In PRNOrCXExpand a continuous-use row needs a
            // quantity above zero, so it is not expanded on this path, while an as-needed row
            // still goes to ExpandPRNOrCXOrderProfile.
            DataResult dr = ExpandDisposeProfileByOrder(orderNo, false, dtSysTime, 0, dbSql, null, null, updateUser, null, "", log, 3, null);

            return dr;
        }

        public DataResult ExpandDisposeProfileByOrder(string orderNo, BRARARIO.Common.Expand.Log.LogModel log = null, Sql dbSql = null,DataSet frozenDs=null)
        {
            // Passes a null end time, so the cut-off comes from the online schedule.
            return ExpandDisposeProfileByOrder(orderNo, log, null, dbSql,frozenDs);
        }

        public DataResult ExpandDisposeProfileByOrder(string orderNo, BRARARIO.Common.Expand.Log.LogModel log, DateTime? endTime, Sql dbSql = null,DataSet frozenDs=null)
        {
            // Defaults the user and keeps the given end time and frozen set.
            return ExpandDisposeProfileByOrder(orderNo, log, endTime, StaticStr.UpdateUser, dbSql,frozenDs);
        }

        public DataResult ExpandDisposeProfileByOrder(string orderNo, BRARARIO.Common.Expand.Log.LogModel log, DateTime? endTime, string updateUser, Sql dbSql = null,DataSet frozenDs=null)
        {
            // Schedule-driven expansion: deleteQueue is true, NowExpandTime is null so
            // GetExpandTime works from the order's own times and the schedule, and a null
            // expandType becomes 1 in the model.
            DataResult dr = ExpandDisposeProfileByOrder(orderNo, true, null, 0, dbSql, null, null, updateUser, endTime, string.Empty, log,null,frozenDs);

            return dr;
        }

        /// <summary>
        /// 用于按医嘱号单个医嘱展开
        /// </summary>
        /// <param name="orderNo"></param>
        /// <param name="log"></param>
        /// <param name="expandType">展开类型 0.无效展开 1.一次展开(展开暂存档) 2.首次展开(展开暂存档和历史档)3.停止重整(展开暂存档和历史档)</param>
        /// <param name="endTime"></param>
        /// <param name="updateUser"></param>
        /// <param name="dbSql"></param>
        /// <param name="frozenDs"></param>
        /// <returns></returns>
        public DataResult ExpandDisposeProfileByOrder(string orderNo, BRARARIO.Common.Expand.Log.LogModel log, DateTime? endTime, string updateUser, int expandType, Sql dbSql = null,DataSet frozenDs=null)
        {
            // Like the overload above, but with an explicit expandType.
            DataResult dr = ExpandDisposeProfileByOrder(orderNo, true, null, 0, dbSql, null, null, updateUser, endTime, string.Empty, log, expandType,frozenDs);

            return dr;
        }

        /// <summary>
        /// Hub for every treatment-order entry point. It loads frozen data if none was given, packs
        /// the arguments into an ExpandModel and runs ExpandDispose.
        /// </summary>
        public DataResult ExpandDisposeProfileByOrder(string orderNo, bool deleteQueue, DateTime? nowExpandTime, decimal? execQty, Sql dbSql, string preExecLoc, DateTime? preExecTime, string updateUser, DateTime? endTime, string itemNo, BRARARIO.Common.Expand.Log.LogModel log, int? expandType,DataSet frozenDs)
        {
            // Only a null set triggers the reload; an empty DataSet passed in by ExpandOnLine
            // counts as supplied and is used as is.
            if (frozenDs == null)
            {
                frozenDs=PubExpanHelper.VisitVerFrozen(dbSql,orderNo);
            }
            var model=new ExpandModel
                {
                    OrderNo = orderNo,
                    NowExpandTime = nowExpandTime,
                    ExecQty = execQty,
                    DbSql = dbSql,
                    PreExecLoc = preExecLoc,
                    PreExecTime = preExecTime,
                    UpdateUser = updateUser,
                    EndTime = endTime,
                    ItemNo = itemNo,
                    Log = log,
                    ExpandType = expandType ?? 1,
                    DeleteQueue = deleteQueue,
                    FrozenDataSet=frozenDs
                };
            // ExpandDispose writes to model.Log.MedExpandMt unconditionally, so a missing log is
            // supplied by SetLogResult. The callback stores the log model it receives into the
            // model before running the worker.
            if (log == null)
            {
                return PubExpanHelper.SetLogResult(orderNo, (s, m) =>
                    {
                        model.Log = m;
                        return ExpandDispose(model);
                    });
            }
            return ExpandDispose(model);
        }

        /// <summary>执行医嘱展开，供自动展开和住院医生站使用</summary>
        /// <param name="model"></param>
        /// <returns></returns>
        private DataResult ExpandDispose(ExpandModel model)
        {
            // Starts as success, so every early return below that does not touch Success reports
            // success to the caller.
            DataResult result = new DataResult(model.OrderNo, true);

            ExpandDisposeDB dbHelper = new ExpandDisposeDB(model.DbSql);

            // An order that IsTreatment rejects is not an error: the method returns success
            // without touching the database.
            if (!PubExpanHelper.IsTreatment(dbHelper.Query,model.OrderNo,model.ItemNo))
            {
                result.Success = true;
                return result;
            }

            DataTable dtOrderTable = dbHelper.GetOrderData(model.OrderNo, model.ItemNo);

            // No rows, or a null table, is logged with ExpandStatus 2 but still returns success,
            // so batch callers keep going.
            if (dtOrderTable == null || dtOrderTable.Rows.Count < 1)
            {
                model.Log.MedExpandMt.ReMark += "查找数据失败";
                model.Log.MedExpandMt.ExpandStatus = 2;
                result.Success = true;
                return result;                      //找不到数据，直接跳出
            }

            // The first loaded row stands for the whole group when reading flags and times.
            DataRow drNow = dtOrderTable.Rows[0];
           
            // LongOrTempFlag 2, or DischargeMedication 1, marks an order that goes straight to the
            // staging archive; a null flag compares unequal to both.
            int? longOrTemp = PubCommon.GetIntNumNull(drNow["LongOrTempFlag"]);
            int? dischargeMed = PubCommon.GetIntNumNull(drNow["DischargeMedication"]);

            // TranTime is the default cut-off; it is kept as is for temporary and PRN orders
            // unless a transfusion override applies.
            DateTime dtTranTime = Convert.ToDateTime(drNow["TranTime"]);
            DateTime dtExpandTime = dtTranTime;

            bool bTemp = (longOrTemp == 2 || dischargeMed == 1);
            bool bPrn = PubExpanHelper.IsPRNORCX(drNow);
            // Only long-term orders that are not PRN or continuous consult the schedule for their
            // cut-off.
            if (!bTemp && !bPrn)
            {
                dtExpandTime = GetExpandTime(drNow, dbHelper, IOrderType.诊疗, model.NowExpandTime, model.EndTime, dtOrderTable, null);
                // GetExpandTime signals failure with a date equal to Time.MaxDateTime; the remark
                // is overwritten rather than appended and Success becomes false.
                if (dtExpandTime.DateEqual(Time.MaxDateTime, DtFromat))
                {
                    model.Log.MedExpandMt.ReMark = "首次展开获取截止时间错误";
                    result.Success = false;
                    return result;
                }
            }

            //检查是否是新建输血医嘱。
            try
            {
                // Transfusion orders take the caller's NowExpandTime as cut-off even when it
                // differs from the scheduled one, and copy the caller's PreExecLoc into drNow when
                // that column exists.
                string orderType = StrHelper.Obj2StrTrim(drNow["OrderType"]);
                if (orderType == ((int)ItemOrderType.输血).ToString())
                {
                    if (model.NowExpandTime.HasValue)
                        dtExpandTime = model.NowExpandTime.Value;//输血医嘱时间特殊处理
                    if (!string.IsNullOrWhiteSpace(model.PreExecLoc) && drNow.Table.Columns.Contains("PreExecLoc"))
                        drNow["PreExecLoc"] = model.PreExecLoc;
                }
            }
            catch (Exception e)
            {
                // A failure here is appended to the remark and expansion carries on with whatever
                // dtExpandTime held.
                model.Log.MedExpandMt.ReMark += "验证输血错误:" + e.Message;
            }

            // The rows used from here on come from SetFreeData, given the frozen set, while drNow
            // still refers to the row read before this call.
            dtOrderTable = PubExpanHelper.SetFreeData(dbHelper.Query,dtOrderTable,model.FrozenDataSet);
            //医嘱类型， 1,长期 2,临时 3,出院带药
            if (longOrTemp == 2 || dischargeMed == 1)
            {
                //临时医嘱、出院带药直接进暂存档
                using (var ts = new TransactionScope(TransactionScopeOption.Required, new TimeSpan(0, 0, 20, 0)))
                {
                    foreach (DataRow row in dtOrderTable.Rows)
                    {
                        // Each row is expanded, then UpdateDisPoseYBData writes dtExpandTime back
                        // as its ExpandTime. For a plain temporary order that is TranTime, for
                        // example TranTime T gives ExpandTime T.
                        result = dbHelper.ExpandTempOrderProfile(row, model.ExecQty, model.PreExecLoc, model.PreExecTime, model.UpdateUser, model.Log);
                        result = UpdateDisPoseYBData(row, dbHelper, model.DeleteQueue, result, dtExpandTime);
                        model.Log.MedExpandMt.ReMark += result.ErrorMsg;
                        if (!result.Success)
                        {
                            return result;
                        }
                    }
                    ts.Complete();
                }
            }
            else
            {
                // PRN and continuous orders: when the reference moment (NowExpandTime, or
                // TranTime) is later than TreatTime, nothing is expanded and success is returned.
                // For example, a now of 10:00 against a TreatTime of 09:00 returns at once.
                if (bPrn)
                {
                    DateTime dtTmpTreatTime = Convert.ToDateTime(drNow["TreatTime"]);
                    DateTime dtTime = dtTranTime;
                    if(model.NowExpandTime.HasValue)
                    {
                        dtTime=model.NowExpandTime.Value;
                    }
                    if (dtTime > dtTmpTreatTime)
                    {
                        return result;
                    }

                    //prn，cx，not sos
                    using (var ts = new TransactionScope(TransactionScopeOption.Required, new TimeSpan(0, 0, 20, 0)))
                    {
                        // drNow's ExpandTime is copied onto every row so that the whole group
                        // starts from the same value.
                        var expandTime = drNow["ExpandTime"];
                        foreach (DataRow row in dtOrderTable.Rows)
                        {
                            string orderNo = StrHelper.Obj2StrTrim(row["OrderNo"]);

                            row["ExpandTime"] = expandTime;

                            // When IsFirstTime holds, the cut-off is reset to this row's
                            // PreExecTime. The reset persists for later rows in the loop, because
                            // dtExpandTime is shared.
                            bool bFirstTime = PubExpanHelper.IsFirstTime(dbHelper.Query, orderNo, null);

                            if (bFirstTime)
                            {
                                dtExpandTime = Convert.ToDateTime(row["PreExecTime"]);      //首次展开要重整一次
                            }

                            // PRNOrCXExpand lets NowExpandTime override dtExpandTime. The
                            // following UpdateInYBData writes back dtExpandTime itself, not the
                            // overridden value.
                            result = PRNOrCXExpand(row, dbHelper, result, null, model.NowExpandTime, dtExpandTime, model.ExecQty, model.Log);
                            result = UpdateInYBData(row, dbHelper, model.DeleteQueue, result, dtExpandTime);
                            model.Log.MedExpandMt.ReMark += result.ErrorMsg;

                            if (!result.Success)
                            {
                                return result;
                            }
                        }

                        ts.Complete();
                    }
                }
                else
                {
                    // Long-term orders: LogOrderExpand receives the scheduled cut-off and runs the
                    // callback, which gets its own endTime argument. The callback's return value
                    // becomes result, and the callback also reassigns the outer result as it goes.
                    result = PubExpanHelper.LogOrderExpand(drNow, dtExpandTime, dbHelper.Query, endTime =>
                    {
                        using (var ts = new TransactionScope(TransactionScopeOption.Required, new TimeSpan(0, 0, 20, 0)))
                        {
                            //取展开表时间
                            DateTime nowExePreTime = Convert.ToDateTime(drNow["ExpandTime"]);
                            //判断ExecTimePharm是否小于展开时间。小于则进展开表，不小于则更新展开时间
                            if (dtExpandTime < nowExePreTime)
                            {
                                result.Success = true;
                            }

                            // One TimeModel is shared by all rows of the group and passed to each
                            // ExpandLongOrderProfile call.
                            TimeModel tm = new TimeModel();

                            for (int i = 0; i < dtOrderTable.Rows.Count; i++)
                            {
                                DataRow row = dtOrderTable.Rows[i];
                                string orderNo = StrHelper.Obj2StrTrim(row["OrderNo"]);
                                // The first-time check runs per row, since group members can
                                // differ in whether they were ever expanded.
                                bool bFirstTime = PubExpanHelper.IsFirstTime(dbHelper.Query, orderNo, null);

                                result = dbHelper.ExpandLongOrderProfile(row, endTime, null, model.ExecQty, model.UpdateUser, model.Log, bFirstTime, tm);
                                // Here the value written back is the callback's endTime, so stored
                                // ExpandTime tracks what LogOrderExpand supplied.
                                result = UpdateDisPoseYBData(row, dbHelper, model.DeleteQueue, result, endTime);
                                model.Log.MedExpandMt.ReMark += result.ErrorMsg;

                                if (!result.Success)
                                {
                                    return result;
                                }

                                // After the first row is expanded and written back, its in-memory
                                // ExpandTime is copied to the other group rows, so later rows are
                                // processed from the same starting point.
                                if (i == 0)
                                {
                                    var expendTime = Convert.ToDateTime(drNow["ExpandTime"]);

                                    foreach (DataRow inner in dtOrderTable.Rows)
                                    {
                                        if (inner.Equals(row))
                                        {
                                            continue;
                                        }
                                        inner["ExpandTime"] = expendTime;
                                    }
                                }
                            }
                            ts.Complete();
                        }
                        return result;
                    });
                }
            }

            // For the temporary branch this is the last row's result; for the long-term branch it
            // is what LogOrderExpand returned.
            return result;
        }
        /// <summary>
        /// 更新处置医嘱展开码
        /// </summary>
        /// <param name="row"></param>
        /// <param name="dbHelper"></param>
        /// <param name="deleteQueue"></param>
        /// <param name="result"></param>
        /// <param name="endTime"></param>
        /// <returns></returns>
        public DataResult UpdateDisPoseYBData(DataRow row, ExpandDB dbHelper, bool deleteQueue, DataResult result,
                                              DateTime endTime)
        {
            if (!result.Success)
            {
                return result;
            }

            //如果已经展开，再进行展开，则要将该医嘱的其它已展开状态增加2位
            PubExpanHelper.SpecialOrder(dbHelper.Query, row);

            // ExpandTime is written after SpecialOrder has adjusted the order's other expanded
            // states, and before the queue update, so a queue entry is only changed once the time
            // is recorded.
            if (!PubExpanHelper.UpdateExpandTime(dbHelper.Query, row, endTime))
            {
                result.ErrorMsg = "回写ExpandTime错误";
                result.Success = false;
                return result;
            }

            // deleteQueue is true only on the schedule-driven overloads; the on-demand Cx and Prn
            // paths leave the queue entry alone.
            if (deleteQueue)
            {
                if (!PubExpanHelper.SetMedOrderQueue(dbHelper.Query, row))
                {
                    result.ErrorMsg = "更新医嘱等候档错误";
                    result.Success = false;
                    return result;
                }
            }
            return result;
        }
        #region 按病区批量展开医嘱

        /// <summary>
        /// 根据病区查找需要重整的病区数据
        /// </summary>
        /// <param name="zone"></param>
        /// <param name="ward"></param>
        /// <param name="expandTime">输出参数，表示此次重整的时间</param>
        /// <returns></returns>
        public DataTable GetDisposeBatchOrderByWard(string zone, string ward, out DateTime expandTime)
        {
            ExpandDisposeDB dbHelper = new ExpandDisposeDB();
            // On a day that is not an expand day for the zone, the result is null and expandTime
            // is simply the current time, so callers must check for null.
            if (!PubExpanHelper.IsExpandDay(dbHelper.Query, zone))
            {
                expandTime = DateTime.Now;
                return null;
            }

            DateTime nowTime = DateTime.Now;
            // When the next online time falls today, it is recomputed from the same clock time
            // tomorrow. For example, now D 05:00 and next online D 07:00 leads to a lookup from
            // D+1 05:00, which yields a D+1 time.
            expandTime = PubCommon.GetNextOnLineTime(dbHelper.Query, zone, ward, DateTime.Now, IOrderType.诊疗);

            if (expandTime.Date == nowTime.Date)//今天要展开的，重新获取明天的时间计算。
            {
                nowTime = nowTime.AddDays(1);
                expandTime = PubCommon.GetNextOnLineTime(dbHelper.Query, zone, ward, nowTime, IOrderType.诊疗);
            }

            // ExpandDisposeDB takes ward before zone here, unlike the drug DB helpers, which take
            // zone first.
            DataTable dt = dbHelper.GetBatchOrderByWard(ward, zone, expandTime);
            return dt;
        }

        /// <summary>
        /// Batch re-expansion of one ward's treatment orders. Each order runs through SetLog and
        /// ExpandDisposeWard, and the method returns true only if every order succeeded.
        /// </summary>
        public bool ExpandDisposeProfileByWard(string zone, string ward, DataTable dtOrder, DateTime dtExpandTime)
        {
            bool allSuccess = true;
            ExpandDisposeDB dbHelper = new ExpandDisposeDB();
            // Locations of the ward are loaded once, and HasLoc checks each order against them.
            DataTable dtLoc = dbHelper.GetLocationByWard(zone, ward);
            try
            {
                // The frozen set for the whole batch is built once from the order list and shared
                // by every order.
                var frozenDs=PubExpanHelper.WardVerFrozen(dbHelper.Query,dtOrder);
                foreach (DataRow order in dtOrder.Rows)
                {
                    // The next work time is today's date at 06:59:59. For day D this string parses
                    // to D 06:59:59, whatever time the batch runs.
                    DateTime dtNextWorkTime =
                        Convert.ToDateTime(string.Format("{0} {1}", DateTime.Now.ToString(DtFromat), "06:59:59"));
                    bool bSuccess = PubExpanHelper.SetLog(dtNextWorkTime, dtExpandTime, order, m =>
                        {
                            string orderNo = StrHelper.Obj2StrTrim(order["OrderNo"]);
                            m.MedExpandMt.ReMark = "长期医嘱展开 医嘱类型：治疗 OrderNo:" + orderNo;
                            return ExpandDisposeWard(dtExpandTime, order, dbHelper, dtLoc, m,StaticStr.UpdateUser,frozenDs);
                        });
                    // Once one order fails, allSuccess stays false, but the loop still processes
                    // the remaining orders.
                    if (allSuccess)
                    {
                        allSuccess = bSuccess;
                    }
                }
                return allSuccess;
            }
            catch (Exception ex)
            {
                // An exception anywhere, including inside WardVerFrozen or a SetLog callback that
                // lets it escape, stops the batch, skips the remaining orders and returns false.
                Log4Net.Log4net.Error(ex);
                return false;
            }


        }

        /// <summary>
        /// 重整
        /// </summary>

        private bool ExpandDisposeWard(DateTime endTime, DataRow row, ExpandDisposeDB dbHelper, DataTable dtLoc, BRARARIO.Common.Expand.Log.LogModel log, string updateUser,DataSet frozenDs)
        {
            string orderNo = StrHelper.Obj2StrTrim(row["OrderNo"]);

            DataTable dtOrderTable = dbHelper.GetOrderData(orderNo, "");
            // GetOrderData's result is used without a null check here, so a null table throws and
            // is caught by the caller's try.
            if (dtOrderTable.Rows.Count < 1)
            {
                log.MedExpandMt.ReMark += "展开发生错误： 找不到数据";
                return false;
            }

            // Every row's visit must have a matching location in the ward; otherwise nothing is
            // written.
            if (!HasLoc(dtOrderTable, dtLoc))
            {
                log.MedExpandMt.ReMark += "展开发生错误： 查无实际所在护理站时";
                return false;
            }

            // The null InvTemp means the PIVAType extension in SetEndTime never applies to
            // treatment orders. The cut-off is still capped at TreatTime and still affected by the
            // form rule.
            endTime = SetEndTime(dtOrderTable, orderNo, null, endTime, dbHelper);
            dtOrderTable = PubExpanHelper.SetFreeData(dbHelper.Query,dtOrderTable,frozenDs);
            try
            {
                using (var ts = new TransactionScope(TransactionScopeOption.Required, new TimeSpan(0, 0, 20, 0)))
                {
                    log.MedExpandMt.ExpandEndTime = endTime;
                    // One TimeModel is shared by every row of the group.
                    TimeModel tm = new TimeModel();
                    for (int i = 0; i < dtOrderTable.Rows.Count; i++)
                    {
                        DataRow current = dtOrderTable.Rows[i];
                        DataResult result = new DataResult(StrHelper.Obj2StrTrim(current["OrderNo"]), true);
                        // Each row is routed on its own, so a group can mix PRN or continuous rows
                        // with long-term rows.
                        bool bPrn = PubExpanHelper.IsPRNORCX(current);
                        if (bPrn)
                        {
                            result = PRNOrCXExpand(current, dbHelper, result, null, null, endTime, nullExecQty, log);
                        }
                        else
                        {
                            // Ward re-expansion is never treated as a first expansion.
                            result = dbHelper.ExpandLongOrderProfile(current, endTime, null, nullExecQty, updateUser, log, bFirstTime: false, tm : tm);
                        }

                        log.MedExpandMt.ReMark += result.ErrorMsg;
                        if (!result.Success)
                        {
                            return false;
                        }

                        // ExpandTime is written back before the status update; if either fails,
                        // the return leaves the scope uncommitted and the group's writes are
                        // rolled back.
                        if (!PubExpanHelper.UpdateExpandTime(dbHelper.Query, current, endTime))
                        {
                            log.MedExpandMt.ReMark += "展开发生错误： Update至原医嘱的ExpandTime";
                            return false;
                        }

                        if (!PubExpanHelper.UpdateExpandStatus(dbHelper.Query, current, endTime))
                        {
                            log.MedExpandMt.ReMark += "展开发生错误： 更新展开状态";
                            return false;
                        }

                        // The first row's in-memory ExpandTime after write-back becomes the
                        // starting point for the rest of the group.
                        if (i == 0)
                        {
                            var expendTime = Convert.ToDateTime(current["ExpandTime"]);

                            foreach (DataRow inner in dtOrderTable.Rows)
                            {
                                if (inner.Equals(current))
                                {
                                    continue;
                                }
                                inner["ExpandTime"] = expendTime;
                            }
                        }
                    }


                    ts.Complete();
                }
            }
            catch (Exception ex)
            {
                // An exception disposes the scope without Complete, so the group rolls back; the
                // message and stack trace go to the remark and the method returns false.
                log.MedExpandMt.ReMark += string.Format("展开发生错误：{0}\r\n{1}", ex.Message, ex.StackTrace);
                return false;
            }

            return true;
        }
        #endregion

        /// <summary>
        /// 按实际执行完成时间，标识本次医嘱展开的截至时间点。
        /// </summary>
        /// <param name="orderNo"></param>
        /// <param name="execQty"></param>
        /// <param name="dbSql"></param>
        /// <param name="log"></param>
        /// <returns></returns>
        public DataResult ExpandEmgDrugCxByOrder(string orderNo, decimal? execQty, BRARARIO.Common.Expand.Log.LogModel log = null, Sql dbSql = null)
        {

            // Defaults the user and passes no frozen set, so one is loaded per order.
            return ExpandEmgDrugCxByOrder(orderNo, execQty, StaticStr.UpdateUser,log,dbSql,null);
        }

        public DataResult ExpandEmgDrugCxByOrder(string orderNo, decimal? execQty, string updateUser, BRARARIO.Common.Expand.Log.LogModel log = null, Sql dbSql = null,DataSet frozenDs=null)
        {
            // Server time becomes NowExpandTime; the call uses expand type 3 and deleteQueue
            // false.
            DateTime dtSysTime = PubExpanHelper.GetSysDateTime(dbSql);

            DataResult dr = ExpandEmgDrugProfileByOrder(orderNo, false, dtSysTime, execQty, updateUser, dbSql, null, log, 3,frozenDs);
            return dr;
        }

        public DataResult ExpandEmgDrugCxByOrder(string orderNo, decimal? execQty, string updateUser, DateTime execTime, BRARARIO.Common.Expand.Log.LogModel log = null, Sql dbSql = null,DataSet frozenDs=null)
        {
            // The caller's execTime is used as NowExpandTime instead of server time.
            DataResult dr = ExpandEmgDrugProfileByOrder(orderNo, false, execTime, execQty, updateUser, dbSql, null, log, 3,frozenDs);
            return dr;
        }


        public DataResult ExpandEmgDrugPrnByOrder(string orderNo, BRARARIO.Common.Expand.Log.LogModel log = null, Sql dbSql = null,DataSet frozenDs=null)
        {
            return ExpandEmgDrugPrnByOrder(orderNo, StaticStr.UpdateUser, log, dbSql,frozenDs);
        }

        public DataResult ExpandEmgDrugPrnByOrder(string orderNo, string updateUser, BRARARIO.Common.Expand.Log.LogModel log = null, Sql dbSql = null,DataSet frozenDs=null)
        {
            DateTime dtSysTime = PubExpanHelper.GetSysDateTime(dbSql);

            // Quantity 0: continuous-use rows are skipped in PRNOrCXExpand, while as-needed rows
            // still expand.
            DataResult dr = ExpandEmgDrugProfileByOrder(orderNo, false, dtSysTime, 0, updateUser, dbSql, null, log, 3,frozenDs);
            return dr;
        }

        public DataResult ExpandEmgDrugProfileByOrder(string orderNo, BRARARIO.Common.Expand.Log.LogModel log, Sql dbSql = null,DataSet frozenDs=null)
        {
            // A null end time means the cut-off comes from the schedule.
            return ExpandEmgDrugProfileByOrder(orderNo, log, null, dbSql, frozenDs);
        }

        public DataResult ExpandEmgDrugProfileByOrder(string orderNo, BRARARIO.Common.Expand.Log.LogModel log, DateTime? endTime, Sql dbSql = null,DataSet frozenDs=null)
        {
            return ExpandEmgDrugProfileByOrder(orderNo, log, endTime, StaticStr.UpdateUser, dbSql, frozenDs);
        }

        public DataResult ExpandEmgDrugProfileByOrder(string orderNo, BRARARIO.Common.Expand.Log.LogModel log, DateTime? endTime, string updateUser, Sql dbSql = null,DataSet frozenDs=null)
        {
            // Schedule-driven: deleteQueue true, no NowExpandTime, and a null expandType becomes
            // 1.
            DataResult dr = ExpandEmgDrugProfileByOrder(orderNo, true, null, 0, updateUser, dbSql, endTime, log, null,frozenDs);
            return dr;
        }

        public DataResult ExpandEmgDrugProfileByOrder(string orderNo, BRARARIO.Common.Expand.Log.LogModel log, DateTime? endTime, string updateUser, int expandType, Sql dbSql = null,DataSet frozenDs=null)
        {
            // Same as above, but with an explicit expandType.
            DataResult dr = ExpandEmgDrugProfileByOrder(orderNo, true, null, 0, updateUser, dbSql, endTime, log, expandType,frozenDs);
            return dr;
        }
        /// <summary>
        /// 通过医嘱号展开数据
        /// </summary>
        /// <returns></returns>
        public DataResult ExpandEmgDrugProfileByOrder(string orderNo, bool deleteQueue, DateTime? nowExpandTime, decimal? execQty, string updateUser, Sql dbSql, DateTime? endTime, BRARARIO.Common.Expand.Log.LogModel log, int? expandType, DataSet frozenDs)
        {
            if (frozenDs == null)
            {
                frozenDs=PubExpanHelper.VisitVerFrozen(dbSql,orderNo);
            }
            var model = new ExpandDrugModel
                {
                    OrderNo = orderNo,
                    NowExpandTime = nowExpandTime,
                    ExecQty = execQty,
                    UpdateUser = updateUser,
                    DbSql = dbSql,
                    EndTime = endTime,
                    Log = log,
                    ExpandType = expandType ?? 1,
                    DeleteQueue = deleteQueue,
                    FrozenDataSet=frozenDs
                };
            // ExpandEmgDrug writes to the log without checking, so SetLogResult supplies one when
            // the caller did not.
            if (log == null)
            {
                return PubExpanHelper.SetLogResult(orderNo, (s, m) =>
                    {
                        model.Log = m;
                        return ExpandEmgDrug(model);
                    });
            }
            return ExpandEmgDrug(model);
        }

        /// <summary>
        /// Worker for emergency-observation drug orders. It validates the group, then takes the
        /// same temporary, PRN or long-term route as treatment orders, with emergency inventory
        /// settings applied to cut-offs.
        /// </summary>
        private DataResult ExpandEmgDrug(ExpandDrugModel model)
        {
            DataResult result = new DataResult(model.OrderNo, true);
            // This helper is built without model.DbSql, unlike ExpandDispose, which passes the
            // model's Sql.
            ExpandEmgDB dbHelper = new ExpandEmgDB();
            // Orders that IsDrug rejects return success untouched.
            if (!PubExpanHelper.IsDrug(dbHelper.Query, model.OrderNo))
            {
                return result;
            }
            DataTable dtOrderTable = dbHelper.GetOrderData(model.OrderNo, "");
            if (dtOrderTable == null || dtOrderTable.Rows.Count < 1)
            {
                model.Log.MedExpandMt.ReMark += "查找数据失败";
                model.Log.MedExpandMt.ExpandStatus = 2;
                // When the group cannot be loaded, the order's expansion queue entry is also
                // deleted, so it does not come up again; the method still returns success.
                dbHelper.DeleteExpandMedOrderQueue(model.OrderNo);
                return result;//找不到数据，直接跳出
            }

            //组内皮试药判断***
            string tmpPairItemNo = StrHelper.Obj2StrTrim(dtOrderTable.Rows[0]["PairItemNo"]);
            // A group containing a skin-test drug, or rows whose pair item does not match the
            // first row's PairItemNo, is refused with ExpandStatus 2 but still returns success.
            if (PubCommon.HasSkinTestDrugInGroup(dtOrderTable, tmpPairItemNo))
            {
                model.Log.MedExpandMt.ReMark += "验证组内皮试不通过";
                model.Log.MedExpandMt.ExpandStatus = 2;
                return result;
            }
            //组内皮是否有不合理的数据。
            if (PubCommon.HasOtherPairItem(dtOrderTable, tmpPairItemNo))
            {
                model.Log.MedExpandMt.ReMark += "验证组内是否有不合理数据不通过";
                model.Log.MedExpandMt.ExpandStatus = 2;
                return result;
            }

            // drNow is the row whose trimmed OrderNo equals the requested order, not necessarily
            // the first row. First throws if no row matches.
            DataRow drNow = dtOrderTable.Rows.Cast<DataRow>()
                .First(n => StrHelper.Obj2StrTrim(n["OrderNo"]) == model.OrderNo);
            int? longOrTemp = PubCommon.GetIntNumNull(drNow["LongOrTempFlag"]);
            int? dischargeMed = PubCommon.GetIntNumNull(drNow["DischargeMedication"]);
            DateTime dtTranTime = Convert.ToDateTime(drNow["TranTime"]);
            DateTime dtExpandTime = dtTranTime;

            // Emergency-observation inventory settings; their ExtendDay widens the cut-off for
            // PIVAType 1 rows in SetEndTime.
            InvTemp ipModel = PubCommon.GetIpInv(dbHelper.Query,VisitType.急诊留观);
            bool bTemp = (longOrTemp == 2 || dischargeMed == 1);
            bool bPrn = PubExpanHelper.IsPRNORCX(drNow);
            if (!bTemp && !bPrn)
            {
                // Drug orders use the drug schedule and pass ipModel, so SetEndTime can extend the
                // cut-off.
                dtExpandTime = GetExpandTime(drNow, dbHelper, IOrderType.药品, model.NowExpandTime, model.EndTime, dtOrderTable, ipModel);
                if (dtExpandTime.DateEqual(Time.MaxDateTime, DtFromat))
                {
                    model.Log.MedExpandMt.ReMark = "首次展开获取截止时间错误";
                    result.Success = false;
                    return result;
                }
            }

            dtOrderTable=PubExpanHelper.SetFreeData(dbHelper.Query,dtOrderTable,model.FrozenDataSet);
            //临时医嘱
            if (longOrTemp == 2 || dischargeMed == 1)
            {
                using (var ts = new TransactionScope(TransactionScopeOption.Required, new TimeSpan(0, 0, 20, 0)))
                {
                    //临时医嘱直接进暂存档
                    foreach (DataRow row in dtOrderTable.Rows)
                    {
                        // Each temporary row goes straight to the staging archive, then
                        // UpdateEmgYBData writes TranTime back as ExpandTime.
                        result = dbHelper.ExpandTempOrderProfile(row, model.ExecQty, model.Log,dbHelper);
                        result = UpdateEmgYBData(row, dbHelper, model.DeleteQueue, result, dtExpandTime);
                        model.Log.MedExpandMt.ReMark += result.ErrorMsg;
                        if (!result.Success)
                        {
                            return result;
                        }
                    }
                    ts.Complete();
                }

            }
            else
            {
                // Same TreatTime gate as the treatment path: a reference moment after TreatTime
                // returns success without expanding.
                if (bPrn)
                {

                    DateTime dtTmpTreatTime = Convert.ToDateTime(drNow["TreatTime"]);
                    DateTime dtTime = dtTranTime;
                    if (model.NowExpandTime.HasValue)
                    {
                        dtTime = model.NowExpandTime.Value;
                    }
                    if (dtTime > dtTmpTreatTime)
                    {
                        return result;
                    }

                    //prn，cx，not sos
                    using (var ts = new TransactionScope(TransactionScopeOption.Required, new TimeSpan(0, 0, 20, 0)))
                    {
                        foreach (DataRow row in dtOrderTable.Rows)
                        {
                            string orderNo = StrHelper.Obj2StrTrim(row["OrderNo"]);

                            bool bFirstTime = PubExpanHelper.IsFirstTime(dbHelper.Query, orderNo, null);

                            if (bFirstTime)
                            {
                                dtExpandTime = Convert.ToDateTime(row["PreExecTime"]);      //首次展开要重整一次
                            }

                            // ipModel reaches ExpandPRNOrCXOrderProfile. NowExpandTime overrides
                            // the cut-off inside PRNOrCXExpand, but the write-back below uses
                            // dtExpandTime.
                            result = PRNOrCXExpand(row, dbHelper, result, ipModel, model.NowExpandTime, dtExpandTime, model.ExecQty, model.Log);
                            result = UpdateInYBData(row, dbHelper, model.DeleteQueue, result, dtExpandTime);
                            model.Log.MedExpandMt.ReMark += result.ErrorMsg;

                            if (!result.Success)
                            {
                                return result;
                            }

                        }

                        ts.Complete();

                    }
                }
                else
                {
                    // The callback's endTime drives FirstExpand, while UpdateEmgYBData below
                    // writes back the outer dtExpandTime computed before LogOrderExpand.
                    result = PubExpanHelper.LogOrderExpand(drNow, dtExpandTime,dbHelper.Query, endTime =>
                        {
                            using (var ts = new TransactionScope(TransactionScopeOption.Required, new TimeSpan(0, 0, 20, 0)))
                            {
                                TimeModel tm = new TimeModel();
                                // Captured once before the loop and copied onto each row as it is
                                // reached.
                                var expandTime = drNow["ExpandTime"];

                                for (int i = 0; i < dtOrderTable.Rows.Count; i++)
                                {
                                    DataRow row = dtOrderTable.Rows[i];

                                    row["ExpandTime"] = expandTime;

                                    string orderNo = StrHelper.Obj2StrTrim(row["OrderNo"]);

                                    bool bFirstTime = PubExpanHelper.IsFirstTime(dbHelper.Query, orderNo, null);

                                    // UsedQty is refreshed from the database for each row before
                                    // expanding, so quantity logic sees the current usage.
                                    row["UsedQty"] = dbHelper.GetUseQty(StrHelper.Obj2StrTrim(row["OrderNo"]));

                                    // FirstExpand skips a row whose stored ExpandTime is already
                                    // later than the cut-off, and otherwise records the start and
                                    // end times in the log before expanding.
                                    result = FirstExpand(row, dbHelper, result, ipModel, model.NowExpandTime, endTime, model.ExecQty, model.UpdateUser, model.Log, bFirstTime, tm);

                                    result = UpdateEmgYBData(row, dbHelper, model.DeleteQueue, result, dtExpandTime);
                                    model.Log.MedExpandMt.ReMark += result.ErrorMsg;

                                    if (!result.Success)
                                    {
                                        return result;
                                    }

                                    // The first row's ExpandTime after write-back is copied to the
                                    // other rows in memory.
                                    if (i == 0)
                                    {
                                        var expendTime = Convert.ToDateTime(row["ExpandTime"]);

                                        foreach (DataRow inner in dtOrderTable.Rows)
                                        {
                                            if (inner.Equals(row))
                                            {
                                                continue;
                                            }
                                            inner["ExpandTime"] = expendTime;
                                        }
                                    }
                                }
                                ts.Complete();
                            }
                            return result;
                        });
                }
            }

            return result;
        }
        /// <summary>
        /// 更新急诊医嘱展开码
        /// </summary>
        /// <param name="row"></param>
        /// <param name="dbHelper"></param>
        /// <param name="deleteQueue"></param>
        /// <param name="result"></param>
        /// <param name="endTime"></param>
        /// <returns></returns>
        public DataResult UpdateEmgYBData(DataRow row, ExpandDB dbHelper, bool deleteQueue, DataResult result,
                                          DateTime endTime)
        {
            if (!result.Success)
            {
                return result;
            }

            //如果已经展开，再进行展开，则要将该医嘱的其它已展开状态增加2位
            PubExpanHelper.SpecialOrder(dbHelper.Query, row);

            if (!PubExpanHelper.UpdateExpandTime(dbHelper.Query, row, endTime))
            {
                result.ErrorMsg = "回写ExpandTime错误";
                result.Success = false;
                return result;
            }

            if (deleteQueue)
            {
                if (!PubExpanHelper.SetMedOrderQueue(dbHelper.Query, row))
                {
                    result.ErrorMsg = "更新医嘱等候档错误";
                    result.Success = false;
                    return result;
                }
            }
            return result;
        }

        #region 按病区批量展开医嘱

        /// <summary>
        /// 根据病区查找需要重整的病区数据
        /// </summary>
        /// <param name="zone"></param>
        /// <param name="ward"></param>
        /// <param name="expandTime">输出参数，表示此次重整的时间</param>
        /// <returns></returns>
        public DataTable GetEmgBatchOrderByWard(string zone, string ward, out DateTime expandTime)
        {
            ExpandEmgDB dbHelper = new ExpandEmgDB();
            if (!PubExpanHelper.IsExpandDay(dbHelper.Query, zone))
            {
                expandTime = DateTime.Now;
                return null;
            }

            DateTime nowTime = DateTime.Now;
            expandTime = PubCommon.GetNextOnLineTime(dbHelper.Query, zone, ward, DateTime.Now, IOrderType.药品);

            if (expandTime.Date == nowTime.Date)//今天要展开的，重新获取明天的时间计算。
            {
                nowTime = nowTime.AddDays(1);
                expandTime = PubCommon.GetNextOnLineTime(dbHelper.Query, zone, ward, nowTime, IOrderType.药品);
            }
            // The emergency inventory settings are passed to the query, so order selection can
            // depend on them.
            InvTemp ipModel = PubCommon.GetIpInv(dbHelper.Query,VisitType.急诊留观);
            DataTable dt = dbHelper.GetBatchOrderByWard(zone, ward, expandTime,ipModel);
            return dt;
        }


        /// <summary>
        /// Batch re-expansion of a ward's emergency drug orders. A sentinel cut-off returns false
        /// before any database work; otherwise every order runs through SetLog and
        /// ExpandEmgDrugWard.
        /// </summary>
        public bool ExpandEmgProfileByWard(string zone, string ward, DataTable dtOrder, DateTime dtExpandTime)
        {

            if (dtExpandTime.DateEqual(Time.MaxDateTime, DtFromat))
            {
                return false;
            }

            ExpandEmgDB dbHelper = new ExpandEmgDB();
            // The next work time comes from the ward's drug schedule instead of the fixed 06:59:59
            // used for treatment batches.
            DateTime nextWorkTime = dbHelper.GetPreExpandSchedule(zone, ward, DateTime.Now, IOrderType.药品);

            DataTable dtLoc = dbHelper.GetLocationByWard(zone, ward);
            bool allSuccess = true;
            try
            {
                // One frozen set, built from the whole order list, is shared by every order.
                var frozenDs=PubExpanHelper.WardVerFrozen(dbHelper.Query,dtOrder);
                foreach (DataRow order in dtOrder.Rows)
                {
                    bool bSuccess = PubExpanHelper.SetLog(nextWorkTime, dtExpandTime, order, m =>
                        {
                            string orderNo = StrHelper.Obj2StrTrim(order["OrderNo"]);
                            
                            m.MedExpandMt.ReMark = "长期医嘱展开 医嘱类型：急诊药品 OrderNo:" + orderNo;
                            return ExpandEmgDrugWard(dtExpandTime, order, dbHelper, dtLoc, m,StaticStr.UpdateUser,frozenDs);
                        });
                    // allSuccess latches to false at the first failure while the loop carries on.
                    if (allSuccess)
                    {
                        allSuccess = bSuccess;
                    }
                }
                return allSuccess;
            }
            catch (Exception ex)
            {
                // Only the message and stack trace are logged; the remaining orders are skipped
                // and false is returned.
                Log4Net.Log4net.Error("ExpandProfileByWard:" + ex.Message + "\r\n" + ex.StackTrace);
                return false;
            }
        }

        /// <summary>
        /// 重整
        /// </summary>

        private bool ExpandEmgDrugWard(DateTime endTime, DataRow row, ExpandEmgDB dbHelper, DataTable dtLoc, BRARARIO.Common.Expand.Log.LogModel log, string updateUser,DataSet frozenDs)
        {
            string orderNo = StrHelper.Obj2StrTrim(row["OrderNo"]);
            DataTable dtOrderTable = dbHelper.GetOrderData(orderNo, "");
            if (dtOrderTable == null || dtOrderTable.Rows.Count < 1)
            {
                log.MedExpandMt.ReMark += "展开发生错误： 找不到数据";
                return false;
            }

            //组内皮试药判断***
            string tmpPairItemNo = StrHelper.Obj2StrTrim(dtOrderTable.Rows[0]["PairItemNo"]);
            // Unlike the per-order path, a failed group check here returns false, so the batch
            // counts the order as failed.
            if (PubCommon.HasSkinTestDrugInGroup(dtOrderTable, tmpPairItemNo))
            {
                log.MedExpandMt.ReMark += "验证组内皮试不通过";
                return false;
            }
            //组内皮是否有不合理的数据。
            if (PubCommon.HasOtherPairItem(dtOrderTable, tmpPairItemNo))
            {
                log.MedExpandMt.ReMark += "验证组内是否有不合理数据不通过";
                return false;
            }
            if (!HasLoc(dtOrderTable, dtLoc))
            {
                log.MedExpandMt.ReMark += "展开发生错误： 查无实际所在护理站时";
                return false;
            }

            // SetEndTime gets the emergency settings, so PIVAType 1 rows move the cut-off to the
            // end of day ExtendDay minus 1 after it, before the TreatTime cap.
            InvTemp ipModel = PubCommon.GetIpInv(dbHelper.Query,VisitType.急诊留观);
            endTime = SetEndTime(dtOrderTable, orderNo, ipModel, endTime, dbHelper);
            dtOrderTable = PubExpanHelper.SetFreeData(dbHelper.Query,dtOrderTable,frozenDs);
            try
            {
                using (var ts = new TransactionScope(TransactionScopeOption.Required, new TimeSpan(0, 0, 20, 0)))
                {
                    log.MedExpandMt.ExpandEndTime = endTime;
                    TimeModel tm = new TimeModel();
                    for (int i = 0; i < dtOrderTable.Rows.Count; i++)
                    {
                        DataRow current = dtOrderTable.Rows[i];
                        DataResult result = new DataResult(StrHelper.Obj2StrTrim(current["OrderNo"]), true);
                        bool bPrn = PubExpanHelper.IsPRNORCX(current);
                        if (bPrn)
                        {
                            // Ward PRN rows receive no NowExpandTime and no quantity, so only
                            // as-needed rows expand.
                            result = PRNOrCXExpand(current, dbHelper, result, ipModel, null, endTime, nullExecQty, log);
                        }
                        else
                        {
                            // Not a first expansion; the group's TimeModel and the emergency
                            // settings are passed through.
                            result = dbHelper.ExpandLongOrderProfile(current, endTime, ipModel, nullExecQty, updateUser, log, bFirstTime: false, tm : tm);
                        }
                        log.MedExpandMt.ReMark += result.ErrorMsg;
                        if (!result.Success)
                        {
                            return false;
                        }

                        if (!PubExpanHelper.UpdateExpandTime(dbHelper.Query, current, endTime))
                        {
                            log.MedExpandMt.ReMark += "展开发生错误： Update至原医嘱的ExpandTime";
                            return false;
                        }

                        if (!PubExpanHelper.UpdateExpandStatus(dbHelper.Query, current, endTime))
                        {
                            log.MedExpandMt.ReMark += "展开发生错误： 更新展开状态";
                            return false;
                        }

                        // After the first row is written back, its ExpandTime is copied to the
                        // rest of the group.
                        if (i == 0)
                        {
                            var expendTime = Convert.ToDateTime(current["ExpandTime"]);

                            foreach (DataRow inner in dtOrderTable.Rows)
                            {
                                if (inner.Equals(current))
                                {
                                    continue;
                                }
                                inner["ExpandTime"] = expendTime;
                            }
                        }
                    }

                    ts.Complete();
                }
            }
            catch (Exception ex)
            {
                // Rolls back by leaving the scope uncompleted, appends the error details and
                // reports failure.
                log.MedExpandMt.ReMark += string.Format("展开发生错误：{0}\r\n{1}", ex.Message, ex.StackTrace);
                return false;
            }

            return true;
        }
        #endregion

        #region 普通住院医嘱展开护士站

        /// <summary>
        /// 按实际执行完成时间，标识本次医嘱展开的截至时间点。
        /// </summary>
        /// <param name="orderNo"></param>
        /// <param name="execQty"></param>
        /// <param name="dbSql"></param>
        /// <param name="log"></param>
        /// <returns></returns>
        public DataResult ExpandInCxByOrder(string orderNo, decimal? execQty, BRARARIO.Common.Expand.Log.LogModel log = null, Sql dbSql = null)
        {

            // Defaults the user and leaves frozen data to be loaded per order.
            return ExpandInCxByOrder(orderNo, execQty, StaticStr.UpdateUser, log, dbSql,null);
        }

        public DataResult ExpandInCxByOrder(string orderNo, decimal? execQty, string updateUser, BRARARIO.Common.Expand.Log.LogModel log = null, Sql dbSql = null,DataSet frozenDs=null)
        {
            // Server time becomes NowExpandTime, with expand type 3 and no queue update.
            DateTime dtSysTime = PubExpanHelper.GetSysDateTime(dbSql);

            DataResult dr = ExpandInProfileByOrder(orderNo, false, dtSysTime, execQty, updateUser, dbSql, null, log, 3,frozenDs);
            return dr;
        }

        public DataResult ExpandInCxByOrder(string orderNo, decimal? execQty, string updateUser, DateTime execTime, BRARARIO.Common.Expand.Log.LogModel log = null, Sql dbSql = null,DataSet frozenDs=null)
        {
            // The caller's execTime serves as NowExpandTime.
            DataResult dr = ExpandInProfileByOrder(orderNo, false, execTime, execQty, updateUser, dbSql, null, log, 3,frozenDs);
            return dr;
        }


        public DataResult ExpandInPrnByOrder(string orderNo, BRARARIO.Common.Expand.Log.LogModel log = null, Sql dbSql = null)
        {
            return ExpandInPrnByOrder(orderNo, StaticStr.UpdateUser, log, dbSql,null);
        }

        public DataResult ExpandInPrnByOrder(string orderNo, string updateUser, BRARARIO.Common.Expand.Log.LogModel log = null, Sql dbSql = null,DataSet frozenDs=null)
        {
            DateTime dtSysTime = PubExpanHelper.GetSysDateTime(dbSql);

            // Quantity 0 means continuous-use rows are not expanded and as-needed rows are.
            DataResult dr = ExpandInProfileByOrder(orderNo, false, dtSysTime, 0, updateUser, dbSql, null, log, 3,frozenDs);
            return dr;
        }

        public DataResult ExpandInProfileByOrder(string orderNo, BRARARIO.Common.Expand.Log.LogModel log = null, Sql dbSql = null,DataSet frozenDs=null)
        {
            return ExpandInProfileByOrder(orderNo, log, null, dbSql, frozenDs);
        }

        public DataResult ExpandInProfileByOrder(string orderNo, BRARARIO.Common.Expand.Log.LogModel log, DateTime? endTime, Sql dbSql = null,DataSet frozenDs=null)
        {
            // Schedule-driven: deleteQueue true, the default user, and expandType null, which
            // becomes 1.
            DataResult dr = ExpandInProfileByOrder(orderNo, true, null, 0, StaticStr.UpdateUser, dbSql, endTime, log, null, frozenDs);
            return dr;
        }

        public DataResult ExpandInProfileByOrder(string orderNo, BRARARIO.Common.Expand.Log.LogModel log, DateTime? endTime, string updateUser, int expandType, Sql dbSql = null,DataSet frozenDs=null)
        {
            // Same as above, but with an explicit expandType and user.
            DataResult dr = ExpandInProfileByOrder(orderNo, true, null, 0, updateUser, dbSql, endTime, log, expandType,frozenDs);
            return dr;
        }
        /// <summary>
        /// 通过医嘱号展开数据
        /// </summary>
        /// <returns></returns>
        public DataResult ExpandInProfileByOrder(string orderNo, bool deleteQueue, DateTime? nowExpandTime, decimal? execQty, string updateUser, Sql dbSql, DateTime? endTime, BRARARIO.Common.Expand.Log.LogModel log, int? expandType, DataSet frozenDs)
        {
            if (frozenDs == null)
            {
                frozenDs=PubExpanHelper.VisitVerFrozen(dbSql,orderNo);
            }
            var model = new ExpandDrugModel
                {
                    OrderNo = orderNo,
                    NowExpandTime = nowExpandTime,
                    ExecQty = execQty,
                    UpdateUser = updateUser,
                    DbSql = dbSql,
                    EndTime = endTime,
                    Log = log,
                    ExpandType = expandType ?? 1,
                    DeleteQueue = deleteQueue,
                    FrozenDataSet=frozenDs
                };
            if (log == null)
            {
                return PubExpanHelper.SetLogResult(orderNo, (s, m) =>
                    {
                        model.Log = m;
                        return ExpandOrder(model);
                    });
            }
            return ExpandOrder(model);
        }

        /// <summary>
        /// Worker for ordinary inpatient drug orders. It follows ExpandEmgDrug but uses inpatient
        /// settings and passes chemotherapy groups by.
        /// </summary>
        private DataResult ExpandOrder(ExpandDrugModel model)
        {

            // This helper receives the caller's Sql, so the work runs on that connection object.
            ExpandInpDB dbHelper = new ExpandInpDB(model.DbSql);
            DataResult result = new DataResult(model.OrderNo, true);
            if (!PubExpanHelper.IsDrug(dbHelper.Query, model.OrderNo))
            {
                return result;
            }
            DataTable dtOrderTable = dbHelper.GetOrderData(model.OrderNo, "");
            if (dtOrderTable == null || dtOrderTable.Rows.Count < 1)
            {
                model.Log.MedExpandMt.ReMark += "查找数据失败";
                model.Log.MedExpandMt.ExpandStatus = 2;
                // The queue entry of a missing order is deleted before returning success.
                dbHelper.DeleteExpandMedOrderQueue(model.OrderNo);
                return result;//找不到数据，直接跳出
            }

            //组内皮试药判断***
            string tmpPairItemNo = StrHelper.Obj2StrTrim(dtOrderTable.Rows[0]["PairItemNo"]);
            if (PubCommon.HasSkinTestDrugInGroup(dtOrderTable, tmpPairItemNo))
            {
                model.Log.MedExpandMt.ReMark += "验证组内皮试不通过";
                model.Log.MedExpandMt.ExpandStatus = 2;
                return result;
            }
            //组内皮是否有不合理的数据。
            if (PubCommon.HasOtherPairItem(dtOrderTable, tmpPairItemNo))
            {
                model.Log.MedExpandMt.ReMark += "验证组内是否有不合理数据不通过";
                model.Log.MedExpandMt.ExpandStatus = 2;
                return result;
            }
            // Chemotherapy groups, flagged on the first row, leave untouched with success here;
            // ExpandOnLine sends them to the chemo path. A DBNull in IsChemo makes Convert.ToInt32
            // throw.
            if (Convert.ToInt32(dtOrderTable.Rows[0]["IsChemo"]) == 1)
            {
                return result;
            }
            // The row matching the requested OrderNo supplies flags and times; First throws if
            // none matches.
            DataRow drNow = dtOrderTable.Rows.Cast<DataRow>()
                .First(n => StrHelper.Obj2StrTrim(n["OrderNo"]) == model.OrderNo);
            int? longOrTemp = PubCommon.GetIntNumNull(drNow["LongOrTempFlag"]);
            int? dischargeMed = PubCommon.GetIntNumNull(drNow["DischargeMedication"]);
            DateTime dtTranTime = Convert.ToDateTime(drNow["TranTime"]);


            // Inpatient inventory settings drive the ExtendDay extension for infusion rows.
            InvTemp ipModel = PubCommon.GetIpInv(dbHelper.Query,VisitType.住院);
            DateTime dtExpandTime = dtTranTime;

            bool bTemp = (longOrTemp == 2 || dischargeMed == 1);
            bool bPrn = PubExpanHelper.IsPRNORCX(drNow);
            if (!bTemp && !bPrn)
            {
                dtExpandTime = GetExpandTime(drNow, dbHelper, IOrderType.药品, model.NowExpandTime, model.EndTime, dtOrderTable, ipModel);
                if (dtExpandTime.DateEqual(Time.MaxDateTime, DtFromat))
                {
                    model.Log.MedExpandMt.ReMark = "首次展开获取截止时间错误";
                    result.Success = false;
                    return result;
                }
            }

            // SetFreeData replaces the row table before any writes; drNow stays a row of the
            // earlier table.
            dtOrderTable=PubExpanHelper.SetFreeData(dbHelper.Query,dtOrderTable,model.FrozenDataSet);
            //临时医嘱
            if (longOrTemp == 2 || dischargeMed == 1)
            {
                using (var ts = new TransactionScope(TransactionScopeOption.Required, new TimeSpan(0, 0, 20, 0)))
                {
                    //临时医嘱直接进暂存档
                    foreach (DataRow row in dtOrderTable.Rows)
                    {
                        // ipModel reaches the staging archive call, and TranTime is written back
                        // as ExpandTime.
                        result = dbHelper.ExpandTempOrderProfile(row, ipModel, model.ExecQty, model.Log, dbHelper);
                        result = UpdateInYBData(row, dbHelper, model.DeleteQueue, result, dtExpandTime);
                        model.Log.MedExpandMt.ReMark += result.ErrorMsg;
                        if (!result.Success)
                        {
                            return result;
                        }
                    }
                    ts.Complete();
                }

            }
            else
            {
                // The TreatTime gate skips expansion when the reference moment is past TreatTime.
                if (bPrn)
                {

                    DateTime dtTmpTreatTime = Convert.ToDateTime(drNow["TreatTime"]);
                    DateTime dtTime = dtTranTime;
                    if (model.NowExpandTime.HasValue)
                    {
                        dtTime = model.NowExpandTime.Value;
                    }
                    if (dtTime > dtTmpTreatTime)
                    {
                        return result;
                    }

                    //prn，cx，not sos
                    using (var ts = new TransactionScope(TransactionScopeOption.Required, new TimeSpan(0, 0, 20, 0)))
                    {
                        // The row count and first OrderNo are logged at error level before the
                        // loop.
                        Log4Net.Log4net.Error(String.Concat("数据量", dtOrderTable.Rows.Count, "OrderNo:", StrHelper.Obj2StrTrim(dtOrderTable.Rows[0]["OrderNo"])));
                        foreach (DataRow row in dtOrderTable.Rows)
                        {
                            string orderNo = StrHelper.Obj2StrTrim(row["OrderNo"]);

                            bool bFirstTime = PubExpanHelper.IsFirstTime(dbHelper.Query, orderNo, null);

                            if (bFirstTime)
                            {
                                dtExpandTime = Convert.ToDateTime(row["PreExecTime"]);      //首次展开要重整一次
                            }

                            result = PRNOrCXExpand(row, dbHelper, result, ipModel, model.NowExpandTime, dtExpandTime, model.ExecQty, model.Log);
                            result = UpdateInYBData(row, dbHelper, model.DeleteQueue, result, dtExpandTime);
                            model.Log.MedExpandMt.ReMark += result.ErrorMsg;

                            if (!result.Success)
                            {
                                return result;
                            }

                        }

                        ts.Complete();

                    }
                }
                else
                {
                    // LogOrderExpand runs the long-term callback; its return value becomes the
                    // method's result.
                    result = PubExpanHelper.LogOrderExpand(drNow, dtExpandTime,dbHelper.Query, endTime =>
                    {
                        using (var ts = new TransactionScope(TransactionScopeOption.Required, new TimeSpan(0, 0, 20, 0)))
                        {
                            TimeModel tm = new TimeModel();
                            var expandTime = drNow["ExpandTime"];

                            for (int i = 0; i < dtOrderTable.Rows.Count; i++)
                            {
                                DataRow row = dtOrderTable.Rows[i];
                                row["ExpandTime"] = expandTime;
                                string orderNo = StrHelper.Obj2StrTrim(row["OrderNo"]);
                                bool bFirstTime = PubExpanHelper.IsFirstTime(dbHelper.Query, orderNo, null);
                                // UsedQty is reloaded per row so that FirstExpand works with
                                // current usage.
                                row["UsedQty"] = dbHelper.GetUseQty(StrHelper.Obj2StrTrim(row["OrderNo"]));
                                result = FirstExpand(row, dbHelper, result, ipModel, model.NowExpandTime, endTime, model.ExecQty, model.UpdateUser, model.Log, bFirstTime, tm);

                                // Writes back the outer dtExpandTime, not the callback's endTime.
                                result = UpdateInYBData(row, dbHelper, model.DeleteQueue, result, dtExpandTime);
                                model.Log.MedExpandMt.ReMark += result.ErrorMsg;

                                if (!result.Success)
                                {
                                    return result;
                                }

                                if (i == 0)
                                {
                                    var expendTime = Convert.ToDateTime(row["ExpandTime"]);

                                    foreach (DataRow inner in dtOrderTable.Rows)
                                    {
                                        if (inner.Equals(row))
                                        {
                                            continue;
                                        }
                                        inner["ExpandTime"] = expendTime;
                                    }
                                }
                            }
                            ts.Complete();
                        }

                        return result;
                    });
                }
            }

            return result;
        }
        /// <summary>
        /// 更新住院医嘱展开码
        /// </summary>
        /// <param name="row"></param>
        /// <param name="dbHelper"></param>
        /// <param name="deleteQueue"></param>
        /// <param name="result"></param>
        /// <param name="endTime"></param>
        /// <returns></returns>
        public DataResult UpdateInYBData(DataRow row, ExpandDB dbHelper, bool deleteQueue, DataResult result,
                                         DateTime endTime)
        {
            if (!result.Success)
            {
                return result;
            }

            //如果已经展开，再进行展开，则要将该医嘱的其它已展开状态增加2位
            PubExpanHelper.SpecialOrder(dbHelper.Query, row);

            if (!PubExpanHelper.UpdateExpandTime(dbHelper.Query, row, endTime))
            {
                result.ErrorMsg = "回写ExpandTime错误";
                result.Success = false;
                return result;
            }

            if (deleteQueue)
            {
                if (!PubExpanHelper.SetMedOrderQueue(dbHelper.Query, row))
                {
                    result.ErrorMsg = "更新医嘱等候档错误";
                    result.Success = false;
                    return result;
                }
            }
            return result;
        }

        #region 按病区批量展开医嘱

        /// <summary>
        /// 根据病区查找需要重整的病区数据
        /// </summary>
        /// <param name="zone"></param>
        /// <param name="ward"></param>
        /// <param name="expandTime">输出参数，表示此次重整的时间</param>
        /// <returns></returns>
        public DataTable GetInBatchOrderByWard(string zone, string ward, out DateTime expandTime)
        {
            ExpandInpDB dbHelper = new ExpandInpDB();
            if (!PubExpanHelper.IsExpandDay(dbHelper.Query, zone))
            {
                expandTime = DateTime.Now;
                return null;
            }

            DateTime nowTime = DateTime.Now;
            // The same nowTime instance is used for the first lookup and the comparison, so both
            // refer to one moment.
            expandTime = PubCommon.GetNextOnLineTime(dbHelper.Query, zone, ward, nowTime, IOrderType.药品);

            if (expandTime.Date == nowTime.Date)//今天要展开的，重新获取明天的时间计算。
            {
                nowTime = nowTime.AddDays(1);
                expandTime = PubCommon.GetNextOnLineTime(dbHelper.Query, zone, ward, nowTime, IOrderType.药品);
            }
            InvTemp ipModel = PubCommon.GetIpInv(dbHelper.Query,VisitType.住院);
            DataTable dt = dbHelper.GetBatchOrderByWard(zone, ward, expandTime,ipModel);
            return dt;
        }


        /// <summary>
        /// Batch re-expansion for ordinary inpatient drugs: a sentinel check, then SetLog and
        /// ExpandInDrugWard for each order, with a latched overall result.
        /// </summary>
        public bool ExpandInProfileByWard(string zone, string ward, DataTable dtOrder, DateTime dtExpandTime)
        {
            if (dtExpandTime.DateEqual(Time.MaxDateTime, DtFromat))
            {
                return false;
            }

            ExpandInpDB dbHelper = new ExpandInpDB();
            // The next work time comes from the ward's drug schedule.
            DateTime nextWorkTime = dbHelper.GetPreExpandSchedule(zone, ward, DateTime.Now, IOrderType.药品);
            DataTable dtLoc = dbHelper.GetLocationByWard(zone, ward);
            bool allSuccess = true;
            try
            {
                // The frozen set is built once and shared across the batch.
                var frozenDs=PubExpanHelper.WardVerFrozen(dbHelper.Query,dtOrder);
                foreach (DataRow order in dtOrder.Rows)
                {
                    bool bSuccess = PubExpanHelper.SetLog(nextWorkTime, dtExpandTime, order, m =>
                        {
                            string orderNo = StrHelper.Obj2StrTrim(order["OrderNo"]);

                            m.MedExpandMt.ReMark = "长期医嘱展开 医嘱类型：住院药品 OrderNo:" + orderNo;
                            return ExpandInDrugWard(dtExpandTime, order, dbHelper, dtLoc, m, StaticStr.UpdateUser,frozenDs);
                        });
                    if (allSuccess)
                    {
                        allSuccess = bSuccess;
                    }
                }
                return allSuccess;
            }
            catch (Exception ex)
            {
                // An exception stops the batch and returns false after logging.
                Log4Net.Log4net.Error("ExpandProfileByWard:" + ex.Message + "\r\n" + ex.StackTrace);
                return false;
            }
        }

        /// <summary>
        /// 重整
        /// </summary>

        private bool ExpandInDrugWard(DateTime endTime, DataRow row, ExpandInpDB dbHelper, DataTable dtLoc, BRARARIO.Common.Expand.Log.LogModel log, string updateUser,DataSet frozenDs)
        {
            string orderNo = StrHelper.Obj2StrTrim(row["OrderNo"]);
            DataTable dtOrderTable = dbHelper.GetOrderData(orderNo, "");
            // HasData guards against both null and empty tables.
            if (!DataTableExtension.HasData(dtOrderTable))
            {
                log.MedExpandMt.ReMark += "展开发生错误： 找不到数据";
                return false;
            }

            if (!HasLoc(dtOrderTable, dtLoc))
            {
                log.MedExpandMt.ReMark += "展开发生错误： 查无实际所在护理站时";
                return false;
            }

            //组内皮试药判断***
            string tmpPairItemNo = StrHelper.Obj2StrTrim(dtOrderTable.Rows[0]["PairItemNo"]);
            if (PubCommon.HasSkinTestDrugInGroup(dtOrderTable, tmpPairItemNo))
            {
                log.MedExpandMt.ReMark += "验证组内皮试不通过";
                return false;
            }
            //组内皮是否有不合理的数据。
            if (PubCommon.HasOtherPairItem(dtOrderTable, tmpPairItemNo))
            {
                log.MedExpandMt.ReMark += "验证组内是否有不合理数据不通过";
                return false;
            }
            InvTemp ipModel = PubCommon.GetIpInv(dbHelper.Query,VisitType.住院);
            // The inpatient settings let infusion rows extend the cut-off; it is still capped at
            // TreatTime.
            endTime = SetEndTime(dtOrderTable, orderNo, ipModel, endTime, dbHelper);
            dtOrderTable = PubExpanHelper.SetFreeData(dbHelper.Query,dtOrderTable,frozenDs);
            // Without Complete, any early return, or an exception, rolls back every row written so
            // far.
            using (var ts = new TransactionScope(TransactionScopeOption.Required, new TimeSpan(0, 0, 20, 0)))
            {
                log.MedExpandMt.ExpandEndTime = endTime;
                TimeModel tm = new TimeModel();
                for (int i = 0; i < dtOrderTable.Rows.Count; i++)
                {
                    DataRow current = dtOrderTable.Rows[i];
                    DataResult result = new DataResult(StrHelper.Obj2StrTrim(current["OrderNo"]), true);
                    bool bPrn = PubExpanHelper.IsPRNORCX(current);
                    if (bPrn)
                    {
                        result = PRNOrCXExpand(current, dbHelper, result, ipModel, null, endTime, nullExecQty, log);
                    }
                    else
                    {
                        // A long-term row expanded as a non-first run, with the group's shared
                        // TimeModel.
                        result = dbHelper.ExpandLongOrderProfile(current, endTime, ipModel, nullExecQty, updateUser, log, bFirstTime: false, tm : tm);
                    }
                    log.MedExpandMt.ReMark += result.ErrorMsg;
                    if (!result.Success)
                    {
                        return false;
                    }

                    if (!PubExpanHelper.UpdateExpandTime(dbHelper.Query, current, endTime))
                    {
                        log.MedExpandMt.ReMark += "展开发生错误： Update至原医嘱的ExpandTime";
                        return false;
                    }

                    if (!PubExpanHelper.UpdateExpandStatus(dbHelper.Query, current, endTime))
                    {
                        log.MedExpandMt.ReMark += "展开发生错误： 更新展开状态";
                        return false;
                    }

                    // The first row's ExpandTime is propagated to the rest in memory.
                    if (i == 0)
                    {
                        var expendTime = Convert.ToDateTime(current["ExpandTime"]);

                        foreach (DataRow inner in dtOrderTable.Rows)
                        {
                            if (inner.Equals(current))
                            {
                                continue;
                            }
                            inner["ExpandTime"] = expendTime;
                        }
                    }
                }
                ts.Complete();
            }

            return true;
        }
        #endregion

        #endregion

        #region 住院化疗展开护士站

        /// <summary>
        /// 按实际执行完成时间，标识本次医嘱展开的截至时间点。
        /// </summary>
        /// <param name="orderNo"></param>
        /// <param name="execQty"></param>
        /// <param name="dbSql"></param>
        /// <param name="log"></param>
        /// <returns></returns>
        public DataResult ExpandInChemoCxByOrder(string orderNo, decimal? execQty, BRARARIO.Common.Expand.Log.LogModel log = null, Sql dbSql = null)
        {

            // Defaults the user and loads frozen data per order.
            return ExpandInChemoCxByOrder(orderNo, execQty, StaticStr.UpdateUser, log, dbSql, null);
        }

        public DataResult ExpandInChemoCxByOrder(string orderNo, decimal? execQty, string updateUser, BRARARIO.Common.Expand.Log.LogModel log = null, Sql dbSql = null,DataSet frozenDs=null)
        {
            // Server time becomes NowExpandTime for the chemotherapy Cx path.
            DateTime dtSysTime = PubExpanHelper.GetSysDateTime(dbSql);

            DataResult dr = ExpandInChemoProfileByOrder(orderNo, false, dtSysTime, execQty, updateUser, dbSql, null, log, 3,frozenDs);
            return dr;
        }

        public DataResult ExpandInChemoCxByOrder(string orderNo, decimal? execQty, string updateUser, DateTime execTime, BRARARIO.Common.Expand.Log.LogModel log = null, Sql dbSql = null,DataSet frozenDs=null)
        {
            // The caller's execTime is used instead of server time.
            DataResult dr = ExpandInChemoProfileByOrder(orderNo, false, execTime, execQty, updateUser, dbSql, null, log, 3,frozenDs);
            return dr;
        }


        public DataResult ExpandInChemoPrnByOrder(string orderNo, BRARARIO.Common.Expand.Log.LogModel log = null, Sql dbSql = null,DataSet frozenDs=null)
        {
            return ExpandInChemoPrnByOrder(orderNo, StaticStr.UpdateUser, log, dbSql,frozenDs);
        }

        public DataResult ExpandInChemoPrnByOrder(string orderNo, string updateUser, BRARARIO.Common.Expand.Log.LogModel log = null, Sql dbSql = null,DataSet frozenDs=null)
        {
            DateTime dtSysTime = PubExpanHelper.GetSysDateTime(dbSql);

            // Quantity 0: only as-needed rows expand on this path.
            DataResult dr = ExpandInChemoProfileByOrder(orderNo, false, dtSysTime, 0, updateUser, dbSql, null, log, 3,frozenDs);
            return dr;
        }

        public DataResult ExpandInChemoProfileByOrder(string orderNo, BRARARIO.Common.Expand.Log.LogModel log, Sql dbSql = null,DataSet frozenDs=null)
        {
            return ExpandInChemoProfileByOrder(orderNo, log, null, dbSql, frozenDs);
        }

        public DataResult ExpandInChemoProfileByOrder(string orderNo, BRARARIO.Common.Expand.Log.LogModel log, DateTime? endTime, Sql dbSql = null,DataSet frozenDs=null)
        {
            // Schedule-driven, with deleteQueue true and expandType defaulting to 1.
            DataResult dr = ExpandInChemoProfileByOrder(orderNo, true, null, 0, StaticStr.UpdateUser, dbSql, endTime, log, null,frozenDs);
            return dr;
        }

        public DataResult ExpandInChemoProfileByOrder(string orderNo, BRARARIO.Common.Expand.Log.LogModel log, DateTime? endTime, string updateUser, int expandType, Sql dbSql = null,DataSet frozenDs=null)
        {
            // Same as above, but with an explicit expandType and user.
            DataResult dr = ExpandInChemoProfileByOrder(orderNo, true, null, 0, updateUser, dbSql, endTime, log, expandType,frozenDs);
            return dr;
        }
        /// <summary>
        /// 通过医嘱号展开数据
        /// </summary>
        /// <returns></returns>
        public DataResult ExpandInChemoProfileByOrder(string orderNo, bool deleteQueue, DateTime? nowExpandTime, decimal? execQty, string updateUser, Sql dbSql, DateTime? endTime, BRARARIO.Common.Expand.Log.LogModel log, int? expandType, DataSet frozenDs)
        {
            if (frozenDs == null)
            {
                frozenDs=PubExpanHelper.VisitVerFrozen(dbSql,orderNo);
            }
            var model = new ExpandDrugModel
                {
                    OrderNo = orderNo,
                    NowExpandTime = nowExpandTime,
                    ExecQty = execQty,
                    UpdateUser = updateUser,
                    DbSql = dbSql,
                    EndTime = endTime,
                    Log = log,
                    ExpandType = expandType ?? 1,
                    DeleteQueue = deleteQueue,
                    FrozenDataSet=frozenDs
                };
            if (log == null)
            {
                return PubExpanHelper.SetLogResult(orderNo, (s, m) =>
                    {
                        model.Log = m;
                        return ExpandInChemo(model);
                    });
            }
            return ExpandInChemo(model);
        }

        /// <summary>
        /// Worker for chemotherapy drug orders. It matches ExpandOrder except for the IsChemo
        /// filter, and it uses UpdateInChemoYBData for temporary and long-term rows.
        /// </summary>
        private DataResult ExpandInChemo(ExpandDrugModel model)
        {

            // Built without model.DbSql.
            ExpandInChemoDB dbHelper = new ExpandInChemoDB();
            DataResult result = new DataResult(model.OrderNo, true);
            if (!PubExpanHelper.IsDrug(dbHelper.Query, model.OrderNo))
            {
                return result;
            }
            DataTable dtOrderTable = dbHelper.GetOrderData(model.OrderNo, "");
            if (dtOrderTable == null || dtOrderTable.Rows.Count < 1)
            {
                model.Log.MedExpandMt.ReMark += "查找数据失败";
                model.Log.MedExpandMt.ExpandStatus = 2;
                // A missing group deletes its queue entry and still reports success.
                dbHelper.DeleteExpandMedOrderQueue(model.OrderNo);
                return result;//找不到数据，直接跳出
            }

            //组内皮试药判断***
            string tmpPairItemNo = StrHelper.Obj2StrTrim(dtOrderTable.Rows[0]["PairItemNo"]);
            // Groups with skin-test drugs or inconsistent pair items are refused with ExpandStatus
            // 2 and success.
            if (PubCommon.HasSkinTestDrugInGroup(dtOrderTable, tmpPairItemNo))
            {
                model.Log.MedExpandMt.ReMark += "验证组内皮试不通过";
                model.Log.MedExpandMt.ExpandStatus = 2;
                return result;
            }
            //组内皮是否有不合理的数据。
            if (PubCommon.HasOtherPairItem(dtOrderTable, tmpPairItemNo))
            {
                model.Log.MedExpandMt.ReMark += "验证组内是否有不合理数据不通过";
                model.Log.MedExpandMt.ExpandStatus = 2;
                return result;
            }

            // drNow is the requested order's own row; First throws if no row matches.
            DataRow drNow = dtOrderTable.Rows.Cast<DataRow>()
                .First(n => StrHelper.Obj2StrTrim(n["OrderNo"]) == model.OrderNo);
            int? longOrTemp = PubCommon.GetIntNumNull(drNow["LongOrTempFlag"]);
            int? dischargeMed = PubCommon.GetIntNumNull(drNow["DischargeMedication"]);
            DateTime dtTranTime = Convert.ToDateTime(drNow["TranTime"]);

            // Inpatient inventory settings, as for ordinary inpatient drugs.
            InvTemp ipModel = PubCommon.GetIpInv(dbHelper.Query,VisitType.住院);

            DateTime dtExpandTime = dtTranTime;
            bool bTemp = (longOrTemp == 2 || dischargeMed == 1);
            bool bPrn = PubExpanHelper.IsPRNORCX(drNow);
            if (!bTemp && !bPrn)
            {
                // A failed schedule lookup returns the Time.MaxDateTime sentinel and ends the run
                // with Success false.
                dtExpandTime = GetExpandTime(drNow, dbHelper, IOrderType.药品, model.NowExpandTime, model.EndTime, dtOrderTable, ipModel);
                if (dtExpandTime.DateEqual(Time.MaxDateTime, DtFromat))
                {
                    model.Log.MedExpandMt.ReMark = "首次展开获取截止时间错误";
                    result.Success = false;
                    return result;
                }
            }

            dtOrderTable = PubExpanHelper.SetFreeData(dbHelper.Query,dtOrderTable,model.FrozenDataSet);
            //临时医嘱
            if (bTemp)
            {
                // Temporary chemotherapy rows go to the staging archive in one transaction, and
                // TranTime is written back.
                using (var ts = new TransactionScope(TransactionScopeOption.Required, new TimeSpan(0, 0, 20, 0)))
                {
                    //临时医嘱直接进暂存档
                    foreach (DataRow row in dtOrderTable.Rows)
                    {
                        result = dbHelper.ExpandTempOrderProfile(row, ipModel, model.ExecQty, model.Log, dbHelper);
                        result = UpdateInChemoYBData(row, dbHelper, model.DeleteQueue, result, dtExpandTime);
                        model.Log.MedExpandMt.ReMark += result.ErrorMsg;
                        if (!result.Success)
                        {
                            return result;
                        }
                    }
                    ts.Complete();
                }

            }
            else
            {
                if (bPrn)
                {

                    DateTime dtTmpTreatTime = Convert.ToDateTime(drNow["TreatTime"]);
                    DateTime dtTime = dtTranTime;
                    if (model.NowExpandTime.HasValue)
                    {
                        dtTime = model.NowExpandTime.Value;
                    }
                    // A reference moment later than TreatTime skips PRN expansion with success.
                    if (dtTime > dtTmpTreatTime)
                    {
                        return result;
                    }

                    //prn，cx，not sos
                    using (var ts = new TransactionScope(TransactionScopeOption.Required, new TimeSpan(0, 0, 20, 0)))
                    {
                        foreach (DataRow row in dtOrderTable.Rows)
                        {
                            string orderNo = StrHelper.Obj2StrTrim(row["OrderNo"]);

                            bool bFirstTime = PubExpanHelper.IsFirstTime(dbHelper.Query, orderNo, null);

                            if (bFirstTime)
                            {
                                // A first-time row resets the shared cut-off to its PreExecTime
                                // for this and later rows.
                                dtExpandTime = Convert.ToDateTime(row["PreExecTime"]);      //首次展开要重整一次
                            }

                            result = PRNOrCXExpand(row, dbHelper, result, ipModel, model.NowExpandTime, dtExpandTime, model.ExecQty, model.Log);
                            // PRN rows here are written back through UpdateInYBData, whose body is
                            // the same as UpdateInChemoYBData's.
                            result = UpdateInYBData(row, dbHelper, model.DeleteQueue, result, dtExpandTime);
                            model.Log.MedExpandMt.ReMark += result.ErrorMsg;

                            if (!result.Success)
                            {
                                return result;
                            }

                        }

                        ts.Complete();

                    }
                }
                else
                {
                    DataTable visitExpandTime = PubExpanHelper.GetDrugExpandedTimes(dbHelper.Query, model.OrderNo);
                    // The long-term callback follows ExpandOrder: per-row UsedQty refresh,
                    // FirstExpand with endTime, and write-back of dtExpandTime.
                    result = PubExpanHelper.LogOrderExpand(drNow, dtExpandTime, dbHelper.Query, endTime =>
                        {
                            using (var ts = new TransactionScope(TransactionScopeOption.Required, new TimeSpan(0, 0, 20, 0)))
                            {

                                TimeModel tm =new TimeModel();
                                var expandTime = drNow["ExpandTime"];

                                for (int i = 0; i < dtOrderTable.Rows.Count; i++)
                                {
                                    DataRow row = dtOrderTable.Rows[i];

                                    row["ExpandTime"] = expandTime;

                                    string orderNo = StrHelper.Obj2StrTrim(row["OrderNo"]);

                                    bool bFirstTime = PubExpanHelper.IsFirstTime(dbHelper.Query, orderNo, null);

                                    row["UsedQty"] = dbHelper.GetUseQty(StrHelper.Obj2StrTrim(row["OrderNo"]));

                                    // A row already expanded past the cut-off is skipped inside
                                    // FirstExpand unless NowExpandTime is set.
                                    result = FirstExpand(row, dbHelper, result, ipModel, model.NowExpandTime, endTime, model.ExecQty, model.UpdateUser, model.Log, bFirstTime, tm);

                                    result = UpdateInChemoYBData(row, dbHelper, model.DeleteQueue, result, dtExpandTime);
                                    model.Log.MedExpandMt.ReMark += result.ErrorMsg;

                                    if (!result.Success)
                                    {
                                        return result;
                                    }

                                    // The first row's ExpandTime is copied to the others after
                                    // write-back.
                                    if (i == 0)
                                    {
                                        var expendTime = Convert.ToDateTime(row["ExpandTime"]);

                                        foreach (DataRow inner in dtOrderTable.Rows)
                                        {
                                            if (inner.Equals(row))
                                            {
                                                continue;
                                            }
                                            inner["ExpandTime"] = expendTime;
                                        }
                                    }
                                }
                                ts.Complete();
                            }
                            return result;
                        });
                }
            }

            return result;
        }
        /// <summary>
        /// 更新住院化疗展开码
        /// </summary>
        /// <param name="row"></param>
        /// <param name="dbHelper"></param>
        /// <param name="deleteQueue"></param>
        /// <param name="result"></param>
        /// <param name="endTime"></param>
        /// <returns></returns>
        public DataResult UpdateInChemoYBData(DataRow row, ExpandDB dbHelper, bool deleteQueue, DataResult result,
                                              DateTime endTime)
        {
            if (!result.Success)
            {
                return result;
            }

            //如果已经展开，再进行展开，则要将该医嘱的其它已展开状态增加2位
            PubExpanHelper.SpecialOrder(dbHelper.Query, row);

            if (!PubExpanHelper.UpdateExpandTime(dbHelper.Query, row, endTime))
            {
                result.ErrorMsg = "回写ExpandTime错误";
                result.Success = false;
                return result;
            }

            if (deleteQueue)
            {
                if (!PubExpanHelper.SetMedOrderQueue(dbHelper.Query, row))
                {
                    result.ErrorMsg = "更新医嘱等候档错误";
                    result.Success = false;
                    return result;
                }
            }
            return result;
        }

        #region 按病区批量展开医嘱

        /// <summary>
        /// 根据病区查找需要重整的病区数据
        /// </summary>
        /// <param name="zone"></param>
        /// <param name="ward"></param>
        /// <param name="expandTime">输出参数，表示此次重整的时间</param>
        /// <returns></returns>
        public DataTable GetInChemoBatchOrderByWard(string zone, string ward, out DateTime expandTime)
        {
            ExpandInChemoDB dbHelper = new ExpandInChemoDB();
            if (!PubExpanHelper.IsExpandDay(dbHelper.Query, zone))
            {
                expandTime = DateTime.Now;
                return null;
            }

            DateTime nowTime = DateTime.Now;
            expandTime = PubCommon.GetNextOnLineTime(dbHelper.Query, zone, ward, DateTime.Now, IOrderType.药品);

            if (expandTime.Date == nowTime.Date)//今天要展开的，重新获取明天的时间计算。
            {
                nowTime = nowTime.AddDays(1);
                expandTime = PubCommon.GetNextOnLineTime(dbHelper.Query, zone, ward, nowTime, IOrderType.药品);
            }
            // Inpatient settings are passed to the chemotherapy batch query.
            InvTemp ipModel = PubCommon.GetIpInv(dbHelper.Query,VisitType.住院);
            DataTable dt = dbHelper.GetBatchOrderByWard(zone, ward, expandTime,ipModel);
            return dt;
        }


        /// <summary>
        /// Batch re-expansion for chemotherapy orders, with the same sentinel check, schedule
        /// lookup, shared frozen set and latched result as the other drug batches.
        /// </summary>
        public bool ExpandInChemoProfileByWard(string zone, string ward, DataTable dtOrder, DateTime dtExpandTime)
        {

            if (dtExpandTime.DateEqual(Time.MaxDateTime, DtFromat))
            {
                return false;
            }

            ExpandInChemoDB dbHelper = new ExpandInChemoDB();
            DateTime nextWorkTime = dbHelper.GetPreExpandSchedule(zone, ward, DateTime.Now, IOrderType.药品);

            DataTable dtLoc = dbHelper.GetLocationByWard(zone, ward);
            bool allSuccess = true;
            try
            {
                var frozenDs=PubExpanHelper.WardVerFrozen(dbHelper.Query,dtOrder);
                foreach (DataRow order in dtOrder.Rows)
                {
                    bool bSuccess = PubExpanHelper.SetLog(nextWorkTime, dtExpandTime, order, m =>
                        {
                            string orderNo = StrHelper.Obj2StrTrim(order["OrderNo"]);

                            m.MedExpandMt.ReMark = "长期医嘱展开 医嘱类型：化疗药品 OrderNo:" + orderNo;
                            // Each order is labelled as a chemotherapy drug in its remark before
                            // ExpandInChemoWard runs.
                            return ExpandInChemoWard(dtExpandTime, order, dbHelper, dtLoc, m, StaticStr.UpdateUser,frozenDs);
                        });
                    if (allSuccess)
                    {
                        allSuccess = bSuccess;
                    }
                }
                return allSuccess;
            }
            catch (Exception ex)
            {
                // Logs and returns false, leaving the remaining orders unprocessed.
                Log4Net.Log4net.Error("ExpandProfileByWard:" + ex.Message + "\r\n" + ex.StackTrace);
                return false;
            }
        }

        /// <summary>
        /// 重整
        /// </summary>

        private bool ExpandInChemoWard(DateTime endTime, DataRow row, ExpandInChemoDB dbHelper, DataTable dtLoc, BRARARIO.Common.Expand.Log.LogModel log, string updateUser,DataSet frozenDs)
        {
            string orderNo = StrHelper.Obj2StrTrim(row["OrderNo"]);
            DataTable dtOrderTable = dbHelper.GetOrderData(orderNo, "");
            if (dtOrderTable == null || dtOrderTable.Rows.Count < 1)
            {
                log.MedExpandMt.ReMark += "展开发生错误： 找不到数据";
                return false;
            }

            //组内皮试药判断***
            string tmpPairItemNo = StrHelper.Obj2StrTrim(dtOrderTable.Rows[0]["PairItemNo"]);
            if (PubCommon.HasSkinTestDrugInGroup(dtOrderTable, tmpPairItemNo))
            {
                log.MedExpandMt.ReMark += "验证组内皮试不通过";
                return false;
            }
            //组内皮是否有不合理的数据。
            if (PubCommon.HasOtherPairItem(dtOrderTable, tmpPairItemNo))
            {
                log.MedExpandMt.ReMark += "验证组内是否有不合理数据不通过";
                return false;
            }
            if (!HasLoc(dtOrderTable, dtLoc))
            {
                log.MedExpandMt.ReMark += "展开发生错误： 查无实际所在护理站时";
                return false;
            }

            InvTemp ipModel = PubCommon.GetIpInv(dbHelper.Query,VisitType.住院);
            // The inpatient settings feed the ExtendDay rule, and TreatTime caps the result.
            endTime = SetEndTime(dtOrderTable, orderNo, ipModel, endTime, dbHelper);
            dtOrderTable = PubExpanHelper.SetFreeData(dbHelper.Query,dtOrderTable,frozenDs);
            try
            {
                using (var ts = new TransactionScope(TransactionScopeOption.Required, new TimeSpan(0, 0, 20, 0)))
                {
                    log.MedExpandMt.ExpandEndTime = endTime;
                    TimeModel tm = new TimeModel();
                    for (int i = 0; i < dtOrderTable.Rows.Count; i++)
                    {
                        DataRow current = dtOrderTable.Rows[i];
                        DataResult result = new DataResult(StrHelper.Obj2StrTrim(current["OrderNo"]), true);
                        bool bPrn = PubExpanHelper.IsPRNORCX(current);
                        if (bPrn)
                        {
                            // Ward PRN rows get no quantity, so only as-needed usage expands.
                            result = PRNOrCXExpand(current, dbHelper, result, ipModel, null, endTime, nullExecQty, log);
                        }
                        else
                        {
                            result = dbHelper.ExpandLongOrderProfile(current, endTime, ipModel, nullExecQty, updateUser, log, bFirstTime: false, tm : tm);
                        }
                        log.MedExpandMt.ReMark += result.ErrorMsg;
                        if (!result.Success)
                        {
                            return false;
                        }

                        if (!PubExpanHelper.UpdateExpandTime(dbHelper.Query, current, endTime))
                        {
                            log.MedExpandMt.ReMark += "展开发生错误： Update至原医嘱的ExpandTime";
                            return false;
                        }

                        if (!PubExpanHelper.UpdateExpandStatus(dbHelper.Query, current, endTime))
                        {
                            log.MedExpandMt.ReMark += "展开发生错误： 更新展开状态";
                            return false;
                        }

                        // The first row's ExpandTime is propagated to the rest of the group.
                        if (i == 0)
                        {
                            var expendTime = Convert.ToDateTime(current["ExpandTime"]);

                            foreach (DataRow inner in dtOrderTable.Rows)
                            {
                                if (inner.Equals(current))
                                {
                                    continue;
                                }
                                inner["ExpandTime"] = expendTime;
                            }
                        }
                    }


                    ts.Complete();
                }
            }
            catch (Exception ex)
            {
                // The uncompleted scope rolls back and the error is appended to the remark.
                log.MedExpandMt.ReMark += string.Format("展开发生错误：{0}\r\n{1}", ex.Message, ex.StackTrace);
                return false;
            }

            return true;
        }
        #endregion

        #endregion

        #region 界面调用

        /// <summary>
        /// 医生站执行功能时只判断是否存在，执行时间取当前服务器时间。
        /// </summary>
        /// <param name="SetSuccess">onlineExpand成功信息打印函数</param>
        /// <param name="SetErr">onlineExpand错误信息函数</param>
        public void ExpandOnLine(Action<string, string, string> SetSuccess, Action<string, string, string> SetErr, Action<string> SendMessage, Action<string> SendMail)
        {
            Log4Net.Log4net.Info("开始一次手动展开");

            // An empty or null queue only logs that there is nothing to expand.
            DataTable dtExpandMedOrderQueue = GetNewExpandMedOrderQueue();

            if (dtExpandMedOrderQueue != null && dtExpandMedOrderQueue.Rows.Count > 0)
            {
                // A single timestamp is taken for the whole run and shared by every success and
                // error message.
                string executeTime = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
                foreach (DataRow row in dtExpandMedOrderQueue.Rows)
                {


                    string orderNo = StrHelper.Obj2StrTrim(row["OrderNo"]);
                    string visitType = StrHelper.Obj2StrTrim(row["VisitType"]);
                    string orderType = StrHelper.Obj2StrTrim(row["OrderType"]);
                    string visitNo = StrHelper.Obj2StrTrim(row["VisitNo"]);
                    // The frozen table for the visit goes into a fresh DataSet. Even when none is
                    // found, the empty set is non-null, so the profile methods will not reload
                    // frozen data per order.
                    DataSet ds = new DataSet();
                    DataTable table = PubExpanHelper.VisitNoVerFrozen(null, visitNo);
                    if (table != null)
                    {
                        ds.Tables.Add(table);
                    }
                    try
                    {

                        // Any order type other than drug goes down the treatment path. The
                        // (Sql)null cast picks the overload that takes Sql and DataSet, not the
                        // one taking a DateTime? end time.
                        if (orderType != ((int)ItemOrderType.药品).ToString())
                        {
                            if (PubExpanHelper.SetLog(orderNo, (o, m) =>
                                {
                                    m.MedExpandMt.ReMark = string.Format("首次或者临时医嘱展开 医嘱类型：治疗 {0}", orderNo);
                                    return ExpandDisposeProfileByOrder(o, m, (Sql)null, ds);
                                }))
                            {
                                if (SetSuccess != null)
                                    SetSuccess(orderNo, string.Format(SuccMsgFromat, orderNo, executeTime, "治疗"),
                                                    executeTime);
                            }
                            else
                            {
                                if (SetErr != null)
                                    SetErr(orderNo, string.Format(ErrMsgFromat, orderNo, executeTime, "治疗"),
                                                       executeTime);


                            }
                            continue;
                        }
                        // Drug orders whose VisitType is "04" go to the emergency drug path with
                        // the shared frozen set.
                        if (visitType == "04")
                        {
                            //急诊药品展开
                            if (PubExpanHelper.SetLog(orderNo, (o, m) =>
                                {
                                    m.MedExpandMt.ReMark = string.Format("首次或者临时医嘱展开 医嘱类型：急诊药品 {0}", orderNo);
                                    return ExpandEmgDrugProfileByOrder(o, m, (Sql)null, ds);
                                }))
                            {
                                if (SetSuccess != null)
                                    SetSuccess(orderNo, string.Format(SuccMsgFromat, orderNo, executeTime, "急诊药品"),
                                                    executeTime);
                            }
                            else
                            {
                                if (SetErr != null)
                                    SetErr(orderNo, string.Format(ErrMsgFromat, orderNo, executeTime, "急诊药品"),
                                                       executeTime);

                            }
                            continue;
                        }

                        // A positive ChemoNum selects the chemotherapy path. That call passes a
                        // null DataSet, so ExpandInChemoProfileByOrder loads its own frozen data.
                        int chemoNum = StrHelper.TryParseByInt32(StrHelper.Obj2StrTrim(row["ChemoNum"]));
                        //化疗药品展开
                        if (chemoNum > 0)
                        {
                            if (PubExpanHelper.SetLog(orderNo, (s, m) =>
                                {
                                    m.MedExpandMt.ReMark += string.Format("首次或者临时医嘱展开 医嘱类型：化疗药品  {0}", orderNo);
                                    return ExpandInChemoProfileByOrder(orderNo, m, (Sql)null, (DataSet)null);
                                }))
                            {
                                if (SetSuccess != null)
                                    SetSuccess(orderNo, string.Format(SuccMsgFromat, orderNo, executeTime, "化疗药品"),
                                                    executeTime);
                            }
                            else
                            {
                                if (SetErr != null)
                                    SetErr(orderNo, string.Format(ErrMsgFromat, orderNo, executeTime, "化疗药品"),
                                                       executeTime);
                            }
                            continue;
                        }
                        //普通药品展开
                        else
                        {
                            if (PubExpanHelper.SetLog(orderNo, (o, m) =>
                                {
                                    m.MedExpandMt.ReMark += string.Format("首次或者临时医嘱展开 医嘱类型：普通药品 {0} ", orderNo);
                                    // Remaining drug orders take the ordinary inpatient path with
                                    // the visit's frozen set.
                                    return ExpandInProfileByOrder(orderNo, m, (Sql)null, ds);
                                }))
                            {
                                if (SetSuccess != null)
                                    SetSuccess(orderNo, string.Format(SuccMsgFromat, orderNo, executeTime, "普通药品"),
                                                    executeTime);
                            }
                            else
                            {
                                if (SetErr != null)
                                    SetErr(orderNo, string.Format(ErrMsgFromat, orderNo, executeTime, "普通药品"),
                                                       executeTime);
                            }
                        }


                    }
                    catch (Exception ex)
                    {
                        // An exception for one row is logged and reported through SendMessage and
                        // SendMail when provided; the loop then moves on to the next queue row.
                        Log4Net.Log4net.Error("系统错误：", ex);
                        if (SendMessage != null)
                            SendMessage(string.Format("医嘱Online展开程序发生错误！ {0}",
                                                      DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss")));
                        if (SendMail != null)
                        {
                            SendMail(string.Format("医嘱Online展开程序发生错误！ {0}",
                                                   DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss")));
                        }


                    }

                }
            }
            else
            {
                Log4Net.Log4net.Info("当前无数据要展开");
            }
        }

        /// <summary>
        /// 获取病区下的急诊病区
        /// </summary>
        public DataTable GetEmgWardsByZone(object zone)
        {
            // Thin pass-through to DataAccess; the zone is forwarded as given.
            DataAccess dal = new DataAccess();
            return dal.GetEmgWardsByZone(zone);
        }

        /// <summary>
        /// 获取Require展开的病区 包括药品和治疗
        /// </summary>
        public DataTable GetNewExpandMedOrderQueue()
        {
            // Unfiltered queue read, used by ExpandOnLine.
            DataAccess dal = new DataAccess();
            return dal.GetNewExpandMedOrderQueue();
        }

        public DataTable GetDrugExpandMedOrderQueue()
        {
            DataAccess dal = new DataAccess();

            // Filters the queue by the drug order type; it differs from
            // GetDisposeExpandMedOrderQueue only in the final flag, true here.
            return dal.GetNewExpandMedOrderQueue(((int)ItemOrderType.药品).ToString(),true);

        }

        public DataTable GetDisposeExpandMedOrderQueue()
        {
            DataAccess dal = new DataAccess();
            // Same drug order type with the flag false.
            return dal.GetNewExpandMedOrderQueue(((int)ItemOrderType.药品).ToString(), false);	
        }

        public bool IsStartExpandWard()
        {
            // Returns true unconditionally.
            return true;
        }

        public DataTable GetPreExpandSchedule()
        {
            DataAccess dal = new DataAccess();
            // Returns the expansion schedule table from DataAccess.
            return dal.GetPreExpandSchedule();
        }

        public DataTable GetPreExpandWard(string startHm, string endHm, string orderType)
        {
            DataAccess dal = new DataAccess();
            // Forwards the start and end hour-minute strings and the order type unchanged.
            return dal.GetPreExpandWard(
                startHm, endHm, orderType);
        }
        
        #endregion

        /// <summary>
        /// Expands one PRN or continuous row. A given NowExpandTime replaces the cut-off. A
        /// continuous-use row expands only with a positive quantity; an as-needed row expands
        /// whatever the quantity. Any other usage returns the incoming result unchanged.
        /// </summary>
        private DataResult PRNOrCXExpand(DataRow drRow, ExpandDB dbHelper, DataResult result, InvTemp model, DateTime? nowExpandTime, DateTime dtExpandTime, decimal? execQty, BRARARIO.Common.Expand.Log.LogModel log)
        {
            if (nowExpandTime.HasValue)
            {
                dtExpandTime = nowExpandTime.Value;
            }
            string usageNo = StrHelper.Obj2StrTrim(drRow["UsageNo"]);
            if (usageNo == PubExpanHelper.U_持续使用)
            {
                // For example, an execQty of 2 expands the row, while 0 or null returns without
                // writing.
                if (execQty.HasValue && execQty.Value > 0)
                {
                    result = dbHelper.ExpandPRNOrCXOrderProfile(drRow, model, dtExpandTime, execQty, log);
                }
                else
                {
                    return result;
                }
            }
            else if (usageNo == PubExpanHelper.U_需要时使用)
            {
                // As-needed rows pass execQty on even when it is null or 0.
                result = dbHelper.ExpandPRNOrCXOrderProfile(drRow, model, dtExpandTime, execQty, log);
            }
            else
            {
                return result;
            }

            return result;
        }

        /// <summary>
        /// Expands one long-term row on the schedule-driven path. It records start and end in the
        /// log, then calls ExpandLongOrderProfile, with the group's TimeModel and the first-time
        /// flag.
        /// </summary>
        private DataResult FirstExpand(DataRow drNow, ExpandDB dbHelper, DataResult result, InvTemp model, DateTime? nowExpandTime, DateTime dtExpandTime, decimal? execQty, string updateUser, BRARARIO.Common.Expand.Log.LogModel log, bool bFirstTime, TimeModel tm)
        {
            if (nowExpandTime.HasValue)
            {
                dtExpandTime = nowExpandTime.Value;
            }
            else
            {
                // Without NowExpandTime, a row whose stored ExpandTime is already later than the
                // cut-off is skipped and the incoming result is returned. For example, ExpandTime
                // D+1 07:00 against a cut-off of D 07:00 skips.
                DateTime dtTime = Convert.ToDateTime(drNow["ExpandTime"]);
                if (dtExpandTime < dtTime)
                {
                    return result;
                }
            }

            // The log's start time is the earlier of OrderTime and PreExecTime. For example,
            // OrderTime 09:00 and PreExecTime 08:00 give 08:00.
            DateTime dtOrderTime = Convert.ToDateTime(drNow["OrderTime"]);
            DateTime dtPreTime = Convert.ToDateTime(drNow["PreExecTime"]);
            if (dtPreTime < dtOrderTime)
            {
                dtOrderTime = dtPreTime;
            }

            log.MedExpandMt.ExpandStartTime = dtOrderTime;
            log.MedExpandMt.ExpandEndTime = dtExpandTime;

            // Only the log times depend on the comparison above; ExpandLongOrderProfile gets the
            // cut-off itself.
            result = dbHelper.ExpandLongOrderProfile(drNow, dtExpandTime, model, execQty, updateUser, log, bFirstTime, tm : tm);

            return result;
        }

        /// <summary>
        /// Next online time for a zone and ward, taken directly from the schedule without any
        /// TreatTime or form adjustment.
        /// </summary>
        public DateTime GetExpandTime(string zone, string ward, ExpandDB dbHelper, DateTime dtNow, IOrderType orderType)
        {
            DateTime dtExpandTime = PubCommon.GetNextOnLineTime(dbHelper.Query, zone, ward, dtNow, orderType);
            return dtExpandTime;
        }

        /// <summary>
        /// 由于药品时间表需要按照病人类型选时间。
        /// </summary>
        /// <param name="drNow"></param>
        /// <param name="dbHelper"></param>
        /// <param name="orderType"></param>
        /// <param name="nowTime"></param>
        /// <param name="expandEndTime"></param>
        /// <returns></returns>
        public DateTime GetExpandTime(DataRow drNow, ExpandDB dbHelper, IOrderType orderType, DateTime? nowTime, DateTime? expandEndTime, DataTable dtOrderTable,  InvTemp model)
        {
            if (nowTime.HasValue)
            {
                return nowTime.Value;
            }
            string zone = StrHelper.Obj2StrTrim(drNow["Zone"]);
            string ward = StrHelper.Obj2StrTrim(drNow["Ward"]);
            DateTime dtOrderTime = Convert.ToDateTime(drNow["OrderTime"]);
            DateTime dtPreTime = Convert.ToDateTime(drNow["PreExecTime"]);
            DateTime dtTranTime = Convert.ToDateTime(drNow["TranTime"]);
            // For example, OrderTime 09:00, PreExecTime 10:00 and TranTime 08:30 give a starting
            // point of 10:00.
            if (dtOrderTime < dtPreTime)
            {
                dtOrderTime = dtPreTime;
            }

            if (dtOrderTime < dtTranTime)
            {
                dtOrderTime = dtTranTime;
            }

            DateTime dtExpandTime;

            // With an explicit end time, a next online time on the same calendar day is retried
            // from one minute after it. For example, end D 06:00 and online D 07:00 lead to a
            // lookup from D 07:01, which moves on to the following slot.
            if (expandEndTime.HasValue)
            {
                dtOrderTime = expandEndTime.Value;
                dtExpandTime = PubCommon.GetNextOnLineTime(dbHelper.Query, zone, ward, dtOrderTime, orderType, expandEndTime);
                if (dtExpandTime.ToShortDateString() == dtOrderTime.ToShortDateString())
                {
                    dtOrderTime = dtExpandTime.AddMinutes(1);
                    dtExpandTime = PubCommon.GetNextOnLineTime(dbHelper.Query, zone, ward, dtOrderTime, orderType, expandEndTime);
                }
            }
            else
            {
                dtExpandTime = PubCommon.GetNextOnLineTime(dbHelper.Query, zone, ward, dtOrderTime, orderType, expandEndTime);
            }
            // The order number is read untrimmed here and then used by SetEndTime to find this
            // order's TreatTime.
            string orderNo = StrHelper.Obj2Str(drNow["OrderNo"]);

            dtExpandTime = SetEndTime(dtOrderTable, orderNo, model, dtExpandTime, dbHelper);
            return dtExpandTime;
        }

        /// <summary>
        /// Adjusts a cut-off for the group. Matching dosage forms move it to 23:59:59 of its day.
        /// Otherwise, with inventory settings and a PIVAType 1 row, it moves to 23:59:59 of
        /// ExtendDay minus 1 days later. Finally it is capped at the order's TreatTime.
        /// </summary>
        private DateTime SetEndTime(DataTable dt, string orderNo, InvTemp model, DateTime dtExpandTime, ExpandDB dbHelper)
        {
            var rows = dt.Rows.Cast<DataRow>();
            // The site parameter holds the dosage forms that force an end-of-day cut-off; the
            // check is whether that text contains a row's trimmed Form value.
            var fromVal = PubExpanHelper.GetSitePare(dbHelper.Query, StaticStr.StaitcSiteNo, "公用_针剂包含类型");
            if (!string.IsNullOrWhiteSpace(fromVal) && dt.Columns.Contains("Form"))
            {
                // For example, a cut-off of D 07:00 with a matching form becomes D 23:59:59.
                if (rows.Any(n => fromVal.Contains(StrHelper.Obj2StrTrim(n["Form"]))))//含有泵针，面罩（婴儿泵鼻塞面罩）针、蒸气吸入（喷射）器针、冲洗针 用法，以这些用法的药前为底的医嘱，重整时间取当天23:59:59
                {
                    dtExpandTime = Convert.ToDateTime(dtExpandTime.Date.ToString("yyyy-MM-dd 23:59:59"));
                }
            }
            else
            {
                // This branch runs only when the parameter is blank or the Form column is missing,
                // so form and PIVAType adjustments never both apply.
                if (model != null)
                {
                    if (rows.Any(n => StrHelper.Obj2StrTrim(n["PIVAType"]).Equals("1"))) //输液
                    {
                        // For example, ExtendDay 3 and a cut-off of D 07:00 give D+2 23:59:59;
                        // ExtendDay 1 keeps day D.
                        DateTime tmpDt = dtExpandTime.AddDays(model.ExtendDay - 1);
                        dtExpandTime = Convert.ToDateTime(tmpDt.ToString("yyyy-MM-dd 23:59:59"));
                    }
                }
            }
            // First throws if no row carries this trimmed order number.
            var tmpDr = rows.First(n => StrHelper.Obj2StrTrim(n["OrderNo"]).Equals(orderNo));
            DateTime treatTime = DateTime.Parse(StrHelper.Obj2StrTrim(tmpDr["TreatTime"]));
            // A TreatTime earlier than the adjusted cut-off wins. For example, a cut-off of D+2
            // 23:59:59 with TreatTime D+1 12:00 yields D+1 12:00.
            if (dtExpandTime > treatTime)
            {
                dtExpandTime = treatTime;
            }
            return dtExpandTime;

        }

        /// <summary>
        /// Checks that every order row's visit, or its mother's visit when one is set, appears in
        /// the ward's location table; one unmatched row makes the answer false.
        /// </summary>
        private bool HasLoc(DataTable dtOrder, DataTable dtLoc)
        {
            foreach (DataRow order in dtOrder.Rows)
            {
                string visitNo = StrHelper.Obj2StrTrim(order["VisitNo"]);
                string motherVisitNo = StrHelper.Obj2StrTrim(order["MotherVisitNo"]);
                // Quotes are doubled for the DataTable filter syntax. For example, VisitNo A'B
                // becomes the filter VisitNo = 'A''B'.
                string where = string.Format("VisitNo = '{0}'", (visitNo ?? "").Replace("'", "''"));
                if (!string.IsNullOrWhiteSpace(motherVisitNo))
                {
                    where = string.Format("VisitNo = '{0}' or VisitNo='{1}'", (visitNo ?? "").Replace("'", "''"), motherVisitNo.Replace("'", "''"));
                }
                // DataTable.Select evaluates the filter in memory against the locations loaded for
                // the ward.
                DataRow[] rows = dtLoc.Select(where);
                if (rows.Length == 0)
                {
                    return false;
                }
            }
            // With no order rows the loop never runs and the result is true; callers check for
            // rows beforehand.
            return true;
        }
    }
}
