/*
 * Seeds schedules, departments, beds, orders and make days inside each test and checks what
 * ExpandHelper's look-ups return. The constructor runs before every test because xUnit makes a new
 * instance per test. The look-ups cover ward schedules with their site defaults, wards due before
 * a time, emergency wards of a zone, the three order queues, and the next expansion time.
 */
using System;
using System.Data;
using System.Linq;
using Xunit;

namespace BRARARIO.Common.Tests
{
    /// <summary>
    /// Schedule and queue look-ups on the database.
    /// </summary>
    public class ScheduleTests
    {
        private readonly ExpandHelper helper = new ExpandHelper();

        public ScheduleTests()
        {
            Db.Reset();
        }

        [Fact]
        public void GetPreExpandSchedule_ConfiguredWardThenDefaultTimesForUnscheduledWards()
        {
            Db.Schedule("W01", 1, "10:00", "09:00");
            Db.Exec("INSERT INTO dbo.Depart (DepartCode, DepartName, Zone, DepartType, IsDel) VALUES ('W02', N'外科病房', 'Z1', '99', 0), ('W03', N'停用病房', 'Z1', '99', 1)");

            // Without the default site parameters only W01, which has its own schedule, comes
            // back.
            DataTable only = helper.GetPreExpandSchedule();
            Assert.Equal("W01", Assert.Single(only.Rows.Cast<DataRow>())["Ward"]);
            Assert.Equal("一区", only.Rows[0]["ZoneName"]);
            Assert.Equal("10:00", only.Rows[0]["PreExpandHm"]);

            Db.SiteParam("公用_未设置展开时间的病区默认展开时间", "22:00");
            Db.SiteParam("公用_未设置展开时间的病区默认启动展开时间", "21:00");
            // Once both defaults are set, W02 gets one row per order type. The first row is at
            // 22:00, the second one minute later at 22:01, and both carry W02's zone Z1.
            DataRow[] w02 = helper.GetPreExpandSchedule().Select("Ward = 'W02'", "OrderType");
            Assert.Equal(2, w02.Length);
            Assert.Equal("22:00", w02[0]["PreExpandHm"]);
            Assert.Equal("22:01", w02[1]["PreExpandHm"]);
            Assert.Equal("Z1", w02[1]["Zone"]);
        }

        [Fact]
        public void GetPreExpandWard_KeepsWardsWhoseExecTimeIsBeforeTheTime()
        {
            Db.Schedule("W01", 1, "10:00", "09:00");
            Db.Schedule("W09", 1, "12:00", "11:00");
            Db.Schedule("W08", 2, "08:00", "07:00");

            // W01 is kept for 10:00 but not for 09:00, so its bound lies between those times.
            // W09's later times and W08's order type 2 keep those wards out.
            Assert.Equal(new[] { "W01" }, helper.GetPreExpandWard("10:00", "23:59", "1").Rows.Cast<DataRow>().Select(r => r["Ward"]).ToArray());
            Assert.Empty(helper.GetPreExpandWard("09:00", "23:59", "1").Rows);
        }

        [Fact]
        public void GetEmgWardsByZone_WardsWithAnEmergencyBedOnce()
        {
            Db.Exec("INSERT INTO dbo.Bed (Zone, Ward, BedNo, LocArea) VALUES ('Z1', 'E01', '1', 'E1'), ('Z1', 'E01', '2', 'E2'), ('Z2', 'E02', '1', 'E1')");

            // E01 has two beds and is listed once, and E02 is left out because it lies in zone Z2.
            Assert.Equal(new object[] { "E01" }, helper.GetEmgWardsByZone("Z1").Rows.Cast<DataRow>().Select(r => r["Ward"]).ToArray());
        }

        [Fact]
        public void QueueLookups_SplitByOrderTypeAndFilterUnreviewedOrdersWhenSet()
        {
            DateTime start = DateTime.Today.AddHours(7);
            Db.Order("T1", 1, "QD", start);
            Db.Order("D1", 2, "QD", start);
            Db.Exec("UPDATE dbo.MedOrder SET VerifyFlag = 0 WHERE OrderNo = 'D1'");

            // The new queue holds both orders, the drug queue takes only order type 2, and the
            // dispose queue only type 1.
            Assert.Equal(2, helper.GetNewExpandMedOrderQueue().Rows.Count);
            Assert.Equal("D1", Assert.Single(helper.GetDrugExpandMedOrderQueue().Rows.Cast<DataRow>())["OrderNo"]);
            Assert.Equal("T1", Assert.Single(helper.GetDisposeExpandMedOrderQueue().Rows.Cast<DataRow>())["OrderNo"]);

            // Once review is required before expansion, the unreviewed D1 drops out of both the
            // new queue and the drug queue.
            Db.SiteParam("医嘱展开_是否审方后展开", "1");
            Assert.Equal("T1", Assert.Single(helper.GetNewExpandMedOrderQueue().Rows.Cast<DataRow>())["OrderNo"]);
            Assert.Empty(helper.GetDrugExpandMedOrderQueue().Rows);
        }

        [Fact]
        public void GetExpandTime_NextPointOnAMakeDayOfTheWard_ElseTheSiteDefault()
        {
            DateTime noon = DateTime.Today.AddHours(12);
            Db.Exec("INSERT INTO dbo.UddMakeSchedule (Zone, MakeDate, IsMake) VALUES ('Z1', @p0, 1), ('Z1', @p1, 0), ('Z1', @p2, 1)",
                    DateTime.Today, DateTime.Today.AddDays(1), DateTime.Today.AddDays(2));
            Db.Schedule("W01", (int)IOrderType.药品, "10:00", "09:00");
            Db.SiteParam("公用_未设置展开时间的病区默认展开时间", "22:00");
            ExpandDB db = new ExpandDisposeDB();

            // Today's 10:00 has passed and tomorrow is no make day.
            Assert.Equal(DateTime.Today.AddDays(2).AddHours(10), helper.GetExpandTime("Z1", "W01", db, noon, IOrderType.药品));
            // W01 has no schedule for this order type, so the site default of 22:00 today applies.
            Assert.Equal(DateTime.Today.AddHours(22), helper.GetExpandTime("Z1", "W01", db, noon, IOrderType.诊疗));
            // At 23:00 the default moves on to 22:00 tomorrow, even though tomorrow is not a make
            // day.
            Assert.Equal(DateTime.Today.AddDays(1).AddHours(22), helper.GetExpandTime("Z1", "W01", db, DateTime.Today.AddHours(23), IOrderType.诊疗));
        }

        [Fact]
        public void GetSitePare_MissingKeyGivesEmptyString()
        {
            Db.SiteParam("公用_展开记录是否需要核对", "0");

            Assert.Equal("0", PubExpanHelper.GetSitePare(new Sql("HealthCare"), "0000", "公用_展开记录是否需要核对"));
            // A missing key gives an empty string, not null.
            Assert.Equal(string.Empty, PubExpanHelper.GetSitePare(new Sql("HealthCare"), "0000", "公用_不存在的参数"));
        }
    }
}
