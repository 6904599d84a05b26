/*
 * Builds account-state requests for one inpatient visit, sends them to the HIS and turns the reply
 * into a FreezeCostResult. Each operation (query, freeze, unfreeze, set the frozen limit, or any
 * action type through the general SetPtFreezedCost overload) runs the same path. GetInParams
 * builds the fields and GetHisCostFreezeResult sends them through
 * BriviviaHisProxy.GetSimpleBriviVia with trade type 住院账户状态信息. GetFreezeCostResult(DataSet) then
 * checks the OUTMSG status and passes the first ZHUYUANZHZTCX_OUT row to
 * GetFreezeCostResult(DataRow). Each operation catches exceptions, logs them and returns them as
 * FailedReason, and only the row parser sets IsSuccess to true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HisProxy.Interfaces.Expand;
using BRARARIO.Common.Log4Net;
using System.Data;

namespace BRARARIO.Common.Expand
{
    /// <summary>
    /// 患者费用冻结解冻相关处理类
    /// </summary>
    public class PtCostFreezeHelper
    {
        /// <summary>
        /// 费用冻结接口调用
        /// </summary>
        /// <param name="inParams">接口入参列表</param>
        /// <returns>调用返回结果集</returns>
        /// 
        public static DataSet GetHisCostFreezeResult(Dictionary<string, string> inParams,string EmpNo,string EmpName)
        {
            //调用His接口
            DataSet result = BriviviaHisProxy.GetSimpleBriviVia(BriviviaHisProxy.TradeType.住院账户状态信息, inParams, EmpNo, EmpName);
            // There is no try/catch here: GetSimpleBriviVia rethrows a failed call as a new
            // Exception and returns null for an empty reply. Both cases are left to the operations
            // below, which catch the exception or report the null as an empty result.
            return result;
        }

        /// <summary>
        /// 构造方法，构建接口入参列表
        /// </summary>
        /// <param name="VisitNo">住院流水号</param>
        /// <param name="ActionType">操作类型</param>
        /// <param name="AddExpense">传入操作增加金额</param>
        /// <param name="CaculateType">冻结金额的计算方式</param>
        /// <param name="LimitExpense">冻结金额</param>
        /// <returns>构造后入参列表</returns>
        /// 
        public static Dictionary<string, string> GetInParams(string VisitNo,CostFreezeActionType ActionType, string  AddExpense, CostFreezeCaculateType CaculateType, string LimitExpense)
        {
            // Both patient keys receive the visit number. The two enum arguments are sent as
            // numbers through GetHashCode, which for an int-based enum equals the member's value.
            // The keys become the element names CreateInParams writes after BASEINFO.
            return new Dictionary<string, string>
            {
                { "BINGRENID" , VisitNo},//病人ID,通过住院流水号查询
                { "BINGRENZYID" , VisitNo},//住院任务号
                { "CAOZUOLX" , ActionType.GetHashCode().ToString()},//操作类型
                { "XINZENGJE" , AddExpense},//新增金额
                { "DONGJIEZTJSFS" , CaculateType.GetHashCode().ToString()},//冻结账户金额计算方式
                { "DONGJIEXE" , LimitExpense},//冻结限额
            };
        }

        /// <summary>
        /// 获取患者冻结查询结果
        /// </summary>
        /// <param name="VisitNo">住院流水号</param>
        /// <param name="EmpNo">操作员编号</param>
        /// <param name="EmpName">操作员姓名</param>
        /// <returns>查询结果实例</returns>
        /// 
        public static FreezeCostResult GetPtHisCostFreezeStatus(string VisitNo, string EmpNo, string EmpName)
        {
            // Created before the try so the catch block still has an instance to put the failure
            // text into.
            FreezeCostResult result = new FreezeCostResult();
            try
            {
                // The query sends the added amount and the limit both as "0" with calculation type
                // 不含; only the action type differs between the operations.
                Dictionary<string, string> inParams = GetInParams(VisitNo, CostFreezeActionType.查询, "0", CostFreezeCaculateType.不含, "0");
                DataSet dsResult = GetHisCostFreezeResult(inParams, EmpNo, EmpName);
                // The action type is passed again only to name the operation in any failure text.
                result = GetFreezeCostResult(dsResult, CostFreezeActionType.查询);
                return result;
            }
            catch (Exception ex)
            {
                // The reason holds the exception message followed by its stack trace; the instance
                // otherwise stays as constructed, without the parser having set IsSuccess.
                result.FailedReason = string.Format("获取患者的费用冻结状态操作发生异常:\r\n{0}", ex.Message + ex.StackTrace); ;
                Log4net.Error("获取患者的费用冻结状态操作发生异常", ex);
                return result;
            }
            
        }

        /// <summary>
        /// 冻结患者费用操作
        /// </summary>
        /// <param name="VisitNo">住院流水号</param>
        /// <param name="EmpNo">操作员编号</param>
        /// <param name="EmpName">操作员姓名</param>
        /// <returns>操作结果实例</returns>
        /// 
        public static FreezeCostResult FreezePtCost(string VisitNo, string EmpNo, string EmpName)
        {
            FreezeCostResult result = new FreezeCostResult();
            try
            {
                // Same request as the query except for the action type, with both amounts left at
                // "0".
                Dictionary<string, string> inParams = GetInParams(VisitNo, CostFreezeActionType.冻结, "0", CostFreezeCaculateType.不含, "0");
                DataSet dsResult = GetHisCostFreezeResult(inParams, EmpNo, EmpName);
                result = GetFreezeCostResult(dsResult, CostFreezeActionType.冻结);
                return result;
            }
            catch (Exception ex)
            {
                result.FailedReason = string.Format("冻结患者费用操作发生异常:\r\n{0}", ex.Message + ex.StackTrace); ;
                Log4net.Error("冻结患者费用操作发生异常", ex);
                return result;
            }
        }

        /// <summary>
        /// 解冻患者费用操作
        /// </summary>
        /// <param name="VisitNo">住院流水号</param>
        /// <param name="EmpNo">操作员编号</param>
        /// <param name="EmpName">操作员姓名</param>
        /// <returns>操作结果实例</returns>
        /// 
        public static FreezeCostResult FreePtFreezedCost(string VisitNo, string EmpNo, string EmpName)
        {
            FreezeCostResult result = new FreezeCostResult();
            try
            {
                // Unfreezing sends the same zero amounts; only the action type 解冻 differs from the
                // freeze request.
                Dictionary<string, string> inParams = GetInParams(VisitNo, CostFreezeActionType.解冻, "0", CostFreezeCaculateType.不含, "0");
                DataSet dsResult = GetHisCostFreezeResult(inParams, EmpNo, EmpName);
                result = GetFreezeCostResult(dsResult, CostFreezeActionType.解冻);
                return result;
            }
            catch (Exception ex)
            {
                result.FailedReason = string.Format("患者费用解冻操作发生异常:\r\n{0}", ex.Message + ex.StackTrace); ;
                Log4net.Error("患者费用解冻操作发生异常", ex);
                return result;
            }
        }

        /// <summary>
        /// 更改患者冻结金额
        /// </summary>
        /// <param name="VisitNo">住院流水号</param>
        /// <param name="LimitCost">冻结金额</param>
        /// <param name="EmpNo">操作员编号</param>
        /// <param name="EmpName">操作员姓名</param>
        /// <returns>操作结果实例</returns>
        /// 
        public static FreezeCostResult SetPtFreezedCost(string VisitNo, decimal LimitCost, string EmpNo, string EmpName)
        {
            FreezeCostResult result = new FreezeCostResult();
            try
            {
                // The new limit goes in DONGJIEXE through decimal.ToString(), so 1500m is sent as
                // "1500" and 1500.50m as "1500.50" (decimal keeps its scale; '.' assumes such a
                // culture). The added amount stays "0".
                Dictionary<string, string> inParams = GetInParams(VisitNo, CostFreezeActionType.冻结金额, "0", CostFreezeCaculateType.不含, LimitCost.ToString());
                DataSet dsResult = GetHisCostFreezeResult(inParams, EmpNo, EmpName);
                result = GetFreezeCostResult(dsResult, CostFreezeActionType.冻结金额);
                return result;
            }
            catch (Exception ex)
            {
                result.FailedReason = string.Format("设置患者冻结金额操作发生异常:\r\n{0}", ex.Message + ex.StackTrace); ;
                Log4net.Error("设置患者冻结金额操作发生异常", ex);
                return result;
            }
        }


        /// <summary>
        /// 解析接口返回结果
        /// </summary>
        /// <param name="drResult">接口返回的结果集的中间表</param>
        /// <returns>结果实例</returns>
        /// 
        public static FreezeCostResult GetFreezeCostResult(DataRow drResult)
        {
            // Only this parser sets IsSuccess to true, so every reply that reaches it counts as a
            // success. BINGRENZYID, ZHANGHUZT and DONGJIEJY must exist as columns, or the row
            // indexer throws ArgumentException.
            FreezeCostResult result = new FreezeCostResult();
            result.IsSuccess = true;
            result.VisitNo = StrHelper.Obj2StrTrim(drResult["BINGRENZYID"]);
            result.CostFreezeStatus = StrHelper.Obj2StrTrim(drResult["ZHANGHUZT"]);
            result.CostFreezeSuggest = StrHelper.Obj2StrTrim(drResult["DONGJIEJY"]);
            // DONGJIERQ is optional; when the reply has no such column, CostFreezedDate is left
            // unset.
            if (drResult.Table.Columns.Contains("DONGJIERQ"))
                result.CostFreezedDate = StrHelper.Obj2StrTrim(drResult["DONGJIERQ"]);
            return result;
        }

        /// <summary>
        /// 解析接口返回结果
        /// </summary>
        /// <param name="dsResult">接口返回结果集</param>
        /// <param name="ActionType">操作类型</param>
        /// <returns>结果实例</returns>
        public static FreezeCostResult GetFreezeCostResult(DataSet dsResult, CostFreezeActionType ActionType)
        {
            FreezeCostResult result = new FreezeCostResult();
            // The checks run in a fixed order: a missing reply or OUTMSG table, then the ERRNO
            // status, then the ZHUYUANZHZTCX_OUT table and its rows. Only when all pass is the
            // first data row parsed.
            if (null == dsResult || null == dsResult.Tables["OUTMSG"])
            {
                result.FailedReason = string.Format("{0}操作返回结果为空", ActionType.ToString());
                return result;
            }
            else
            {
                // OUTMSG must hold at least one row; only the first is read.
                DataRow drMsg = dsResult.Tables["OUTMSG"].Rows[0];
                // ERRNO is trimmed and parsed as Int16, and any negative value is a failure. For
                // example, ERRNO "-1" with ERRMSG "x" on a freeze yields "冻结操作返回失败标志，原因为：x", while
                // "0" or "1" passes. A blank or non-numeric ERRNO makes Convert.ToInt16 throw,
                // which the calling operation catches.
                if (Convert.ToInt16(StrHelper.Obj2StrTrim(drMsg["ERRNO"])) < 0)
                {
                    result.FailedReason = string.Format("{0}操作返回失败标志，原因为：{1}", ActionType.ToString(), drMsg["ERRMSG"]);
                    return result;
                }
                else if (null == dsResult || null == dsResult.Tables["ZHUYUANZHZTCX_OUT"])
                {
                    result.FailedReason = string.Format("{0}操作返回结果为空", ActionType.ToString());
                    return result;
                }
                else
                {
                    DataTable dtResult = dsResult.Tables["ZHUYUANZHZTCX_OUT"];
                    // A data table with no rows is reported the same way as a missing one.
                    if (dtResult.Rows.Count <= 0)
                    {
                        result.FailedReason = string.Format("{0}操作返回结果为空", ActionType.ToString());
                        return result;
                    }
                    else
                    {
                        // Only the first row is used; any further rows in the reply are ignored.
                        result = GetFreezeCostResult(dtResult.Rows[0]);
                        return result;
                    }
                }
            }
        }

        /// <summary>
        /// 设置患者费用状态操作
        /// </summary>
        /// <param name="VisitNo">住院流水号</param>
        /// <param name="ActionType">操作类型</param>
        /// <param name="EmpNo">操作员编号</param>
        /// <param name="EmpName">操作员姓名</param>
        /// <param name="LimitCost">冻结金额</param>
        /// <returns>操作结果实例</returns>
        public static FreezeCostResult SetPtFreezedCost(string VisitNo, CostFreezeActionType ActionType, string EmpNo, string EmpName, decimal LimitCost = 0m)
        {
            // General form of the operations above: the caller picks the action type and, when
            // setting a limit, the amount. For example (visit, 冻结金额, no, name, 300m) builds the
            // same request as the decimal overload with 300m, and the default 0m sends DONGJIEXE
            // "0" as the fixed-action methods do.
            FreezeCostResult result = new FreezeCostResult();
            try
            {
                Dictionary<string, string> inParams = GetInParams(VisitNo, ActionType, "0", CostFreezeCaculateType.不含, LimitCost.ToString());
                DataSet dsResult = GetHisCostFreezeResult(inParams, EmpNo, EmpName);
                 result=GetFreezeCostResult(dsResult, ActionType);
                 return result;
            }
            catch (Exception ex)
            {
                result.FailedReason = string.Format("患者费用冻结相关操作发生异常:\r\n{0}", ex.Message + ex.StackTrace); ;
                Log4net.Error("患者费用冻结相关操作发生异常", ex);
                return result;
            }

        }
    }
}
