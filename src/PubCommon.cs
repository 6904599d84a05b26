/*
 * Static helpers shared by the expansion code: lenient converters that map bad input to 0 or null,
 * a same-day test, and loading of intravenous dispensary settings. They also cover a skin-test
 * check over a group of order rows, log record creation, and finding a ward's next expansion time.
 * The database helpers take the caller's Sql object and clear its Command before use, which
 * discards whatever the caller had queued there. GetNextOnLineTime calls GetNextTime and falls
 * back to the site's default expansion time when no schedule rows are found.
 */
using System;
using System.Linq;
using System.Data;
using BRARARIO.Common.Expand.Log;
using BRARARIO.Common;

namespace BRARARIO.Common
{
    public class PubCommon
    {
        /// <summary>
        /// Null, empty, non-numeric or out-of-range text all give 0, so a result of 0 cannot be
        /// told apart from a failure.
        /// </summary>
        internal static int GetIntNum(string val)
        {
            try
            {
                return int.Parse(val);
            }
            catch (Exception)
            {
                return 0;
            }
        }
        /// <summary>
        /// Null and DBNull give null, but a value that fails conversion gives 0; for example, "abc"
        /// returns 0 rather than null.
        /// </summary>
        internal static int? GetIntNumNull(object val)
        {
            if (val == DBNull.Value || val == null)
            {
                return null;
            }
            try
            {
                return Convert.ToInt32(val);
            }
            catch (Exception)
            {
                return 0;
            }
        }
        internal static DateTime? GetDateTimeNull(object val)
        {
            if (val == DBNull.Value || val == null)
            {
                return null;
            }
            // Unlike the other converters, there is no catch here, so an unconvertible value
            // throws to the caller.
            return Convert.ToDateTime(val);
        }
        /// <summary>
        /// Follows the same rules as GetIntNumNull: a missing value gives null, and an
        /// unconvertible value gives 0.
        /// </summary>
        internal static decimal? GetDecimalNull(object val)
        {
            if (val == DBNull.Value || val == null)
            {
                return null;
            }
            try
            {
                return Convert.ToDecimal(val);
            }
            catch (Exception)
            {
                return 0;
            }
        }
        internal static decimal GetDecNum(object val)
        {
            try
            {
                // The value is turned into trimmed text first, so " 12.5 " parses as 12.5; any
                // failure gives 0.
                return decimal.Parse(StrHelper.Obj2StrTrim(val));
            }
            catch (Exception)
            {
                return 0;
            }
        }
        /// <summary>
        /// 是否一天的时间(不判断时间大小)
        /// </summary>
        /// <param name="d1"></param>
        /// <param name="d2"></param>
        /// <returns></returns>
        public static bool IsOneDay(DateTime d1, DateTime d2)
        {
            // Compares calendar days only. For example, 23:59 and 00:01 of the next day are
            // different days, while 00:00 and 23:59 of the same day match.
            return d1.ToString("yyyyMMdd") == d2.ToString("yyyyMMdd");
        }
        /// <summary>
        /// 获取静脉配药房信息
        /// </summary>
        /// <param name="dbHelper"></param>
        /// <returns></returns>
        internal static InvTemp GetIpInv(Sql dbHelper, VisitType source)
        {
            try
            {
                InvTemp it = new InvTemp();

                // Removing the colon turns "08:30" into "0830", which parses to 830, so the hours
                // compare as plain integers.
                string strStart = PubExpanHelper.GetSitePare(dbHelper, StaticStr.StaitcSiteNo, "药品展开_静脉配药房上班时间").Replace(":", "").Trim();
                string strEnd = PubExpanHelper.GetSitePare(dbHelper, StaticStr.StaitcSiteNo, "药品展开_静脉配药房下班时间").Replace(":", "").Trim();
                string otherInvo = PubExpanHelper.GetSitePare(dbHelper, StaticStr.StaitcSiteNo, "药品展开_住院非静脉配上班时间配药药房");
                string extendDay = PubExpanHelper.GetSitePare(dbHelper, StaticStr.StaitcSiteNo, "药品展开_静脉配药品延长天数");
                it.StartTime = Int32.Parse(strStart);
                it.EndTime = Int32.Parse(strEnd);
                it.OtherInvo = otherInvo;
                it.ExtendDay = Int32.Parse(extendDay);

                //取配药药房从ApplictionRef设置的来源字段（静脉配药） 取主要的药房，不再取常用的设置
                string sql = "SELECT * FROM dbo.ApplictionRef WHERE  source=4 AND OrderType=5";
                dbHelper.Command.Clear();
                dbHelper.Command.Add(sql);
                DataTable dt = dbHelper.ExecuteQuery();
                if (dt == null || dt.Rows.Count <= 0)
                    return null;
                // Only the first matching row is used; any further rows are ignored.
                it.ImpInvo = StrHelper.Obj2StrTrim(dt.Rows[0]["Application"]);
                return it;
            }
            catch (Exception ex)
            {
                Log4Net.Log4net.Error(ex);
                return null;
            }
        }


