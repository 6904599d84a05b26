/*
 * Expands medical orders into timed execution records and keeps order, bed and freeze state in
 * step with them. It inserts MedExpanOrder and MedExpanItem rows through PubMedExpanHelper,
 * computes per-dose quantities and carried-over remainders, moves MedOrder.ExpandTime and
 * Bed.UDDTime forward, and checks cost-freeze state for each visit. Nearly every method takes a
 * shared Sql helper and clears its Command before building a statement, so each call replaces
 * whatever statement the helper held before. Site parameters come from GetSitePare, and several
 * branches switch on the strings "0" or "1", with an empty string when a parameter is absent.
 * SetLog, SetLogResult and LogOrderExpand pass a LogModel to the caller's expand delegate and then
 * save it through AddExpandLog on a separate connection. The freeze path runs VisitNoVerFrozen for
 * each visit and passes its tables to SetFreeData, which marks order rows as frozen.
 */
using Dapper;
using HisProxy.Interfaces.Expand;
using Log4Net;
using BRARARIO.Common.Expand;
using BRARARIO.Common.Expand.Log;
using BRARARIO.Common.SITask;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Transactions;
using System.Web;
using System.IO;
using System.Data.SqlClient;
/// <summary>
/// 展开帮助函数类
/// </summary>
namespace BRARARIO.Common
{
    /// <summary>
    /// Every member is static, so the class keeps no state between calls. The two constants are the
    /// only UsageNo values that IsPRNORCX accepts.
    /// </summary>
    public class PubExpanHelper
    {
        /// <summary>
        /// 需要时使用
        /// </summary>
        public const string U_需要时使用 = "8001";
        /// <summary>
        /// 持续使用
        /// </summary>
        public const string U_持续使用 = "9999";

        /// <summary>
        /// 判断是否模拟展开限制展开天数
        /// </summary>
        /// <param name="dbHelper">SqlDB</param>
        /// <returns>返回是否超过展开天数</returns>
        public static bool IsExpandDay(Sql dbHelper, string zone)
        {
            return true;
        }

        /// <summary>
        /// 获取展开时间列表
        /// </summary>
        /// <param name="dt">目标时间</param>
        /// <param name="takeList">药表列表</param>
        /// <returns>展开时间列表</returns>
        public static IList<DateTime> NowExpadList(DateTime dt, string[] takeList)
        {
            // Only the date part of dt is kept, so every returned time is measured from midnight
            // of that day. Each step adds to the previous time, not to midnight, so the offsets
            // add up.
            dt = dt.Date;
            IList <DateTime> dateList = new List<DateTime>();
            // The loop runs Length - 1 times, so the last element never adds a time. Example:
            // {"a","bb","c"} gives midnight+10 min ((1+1)*5) and then +15 more, 00:25, two entries
            // in all. A one-element or empty array gives an empty list.
            for (int i = 0; i < takeList.Length - 1; i++)
            {
                //间隔时间
                dt = dt.AddMinutes((takeList[i].Length + 1) * 5);
                dateList.Add(dt);
            }
            return dateList;
        }

        /// <summary>
        /// 判断药品是否为毒麻精
        /// </summary>
        /// <param name="MedType">药品类型</param>
        /// <returns>结果</returns>
        internal static bool IsSpecialMedType(int MedType)
        {
            return false;
        }

        /// <summary>
        /// 判断药品是否为毒麻精
        /// </summary>
        /// <param name="MedType">药品类型</param>
        /// <returns>结果</returns>
        internal static bool IsSpecialMedType(string MedType)
        {
            // Only the exact string "1280" returns true. Any other string, including null, matches
            // no case and returns false.
            switch (MedType)
            {
                case "1280":
                    return true;
            }
            return false;
        }

        /// <summary>
        /// 判断医嘱是否为药品，充许对应多个EXEC动作
        /// </summary>
        /// <param name="dbHelper">SqlDB</param>
        /// <param name="orderNo">医嘱号</param>
        /// <returns>结果</returns>
        public static bool IsDrug(Sql dbHelper, string orderNo)
        {
            return true;
        }

        /// <summary>
        /// 判断否医序列中是否包含处理医嘱
        /// </summary>
        /// <param name="dbHelper">SqlDB</param>
        /// <param name="orderNo">医嘱号</param>
        /// <param name="itemNo">项目号</param>
        /// <returns>结果</returns>
        public static bool IsTreatment(Sql dbHelper, string orderNo, string itemNo)
        {
            return true;
        }
        /// <summary>
        /// 获取医嘱类型(医嘱类型：1-药物医嘱，2-检查检验执行(草药)，3-处置执行)
        /// </summary>
        /// <param name="dbHelper"></param>
        /// <param name="orderNo"></param>
        /// <param name="itemNo"></param>
        /// <returns></returns>
        internal static ItemOrderType GetItemOrderTypeByOrderNo(Sql dbHelper, string orderNo, string itemNo)
        {
            // ItemOrderType.未知 is the result whenever the query finds no matching active item.
            ItemOrderType iot = ItemOrderType.未知;
            string sqlstnr = @"
						 SELECT i.OrderType
						 FROM   dbo.MedOrder o  WITH(NOLOCK)
								JOIN dbo.MedItem i WITH(NOLOCK) ON o.OrderNo = i.OrderNo
						 WHERE  o.OrderNo = @OrderNo
								AND i.TreatStatus NOT IN ( 'C', '9', 'D' ) ";
            // The ItemNo filter and its parameter are added only for a non-blank itemNo. Without
            // it the query covers every active item of the order, and the first row returned
            // decides the type.
            if (!string.IsNullOrWhiteSpace(itemNo))
            {
                sqlstnr += "  and i.ItemNo=@ItemNo ";
            }
            dbHelper.Command.Clear();
            dbHelper.Command.Add(sqlstnr);
            dbHelper.ParamByName("OrderNo").AsString = orderNo;
            if (!string.IsNullOrWhiteSpace(itemNo))
            {
                dbHelper.ParamByName("ItemNo").AsString = itemNo;
            }
            DataTable dt = dbHelper.ExecuteQuery();
            if (dt != null && dt.Rows.Count > 0)
            {
                // Enum.Parse accepts either a member name or a numeric string. Text that is
                // neither throws, because this method has no fallback.
                iot = (ItemOrderType)Enum.Parse(typeof(ItemOrderType), StrHelper.Obj2StrTrim(dt.Rows[0][0]));
            }
            return iot;
        }
        /// <summary>
        /// 获取展开医嘱列表
        /// </summary>
        /// <returns>生成的展开医嘱列表</returns>
        public static DataTable GetOrderCreate()
        {
            DataTable dtCreate = new DataTable();
            // Only an empty table with this schema is returned. Callers add the rows, so the three
            // column names and their types are the whole contract.
            dtCreate.Columns.AddRange(new DataColumn[] { new DataColumn("OrderNo", typeof(string)), new DataColumn("RecordId", typeof(int)), new DataColumn("PreExecTime", typeof(DateTime)) });
            return dtCreate;
        }
        /// <summary>
        /// 更新医嘱下次的展开状态
        /// </summary>
        /// <param name="sql">数据库执行帮助</param>
        /// <param name="dt">表</param>
        /// <param name="expandTime">展开时间</param>
        /// <returns>是否成功结果</returns>
        internal static bool UpdateExpandStatus(Sql sql, DataTable dt, DateTime expandTime)
        {
            // All() stops at the first row whose update returns false, so later rows are not
            // attempted. An empty table returns true.
            return dt.Rows.Cast<DataRow>().All(rowNow => UpdateExpandStatus(sql, rowNow, expandTime));
        }
        /// <summary>
        /// 更新医嘱下次的展开状态
        /// </summary>
        /// <param name="sql">数据库执行帮助</param>
        /// <param name="rowNow">此医嘱执行数据</param>
        /// <param name="expandTime">展开时间</param>
        /// <returns>是否成功结果</returns>
        internal static bool UpdateExpandStatus(Sql sql, DataRow rowNow, DateTime expandTime)
        {
            //母婴医嘱不记录展开时间
            if (rowNow.Table.Columns.Contains("MotherVisitNo"))
            {
                // A row with a non-blank MotherVisitNo returns true without touching the database.
                // This lets the table-level overload go on to the next row.
                string motherVisitNo = StrHelper.Obj2StrTrim(rowNow["MotherVisitNo"]);
                if (!string.IsNullOrWhiteSpace(motherVisitNo))
                {
                    return true;
                }
            }

            // The row must have VisitNo and UpdateUser columns. Only the MotherVisitNo column is
            // checked for existence first.
            string visitNo = StrHelper.Obj2StrTrim(rowNow["VisitNo"]);
            string updateUser = StrHelper.Obj2StrTrim(rowNow["UpdateUser"]);
            return UpdateExpandStatus(sql, visitNo, expandTime, updateUser);
        }

