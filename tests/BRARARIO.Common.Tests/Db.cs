using System;
using System.Data;
using System.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BRARARIO.Common.Tests
{
    /// <summary>
    /// Arranges and reads the HealthCare database (the stand-in on PostgreSQL) through the library's own Sql.
    /// Ward W01 of zone Z1 holds one inpatient, V001 (chart C001), in bed 01.
    /// </summary>
    internal static class Db
    {
        private static readonly string[] Tables =
        {
            "MedOrder", "MedItem", "MedExpanOrder", "MedExpanItem", "MedExpandItemCharge", "ExpandMedOrderQueue", "Bed",
            "UddMakeSchedule", "WardExpandSchedule", "Depart", "DrugSet", "MedUsageTime", "ApplictionRef", "MedCodeSpecialSet",
            "MedOrderAddons", "FreezeControl", "SiteParamCtrl", "SendMessage", "VisitRecord", "Patient", "InPatient",
            "Log_MedExpandMt", "Log_MedExpandDt", "SITask",
        };

        /// <summary>Runs one statement; values bind as @p0, @p1, ... by their type.</summary>
        internal static int Exec(string sql, params object[] values)
        {
            return Prepare(sql, values).ExecuteNonQuery();
        }

        internal static DataTable Query(string sql, params object[] values)
        {
            return Prepare(sql, values).ExecuteQuery();
        }

        internal static object Scalar(string sql, params object[] values)
        {
            DataTable dt = Query(sql, values);
            return dt.Rows.Count == 0 ? null : dt.Rows[0][0];
        }

        private static Sql Prepare(string sql, object[] values)
        {
            Sql q = new Sql("HealthCare");
            q.Command.Clear();
            q.Command.Add(sql);
            for (int i = 0; i < values.Length; i++)
            {
                Sql.SqlParam p = q.ParamByName("p" + i);
                object v = values[i];
                if (v is DateTime) p.SetDateTime(v);
                else if (v is int) p.SetInt32(v);
                else if (v is decimal) p.SetDecimal(v);
                else p.SetString(v);
            }
            return q;
        }

        /// <summary>Empties every table, then lays down the ward, its department and zone, and the patient.</summary>
        internal static void Reset()
        {
            Exec(string.Join("\n", Tables.Select(t => "DELETE FROM dbo." + t)));
            Exec("INSERT INTO dbo.Depart (DepartCode, DepartName, Zone, DepartType, IsDel) VALUES ('Z1', N'一区', NULL, '98', 0), ('W01', N'内科病房', 'Z1', '99', 0), ('D01', N'内科', 'Z1', '1', 0)");
            Exec("INSERT INTO dbo.Patient (ChartNo, PtName) VALUES ('C001', N'张三')");
            Exec("INSERT INTO dbo.VisitRecord (VisitNo, ChartNo, VisitType) VALUES ('V001', 'C001', '05')");
            Exec("INSERT INTO dbo.InPatient (VisitNo, DepartNo, Ward, Zone, BedNo, FreezeFlag, CheckInTime) VALUES ('V001', 'D01', 'W01', 'Z1', '01', 0, @p0)", DateTime.Today.AddDays(-5));
            Exec("INSERT INTO dbo.Bed (Zone, Ward, BedNo, LocArea, DepartNo, VisitNo) VALUES ('Z1', 'W01', '01', 'A1', 'D01', 'V001')");
        }

        internal static void SiteParam(string id, string value)
        {
            Exec("DELETE FROM dbo.SiteParamCtrl WHERE SiteNo = '0000' AND ParamID = @p0", id);
            Exec("INSERT INTO dbo.SiteParamCtrl (SiteNo, ParamID, ParamValue) VALUES ('0000', @p0, @p1)", id, value);
        }

        /// <summary>A ward's schedule row for an order type (IOrderType: 1 drug, 2 treatment), valid from yesterday on.</summary>
        internal static void Schedule(string ward, int orderType, string preExpandHm, string execTime)
        {
            Exec("INSERT INTO dbo.WardExpandSchedule (Zone, Ward, OrderType, PreExpandHm, ExecTime, ProvideDrugTime, StartDate, EndDate) VALUES ('Z1', @p0, @p1, @p2, @p3, @p3, @p4, @p5)",
                 ward, orderType, preExpandHm, execTime, DateTime.Today.AddDays(-1), DateTime.Today.AddYears(1));
        }

        /// <summary>A usage (frequency) whose doses fall at the given "HH:mm" times of every day.</summary>
        internal static void Usage(string usageNo, params string[] times)
        {
            char[] points = new string('0', 288).ToCharArray();
            foreach (string t in times)
            {
                points[(int)TimeSpan.Parse(t).TotalMinutes / 5 - 1] = '1';
            }
            Exec("INSERT INTO dbo.MedUsageTime (UsageNo, DivNo, TimePoint, RepeatType, RepeatValue) VALUES (@p0, '0', @p1, 'D', '1')", usageNo, new string(points));
        }

        /// <summary>
        /// The intravenous-mixing pharmacy P1 that PubCommon.GetIpInv reads: its opening hour (it closes at 17:00), the other
        /// pharmacy P2, and the days its drugs' cut-off is extended by. Drug ward batches need it.
        /// </summary>
        internal static void Pharmacy(string opens, int extendDay)
        {
            SiteParam("药品展开_静脉配药房上班时间", opens);
            SiteParam("药品展开_静脉配药房下班时间", "17:00");
            SiteParam("药品展开_住院非静脉配上班时间配药药房", "P2");
            SiteParam("药品展开_静脉配药品延长天数", extendDay.ToString());
            Exec("INSERT INTO dbo.ApplictionRef (source, OrderType, Application) VALUES (4, 5, 'P1')");
        }

        /// <summary>The dose times (MedExpanOrder.PreExecTime) written for an order, in time order.</summary>
        internal static DateTime[] DoseTimes(string orderNo)
        {
            return Query("SELECT PreExecTime FROM dbo.MedExpanOrder WHERE OrderNo = @p0 ORDER BY PreExecTime", orderNo)
                   .Rows.Cast<DataRow>().Select(r => (DateTime)r[0]).ToArray();
        }

        /// <summary>
        /// One order of patient V001 with one item (ItemNo = OrderNo + "-1"); orderType 1 treatment, 2 drug;
        /// longOrTemp 1 long-term, 2 temporary. Queued for online expansion when queue is true.
        /// </summary>
        internal static void Order(string orderNo, int orderType, string usageNo, DateTime start, int longOrTemp = 1,
                                   string itemCode = "I001", decimal dose = 1m, int isChemo = 0, decimal? price = null,
                                   bool queue = true, string visitNo = "V001")
        {
            Exec(@"INSERT INTO dbo.MedOrder (OrderNo, VisitNo, OrderUser, OrderTime, TranTime, PreExecTime, CheckTime, CheckUser, VerifyFlag,
                     LongOrTempFlag, DischargeMedication, PreExecLoc, OrderDepartNo, PtDepartNo, ExecLoc, UpdateUser)
                   VALUES (@p0, @p1, 'DR1', @p2, @p2, @p2, @p2, 'N1', 1, @p3, 0, 'W01', 'D01', 'D01', 'W01', 'DR1')",
                 orderNo, visitNo, start, longOrTemp);
            Exec(@"INSERT INTO dbo.MedItem (ItemNo, OrderNo, PairItemNo, PairNo, SeqNo, OrderType, ItemCode, ItemName, Dose, DoseUnit, TotQty,
                     TotDrugQty, TotDrugUnit, UsageNo, Usage, IsSelf, IsCharge, IsMill, IsHalf, BigType, MedType, ItemSource, Price, IsChemo,
                     TreatStatus, OrderStatus, UpdateUser)
                   VALUES (@p0, @p1, @p0, '1', 1, @p2, @p3, @p3, @p4, 'mg', 1, 1, N'支', @p5, @p5, 0, @p6, 0, 0, '1', 0, 0, @p7, @p8, 'N', 'P', 'DR1')",
                 orderNo + "-1", orderNo, orderType, itemCode, dose, usageNo, price.HasValue ? 1 : 0, price ?? 0m, isChemo);
            if (queue)
            {
                Exec("INSERT INTO dbo.ExpandMedOrderQueue (OrderNo) VALUES (@p0)", orderNo);
            }
        }

    }
}
