/*
 * Reads the data the timed order expansion works from: the queue of orders waiting to expand, the
 * emergency wards of a zone, whether a make schedule exists for today, and each ward's expansion
 * time points. Every query goes through the one lazily created Query object. Each method therefore
 * clears its Command, adds its text and binds parameters before executing, and a result must be
 * read before the next call reuses Query. GetPreExpandSchedule and GetPreExpandWard both append
 * rows from GetNoWardExpandData, which gives wards of type '99' that have no schedule row a
 * configured default time. Several methods return null or false instead of throwing.
 */
using BRARARIO.Common.Expand.Log;
using System;
using System.Data;
using System.Linq;
using System.Transactions;

namespace BRARARIO.Common
{
    internal class DataAccess
    {
        /// <summary>
        /// Backing field for Query; it stays null until the property is first read.
        /// </summary>
        private Sql _Query;
        /// <summary>
        /// Created on first use against the named connection. If the constructor throws, it is
        /// tried once more, and a second exception reaches whichever method touched Query.
        /// </summary>
        internal Sql Query
        {
            get
            {
                if (_Query == null)
                {
                    try
                    {
                        _Query = new Sql("HealthCare");
                    }
                    catch
                    {
                        _Query = new Sql("HealthCare");
                    }
                }
                return _Query;
            }
        }