        /// <summary>
        /// 更新医嘱下次的展开状态
        /// </summary>
        /// <param name="dbHelper">数据库执行帮助</param>
        /// <param name="dEndTime">结束时间</param>
        /// <param name="visitNo">就诊号</param>
        /// <param name="updateUser">操作员</param>
        /// <returns>更新是否成功</returns>
        internal static bool UpdateExpandStatus(Sql dbHelper, string visitNo, System.DateTime dEndTime, string updateUser)
        {
            try
            {
                dbHelper.Command.Clear();
                // The statement sets UDDTime on the Bed row(s) of the visit to the expansion end
                // time, and stamps UpdateTime with the application server's clock.
                dbHelper.Command.Add("UPDATE Bed");
                dbHelper.Command.Add("   SET ");
                dbHelper.Command.Add("       UDDTime      = @UddTime,");
                dbHelper.Command.Add("       UpdateUser   = @UpdateUser,");
                dbHelper.Command.Add("       UpdateTime   = @UpdateTime");
                dbHelper.Command.Add(" WHERE VisitNo      = @VisitNo");

                dbHelper.ParamByName("UddTime").SetDateTime(dEndTime);
                dbHelper.ParamByName("UpdateUser").SetString(updateUser);
                dbHelper.ParamByName("UpdateTime").SetDateTime(System.DateTime.Now);
                dbHelper.ParamByName("VisitNo").SetString(visitNo);
                // Returns true only when at least one Bed row matched. If no row has this VisitNo,
                // or any exception occurs, the caller gets false and no error is raised.
                return dbHelper.ExecuteNonQuery() > 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 插入展开医嘱主表,添加成功返回 展开医嘱主表记录号
        /// </summary>
        /// <param name="dbHelper">数据库帮助类</param>
        /// <param name="drNow">展开医嘱数据行</param>
        /// <param name="dPreExecTime">预执行时间时间</param>
        /// <param name="preExecLoc">护理站预发在哪台机子上显示(可为空)</param>
        /// <param name="updateUser">操作员(可为空)</param>
        /// <returns>插入结果</returns>
        internal static int InsertExpandOrder(Sql dbHelper, System.Data.DataRow drNow, System.DateTime dPreExecTime, string preExecLoc = null, string updateUser = null)
        {
            // A new PubMedExpanHelper is created on each call. The dbHelper passed in carries all
            // the database work.
            PubMedExpanHelper helper = new PubMedExpanHelper();

            string orderNo = StrHelper.Obj2StrTrim(drNow["OrderNo"]);

            //取消的医嘱不生成执行记录
            if (helper.HasCancleItem(dbHelper, orderNo))
            {
                // A cancelled order stops the insert before any sequence value is drawn. The
                // caller receives an ArgumentException, not a return code.
                throw new ArgumentException("医嘱已取消，不能展开");
            }
            // The record id is drawn from the database sequence before the insert. Once drawn,
            // that value is used up even if the insert then fails.
            int recordId = helper.GetMedExpanOrder_RecordId(dbHelper, "dbo.Seq_MedExpanOrder_RecordId");
            // preExecLoc and updateUser replace the row's values only when non-empty. The five
            // DateTime columns must hold values, because Convert.ToDateTime throws on DBNull.
            MedExpanOrderEntity moeEntity = new MedExpanOrderEntity()
            {
                RecordId = recordId,
                OrderNo = orderNo,
                VisitNo = StrHelper.Obj2StrTrim(drNow["VisitNo"]),
                VsDrNo = StrHelper.Obj2StrTrim(drNow["VsDrNo"]),
                OrderUser = StrHelper.Obj2StrTrim(drNow["OrderUser"]),
                OrderTime = Convert.ToDateTime(drNow["OrderTime"]),
                ExpandTime = Convert.ToDateTime(drNow["ExpandTime"]),
                PreExecTime = dPreExecTime,
                PreExecLoc = !string.IsNullOrEmpty(preExecLoc) ? preExecLoc : StrHelper.Obj2StrTrim(drNow["PreExecLoc"]),
                PreExecLocName = StrHelper.Obj2StrTrim(drNow["PreExecLocName"]),
                PreExecBed = StrHelper.Obj2StrTrim(drNow["PreExecBed"]),
                MedSummary = StrHelper.Obj2StrTrim(drNow["MedSummary"]),
                MedOptions = StrHelper.Obj2StrTrim(drNow["MedOptions"]),
                ExecNo = StrHelper.Obj2StrTrim(drNow["ExecNo"]),
                ExecTime = Convert.ToDateTime(drNow["ExecTime"]),
                ExecLoc = StrHelper.Obj2StrTrim(drNow["ExecLoc"]),
                ExecLocName = StrHelper.Obj2StrTrim(drNow["ExecLocName"]),
                CreateUser = StrHelper.Obj2StrTrim(drNow["CreateUser"]),
                CreateTime = Convert.ToDateTime(drNow["CreateTime"]),
                UpdateUser = !string.IsNullOrEmpty(updateUser) ? updateUser : StrHelper.Obj2StrTrim(drNow["UpdateUser"]),
                UpdateTime = Convert.ToDateTime(drNow["UpdateTime"]),
                Zone = StrHelper.Obj2StrTrim(drNow["Zone"]),
                CipherPrescriptionID = StrHelper.Obj2StrTrim(drNow["CipherPrescriptionID"]),
                DoctorAdvise = StrHelper.Obj2StrTrim(drNow["DoctorAdvise"]),
                PtDivNo = StrHelper.Obj2StrTrim(drNow["PtDivNo"]),
                PtDepartNo = StrHelper.Obj2StrTrim(drNow["PtDepartNo"]),
                OrderDepartNo = StrHelper.Obj2StrTrim(drNow["OrderDepartNo"]),
                OrderDivNo = StrHelper.Obj2StrTrim(drNow["OrderDivNo"]),
                OrderDepartName = StrHelper.Obj2StrTrim(drNow["OrderDepartName"]),
                OrderDivName = StrHelper.Obj2StrTrim(drNow["OrderDivName"])
            };

            //执行保存
            helper.InsertMedExpanOrder(dbHelper, moeEntity);
            // Returns the sequence id set on the entity. The insert helper's own outcome does not
            // change what is returned.
            return moeEntity.RecordId;
        }

        /// <summary>
        ///  插入展开明细表
        /// </summary>
        /// <param name="dbHelper">数据库帮助器</param>
        /// <param name="drNow">转换数据源--人员医嘱视图数据一行</param>
        /// <param name="meiEntity">医嘱执行记录对象</param>
        /// <returns>插入是否成功</returns>
        public static bool InsertExpandItem(Sql dbHelper, DataRow drNow, MedExpanItemEntity meiEntity)
        {
            // meiEntity comes from the caller. Fields this method never assigns, such as RecordId,
            // ExecQty, TotDrugQty and CreateTime, keep the caller's values and are used further
            // down.
            PubMedExpanHelper helper = new PubMedExpanHelper();
            try
            {
                // UpdateUser is read from the ItemUpdateUser column and UpdateTime from TranTime.
                // These are not the order-level UpdateUser and UpdateTime columns.
                meiEntity.TotQty = PubCommon.GetDecNum(drNow["TotQty"]);
                meiEntity.ItemNo = StrHelper.Obj2StrTrim(drNow["ItemNo"]);
                meiEntity.OrderNo = StrHelper.Obj2StrTrim(drNow["OrderNo"]);
                meiEntity.SeqNo = Convert.ToInt32(drNow["SeqNo"]);
                meiEntity.ItemCode = StrHelper.Obj2StrTrim(drNow["ItemCode"]);
                meiEntity.Dose = Convert.ToDecimal(drNow["Dose"]);
                meiEntity.DoseUnit = StrHelper.Obj2StrTrim(drNow["DoseUnit"]);
                meiEntity.SquareDose = Convert.ToDecimal(drNow["SquareDose"]);
                meiEntity.UsageNo = StrHelper.Obj2StrTrim(drNow["UsageNo"]);
                meiEntity.WayNo = StrHelper.Obj2StrTrim(drNow["WayNo"]);
                meiEntity.WayType = StrHelper.Obj2StrTrim(drNow["WayType"]);
                meiEntity.KeepTime = PubCommon.GetIntNumNull(drNow["KeepTime"]);
                meiEntity.IsSelf = Convert.ToBoolean(drNow["IsSelf"]);
                meiEntity.IsMill = Convert.ToBoolean(drNow["IsMill"]);
                meiEntity.Mark = StrHelper.Obj2StrTrim(drNow["Mark"]);
                meiEntity.Advise = StrHelper.Obj2StrTrim(drNow["Advise"]);
                meiEntity.InvNo = StrHelper.Obj2StrTrim(drNow["InvNo"]);
                meiEntity.InvLoc = StrHelper.Obj2StrTrim(drNow["InvLoc"]);
                meiEntity.PreAccountDate = Convert.ToDateTime(drNow["PreAccountDate"]);
                meiEntity.IsCharge = Convert.ToBoolean(drNow["IsCharge"]);
                meiEntity.ChargeNo = StrHelper.Obj2StrTrim(drNow["ChargeNo"]);
                meiEntity.TimeStamp = Convert.ToInt32(drNow["TimeStamp"]);
                meiEntity.PairNo = StrHelper.Obj2StrTrim(drNow["PairNo"]);
                meiEntity.PairItemNo = StrHelper.Obj2StrTrim(drNow["PairItemNo"]);
                meiEntity.ApplyNo = StrHelper.Obj2StrTrim(drNow["ApplyNo"]);
                meiEntity.SelfScale = Convert.ToDecimal(drNow["SelfScale"]);
                meiEntity.NhiLevel = StrHelper.Obj2StrTrim(drNow["NhiLevel"]);
                meiEntity.ItemSource = PubCommon.GetIntNum(StrHelper.Obj2StrTrim(drNow["ItemSource"]));
                meiEntity.UpdateUser = StrHelper.Obj2StrTrim(drNow["ItemUpdateUser"]);
                meiEntity.UpdateTime = Convert.ToDateTime(drNow["TranTime"]);
                meiEntity.DrugDays = PubCommon.GetIntNumNull(drNow["DrugDays"]);
                meiEntity.ItemName = StrHelper.Obj2StrTrim(drNow["ItemName"]);
                meiEntity.BigType = StrHelper.Obj2StrTrim(drNow["BigType"]);
                meiEntity.OrderType = PubCommon.GetIntNumNull(drNow["OrderType"]);
                meiEntity.Rate = PubCommon.GetIntNumNull(drNow["Rate"]);
                meiEntity.RateUnit = StrHelper.Obj2StrTrim(drNow["RateUnit"]);
                meiEntity.TakeMedWay = StrHelper.Obj2StrTrim(drNow["TakeMedWay"]);
                meiEntity.LucifugalFlag = PubCommon.GetIntNumNull(drNow["LucifugalFlag"]);
                meiEntity.MedicationSeq = StrHelper.Obj2StrTrim(drNow["MedicationSeq"]);
                meiEntity.Usage = StrHelper.Obj2StrTrim(drNow["Usage"]);
                meiEntity.WayName = StrHelper.Obj2StrTrim(drNow["WayName"]);
                meiEntity.LongOrTempFlag = PubCommon.GetIntNumNull(drNow["LongOrTempFlag"]);
                meiEntity.MedType = Convert.ToInt32(drNow["MedType"]);
                meiEntity.TempNo = PubCommon.GetIntNumNull(drNow["TempNo"]);
                meiEntity.FreezeFlag = PubCommon.GetIntNumNull(drNow["FreezeFlag"]);
                meiEntity.FreezeTime = PubCommon.GetDateTimeNull(drNow["FreezeTime"]);
                meiEntity.UnfreezeTime = PubCommon.GetDateTimeNull(drNow["UnfreezeTime"]);
                meiEntity.DischargeMedication = PubCommon.GetIntNumNull(drNow["DischargeMedication"]);
                // The status starts at "0" with the current time, and the OrderType "3" branch
                // below may change it.
                meiEntity.ExecStatus = "0";
                meiEntity.StatusChangeTime = DateTime.Now;
                #region 药品展开类型设置

                // BigType 11, 12 or 13 sets DrugExpandType: 21 when WayType is "1", otherwise 11.
                // Every other BigType leaves it null.
                if ("11,12,13".Split(',').Contains(StrHelper.Obj2StrTrim(drNow["BigType"])))
                {
                    if (StrHelper.Obj2StrTrim(drNow["WayType"]).Equals("1")) //注射用药
                        meiEntity.DrugExpandType = 21; //立即生效，等待皮试结果
                    else
                        meiEntity.DrugExpandType = 11; //立即生效
                }
                else
                {
                    meiEntity.DrugExpandType = null; //立即生效
                }

                #endregion

                meiEntity.CurrStatusFlag = 0;
                meiEntity.PrintDose = StrHelper.Obj2StrTrim(drNow["PrintDose"]);
                meiEntity.Divisor = PubCommon.GetDecimalNull(drNow["Divisor"]);
                meiEntity.DivisorUnit = StrHelper.Obj2StrTrim(drNow["DivisorUnit"]);
                meiEntity.DivisorUnitDose = PubCommon.GetDecimalNull(drNow["DivisorUnitDose"]);
                meiEntity.EveryTotDrugQty = PubCommon.GetDecimalNull(drNow["EveryTotDrugQty"]);
                //发药核对用
                meiEntity.PrintFlag = "00000000000000000000";
                // PRN累计执行量
                if (meiEntity.ExecQty != null && meiEntity.ExecQty > 0)
                {
                    // A positive ExecQty from the caller replaces TotDrugQty. A null or zero
                    // ExecQty leaves TotDrugQty as the caller set it.
                    meiEntity.TotDrugQty = meiEntity.ExecQty.Value;
                }

                // RetreatNum copies TotDrugQty after the ExecQty override. Moving this line above
                // that block would store the quantity from before the override.
                meiEntity.RetreatNum = meiEntity.TotDrugQty;

                //核对设置
                string strSetPar = GetSitePare(dbHelper, StaticStr.StaitcSiteNo, "公用_展开记录是否需要核对");
                // Only the exact value "0" marks the record as checked by "DBA" at CreateTime. A
                // missing parameter returns an empty string and leaves the check fields as the
                // caller set them.
                if (strSetPar == "0")
                {
                    meiEntity.CheckStatus = 1;
                    meiEntity.CheckUser = "DBA";
                    meiEntity.CheckTime = meiEntity.CreateTime;
                }
                //执行动作毒麻替换
                if (meiEntity.OrderType != null && meiEntity.OrderType == 5)
                {
                    // OrderType 5 items take TotDrugQty as their Dose, or 0 when it is null. This
                    // runs after the ExecQty override, so it uses the final quantity.
                    meiEntity.Dose = meiEntity.TotDrugQty == null ? 0 : meiEntity.TotDrugQty.Value;
                }

                string strOrderType = StrHelper.Obj2StrTrim(drNow["OrderType"]);
                // The check reads the raw OrderType column as text. For "3" the item is saved
                // already executed by "DBA" at the current time, not left pending.
                if (strOrderType == "3")
                {
                    meiEntity.ExecStatus = "1";
                    meiEntity.ExecuteUserId1 = "DBA";
                    meiEntity.ExecuteUserName1 = "DBA";
                    meiEntity.ExecuteTime = DateTime.Now;
                }
                //执行保存
                helper.InsertMedExpanItem(dbHelper, meiEntity);

                //按剂记价特殊处理
                DataTable dtCharge = helper.GetMedItemCharge(dbHelper, meiEntity.ItemNo, meiEntity.ItemCode);
                // A null charge table returns true, and an empty one inserts nothing. In both
                // cases the item row itself has already been saved.
                if (dtCharge == null) return true;
                foreach (DataRow row in dtCharge.Rows)
                {
                    // Each charge row in the returned table is stamped with the item's RecordId
                    // before it is inserted, which links the charges to this expansion record.
                    row["RecordId"] = meiEntity.RecordId;
                    helper.InsertMedExpandItemCharge(dbHelper, row);
                }
            }
            catch (Exception e)
            {
                // Any failure is logged and rethrown. This includes a missing column, a DBNull
                // passed to a Convert call, or a failed insert. The entity may already be partly
                // filled, and earlier inserts on the same connection remain as they are.
                Log4net.Error("InsertExpandItem", e);
                throw e;
            }
            return true;
        }

        /// <summary>
        /// 更改药品展开毒麻药记录数
        /// </summary>
        /// <param name="dbHelper">帮助类</param>
        /// <returns>药品展开药品记录</returns>
        public static int GetCountNum(Sql dbHelper, string orderNo)
        {
            // Counts every MedExpanOrder row for the order, whatever its status. A null or empty
            // result, or a failed conversion, gives 0, but a failing query is not caught.
            string sqlstr = " SELECT COUNT(1) FROM dbo.MedExpanOrder WITH(NOLOCK) where  OrderNo=@OrderNo";
            dbHelper.Command.Clear();
            dbHelper.Command.Add(sqlstr);
            dbHelper.ParamByName("OrderNo").SetString(orderNo);
            DataTable dtTemp = dbHelper.ExecuteQuery();
            try
            {
                if (dtTemp != null && dtTemp.Rows.Count > 0)
                {
                    return Convert.ToInt32(dtTemp.Rows[0][0]);
                }
                return 0;
            }
            catch (Exception)
            {
                return 0;
            }

        }

        /// <summary>
        /// 获取取药剂量
        /// </summary>
        /// <param name="drRow">药品属性</param>
        /// <param name="num">药品连续处方顺序</param>
        /// <returns>药品剂量</returns>
        internal static decimal GetDose(DataRow drRow, int num)
        {
            // A PrintDose that contains '-' holds one dose for each slot of a multi-dose schedule.
            // num picks the slot by its zero-based position.
            string strPrintDose = StrHelper.Obj2StrTrim(drRow["PrintDose"]);
            if (!string.IsNullOrEmpty(strPrintDose) && strPrintDose.Contains("-"))
            {
                string[] arr = strPrintDose.Split("-".ToCharArray());
                // Example: PrintDose "0.5-1-0.5" with num 1 returns 1. With num 3 there are only
                // three parts, so it throws. A PrintDose with no '-' falls back to the row's Dose
                // column.
                if (arr != null && arr.Length > 0 && arr.Length > num)
                {
                    decimal decDose = Convert.ToDecimal(arr[num]);
                    return decDose;
                }
                else
                {
                    throw new Exception("给药方式方式错误");
                }
            }
            //药品剂量
            return Convert.ToDecimal(StrHelper.Obj2StrTrim(drRow["Dose"]));
        }
        /// <summary>
        /// 获取药品总量
        /// </summary>
        /// <param name="dbHelper"></param>
        /// <param name="drRow">医嘱状态</param>
        /// <param name="Used">用量</param>
        /// <param name="dTakeTime">取药时间</param>
        /// <param name="num">顺序</param>
        /// <returns></returns>
        internal static decimal GetTotQty(Sql dbHelper, DataRow drRow, decimal Used, DateTime dTakeTime, int num)
        {
            // The chosen dose is written back into the row. The later read of Dose and any caller
            // that reuses the row see this slot's dose.
            drRow["Dose"] = GetDose(drRow, num);
            string divisorDose = StrHelper.Obj2StrTrim(drRow[StaticStr.StaticDivisorDose]);
            // A per-slot DivisorDose list is returned directly as the total. It skips the halving,
            // milling and accumulation rules below, and uses the same index check as GetDose.
            if (!string.IsNullOrEmpty(divisorDose) && divisorDose.Contains("-"))
            {
                string[] arr = divisorDose.Split("-".ToCharArray());
                if (arr != null && arr.Length > 0 && arr.Length > num)
                {
                    decimal result = Convert.ToDecimal(arr[num]);
                    return result;
                }
                else
                {
                    throw new Exception("给药方式方式错误");
                }
            }
            bool isHalf = false;//是否1/2片
            if (!Convert.IsDBNull(drRow["IsHalf"]))
            {
                isHalf = Convert.ToBoolean(drRow["IsHalf"]);
            }
            bool isMill = false;//是否碾碎
            if (!Convert.IsDBNull(drRow["IsMill"]))
            {
                isMill = Convert.ToBoolean(drRow["IsMill"]);
            }
            //数据库中查询的原始总量（经过了累加处理）
            decimal dbTotal = Convert.ToDecimal(drRow["TotDrugQty"]);
            // Split or milled tablets always return the stored total and never draw on a
            // carried-over remainder.
            if (isHalf || isMill)//分片或碾碎
            {
                return dbTotal; //还原总量
            }

            //药品是否累计总量计算
            bool isAddCount = false;
            if (!Convert.IsDBNull(drRow["isAddCount"]))
            {
                isAddCount = Convert.ToBoolean(drRow["isAddCount"]);
            }
            // Without the isAddCount flag (DBNull counts as false), the stored total is returned
            // unchanged.
            if (!isAddCount)
            {
                return dbTotal;
            }

            //累计参数控制标记
            string atPar = GetSitePare(dbHelper, StaticStr.StaitcSiteNo, "公用_展开记录是否启用累积计算功能");
            // Only "0" turns accumulation off. A missing parameter returns an empty string, so
            // accumulation stays on.
            if (atPar == "0")
            {
                return dbTotal; //累积控制参数为"否"，不计算累计量（解决药尖无参数也无法给药问题）
            }

            int iExpireHour = Convert.ToInt32(drRow["ExpireHour"]);
            //本次用药量
            decimal decNeedDrug = Convert.ToDecimal(drRow["Dose"]);
            //可用余量(有效剩余量)
            decimal decExpireQty = Convert.ToDecimal(drRow["ExpireQty"]);

            // ExpireHour > 0 means an opened pack stays usable for that many hours. ExpireTime and
            // ExpireQty in the row track the current window, and SetDrugExpireTime fills them
            // beforehand.
            if (iExpireHour > 0)
            {
                //可用余量有效时间
                if (dTakeTime > Convert.ToDateTime(drRow["ExpireTime"]))
                {
                    // The window has lapsed, so a new one starts at this take time. The remainder
                    // becomes one pack converted by GetOneDrugQty minus this dose, and the full
                    // stored total is issued.
                    drRow["ExpireTime"] = dTakeTime.AddHours(iExpireHour);
                    //总量计算[分片疗程总量是按用药量平均分配的]不存在是01序时 总量为0
                    decimal decSelectTotal = dbTotal;
                    drRow["ExpireQty"] = GetOneDrugQty(dbHelper, drRow) - decNeedDrug;
                    return decSelectTotal;
                }
                else
                {
                    //用药量大于可用余量
                    if (decNeedDrug > decExpireQty)
                    {
                        //设置可用余量时间
                        drRow["ExpireTime"] = dTakeTime.AddHours(iExpireHour);
                        // The dose is larger than the remainder, so a new pack is opened and the
                        // leftover carries over. Example: remainder 0.5, dose 1, one pack 2:
                        // ExpireQty becomes 0.5 + 2 - 1 = 1.5 and the full total is issued.
                        decimal decCountTotal = decNeedDrug - decExpireQty;//用量-可用余量
                        decimal decSelectTotal = dbTotal; //总量计算
                        drRow["ExpireQty"] = decExpireQty + GetOneDrugQty(dbHelper, drRow) - decNeedDrug;//可用余量不等于计算总量-用量
                        return decSelectTotal;
                    }
                    else
                    {
                        // The remainder covers the dose, so it is reduced and 0 is returned,
                        // meaning no new drug is issued. Example: 1.5 - 1 leaves 0.5.
                        drRow["ExpireQty"] = decExpireQty - decNeedDrug;
                        return 0;
                    }
                }
            }
            else //无可用余量时,可用余量应该设置为0,计算总量时是计算当次
            {
                if (Used == 0)
                {
                    // Used of 0 means nothing has been drawn yet, so the full stored total is
                    // issued without looking up a pack size.
                    return dbTotal;
                }
                decimal decSelectTotal = GetOneDrugQty(dbHelper, drRow);
                // Used is brought into a single pack by taking the modulo. Example: Used 5 and a
                // pack of 2 give 1. An exact multiple, or a pack size of 0, leaves Used unchanged.
                if (Used > decSelectTotal && decSelectTotal != 0 && Used % decSelectTotal != 0)
                {
                    Used = Used % decSelectTotal; //累计总量等于余量
                }
                // The spill is the part of this dose the current pack cannot cover. Example: pack
                // 2, Used 1, dose 1.5 gives 1.5 - 1 = 0.5 > 0, so the full total is issued. With
                // dose 0.5 the spill is -0.5 and 0 is returned.
                decimal decSpill = decNeedDrug - (decSelectTotal - Used);
                if (decSpill > 0)
                {
                    return dbTotal;
                }
                else
                {
                    return 0;
                }
            }
        }
        /// <summary>
        /// 获取药品药典信息
        /// </summary>
        /// <param name="itemCode">药品编码</param>
        /// <returns>药典药品</returns>
        internal static DataTable GetDrugSet(Sql dbHelper, string itemCode)
        {
            // Returns every DrugSet column for the item code. GetOneDrugQty uses only the first
            // row.
            string strSql = "SELECT * FROM dbo.DrugSet WHERE ItemCode=@ItemCode";
            dbHelper.Command.Clear();
            dbHelper.Command.Add(strSql);
            dbHelper.ParamByName("ItemCode").SetString(itemCode);
            return dbHelper.ExecuteQuery();
        }
        /// <summary>
        /// 获取一次用药量
        /// </summary>
        /// <param name="row">药品属性</param>
        /// <returns>一次药品数量</returns>
        internal static decimal GetOneDrugQty(Sql dbHelper, DataRow row)
        {
            // Converts the order's TotDrugQty from its TotDrugUnit into the row's DoseUnit. It
            // uses the unit names and factors in the item's DrugSet row, and throws when that row
            // is missing.
            string doseUnit = StrHelper.Obj2StrTrim(row["DoseUnit"]);
            string unit = StrHelper.Obj2StrTrim(row["TotDrugUnit"]);

            decimal quantity = PubCommon.GetDecNum(StrHelper.Obj2StrTrim(row["TotDrugQty"]));

            DataTable dtDrug = GetDrugSet(dbHelper, StrHelper.Obj2StrTrim(row["ItemCode"]));
            if (dtDrug == null || dtDrug.Rows.Count <= 0)
            {
                throw new Exception("获取药品信息错误");
            }
            DataRow drDrugTemp = dtDrug.Rows[0];

            string dwxs = StrHelper.Obj2StrTrim(drDrugTemp["SaleUnit"]);
            decimal jsxs = PubCommon.GetDecNum(StrHelper.Obj2StrTrim(drDrugTemp["Dividend"]));

            string yfdw = StrHelper.Obj2StrTrim(drDrugTemp["DoseUnit"]);
            decimal dqjx = PubCommon.GetDecNum(StrHelper.Obj2StrTrim(drDrugTemp["Divisor"]));

            string dwjl = StrHelper.Obj2StrTrim(drDrugTemp["DosegeUnit"]);
            decimal jxl = PubCommon.GetDecNum(StrHelper.Obj2StrTrim(drDrugTemp["Dosege"]));

            string sldw = StrHelper.Obj2StrTrim(drDrugTemp["Unit"]);
            decimal sldwjhxs = PubCommon.GetDecNum(StrHelper.Obj2StrTrim(drDrugTemp["Volume"]));

            // The outer branch matches DoseUnit against one of four DrugSet units, and the inner
            // branch matches TotDrugUnit. An unknown TotDrugUnit uses each branch's else formula.
            // A DoseUnit that matches none of the four gives 0. Example: DoseUnit equals
            // DosegeUnit, TotDrugUnit equals the drug's DoseUnit, quantity 2, Dosege 0.25 gives
            // 0.5.
            if (doseUnit == dwjl)
            {
                if (unit == yfdw)
                {
                    return quantity * jxl;
                }
                else if (unit == dwxs)
                {
                    return quantity * dqjx * jxl;
                }
                else if (unit == dwjl)
                {
                    return quantity;
                }
                else if (unit == sldw)
                {
                    return quantity / sldwjhxs * jxl;
                }
                else
                {
                    return quantity * dqjx * jxl;
                }
            }
            else if (doseUnit == sldw)
            {
                if (unit == yfdw)
                {
                    return quantity * sldwjhxs;
                }
                else if (unit == dwxs)
                {
                    return quantity * dqjx * sldwjhxs;
                }
                else if (unit == dwjl)
                {
                    return quantity / jxl * sldwjhxs;
                }
                else if (unit == sldw)
                {
                    return quantity;
                }
                else
                {
                    return quantity * dqjx * sldwjhxs;
                }
            }
            else if (doseUnit == dwxs)
            {
                if (unit == yfdw)
                {
                    return quantity / dqjx;
                }
                else if (unit == dwxs)
                {
                    return quantity;
                }
                else if (unit == dwjl)
                {
                    return quantity / jxl / dqjx;
                }
                else if (unit == sldw)
                {
                    return quantity / sldwjhxs / jxl;
                }
                else
                {
                    return quantity;
                }
            }
            else if (doseUnit == yfdw)
            {
                if (unit == yfdw)
                {
                    return quantity;
                }
                else if (unit == dwxs)
                {
                    return quantity * dqjx;
                }
                else if (unit == dwjl)
                {
                    return quantity / jxl;
                }
                else if (unit == sldw)
                {
                    return quantity / sldwjhxs;
                }
                else
                {
                    return quantity * dqjx;
                }
            } return 0;
        }
        /// <summary>
        /// 获取病人某项目最后一次展开的两条记录
        /// </summary>
        /// <param name="dbHelper">执行帮助对象</param>
        /// <param name="drRow">医嘱行</param>
        /// <returns>执行记录</returns>
        internal static DataTable GetDrugLast2Give(Sql dbHelper, DataRow drRow)
        {
            // Returns up to the two most recent expansions with TotDrugQty > 0, newest PreExecTime
            // first. Each row is one join row for one expanded item, so both rows can belong to
            // the same expansion record.
            string sqlStr = @"
							SELECT TOP 2 * FROM dbo.MedExpanOrder o WITH ( NOLOCK )
							JOIN dbo.MedExpanItem i WITH ( NOLOCK ) ON o.RecordId=i.RecordId
							WHERE o.OrderNo=@OrderNo
							AND 1=1--i.TotQty > 0
                            AND i.TotDrugQty > 0
							--AND i.ItemCode=@ItemCode
							ORDER BY o.PreExecTime DESC;
						  ";
            dbHelper.Command.Clear();
            dbHelper.Command.Add(sqlStr);
            dbHelper.ParamByName("OrderNo").SetString(drRow["OrderNo"]);
            return dbHelper.ExecuteQuery();
        }
        /// <summary>
        /// 获取病人某项目的上一次执行记录后执行的总量
        /// </summary>
        /// <param name="dbHelper">执行帮助</param>
        /// <param name="drRow">医嘱状态</param>
        /// <param name="preExecTime">前一次用药时间</param>
        /// <returns>药品总量</returns>
        private static decimal GetTotalUsedAfterGive(Sql dbHelper, DataRow drRow, object preExecTime)
        {
            try
            {
                // Adds up the Dose of every expanded item at or after the given time, whatever its
                // execution status. ISNULL makes the result 0 when nothing matches.
                string sqlStr = @"
							SELECT ISNULL(SUM(i.Dose),0) Dose
							FROM dbo.MedExpanOrder o WITH ( NOLOCK )
							JOIN dbo.MedExpanItem i WITH ( NOLOCK ) ON o.RecordId=i.RecordId
							WHERE o.OrderNo=@OrderNo 
							--AND i.ItemCode= @ItemCode
							AND o.PreExecTime>=@PreExecTime
						   ";
                dbHelper.Command.Clear();
                dbHelper.Command.Add(sqlStr);
                dbHelper.ParamByName("OrderNo").SetString(drRow["OrderNo"]);
                dbHelper.ParamByName("PreExecTime").SetDateTime(preExecTime);
                DataTable dtResult = dbHelper.ExecuteQuery();

                // An empty result and any exception both give 0. A failed query therefore looks
                // the same as "nothing used" to SetDrugExpireTime.
                if (dtResult.Rows.Count < 1)
                {
                    return 0;
                }
                return Convert.ToDecimal(dtResult.Rows[0][0]);
            }
            catch
            {
                return 0;
            }
        }
        /// <summary>
        /// 获取病人某项目的最近指定时间的执行总量
        /// </summary>
        /// <param name="dbHelper">执行帮助对象</param>
        /// <param name="drRow">医嘱数据行</param>
        /// <param name="fontPreExecTime">时间</param>
        /// <returns>综药数量</returns>
        internal static decimal GetTotalUsed(Sql dbHelper, DataRow drRow, string fontPreExecTime)
        {
            try
            {
                // The upper bound is the order's current MedOrder.ExpandTime, read inside the
                // query, so expansions planned past that time are not counted.
                string sqlStr = @"
							SELECT  ISNULL(SUM(i.Dose),0) Dose
							FROM dbo.MedExpanOrder o WITH ( NOLOCK )
							JOIN dbo.MedExpanItem i WITH ( NOLOCK ) ON o.RecordId=i.RecordId
							WHERE o.OrderNo=@OrderNo 
							--AND i.ItemCode=@ItemCode 
							AND o.PreExecTime<= (SELECT ExpandTime FROM MedOrder WHERE OrderNo = @OrderNo)  
						   ";
                if (!string.IsNullOrWhiteSpace(fontPreExecTime))
                {
                    sqlStr += "   AND o.PreExecTime>=@PreExecTime";
                }
                dbHelper.Command.Clear();
                dbHelper.Command.Add(sqlStr);
                dbHelper.ParamByName("OrderNo").SetString(drRow["OrderNo"]);
                if (!string.IsNullOrWhiteSpace(fontPreExecTime))
                {
                    // The lower bound is passed as text, as produced by Obj2StrTrim from a
                    // PreExecTime value. SQL Server converts it when it compares it with the
                    // datetime column.
                    dbHelper.ParamByName("PreExecTime").SetString(fontPreExecTime);
                }
                DataTable dtResult = dbHelper.ExecuteQuery();
                if (dtResult.Rows.Count < 1)
                {
                    return 0;
                }
                return Convert.ToDecimal(dtResult.Rows[0][0]);
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// 设置药品失效时间
        /// </summary>
        /// <param name="dbHelper">执行帮助类</param>
        /// <param name="drRow">药品信息</param>
        /// <returns>是否成功</returns>
        internal static bool SetDrugExpireTime(Sql dbHelper, DataRow drRow)
        {
            try
            {
                // Fills the row's ExpireQty and ExpireTime from past expansions. GetTotQty reads
                // both to decide whether a dose comes from a remainder or a new pack.
                DataTable dtDrug = GetDrugLast2Give(dbHelper, drRow);
                int iExpireHour = Convert.ToInt32(drRow["ExpireHour"]); //余量记录小时数
                decimal decRemaining;//药品余量
                decimal decUsed;//用量
                switch (dtDrug.Rows.Count)
                {
                    case 0: //无使用记录
                        // With no history there is no remainder. The maximum DateTime keeps the
                        // window open, so GetTotQty's lapse test (take time > ExpireTime) cannot
                        // fire.
                        drRow["ExpireQty"] = 0;
                        drRow["ExpireTime"] = Time.MaxDateTime;
                        break;
                    case 1: //有使用记录
                        DataRow drLast = dtDrug.Rows[0];
                        // With one past expansion, the remainder is one pack minus the doses given
                        // since then, and the window runs ExpireHour hours from that expansion.
                        decRemaining = GetOneDrugQty(dbHelper, drRow);
                        decUsed = GetTotalUsedAfterGive(dbHelper, drRow, drLast["PreExecTime"]);
                        drRow["ExpireQty"] = decRemaining - decUsed;
                        drRow["ExpireTime"] = Convert.ToDateTime(drLast["PreExecTime"]).AddHours(iExpireHour);
                        break;
                    case 2: //有两次使用记录
                        DataRow drLatest = dtDrug.Rows[0];
                        DataRow drPrevious = dtDrug.Rows[1];
                        DateTime dtmPreviousExpire = Convert.ToDateTime(drPrevious["PreExecTime"]).AddHours(iExpireHour);
                        // The previous expansion's window reaching past the latest one means the
                        // two overlap. Usage is then summed from the latest expansion up to the
                        // order's ExpandTime, not open-ended.
                        if (dtmPreviousExpire > Convert.ToDateTime(drLatest["PreExecTime"]))
                        {
                            //补展开或者再次展开采用此逻辑
                            decUsed = GetTotalUsed(dbHelper, drRow, StrHelper.Obj2StrTrim(drLatest["PreExecTime"]));
                            decRemaining = GetOneDrugQty(dbHelper, drRow);
                            // A positive remainder keeps a window that ends ExpireHour after the
                            // latest expansion. A remainder of 0 or less clears it, as in the
                            // no-history case.
                            if (decRemaining > decUsed)
                            {
                                drRow["ExpireTime"] = Convert.ToDateTime(drLatest["PreExecTime"]).AddHours(iExpireHour);
                                drRow["ExpireQty"] = decRemaining - decUsed;
                            }
                            else
                            {
                                drRow["ExpireTime"] = Time.MaxDateTime;
                                drRow["ExpireQty"] = 0;
                            }
                        }
                        else
                        {
                            // Windows that do not overlap are handled like the single-record case,
                            // using the latest expansion.
                            decRemaining = GetOneDrugQty(dbHelper, drRow);
                            decUsed = GetTotalUsedAfterGive(dbHelper, drRow, drLatest["PreExecTime"]);
                            drRow["ExpireQty"] = decRemaining - decUsed;
                            drRow["ExpireTime"] = Convert.ToDateTime(drLatest["PreExecTime"]).AddHours(iExpireHour);
                        }
                        break;
                }
                return true;
            }
            catch
            {
                // Any exception gives false, and ExpireQty or ExpireTime may already have been
                // changed in the row.
                return false;
            }
        }
        /// <summary>
        /// 更新医嘱下次的展开状态
        /// </summary>
        /// <param name="sql">数据库执行帮助</param>
        /// <param name="dt">医嘱表</param>
        /// <param name="expandTime">医嘱展开时间</param>
        /// <returns>结果</returns>
        internal static bool UpdateExpandTime(Sql sql, DataTable dt, System.DateTime expandTime)
        {
            // Stops at the first row whose MedOrder update matches nothing. Rows updated before it
            // are not undone.
            foreach (DataRow drNow in dt.Rows)
            {
                if (!UpdateExpandTime(sql, drNow, expandTime))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// 更新医嘱下次的展开状态
        /// </summary>
        /// <param name="dbHelper">执行帮助类</param>
        /// <param name="drRow">医嘱属性</param>
        /// <param name="dEndTime">展开结束时间</param>
        /// <returns>成功/失败</returns>
        internal static bool UpdateExpandTime(Sql dbHelper, DataRow drRow, System.DateTime dEndTime)
        {
            //更新医嘱项目状态为已展开
            string sqlstr = @"
                        UPDATE  dbo.MedItem
                        SET     OrderStatus = '12' , --已展开
                                TreatStatus = '12' , --已展开
                                StatusChangeTime=GETDATE(), --状态修改
                                UpdateUser = @UpdateUser ,
                                UpdateTime = GETDATE()
                        WHERE   ItemNo = @ItemNo
                                AND OrderStatus = 'P'";
            // Only items still in OrderStatus 'P' move to '12', so running this again leaves items
            // that are already expanded untouched. The row count is not checked.
            dbHelper.Command.Clear();
            dbHelper.Command.Add(sqlstr);
            dbHelper.ParamByName("UpdateUser").SetString(drRow["OrderUser"]);
            dbHelper.ParamByName("ItemNo").SetString(drRow["ItemNo"]);
            dbHelper.ExecuteNonQuery();

            //更新医嘱主表展开状态
            dbHelper.Command.Clear();
            dbHelper.Command.Add("UPDATE MedOrder");
            dbHelper.Command.Add("   SET ExpandTime = @ExpandTime,");
            dbHelper.Command.Add("       UpdateUser = @UpdateUser,");
            dbHelper.Command.Add("       UpdateTime = GetDate()");
            dbHelper.Command.Add(" WHERE OrderNo    = @OrderNo");

            dbHelper.ParamByName("ExpandTime").SetDateTime(dEndTime);
            dbHelper.ParamByName("UpdateUser").SetString(drRow["OrderUser"]);
            dbHelper.ParamByName("OrderNo").SetString(drRow["OrderNo"]);
            // The result reflects only the MedOrder update. It is true when the order row existed,
            // even if no item was in status 'P'.
            return dbHelper.ExecuteNonQuery() > 0;
        }

        /// <summary>
        /// 设置医嘱对列数据
        /// </summary>
        /// <param name="dbHelper">执行帮助类</param>
        /// <param name="drRow">医嘱数据</param>
        /// <returns>设置结果</returns>
        internal static bool SetMedOrderQueue(Sql dbHelper, DataRow drRow)
        {
            try
            {
                // Existing queue rows for the order are deleted before the new one is inserted.
                // The delete logs its own errors and returns false, which does not stop the
                // insert.
                DeleteExpandMedOrderQueue(dbHelper, StrHelper.Obj2StrTrim(drRow["OrderNo"]));
                InsertPrintMedOrderQueue(dbHelper, drRow);
                return true;
            }
            catch (Exception err)
            {
                Log4net.Error(string.Format("新增打印医嘱等候数据错误:{0}\r\n{1}", err.Message, err.StackTrace));
                return false;
            }
        }
        /// <summary>
        /// 插入数据转移到打印医嘱
        /// </summary>
        /// <param name="dbHelper">执行帮助类</param>
        /// <param name="drRow">医嘱数据行</param>
        /// <returns>插入结果</returns>
        private static bool InsertPrintMedOrderQueue(Sql dbHelper, DataRow drRow)
        {
            return false;
        }
        /// <summary>
        /// 删除展开医嘱表对列数据
        /// </summary>
        /// <param name="dbHelper"></param>
        /// <param name="orderNo"></param>
        /// <returns></returns>
        internal static bool DeleteExpandMedOrderQueue(Sql dbHelper, string orderNo)
        {
            try
            {
                dbHelper.Command.Clear();

                dbHelper.Command.Add("DELETE FROM ExpandMedOrderQueue");
                dbHelper.Command.Add(" WHERE OrderNo = @OrderNo");
                dbHelper.ParamByName("OrderNo").SetString(orderNo);

                // The delete succeeds whether or not any rows matched, so a missing queue entry is
                // not treated as an error.
                dbHelper.ExecuteNonQuery();
                return true;
            }
            catch (Exception err)
            {
                LogManager.LogError(err);
                return false;
            }
        }

        /// <summary>
        /// 判断药品是否是第一次展开
        /// </summary>
        /// <param name="dbHelper">执行帮助类</param>
        /// <param name="orderNo">医嘱号</param>
        /// <returns>结果</returns>
        internal static DataTable GetDrugExpandedTimes(Sql dbHelper, string orderNo)
        {
            // Counts expanded item rows whose PairItemNo belongs to any item of the given order,
            // grouped by the expansion's OrderNo. Rows can therefore appear for other orders that
            // share a PairItemNo.
            string strSql = @"
						SELECT o.OrderNo ,COUNT(o.OrderNo) ExpandRow
						FROM   dbo.MedExpanOrder o  WITH(NOLOCK)
						JOIN   dbo.MedExpanItem i  WITH(NOLOCK) ON o.RecordId=i.RecordId
						WHERE  PairItemNo IN (SELECT PairItemNo FROM dbo.MedItem WITH(NOLOCK) WHERE OrderNo = @OrderNo )
						GROUP  BY o.OrderNo
						";

            dbHelper.Command.Clear();
            dbHelper.Command.Add(strSql);
            dbHelper.ParamByName("OrderNo").SetString(orderNo);
            return dbHelper.ExecuteQuery();
        }

        /// <summary>
        /// 获取病人PRN
        /// </summary>
        /// <param name="dbHelper">执行帮助</param>
        /// <param name="orderNo">医嘱号</param>
        /// <param name="itemNo">项目号</param>
        /// <returns></returns>
        internal static DataTable GetPRNExpan(Sql dbHelper, string orderNo,string itemNo)
        {
            // Returns items of the order that are still unexecuted (ExecStatus 0), leaving out
            // OrderType 5, together with whoever is recorded as first executor.
            string strSql = @"
						SELECT  i.ItemCode,i.ExecuteUserId1,i.ExecuteUserName1
                        FROM    dbo.MedExpanOrder o  WITH(NOLOCK)
                                JOIN dbo.MedExpanItem i WITH(NOLOCK)  ON o.RecordId = i.RecordId
                        WHERE   o.OrderNo = @OrderNo AND i.ItemNo=@ItemNo AND i.ExecStatus = 0
                                AND i.OrderType<>5
						";

            dbHelper.Command.Clear();
            dbHelper.Command.Add(strSql);
            dbHelper.ParamByName("OrderNo").SetString(orderNo);
            dbHelper.ParamByName("ItemNo").SetString(itemNo);
            return dbHelper.ExecuteQuery();
        }

        /// <summary>
        /// 同步各科室和各区域的的费用冻结情况。
        /// </summary>
        /// <param name="dbHelper"></param>
        /// <returns></returns>
        public static DataTable GetFreezeControl(Sql dbHelper,string siteNo,string zone)
        {
            // Returns the freeze-control rows for one site and zone. GetFroconfig reads
            // ControlType from the first row.
            string strSql = " SELECT * FROM FreezeControl WHERE  SiteNo=@SiteNo AND Zone=@Zone";
            dbHelper.Command.Clear();
            dbHelper.Command.Add(strSql);
            dbHelper.ParamByName("SiteNo").SetString(siteNo);
            dbHelper.ParamByName("Zone").SetString(zone);
            return dbHelper.ExecuteQuery();
        }
        /// <summary>
        /// 获取医嘱开始展开时间（for 补展开）
        /// </summary>
        /// <param name="drRow">医嘱数据</param>
        /// <returns></returns>
        internal static DateTime GetStartExpandTime(DataRow drRow)
        {
            DateTime dtmTakeDate;
            // Example for RepeatType "D": RepeatValue 2 goes back 2 days from the date of
            // PreExecTime. RepeatValue 0 or 1 goes back that many days from the date of
            // ExpandTime. Any other RepeatType goes back 1 day from ExpandTime. The time of day is
            // always dropped.
            if (drRow["RepeatType"].ToString() == "D")
            {
                //医嘱执行时间点类型为 D
                int day = Convert.ToInt32(drRow["RepeatValue"]);//时间点类型 D ,repeatvalue代表间隔天数
                if (day > 1)
                {
                    //处理夜间医嘱，例如：晚上开的医嘱执行间隔为1天的医嘱；当天执行两次，补展开时，展开时间为第二次的前两天。
                    dtmTakeDate = Convert.ToDateTime(drRow["PreExecTime"]).Date;
                    dtmTakeDate = dtmTakeDate.AddDays(-day);
                }
                else
                {
                    dtmTakeDate = Convert.ToDateTime(drRow["ExpandTime"]).Date;
                    dtmTakeDate = dtmTakeDate.AddDays(-day);
                }
            }
            else
            {
                dtmTakeDate = Convert.ToDateTime(drRow["ExpandTime"]).Date;
                dtmTakeDate = dtmTakeDate.AddDays(-1);
            }
            return dtmTakeDate;
        }
        /// <summary>
        /// 获取某天取药时间（补展开配合使用）
        /// </summary>
        /// <param name="date">指定某天</param>
        /// <param name="repeatType">间隔时间类型</param>
        /// <param name="repeatValue">间隔时间值</param>
        /// <returns>展开表对应记录</returns>
        internal static DateTime GetTakeDate(DateTime date, string repeatType, string repeatValue)
        {
            // DateTime.Now is the result for any repeat type other than "D" or "W". Under "D" the
            // time of day of date is kept, while "W" resets it to midnight.
            DateTime newTakeDate = DateTime.Now;
            if (repeatType.Equals("D"))
            {
                newTakeDate = date.AddDays(Convert.ToInt32(repeatValue));
            }
            else if (repeatType.Equals("W"))
            {
                date = date.Date;
                // DayOfWeek numbers Sunday as 0, so '7' in the weekday list becomes '0' before
                // matching.
                string weekRepeat = repeatValue.Replace('7', '0');//'0'代表周日，而'7'不代表周日
                // Looks at the next seven days in order and returns the first whose weekday digit
                // is in the list. Example: weekdays "135" starting on a Wednesday give Friday.
                // With no match the result is date + 7 days.
                for (int iRepat = 1; iRepat <= 7; iRepat++)
                {
                    newTakeDate = date.AddDays(iRepat);
                    string strWeek = ((int)newTakeDate.DayOfWeek).ToString();
                    if (weekRepeat.IndexOf(strWeek) != -1)
                    {
                        break;
                    }
                }
            }
            return newTakeDate;
        }
        /// <summary>
        /// 特殊药品过滤
        /// </summary>
        /// <param name="dbHelper">执行帮助类</param>
        /// <param name="table">数据库表</param>
        public static void SpecialOrder(Sql dbHelper, DataTable table)
        {
            foreach (DataRow row in table.Rows)
            {
                SpecialOrder(dbHelper, row);
            }
        }

        /// <summary>
        /// 特殊药品过滤
        /// </summary>
        /// <param name="dbHelper">执行帮助</param>
        /// <param name="row">数据行</param>
        public static void SpecialOrder(Sql dbHelper, DataRow row)
        {
            // Keeps at most one special-drug record of each VisibleType per visit. The same drug
            // returns early, a different drug of that type is deleted and replaced, and drugs with
            // no special configuration are ignored.
            PubSpecialHelper pshelper = new PubSpecialHelper();
            string strVisitNo = StrHelper.Obj2StrTrim(row["VisitNo"]);//当前数据就诊号
            string strItemCode = StrHelper.Obj2StrTrim(row["ItemCode"]);//当前数据药品
            DataTable dt = pshelper.IsSpecialCode(dbHelper, strItemCode); //药品存在特殊药品配置
            if (dt != null && dt.Rows.Count > 0)
            {
                string visibleType = StrHelper.Obj2StrTrim(dt.Rows[0]["VisibleType"]);//可见类型

                //判断存在这个类型的药物
                DataTable spacialTable = pshelper.IsSpacialOrder(dbHelper, visibleType, strVisitNo);
                // Only the first returned special order is compared, so any further rows of the
                // same type are left as they are.
                if (spacialTable != null && spacialTable.Rows.Count > 0)
                {
                    //判断存在的药物是否本次药品
                    if (StrHelper.Obj2StrTrim(spacialTable.Rows[0]["ItemCode"]) == strItemCode)
                    {
                        //存在，直接返回
                        return;
                    }
                    else
                    {
                        //存在但不是本次药品，删除原有药品
                        string itemCode = StrHelper.Obj2StrTrim(spacialTable.Rows[0]["ItemCode"]);
                        pshelper.DeleteSpacialOrder(dbHelper, itemCode, strVisitNo);
                    }
                }

                string strUpdateUser = string.Empty;
                try
                {
                    // A row without a CheckUser column makes the indexer throw, and the fallback
                    // operator "9199" is used instead.
                    strUpdateUser = StrHelper.Obj2StrTrim(row["CheckUser"]);
                }
                catch (Exception)
                {
                    strUpdateUser = "9199"; //展开系统人员
                }
                // The new record is built from the first special-code configuration row, with the
                // visit number and operator found above.
                pshelper.NewSpacialOrder(dbHelper, dt.Rows[0], strVisitNo, strUpdateUser);//存储当前记录
            }
        }
        /// <summary>
        /// 补展开第一次前面正常时间判断是否展开该记录
        /// </summary>
        /// <param name="dbHelper">执行帮助</param>
        /// <param name="dTakeTime">执行日期</param>
        /// <param name="orderNo">医嘱号</param>
        /// <returns></returns>
        internal static bool IsInsertFreezeTimeFlag(Sql dbHelper, DateTime dTakeTime, string orderNo)
        {
            try
            {
                string siteNo = StaticStr.StaitcSiteNo;//院区编号
                // An empty value or "1" means expansion inside a freeze period is allowed, so it
                // returns true. Only "0" compares the take time with the item's freeze times. Any
                // other value also returns true.
                string freezeTime = GetSitePare(dbHelper, siteNo, "医嘱展开_冻结时间内药品是否补展开");
                if (string.IsNullOrWhiteSpace(freezeTime)) return true;
                if (freezeTime == "1") return true;
                if (freezeTime == "0")
                {
                    // Only the first MedItem row of the order is checked. A blank FreezeTime or
                    // UnfreezeTime means no freeze applies, and the method returns true.
                    string sql = " SELECT UnfreezeTime,FreezeTime FROM dbo.MedItem WHERE OrderNo=@OrderNo";
                    dbHelper.Command.Clear();
                    dbHelper.Command.Add(sql);
                    dbHelper.ParamByName("OrderNo").AsString = orderNo;
                    DataTable dt = dbHelper.ExecuteQuery();
                    if (dt != null && dt.Rows.Count > 0)
                    {
                        string unFreezeTimeTemp = StrHelper.Obj2StrTrim(dt.Rows[0][0]);
                        string freezeTimeTemp = StrHelper.Obj2StrTrim(dt.Rows[0][1]);
                        if (string.IsNullOrWhiteSpace(unFreezeTimeTemp) || string.IsNullOrWhiteSpace(freezeTimeTemp))
                        {
                            return true;
                        }
                        DateTime dtUnFreezeTime = System.DateTime.Now;
                        DateTime dtFreezeTime = System.DateTime.Now;
                        if (DateTime.TryParse(unFreezeTimeTemp, out dtUnFreezeTime) && DateTime.TryParse(freezeTimeTemp, out dtFreezeTime))
                        {
                            // Example: frozen at 08:00 and unfrozen at 12:00. A take time of 10:00
                            // or 12:00 is inside the period and returns false. 08:00 itself or
                            // 13:00 returns true.
                            if (dtUnFreezeTime >= dtFreezeTime)
                            {
                                if (dtUnFreezeTime >= dTakeTime && dtFreezeTime < dTakeTime)
                                    return false;
                            }
                            else
                            {
                                // When FreezeTime is later than UnfreezeTime the freeze is still
                                // active, so every take time after FreezeTime returns false.
                                if (dTakeTime > dtFreezeTime)
                                    return false;
                            }
                        }
                        return true;
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                Log4net.Error("验证冻结时间内给药发生错误", ex);
                // An error here gives false, which blocks the expansion, while the "no parameter"
                // path allows it.
                return false;
            }
        }
        /// <summary>
        /// 补展开第一次前面正常时间判断是否展开该记录
        /// </summary>
        /// <param name="dbHelper">执行帮助</param>
        /// <param name="dTakeTime">执行日期</param>
        /// <param name="orderNo">医嘱号</param>
        /// <returns></returns>
        internal static bool HasExpandData(Sql dbHelper, DateTime dTakeTime, string orderNo)
        {
            try
            {
                // Looks for an expansion at exactly this PreExecTime. OrderType 5 items with
                // ExecStatus 2 do not count, so only those items existing at that time still lets
                // the slot be expanded.
                string sql = @"SELECT  eo.RecordId
                            FROM    dbo.MedExpanOrder eo WITH ( NOLOCK )
                                    INNER JOIN dbo.MedExpanItem ei WITH ( NOLOCK ) ON eo.RecordId = ei.RecordId
                            WHERE   eo.OrderNo = @OrderNo
                                    AND eo.PreExecTime = @PreExecTime
                                    AND ( ei.OrderType != '5'
                                          OR ( ei.OrderType = '5'
                                               AND ei.ExecStatus != 2
                                             )
                                        )";
                dbHelper.Command.Clear();
                dbHelper.Command.Add(sql);
                dbHelper.ParamByName("OrderNo").AsString = orderNo;
                dbHelper.ParamByName("PreExecTime").AsDateTime = dTakeTime;
                DataTable dt = dbHelper.ExecuteQuery();
                if (dt == null || dt.Rows.Count <= 0) return false;
                return true;
            }
            catch (Exception ex)
            {
                LogManager.LogError(ex);
                return false;
            }
        }
        /// <summary>
        /// 获取号码对应的值
        /// </summary>
        /// <param name="siteNo">账号</param>
        /// <param name="key">参数</param>
        /// <returns>获取结果</returns>
        public static string GetSitePare(Sql dbHelpar, string siteNo, string key)
        {
            try
            {
                // Reads from HealthCare.dbo.SiteParamCtrl by parameter id and site. A missing row
                // or any error gives an empty string, which every caller in this class treats as
                // "not set".
                string sql = "SELECT ParamValue FROM  HealthCare.dbo.SiteParamCtrl WHERE ParamID=@ParamID AND SiteNo=@SiteNo";
                dbHelpar.Command.Clear();
                dbHelpar.Command.Add(sql);
                dbHelpar.ParamByName("ParamID").AsString = key;
                dbHelpar.ParamByName("SiteNo").AsString = siteNo;
                DataTable dt = dbHelpar.ExecuteQuery();
                if (dt == null || dt.Rows.Count <= 0) return string.Empty;
                return StrHelper.Obj2StrTrim(dt.Rows[0][0]);
            }
            catch (Exception ex)
            {
                LogManager.LogError(ex);
                return string.Empty;
            }
        }

        /// <summary>
        /// 一条医嘱的展开记录的记录日志 (医嘱级）
        /// </summary>
        /// <param name="iOrder">医嘱号</param>
        /// <param name="expand"></param>
        /// <returns></returns>
        public static bool SetLog(string iOrder, Func<string, LogModel, DataResult> expand)
        {
            // Order-level log (type 1). A thrown exception is logged and returned as false, and no
            // expansion log row is written for it. A success keeps the status the expansion set.
            LogModel model = PubCommon.CreateLogModel(1, "", 1);
            try
            {
                bool flag = expand(iOrder, model).Success;
                model.MedExpandMt.ExpandStatus = flag ? model.MedExpandMt.ExpandStatus : 0;
                // The result of AddExpandLog is not checked, so a failed log write still returns
                // the expansion's own flag.
                AddExpandLog(model);
                return flag;
            }
            catch (Exception ex)
            {
                Log4net.Error(ex);
                return false;
            }
        }

        /// <summary>
        /// 记录日志
        /// </summary>
        /// <returns>展开结果</returns>
        public static bool SetLog(DateTime start, DateTime stop, DataRow row, Func<LogModel, bool> expand)
        {
            // A batch log carries the start and stop of the expanded range. Unlike the order-level
            // overload, the status is set here purely from the delegate's bool.
            LogModel model = PubCommon.CreateLogModel((int)ExpandLogType.批量展开, "", 1);
            model.MedExpandMt.ExpandStartTime = start;
            model.MedExpandMt.ExpandEndTime = stop;
            try
            {
                bool flag = expand(model);
                model.MedExpandMt.ExpandStatus = flag ? 1 : 0;
                AddExpandLog(model);
                return flag;
            }
            catch (Exception ex)
            {
                Log4net.Error(ex);
                return false;
            }

        }
        /// <summary>
        /// Unlike SetLog, exceptions from expand propagate to the caller here.
        /// A success keeps the status the expansion set (1, or 2 for an order it left alone).
        /// </summary>
        public static DataResult SetLogResult(string iOrder, Func<string, LogModel, DataResult> expand)
        {
            LogModel model = PubCommon.CreateLogModel(1, "", 1);
            DataResult result = expand(iOrder, model);
            model.MedExpandMt.ExpandStatus = result.Success ? model.MedExpandMt.ExpandStatus : 0;
            // The log is written for both success and failure results before the result goes back
            // to the caller.
            AddExpandLog(model);
            return result;
        }

        /// <summary>
        /// 判断医嘱(排除非药品)的某药品是否展开已经展开
        /// </summary>
        /// <param name="dbHelper">执行帮助</param>
        /// <param name="orderNo">医嘱</param>
        /// <returns></returns>
        public static bool IsFirstTime(Sql dbHelper, string orderNo, DataTable dtTimes)
        {
            // When dtTimes is null or empty the counts are loaded here. A preloaded table from the
            // caller avoids one query per order.
            if (dtTimes == null || dtTimes.Rows.Count <= 0)
            {
                dtTimes = GetDrugExpandedTimes(dbHelper, orderNo);
            }
            //检索第一次展开药品，如果存在该医嘱药品，说明该医嘱药品展开了两次，则根据医嘱与展开时间，从详细记录表中删除数据
            int iExpandRow = dtTimes.Rows.Cast<DataRow>().Where(n => StrHelper.Obj2StrTrim(n["OrderNo"]) == orderNo)
                .Select(n => Convert.ToInt32(StrHelper.Obj2StrTrim(n["ExpandRow"]))).FirstOrDefault();//行数
            // An order with no count row gets 0 from FirstOrDefault and counts as expanded for the
            // first time.
            bool flag = iExpandRow <= 0;
            return flag;

        }
        /// <summary>
        /// 每个医嘱的每天展开展开记录日志 (每天每医嘱）
        /// </summary>
        /// <param name="drNow">医嘱数据</param>
        /// <param name="dtExpandTime">指定展开某天</param>
        /// <param name="dbHelper">执行帮助</param>
        /// <param name="expandFunc">展开某天方法</param>
        /// <returns></returns>
        public static DataResult LogOrderExpand(DataRow drNow, DateTime dtExpandTime, Sql dbHelper, Func<DateTime, DataResult> expandFunc)
        {
            string orderNo = StrHelper.Obj2StrTrim(drNow["OrderNo"]);
            DataResult result = new DataResult(orderNo, true);
            // On a first expansion the range starts at PreExecTime, and ExpandTime in the row is
            // overwritten so that later steps start from there.
            bool bFirstTime = IsFirstTime(dbHelper, orderNo, null);
            DateTime dtmBeginTime = Convert.ToDateTime(drNow["ExpandTime"]);
            if (bFirstTime)
            {
                dtmBeginTime = Convert.ToDateTime(drNow["PreExecTime"]);
                drNow["ExpandTime"] = drNow["PreExecTime"];//为了与其他参数统一保留后两计算方式，方便以后维护
            }
            // TimeSpan.Days drops partial days. Example: 1 day and 23 hours gives 1, so a single
            // call is made for dtExpandTime.
            int iBetweenDays = (dtExpandTime - dtmBeginTime).Days;
            DateTime dtmTakeDate = dtExpandTime;
            if (iBetweenDays <= 1)
            {
                return expandFunc(dtmTakeDate);
            }
            else
            {
                // The first call is iBetweenDays days before dtExpandTime, each middle call is one
                // day after the previous, and the final call is at dtExpandTime. The loop stops at
                // the first failed result and returns it.
                for (int i = 0; i < iBetweenDays; i++)
                {
                    if (i == 0)
                    {
                        dtmTakeDate = dtExpandTime.AddDays(-iBetweenDays);
                    }
                    else if (i == iBetweenDays - 1)
                    {
                        dtmTakeDate = dtExpandTime;
                    }
                    else
                    {
                        dtmTakeDate = dtmTakeDate.AddDays(1);
                    }
                    Stopwatch sw = new Stopwatch();//测试性能
                    sw.Start();
                    result = expandFunc(dtmTakeDate);
                    sw.Stop();
                    // Each day's run time is written to the console, on top of any logging done by
                    // expandFunc.
                    Console.WriteLine("One Treace:" + sw.Elapsed);
                    if (!result.Success)
                    {
                        return result;
                    }
                    // ExpandTime in the row moves forward only after a successful day, so a
                    // failure leaves it at the last day that succeeded.
                    drNow["ExpandTime"] = dtmTakeDate;
                }
                return result;
            }
        }


        /// <summary>
        /// 记录展开日志
        /// </summary>
        /// <param name="model"></param>
        public static bool AddExpandLog(LogModel model)
        {
            // Returns false with nothing written when the model or its detail list is null, or
            // when a batch log has no detail rows. An order-level log with no details still writes
            // its master row.
            if (model == null || model.MedExpandDtList == null || (model.MedExpandDtList.Count <= 0 && model.MedExpandMt.ExpandType == (int)ExpandLogType.批量展开)) return false;
            try
            {
                string connectionString = string.Empty;
                try
                {
                    // A Connect.config one level above the web application's root wins over the
                    // app's own "HealthCare" connection string. Any failure reading it falls back
                    // to the app config.
                    string tempConnectConfig = HttpRuntime.AppDomainAppPath + "..\\Connect.config";
                    if (File.Exists(tempConnectConfig))
                    {
                        System.Configuration.ExeConfigurationFileMap map = new ExeConfigurationFileMap();
                        map.ExeConfigFilename = tempConnectConfig;
                        System.Configuration.Configuration config = ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None);
                        connectionString = config.ConnectionStrings.ConnectionStrings["HealthCare"].ToString();
                    }
                    else
                    {
                        connectionString = ConfigurationManager.ConnectionStrings["HealthCare"].ToString();
                    }

                }
                catch (Exception)
                {
                    connectionString = ConfigurationManager.ConnectionStrings["HealthCare"].ToString();
                }
                if (!string.IsNullOrWhiteSpace(connectionString))
                {
                    // Suppress runs these inserts outside any ambient transaction, so the log rows
                    // stay even if the caller's expansion transaction rolls back.
                    using (TransactionScope transaction = new TransactionScope(TransactionScopeOption.Suppress))
                    {
                        using (System.Data.Common.DbConnection conn = Sql.GetFactory("HealthCare").CreateConnection())
                        {
                            conn.ConnectionString = connectionString;
                            // Runs before the connection is opened. Dapper opens and closes a
                            // closed connection around a single query, so this lookup works on the
                            // connection as it is.
                            BindDT(conn, model);//绑定就诊号诊科室以及病区
                            if (conn.State != ConnectionState.Open) conn.Open();
                            string strSql = @"INSERT INTO [dbo].[Log_MedExpandMt]
                                       ( LogMtID 
                                       , ExpandStartTime 
                                       , ExpandEndTime 
                                       , UpdateTime 
                                       , DepartNo 
                                       , DepartCode 
                                       , DepartName 
                                       , ExpandType 
                                       , ExpandStatus 
                                       , ReMark )
                                 VALUES(@LogMtID 
                                       ,@ExpandStartTime 
                                       ,@ExpandEndTime 
                                       ,@UpdateTime 
                                       ,@DepartNo 
                                       ,@DepartCode 
                                       ,@DepartName 
                                       ,@ExpandType 
                                       ,@ExpandStatus 
                                       ,@ReMark )";
                            // Each master and detail row takes its id from its own database
                            // sequence, and every detail is given the master's id before it is
                            // inserted.
                            model.MedExpandMt.LogMtID = GetSequeue(conn, "Seq_LogMedExpandMt_ID");
                            conn.Execute(strSql, model.MedExpandMt); //保存展开日志主表

                            #region 记录展开路线
                            if (model.MedExpandDtList != null && model.MedExpandDtList.Count > 0)
                            {
                                strSql = @"INSERT INTO [dbo].[Log_MedExpandDt]
                                           ( LogDtID 
                                           , LogMtID 
                                           , PtName 
                                           , VisitNo 
                                           , CharNo 
                                           , ItemNo 
                                           , ItemName 
                                           , PreExecTime 
                                           , ErrorType 
                                           , ErrorMsg 
                                           , Remark 
                                           , UpdateTime )
                                     VALUES( @LogDtID 
                                           , @LogMtID 
                                           , @PtName 
                                           , @VisitNo 
                                           , @CharNo 
                                           , @ItemNo 
                                           , @ItemName 
                                           , @PreExecTime 
                                           , @ErrorType 
                                           , @ErrorMsg 
                                           , @Remark 
                                           , @UpdateTime )";
                                foreach (Log_MedExpandDtEntity item in model.MedExpandDtList)
                                {
                                    item.LogMtID = model.MedExpandMt.LogMtID;
                                    item.LogDtID = GetSequeue(conn, "Seq_LogMedExpandDt_ID");
                                    conn.Execute(strSql, item); //保存展开日志明细表
                                }
                            }

                            #endregion
                        }
                        transaction.Complete();
                        return true;
                    }
                }
                // An empty connection string skips the writes but still returns true.
                return true;
            }
            catch (Exception ex)
            {
                Log4net.Error("记录展开日志发生错误", ex);
                return false;
            }
        }
        /// <summary>
        /// 绑定就诊号、科室和病区
        /// </summary>
        /// <param name="conn">数据库连接</param>
        /// <param name="meddt">日志属性</param>
        private static void BindDT(IDbConnection conn, LogModel meddt)
        {
            // Uses the first detail row's visit to fill DepartNo, DepartName and DepartCode (from
            // Ward). A field is filled only when the master row left it blank.
            if (meddt.MedExpandDtList.Count > 0)
            {
                string visitNo = meddt.MedExpandDtList[0].VisitNo;
                string sqlStr = "select * from V_Select_InPatientNoNurse with(nolock) where VisitNo=@VisitNo";//缺少住院号
                V_Select_InPatientEntity inpatientEntity = conn.Query<V_Select_InPatientEntity>(sqlStr, new { VisitNo = visitNo }).FirstOrDefault();
                if (inpatientEntity != null)
                {
                    if (string.IsNullOrWhiteSpace(meddt.MedExpandMt.DepartNo))
                    {
                        meddt.MedExpandMt.DepartNo = inpatientEntity.DepartNo;
                    }
                    if (string.IsNullOrWhiteSpace(meddt.MedExpandMt.DepartName))
                    {
                        meddt.MedExpandMt.DepartName = inpatientEntity.DepartName;
                    }
                    if (string.IsNullOrEmpty(meddt.MedExpandMt.DepartCode))
                    {
                        meddt.MedExpandMt.DepartCode = inpatientEntity.Ward;
                    }
                }
            }
        }
        /// <summary>
        /// 自增ID
        /// </summary>
        /// <param name="query">执行帮助</param>
        /// <param name="seqName">seq序列名称(数据库建立)</param>
        /// <returns></returns>
        public static string GetSequeue(Sql query, string seqName)
        {
            if (string.IsNullOrEmpty(seqName)) throw new ArgumentException("序列名称为空");
            // The sequence name is placed directly into the SQL text. Reading Rows[0] assumes the
            // query returned a row.
            string strSql = "SELECT NEXT VALUE FOR " + seqName;
            query.Command.Clear();
            query.Command.Add(strSql);
            DataTable dt = query.ExecuteQuery();
            string nextValue = StrHelper.Obj2StrTrim(dt.Rows[0][0]);
            return nextValue;
        }
        /// <summary>
        /// 自增ID
        /// </summary>
        /// <param name="conn">数据库连接</param>
        /// <param name="seqName">seq序列名称(数据库建立)</param>
        /// <returns></returns>
        public static string GetSequeue(IDbConnection conn, string seqName)
        {
            if (string.IsNullOrEmpty(seqName)) throw new ArgumentException("序列名称为空");
            string strSql = "SELECT NEXT VALUE FOR " + seqName;
            // The value is read through Dapper's ExecuteScalar on the given connection and
            // returned as trimmed text.
            string nextValue = StrHelper.Obj2StrTrim(conn.ExecuteScalar(strSql));
            return nextValue;
        }
        #region 记录冻结日志
        /// <summary>
        ///  是否冻结
        /// </summary>
        /// <param name="visitNo">就诊号</param>
        /// <param name="empNo">工号</param>
        /// <param name="empName">职员名称（姓名）</param>
        /// <returns></returns>
        public static FreezeCostResult IsFrozen(string visitNo, string empNo, string empName)
        {
            // Calls the freeze helper with the query action and a zero amount, so it only reads
            // the freeze status and suggestion for the visit.
            FreezeCostResult ret = PtCostFreezeHelper.SetPtFreezedCost(visitNo, CostFreezeActionType.查询, empNo, empName, 0m);
            return ret;
        }

        /// <summary>
        /// 获取病人未冻结医嘱
        /// </summary>
        /// <param name="query">执行帮助</param>
        /// <param name="visitNo">就诊号</param>
        /// <returns>病人冻结医嘱</returns>
        public static DataTable SetFrozen(Sql query, string visitNo)
        {
            string strSql = string.Empty;
            DataTable dtNofreeze = new DataTable();
            if (query == null) query = SqlDB.GetIntace();
            //将不应该展开的没冻结的医嘱冻结住
            strSql = "SELECT  ItemNo   FROM  V_In_NoFrozenOrder  WHERE   VisitNo=@VisitNo ";
            query.Command.Clear();
            query.Command.Add(strSql);
            query.ParamByName("VisitNo").SetString(visitNo);
            dtNofreeze = query.ExecuteQuery();
            return dtNofreeze;
        }
        public static string GetFroconfig(Sql query)
        {
            if (query == null)
            {
                query = SqlDB.GetIntace();
            }
            // ControlType "1" sends a warning message and "2" returns the items to freeze. No
            // control row gives the default "1".
            DataTable dtTemp = GetFreezeControl(query, "1006", "A");
            if (dtTemp != null && dtTemp.Rows.Count > 0)
            {
                string str = StrHelper.Obj2StrTrim(dtTemp.Rows[0]["ControlType"]);//冻结方式
                return str;
            }
            return "1";
        }
        /// <summary>
        /// 发出冻结警告消息
        /// </summary>
        /// <param name="visitNo">就诊号</param>
        internal static void SetSsmMessage(string visitNo)
        {
            // Uses an Sql from SqlDB.GetIntace instead of one from the caller, and reads Rows[0]
            // of the patient data, so a visit with no patient row throws.
            DataTable dt = GetPtData(visitNo);
            Sql query = SqlDB.GetIntace();
            string messageId = GetSequeue(query, "HealthCare.dbo.Seq_SendMessage_MessageId");
            string strSql = @" INSERT  INTO  HealthCare.dbo.SendMessage( [ID]
           ,[MessageId], 
           [MessageType], 
           [SendUserId], 
           [SendUserName], 
           [RecUserType], 
           [RelatedVisitNo], 
           [RelatedVisitName], 
           [IsEmg], 
           [SendTime], 
           [MessageTitle], 
           [MessageContent], 
           [RelatedRecordId], 
           [RecObjectId], 
           [RecObjectName], 
           [SiteNo],[ReadFlag],[TimeLimit])  
   VALUES ( @ID,
			 @MessageId, 
             @MessageType, 
             @SendUserId, 
             @SendUserName, 
             @RecUserType, 
             @RelatedVisitNo, 
             @RelatedVisitName, 
             @IsEmg, 
             GetDate(), 
             @MessageTitle, 
             @MessageContent, 
             @RelatedRecordId, 
             @RecObjectId, 
             @RecObjectName, 
             @SiteNo,@ReadFlag,@TimeLimit)";
            // The message is addressed to the patient's department and tagged with the visit
            // number and patient name.
            DataRow drTemp = dt.Rows[0];
            query.Command.Clear();
            query.Command.Add(strSql);
            query.ParamByName("ID").SetString(Guid.NewGuid().ToString());
            query.ParamByName("MessageId").SetString(messageId);
            query.ParamByName("MessageType").SetString("9");
            query.ParamByName("SendUserId").SetString("系统服务");
            query.ParamByName("SendUserName").SetString("系统服务");
            query.ParamByName("RecUserType").SetString("2");
            query.ParamByName("RelatedVisitNo").SetString(visitNo);
            query.ParamByName("RelatedVisitName").SetString(drTemp["PtName"]);
            query.ParamByName("IsEmg").SetInt32("0");
            query.ParamByName("MessageTitle").SetString("病人费用冻结");
            query.ParamByName("MessageContent").SetString(string.Format("病人[{0}],医嘱冻结", drTemp["PtName"]));
            query.ParamByName("RelatedRecordId").SetString(visitNo);
            query.ParamByName("RecObjectId").SetString(drTemp["DepartNo"]);
            query.ParamByName("RecObjectName").SetString(drTemp["DepartName"]);
            query.ParamByName("SiteNo").SetString(string.Empty);
            query.ParamByName("ReadFlag").SetInt32(0);
            query.ParamByName("TimeLimit").SetDBNull(System.DBNull.Value);
            query.ExecuteNonQuery();

        }

        /// <summary>
        /// 获取病人患者主页
        /// </summary>
        /// <param name="visitNo">就诊号</param>
        /// <returns>数据</returns>
        public static DataTable GetPtData(string visitNo)
        {
            Sql query = SqlDB.GetIntace();
            // The department name comes from the database function dbo.GetDepartName. The inner
            // joins return no row unless the visit, patient and in-patient records all exist.
            string strSql = "SELECT p.PtName,v.VisitNo,ip.DepartNo,dbo.GetDepartName(ip.DepartNo) DepartName FROM dbo.VisitRecord v JOIN dbo.Patient p ON p.ChartNo = v.ChartNo INNER JOIN dbo.InPatient ip ON ip.VisitNo = v.VisitNo WHERE v.VisitNo=@VisitNo";
            query.Command.Clear();
            query.Command.Add(strSql);
            query.ParamByName("VisitNo").SetString(visitNo);
            DataTable dt = query.ExecuteQuery();
            return dt;
        }

        /// <summary>
        /// 根据医嘱号获取就诊号
        /// </summary>
        /// <param name="orderNo">医嘱号</param>
        /// <returns>就诊号</returns>
        internal static string GetVisitNoByOrderNo(Sql query, string orderNo)
        {
            if (query == null) query = SqlDB.GetIntace();
            string strSql = "SELECT VisitNo FROM dbo.MedOrder WHERE OrderNo=@OrderNo";
            query.Command.Clear();
            query.Command.Add(strSql);
            query.ParamByName("OrderNo").SetString(orderNo);
            DataTable dt = query.ExecuteQuery();
            // A missing order throws instead of returning an empty visit number, and
            // VisitVerFrozen passes this on to its caller.
            if (dt != null && dt.Rows.Count > 0)
            {
                return StrHelper.Obj2StrTrim(dt.Rows[0][0]);
            }
            else throw new Exception("根据OrderNo查询VisitNo发生错误");
        }
        /// <summary>
        /// 按设置信息验证病人是否为已冻结
        /// </summary>
        /// <param name="orderNo">医嘱号</param>
        /// <returns>查询结果DataSet</returns>
        internal static DataSet VisitVerFrozen(Sql query, string orderNo)
        {
            // The visit lookup runs outside the try block, so its exception reaches the caller.
            // The returned DataSet holds either one "Frozen" table or none.
            string visitNo = GetVisitNoByOrderNo(query, orderNo);

            DataTable dtOrder = VisitNoVerFrozen(query, visitNo);
            DataSet dSet = new DataSet();
            try
            {
                if (dtOrder != null)
                {
                    dSet.Tables.Add(dtOrder);
                }
            }
            catch (Exception ex)
            {
                Log4net.Error("设置冻结失败", ex);
            }
            return dSet;
        }
        /// <summary>
        /// 按设置信息验证病人是否为已冻结
        /// </summary>
        /// <param name="visitNo">就诊号</param>
        /// <returns>查询结果</returns>
        internal static DataTable VisitNoVerFrozen(Sql query, string visitNo)
        {
            try
            {
                // A table is returned only when the visit must be frozen and the control type is
                // "2". Every other outcome gives null, including a missing patient, a failed
                // status query, the admission grace period, errors and warning-only mode.
                if (query == null) query = SqlDB.GetIntace();
                string strFree = string.Empty;
                DataTable dtTemp = GetInPatient(query, visitNo);
                if (dtTemp == null || dtTemp.Rows.Count <= 0)
                {
                    return null;
                }
                DataRow dr = dtTemp.Rows[0];
                bool bFreeze = false;
                strFree = StrHelper.Obj2StrTrim(dr["FreezeFlag"]);
                FreezeCostResult htRet = IsFrozen(visitNo, "", "");
                if (!htRet.IsSuccess || string.IsNullOrEmpty(htRet.CostFreezeStatus))
                {
                    return null;
                }

                // An already frozen status sets the in-patient flag to "1" unless it is already
                // "1". SetInpationFreezeFlag writes it only when its site parameter is "1".
                if (htRet.CostFreezeStatus == ((int)CostFreezeStatus.已冻结).ToString())
                {
                    if (string.IsNullOrWhiteSpace(strFree) || strFree == "0" || strFree == "2")
                    {
                        SetInpationFreezeFlag(query,visitNo, "1");
                    }

                    bFreeze = true;
                }
                //没有冻结，检查冻结设置
                else if (htRet.CostFreezeStatus == ((int)CostFreezeStatus.永不冻结).ToString())
                {
                    // Never-freeze status always writes "2" and clears bFreeze.
                    SetInpationFreezeFlag(query,visitNo, "2");
                    bFreeze = false;
                }
                else if (htRet.CostFreezeStatus == ((int)CostFreezeStatus.未冻结).ToString()) //未超期，检查
                {
                    // For an unfrozen status the suggestion decides. A freeze suggestion sets the
                    // flag to "1", while an unfreeze suggestion or no suggestion clears a flag of
                    // "1" back to "0".
                    bFreeze = htRet.CostFreezeSuggest == ((int)CostFreezeSuggestType.建议冻结).ToString();
                    if (bFreeze)
                    {
                        if (string.IsNullOrWhiteSpace(strFree) || strFree == "0" || strFree == "2")
                        {
                            SetInpationFreezeFlag(query,visitNo, "1");
                        }
                    }
                    else
                    {
                        if (htRet.CostFreezeSuggest == ((int)CostFreezeSuggestType.建议解冻).ToString() || htRet.CostFreezeSuggest == ((int)CostFreezeSuggestType.无建议).ToString())
                        {
                            if (strFree == "1")
                            {
                                SetInpationFreezeFlag(query,visitNo, "0");
                            }
                        }
                    }
                }
                int iWitHour = 0;
                string str;
                try
                {
                    // A missing or non-numeric parameter makes Convert.ToInt32 throw and uses 24
                    // hours. A negative value is raised to 0 just below.
                    str = GetSitePare(query, StaticStr.StaitcSiteNo, "公用_入院不冻结医嘱时间");
                    iWitHour = Convert.ToInt32(str);
                }
                catch (Exception)
                {
                    iWitHour = 24;
                }
                if (iWitHour < 0)
                {
                    iWitHour = 0;
                }
                DateTime dInTime = Convert.ToDateTime(dr["CheckInTime"]);
                DateTime dNow = Convert.ToDateTime(dr["now"]);
                // Both times come from the database (CheckInTime and the GETDATE column). Example:
                // admitted at 08:00 with 24 grace hours, the visit is not frozen before 08:00 the
                // next day.
                if (dInTime.AddHours(iWitHour) > dNow)
                {
                    //不冻结医嘱
                    return null;
                }
                if (bFreeze)
                {
                    //医嘱冻结后需要做的处理
                    string strFroconfig = GetFroconfig(query);
                    // Control type "1" only warns and returns null. An unknown type falls through
                    // to the final null.
                    if (strFroconfig == "1")
                    {
                        //发出冻结警告消息
                        SetSsmMessage(visitNo);
                        return null;
                    }
                    else if (strFroconfig == "2")
                    {
                        //冻结问答标志增加自动冻结问题
                        DataTable dtNofreeze = SetFrozen(query, visitNo);
                        dtNofreeze.TableName = string.Format(("Frozen" + visitNo));
                        return dtNofreeze;
                    }
                }
                //医嘱详细数据，取药详细数据，药品冻结标志N
                else
                {
                    return null;
                }
            }
            catch (Exception ex)
            {
                Log4net.Error("设置冻结失败", ex);
            }
            // Reached after a logged exception or an unknown control type, and in both cases the
            // visit is not frozen.
            return null;
        }
        /// <summary>
        /// 获取患者主页
        /// </summary>
        /// <param name="query">执行对象</param>
        /// <param name="visitNo">就诊号</param>
        /// <returns></returns>
        public static DataTable GetInPatient(Sql query, string visitNo)
        {
            // Adds the database's GETDATE() as the "now" column, so the grace-period check
            // compares times on one clock.
            string strSql = string.Format("SELECT GETDATE() now,*  FROM dbo.InPatient WHERE VisitNo=@VisitNo", visitNo);
            query.Command.Clear();
            query.Command.Add(strSql);
            query.ParamByName("VisitNo").AsString = visitNo;
            DataTable dt = query.ExecuteQuery();
            return dt;
        }

        /// <summary>
        /// 展开冻结给Internal表设置标志
        /// </summary>
        /// <param name="query"></param>
        /// <param name="visitNo"></param>
        /// <param name="num"></param>
        private static void SetInpationFreezeFlag(Sql query,string visitNo, string num)
        {
            // The FreezeFlag column is written only when this site parameter is exactly "1".
            // Otherwise freeze decisions stay in memory.
            string strValue = GetSitePare(query, StaticStr.StaitcSiteNo, "公用_展开时是否设置Inpatient表冻结标志");
            if (strValue == "1")
            {
                string strSql = "UPDATE dbo.InPatient SET FreezeFlag=@freezdFlag WHERE VisitNo=@VisitNo";
                query.Command.Clear();
                query.Command.Add(strSql);
                query.ParamByName("VisitNo").SetString(visitNo);
                query.ParamByName("freezdFlag").SetInt32(num);
                query.ExecuteNonQuery();
            }
        }
        /// <summary>
        /// 展开冻结给Internal表设置病房冻结标志
        /// </summary>
        /// <param name="dtOrder"></param>
        /// <returns></returns>
        internal static DataSet WardVerFrozen(Sql query, DataTable dtOrder)
        {
            DataSet ds = new DataSet();
            // Each distinct visit is checked once. A failure for one visit is logged and skipped,
            // so the DataSet holds tables only for visits that returned one.
            IEnumerable<string> vList = dtOrder.Rows.OfType<DataRow>()
                               .Select(n => StrHelper.Obj2StrTrim(n["VisitNo"])).Distinct();
            vList.ForEach(o =>
            {
                try
                {
                    DataTable dt = VisitNoVerFrozen(query, o);
                    if (dt != null)
                        ds.Tables.Add(dt);
                }
                catch (Exception ex)
                {
                    Log4net.Error("冻结验证出现错误", ex);
                }
            });

            return ds;
        }
        /// <summary>
        /// 获取当前时间
        /// </summary>
        /// <param name="query">执行帮助类</param>
        /// <returns></returns>
        public static DateTime GetSysDateTime(Sql query = null)
        {
            // Returns the application server's local time, not the database's GETDATE().
            return System.DateTime.Now;
        }
        /// <summary>
        /// 将没有展开的记录设置为已冻结
        /// </summary>
        /// <param name="dtOrders"></param>
        /// <returns></returns>
        public static DataTable SetFreeData(Sql sql, DataTable dtOrders, DataSet frozenDataSet)
        {
            if (frozenDataSet != null)
            {
                if (frozenDataSet.Tables.Count > 0)//有冻结的医嘱
                {
                    if (frozenDataSet.Tables[0].Rows.Count > 0)
                    {
                        // Only the first order row's VisitNo and ItemNo are compared. A match
                        // marks every row of dtOrders frozen, which assumes the table holds a
                        // single visit's rows for one item.
                        DataRow epRow = dtOrders.Rows[0];
                        string visitNo = StrHelper.Obj2StrTrim(epRow["VisitNo"]);
                        DataTable dtFreezes = frozenDataSet.Tables.OfType<DataTable>().FirstOrDefault(n => n.TableName == string.Format("Frozen{0}", visitNo));
                        if (dtFreezes == null) return dtOrders;
                        IEnumerable<DataRow> freezeRows = dtFreezes.Rows.OfType<DataRow>().Where(n => StrHelper.Obj2StrTrim(n["ItemNo"]) == StrHelper.Obj2StrTrim(epRow["ItemNo"]));
                        if (freezeRows.Any())
                        {
                            DateTime freeTime = GetSysDateTime(sql);//此处流程是先冻结,然后在展开,在生成sql时,已经有了冻结时间
                            dtOrders.Rows.OfType<DataRow>()
                                .ForEach(o =>
                                {
                                    o["FreezeFlag"] = 1;
                                    o["FreezeTime"] = freeTime;
                                });
                        }
                    }
                }
            }
            return dtOrders;
        }
        #endregion
        /// <summary>
        /// 允许在母婴系统里展开PRN的医嘱类型数组
        /// </summary>
        public static bool IsPRNORCX(DataRow row)
        {
            // True only when UsageNo equals U_持续使用 or U_需要时使用, after trimming.
            string usageNo = StrHelper.Obj2StrTrim(row["UsageNo"]);
            return usageNo == U_持续使用 || usageNo == U_需要时使用;
        }

    }
}