        /// <summary>
        /// 是否有皮试药物 组内皮试一起下发，判断是否有组内医嘱是皮试药物
        /// </summary>
        /// <param name="orderTable"></param>
        /// <param name="pairItemNo"></param>
        /// <returns></returns>
        public static bool HasSkinTestDrugInGroup(DataTable orderTable, String pairItemNo)
        {
            if (String.IsNullOrEmpty(pairItemNo))
            {
                return false;
            }

            // Single quotes in the group key are doubled so the DataTable.Select expression stays
            // well formed. A row counts when it is in the group, is marked for skin test, has a
            // WayType other than '15', and either has no result yet or has Feedback set to 1.
            string filter = string.Format(@"PairItemNo ='{0}' AND 
                                        (SkinTest = 1 AND WayType<>'15'  
                                          AND ( SkinTestResult IS NULL    
                                                OR SkinTestResult = '' 
                                                OR Feedback=1 ))", pairItemNo.Replace("'", "''"));
            DataRow[] containRows = orderTable.Select(filter);
            return containRows.Any();
        }

        /// <summary>
        /// 医嘱日志
        /// </summary>
        /// <param name="expandType"></param>
        /// <param name="remark"></param>
        /// <param name="expandStatus"></param>
        /// <returns></returns>
        public static LogModel CreateLogModel(int expandType, string remark, int expandStatus)
        {
            // The nested initializer sets properties on the MedExpandMt object that LogModel
            // already holds rather than creating one, so LogModel must construct MedExpandMt
            // itself.
            LogModel logModel = new LogModel()
            {
                MedExpandMt =
                {
                    ExpandType = expandType,
                    ReMark = remark,
                    ExpandStatus = expandStatus,
                }
            };
            return logModel;
        }
        /// <summary>
        /// 同组中有其他药物
        /// </summary>
        /// <param name="orderTable"></param>
        /// <param name="pairItemNo"></param>
        /// <returns></returns>
        public static bool HasOtherPairItem(DataTable orderTable, string pairItemNo)
        {
            // Both arguments are ignored, and every call returns false.
            return false;
        }
        /// <summary>
        /// 获取下次展开时间
        /// </summary>
        /// <param name="nowTime"></param>
        /// <returns></returns>
        public static DateTime GetNextOnLineTime(Sql dbHelper,string zone,string ward,DateTime nowTime, IOrderType orderType, DateTime? expandTime = null)
        {
            try
            {
                DataTable dt = GetNextTime(dbHelper, zone, ward, nowTime, orderType);

                if (dt != null && dt.Rows.Count > 0)
                {
                    // PreExpandDateTime is built as text in SQL, so the filter and the sort
                    // compare it as a string against nowTime written in yyyy-MM-dd HH:mm:ss form.
                    string exp = string.Format("PreExpandDateTime > '{0}'", nowTime.ToString("yyyy-MM-dd HH:mm:ss"));
                    DataRow[] drs = dt.Select(exp, "PreExpandDateTime ASC");
                    return Convert.ToDateTime(drs[0]["PreExpandDateTime"]);
                }
                string preExpandHmPare = PubExpanHelper.GetSitePare(dbHelper, StaticStr.StaitcSiteNo, "公用_未设置展开时间的病区默认展开时间");
                DateTime nowDate = DateTime.Now.Date;
                if (expandTime.HasValue)
                {
                     nowDate = expandTime.Value;
                }
                string time = string.Format("{0} {1}", nowDate.Date.ToShortDateString(), preExpandHmPare);
                DateTime preTime = Convert.ToDateTime(time);
                // Example: with a default of "07:00" and nowTime at 09:15 today, 07:00 today is
                // not later, so 07:00 tomorrow is returned. At 06:00 the same day, 07:00 today is
                // returned.
                if (preTime > nowTime)
                {
                    return preTime;
                }
                return preTime.AddDays(1);
            }
            catch
            {
                return Time.MaxDateTime;
            }
        }

        /// <summary>
        /// Returns up to 20 candidate time points for one ward and order type. Each made day
        /// (IsMake '1') of the zone, from the day before nowTime onward, is paired with each active
        /// schedule row of that ward, and the results are sorted ascending.
        /// </summary>
        public static DataTable GetNextTime(
            Sql dbHelper,
            string zone,
            string ward,
            DateTime nowTime,
            IOrderType orderType
        )
        {
            string sqlStmt = @"
                    SELECT TOP 20
                        CONVERT(VARCHAR(10), CONVERT(DATE, a.MakeDate, 120)) + ' ' + CONVERT(VARCHAR(8), b.PreExpandHm) AS PreExpandDateTime 
                        --, CONVERT(VARCHAR(10), CONVERT(DATE, a.MakeDate, 120)) + ' ' + CONVERT(VARCHAR(8), b.ProvideDrugTime) AS ProvideDrugTime
                    FROM   UddMakeSchedule a ,
                            WardExpandSchedule b
                    WHERE  a.Zone = @Zone
                        AND a.MakeDate >= @Today
                        AND a.IsMake = '1'
                        AND b.Zone = a.Zone
                        AND b.Ward = @Ward
                        AND b.OrderType = @OrderType
                        AND b.StartDate <= GETDATE()
                        AND b.EndDate >= GETDATE()
                    ORDER BY PreExpandDateTime ASC
                    ";
            dbHelper.Command.Clear();
            dbHelper.Command.Add(sqlStmt);
            dbHelper.ParamByName("Zone").SetString(zone);
            dbHelper.ParamByName("Ward").SetString(ward);
            // The date passed is nowTime minus one day, and the caller then keeps only times after
            // nowTime. The order type enum is sent as its integer value.
            dbHelper.ParamByName("Today").SetDateMinTime(nowTime.AddDays(-1));
            dbHelper.ParamByName("OrderType").SetInt32((int)orderType);
            DataTable dataTable = dbHelper.ExecuteQuery();
            return dataTable;
        }
    }
}