        /// <summary>
        /// Unfiltered form: the empty order type skips the OrderType condition, so the true passed
        /// for isEqual has no effect.
        /// </summary>
        internal DataTable GetNewExpandMedOrderQueue()
        {
            return GetNewExpandMedOrderQueue(string.Empty, true);
        }
        /// <summary>
        /// 获得展开医嘱
        /// </summary>
        /// <param name="orderType"></param>
        /// <param name="isEqual"></param>
        /// <returns></returns>
        internal DataTable GetNewExpandMedOrderQueue(string orderType, bool isEqual)
        {
            string anySiteNo = StaticStr.StaitcSiteNo;
            // The setting lookup is handed the same Query, so it runs before Command is cleared
            // and refilled for this statement. Only the exact value "1" adds the VerifyFlag=1
            // condition.
            string considerVerifyCFG = PubExpanHelper.GetSitePare(Query, anySiteNo, "医嘱展开_是否审方后展开");
            string sql = "SELECT  * FROM  V_In_ExpandOnLine where 1=1";
            if (!String.IsNullOrWhiteSpace(orderType))
            {
                if (isEqual)
                {
                    sql += " AND OrderType=@OrderType";
                }
                else
                {
                    sql += " AND OrderType!=@OrderType";
                }
            }
            if (considerVerifyCFG == "1")
            {
                sql += " AND VerifyFlag=1 ";
            }
            Query.Command.Clear();
            Query.Command.Add(sql);
            // The parameter is bound under the same blank test that added @OrderType, so the text
            // and the parameter list stay matched. For example, orderType "2" with isEqual false
            // yields OrderType!=@OrderType bound to "2".
            if (!String.IsNullOrWhiteSpace(orderType))
            {
                Query.ParamByName("OrderType").AsString = orderType;
            }
            DataTable data = Query.ExecuteDirtyQuery();
            return data;
        }
        /// <summary>
        /// 获取急诊病区
        /// </summary>
        /// <param name="zone"></param>
        internal DataTable GetEmgWardsByZone(object zone)
        {
            try
            {
                Query.Command.Clear();
                Query.Command.Add("SELECT DISTINCT Ward");
                Query.Command.Add("  FROM Bed");
                Query.Command.Add(" WHERE Zone = @Zone");
                Query.Command.Add("   AND LocArea like 'E%'");
                Query.Command.Add(" ORDER BY Ward");
                // Only beds whose LocArea begins with E are counted, and DISTINCT lists each ward
                // once.
                Query.ParamByName("Zone").SetString(zone);
                DataTable dt = Query.ExecuteQuery();
                return dt;
            }
            catch
            {
                // Any failure, including a connection error, gives null, so callers must tell null
                // apart from an empty table.
                return null;
            }
        }
        /// <summary>
        /// 是否启动过自动展开
        /// </summary>
        /// <returns></returns>
        internal bool IsStartExpandWard()
        {
            try
            {
                Query.Command.Clear();
                Query.Command.Add("SELECT Zone");
                Query.Command.Add("  FROM UddMakeSchedule");
                Query.Command.Add(" WHERE MakeDate = @Today");
                // Only today's date with no time part is matched. Any row for today, whatever its
                // zone, gives true, and an exception gives false, the same as having no row.
                Query.ParamByName("Today").SetDateTime(DateTime.Now.Date);
                DataTable dt = Query.ExecuteQuery();
                if (dt.Rows.Count > 0)
                {
                    return true;
                }
                return false;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// 获取时间点
        /// </summary>
        /// <returns></returns>
        public DataTable GetPreExpandSchedule()
        {
            try
            {
                Query.Command.Clear();
                Query.Command.Add("SELECT Zone,");
                Query.Command.Add("       dbo.GetZoneName(Zone) AS ZoneName,");
                Query.Command.Add("       Ward,");
                Query.Command.Add("       PreExpandHm,");
                // ExpandTime is an empty placeholder column. The date window keeps only rows whose
                // StartDate to EndDate range covers the current server time.
                Query.Command.Add("       '' AS ExpandTime");
                Query.Command.Add("       ,OrderType,ExecTime");
                Query.Command.Add("  FROM WardExpandSchedule");
                Query.Command.Add(" WHERE StartDate <= GETDATE()");
                Query.Command.Add("   AND EndDate   >= GETDATE()");
                Query.Command.Add(" ORDER BY Zone, Ward");
                DataTable dt = Query.ExecuteQuery();
                try
                {
                    // dt has already been read, so GetNoWardExpandData can reuse Query. Merge
                    // appends its rows and, under the default schema action, adds the columns only
                    // they carry, such as StartDate and ProvideDrugTime; merged rows leave
                    // ZoneName and ExpandTime null.
                    DataTable dt2 = GetNoWardExpandData(string.Empty);
                    if (dt2 != null && dt2.Rows.Count > 0)
                    {
                        dt.Merge(dt2);
                    }
                }
                catch (Exception ex)
                {
                    // A failure here only loses the default rows; the scheduled rows are still
                    // returned.
                    Log4Net.Log4net.Error("定时展开,加入无时间点病区错误", ex);
                }
                return dt;
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// 配置没有设置时间点的病区
        /// </summary>
        /// <returns></returns>
        private DataTable GetNoWardExpandData(string orderType)
        {
            DataTable dtReturn = null;
            try
            {
                string val = PubExpanHelper.GetSitePare(Query, StaticStr.StaitcSiteNo, "公用_未设置展开时间的病区默认展开时间");
                string startTimeStr = PubExpanHelper.GetSitePare(Query, StaticStr.StaitcSiteNo, "公用_未设置展开时间的病区默认启动展开时间");
                if (!string.IsNullOrWhiteSpace(val))
                {
                    // The LEFT JOIN with w.Ward IS NULL keeps only departments missing from the
                    // schedule, so every w column arrives null and is filled below.
                    string Sql = @"SELECT  d.DepartCode Ward ,
                            d.Zone Zone ,
                            w.PreExpandHm ,
                            w.ExecTime,
                            w.ProvideDrugTime ,
                            w.StartDate ,
                            w.EndDate ,
                            w.UpdateUser ,
                            w.UpdateTime ,
                            w.OrderType
                    FROM    dbo.Depart d
                            LEFT JOIN dbo.WardExpandSchedule w ON d.DepartCode = w.Ward
                    WHERE   DepartType = '99'
                            AND d.IsDel = 0
                            AND w.Ward IS NULL";
                    Query.Command.Clear();
                    Query.Command.Add(Sql);
                    DataTable dt = Query.ExecuteQuery();
                    // dt1 is a second, independent set of the same rows, so type 1 and type 2 rows
                    // can be stamped separately without overwriting each other.
                    DataTable dt1 = dt.Copy();
                    if (dt != null)
                    {
                        // Clone copies the columns only, giving an empty table of the same shape
                        // to merge into.
                        dtReturn = dt.Clone();
                    }
                    if (dtReturn == null && dt1 != null)
                    {
                        dtReturn = dt1.Clone();
                    }
                    // The start setting is HH:mm, and appending ":00" makes it parse as a
                    // TimeSpan; for example "06:30" becomes 06:30:00. A blank or malformed setting
                    // throws here, the error is logged below, and an empty dtReturn comes back.
                    TimeSpan startTime = TimeSpan.Parse(string.Format("{0}:00", startTimeStr));
                    if (dt != null && dt1 != null)
                    {
                        string nowDateStr = string.Format("{0} {1}", DateTime.Now.Date.ToShortDateString(), val);
                        // Joins today's date with the default time, so "07:00" gives 07:00 today.
                        // This value is used only to offset the type 2 rows.
                        DateTime preTime = Convert.ToDateTime(nowDateStr);
                        if (string.IsNullOrEmpty(orderType) || orderType == "1")
                        {
                            // Type 1 rows take the default time unchanged, the start TimeSpan as
                            // ExecTime, and fixed start and end dates.
                            dt.Rows.OfType<DataRow>().ForEach(o =>
                            {
                                o["PreExpandHm"] = val;
                                o["ExecTime"] = startTime;
                                o["StartDate"] = "2011-10-14";
                                o["EndDate"] = "2999-12-31";
                                o["OrderType"] = "1";
                            });
                            dtReturn.Merge(dt);
                        }
                        if (string.IsNullOrEmpty(orderType) || orderType == "2")
                        {
                            dt1.Rows.OfType<DataRow>().ForEach(o =>
                            {
                                // Type 2 rows are placed one minute after the default, so "07:00"
                                // becomes "07:01" and the two order types of a ward get distinct
                                // time points.
                                o["PreExpandHm"] = preTime.AddMinutes(1).ToString("HH:mm");
                                o["ExecTime"] = startTime;
                                o["StartDate"] = "2011-10-14";
                                o["EndDate"] = "2999-12-31";
                                o["OrderType"] = "2";
                            });
                            dtReturn.Merge(dt1);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log4Net.Log4net.Error("定时展开,加入无时间点病区错误", ex);
            }
            return dtReturn;
        }
        /// <summary>
        /// 获取展开时间点的病区
        /// </summary>
        /// <param name="StartHm"></param>
        /// <param name="EndHm"></param>
        /// <returns></returns>
        public DataTable GetPreExpandWard(string StartHm, string EndHm, string orderType)
        {
            Query.Command.Clear();
            string sqlStmt = string.Empty;
            sqlStmt = @"SELECT * FROM WardExpandSchedule WHERE OrderType=@OrderType
                            AND (StartDate<=GETDATE() AND EndDate>=GETDATE())  
                            --AND PreExpandHm<= @PreExpandHm1
                            AND ExecTime<= @PreExpandHm1 
                            ";
            // dtReturn is fully read before GetNoWardExpandData reuses the same Query below.
            Query.Command.Add(sqlStmt); Query.ParamByName("OrderType").SetString(orderType);
            Query.ParamByName("PreExpandHm1").SetString(StartHm);
            DataTable dtReturn = Query.ExecuteQuery();
            try
            {
                DataTable unwardDt = GetNoWardExpandData(orderType);
                if (unwardDt != null && unwardDt.Rows.Count > 0)
                {
                    dtReturn.Merge(unwardDt);
                }
            }
            catch (Exception ex)
            {
                Log4Net.Log4net.Error("定时展开,加入无时间点病区错误", ex);
            }
            // StartHm is HH:mm, so "08:30" gives 08:30:00; a row with ExecTime 08:00 passes and
            // one with 08:30 does not. Each row's ExecTime must itself parse as a TimeSpan, or the
            // exception leaves this method.
            TimeSpan timeSpan = TimeSpan.Parse(string.Format("{0}:00", StartHm));
            DataRow[] filter = dtReturn.Rows.OfType<DataRow>().Where(n => TimeSpan.Parse(StrHelper.Obj2StrTrim(n["ExecTime"])) < timeSpan).ToArray();
            if (filter.Any())
            {
                // CopyToDataTable throws on an empty sequence, so the other branch uses Clear
                // instead, which keeps the columns and removes every row.
                dtReturn = filter.CopyToDataTable();
            }
            else
            {
                dtReturn.Clear();
            }
            return dtReturn;
        }

    }
}
