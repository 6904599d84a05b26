using System;
using System.Data;
using System.Linq;
using Xunit;

namespace BRARARIO.Common.Tests
{
    /// <summary>
    /// Job 2 and the treatment part of job 6: treatment (non-drug) orders expanded into dose records.
    /// </summary>
    public class DisposeExpandTests
    {
        private readonly ExpandHelper helper = new ExpandHelper();
        private static readonly DateTime Day0 = DateTime.Today.AddDays(-2);

        public DisposeExpandTests()
        {
            Db.Reset();
        }

        /// <summary>Ward W01's schedule row of an order type, and make days from Day0 - 1 to today + 2.</summary>
        private static void Schedule(string preExpandHm, IOrderType type = IOrderType.诊疗)
        {
            Db.Schedule("W01", (int)type, preExpandHm, preExpandHm);
            for (int d = -1; d <= 4; d++)
            {
                Db.Exec("DELETE FROM dbo.UddMakeSchedule WHERE MakeDate = @p0", Day0.AddDays(d));
                Db.Exec("INSERT INTO dbo.UddMakeSchedule (Zone, MakeDate, IsMake) VALUES ('Z1', @p0, 1)", Day0.AddDays(d));
            }
        }

        private static DataRow[] Doses(string orderNo)
        {
            return Db.Query(@"SELECT o.PreExecTime, o.PreExecLoc, i.ExecQty, i.TotDrugQty, i.TotDrugUnit, i.CheckStatus, i.CheckUser, i.CheckTime
                              FROM dbo.MedExpanOrder o JOIN dbo.MedExpanItem i ON i.RecordId = o.RecordId
                              WHERE o.OrderNo = @p0 ORDER BY o.PreExecTime", orderNo).Rows.Cast<DataRow>().ToArray();
        }

        private static DateTime[] Times(string orderNo)
        {
            return Doses(orderNo).Select(r => (DateTime)r["PreExecTime"]).ToArray();
        }

        /// <summary>The first column of every row.</summary>
        private static object[] Column(string sql, params object[] values)
        {
            return Db.Query(sql, values).Rows.Cast<DataRow>().Select(r => r[0]).ToArray();
        }

        [Fact]
        public void ExpandDisposeProfileByOrder_LongTermWritesDosesUpToTheWardCutOff()
        {
            Schedule("20:00");
            Db.Usage("BID", "08:00", "16:00");
            Db.Order("T1", 1, "BID", Day0.AddHours(7), itemCode: "X01", price: 5m);
            Db.Exec("INSERT INTO dbo.MedCodeSpecialSet (ItemCode, ItemName, VisibleType, VisibleName) VALUES ('X01', N'吸氧', 4, N'处置')");

            Assert.True(helper.ExpandDisposeProfileByOrder("T1").Success);

            Assert.Equal(new[] { Day0.AddHours(8), Day0.AddHours(16) }, Times("T1"));
            Assert.Equal(new object[] { 5m, 5m }, Column("SELECT BillingPrice FROM dbo.MedExpandItemCharge WHERE ItemNo = 'T1-1'"));
            Assert.Equal(Day0.AddHours(20), Db.Scalar("SELECT ExpandTime FROM dbo.MedOrder WHERE OrderNo = @p0", "T1"));
            Assert.Equal("12", Db.Scalar("SELECT TreatStatus FROM dbo.MedItem WHERE OrderNo = @p0", "T1"));
            Assert.Empty(Db.Query("SELECT OrderNo FROM dbo.ExpandMedOrderQueue").Rows);
            DataRow log = Assert.Single(Db.Query("SELECT * FROM dbo.Log_MedExpandMt").Rows.Cast<DataRow>());
            Assert.Equal(new object[] { 1, "D01", "内科", "W01" }, new[] { log["ExpandStatus"], log["DepartNo"], log["DepartName"], log["DepartCode"] });
            Assert.Equal(2L, Db.Scalar("SELECT COUNT(*) FROM dbo.Log_MedExpandDt WHERE LogMtID = @p0", log["LogMtID"]));
            Assert.Equal(new object[] { Day0.AddHours(8).ToString("yyyy-MM-dd HH:mm:ss"), Day0.AddHours(16).ToString("yyyy-MM-dd HH:mm:ss") },
                         Column("SELECT OtherNo3 FROM dbo.SITask WHERE TaskType = 2 ORDER BY OtherNo3"));
            Assert.Equal("吸氧", Db.Scalar("SELECT ItemName FROM dbo.MedOrderAddons WHERE VisitNo = @p0 AND VisibleType = 4", "V001"));
        }

        [Fact]
        public void ExpandDisposeByOrder_TemporaryOrderGetsOneDoseWithTheGivenQuantityPlaceAndTime()
        {
            Db.Usage("BID", "08:00", "16:00");
            Db.Order("P1", 1, "BID", Day0.AddHours(7), longOrTemp: 2);

            Assert.True(helper.ExpandDisposeByOrder("P1", 3m, null, "D01", Day0.AddHours(9), "N1").Success);

            DataRow dose = Assert.Single(Doses("P1"));
            Assert.Equal(new object[] { Day0.AddHours(9), "D01", 3m, 3m }, new[] { dose["PreExecTime"], dose["PreExecLoc"], dose["ExecQty"], dose["TotDrugQty"] });
            Assert.Equal("内科", Db.Scalar("SELECT PreExecLocName FROM dbo.MedExpanOrder WHERE OrderNo = @p0", "P1"));
            Assert.Equal(Day0.AddHours(7), Db.Scalar("SELECT ExpandTime FROM dbo.MedOrder WHERE OrderNo = @p0", "P1"));
            Assert.Single(Column("SELECT OrderNo FROM dbo.ExpandMedOrderQueue"));
        }

        [Fact]
        public void ExpandDisposeCxByOrder_ContinuousOrderGetsOneDoseOnlyWithAQuantity()
        {
            Db.Usage("9999");
            Db.Order("C1", 1, "9999", Day0.AddHours(7), price: 4m);
            Db.Order("C2", 1, "9999", Day0.AddHours(7));

            Assert.True(helper.ExpandDisposeCxByOrder("C1", 2m, "N1", Day0.AddHours(10)).Success);
            Assert.True(helper.ExpandDisposeCxByOrder("C2", null, "N1", Day0.AddHours(10)).Success);

            DataRow dose = Assert.Single(Doses("C1"));
            Assert.Equal(new object[] { Day0.AddHours(10), 2m, 2m }, new[] { dose["PreExecTime"], dose["ExecQty"], dose["TotDrugQty"] });
            Assert.Equal(new object[] { 4m }, Column("SELECT BillingPrice FROM dbo.MedExpandItemCharge"));
            Assert.Empty(Doses("C2"));
            Assert.Equal(Day0.AddHours(7), Db.Scalar("SELECT ExpandTime FROM dbo.MedOrder WHERE OrderNo = @p0", "C2"));
        }

        [Fact]
        public void ExpandDisposePrnByOrder_PrnOrderGetsOnePendingDoseNow_ContinuousOrderNone()
        {
            Db.Usage("8001");
            Db.Usage("9999");
            Db.Order("R1", 1, "8001", Day0.AddHours(7));
            Db.Order("C1", 1, "9999", Day0.AddHours(7));

            DateTime before = DateTime.Now.AddSeconds(-1);
            Assert.True(helper.ExpandDisposePrnByOrder("R1").Success);
            Assert.True(helper.ExpandDisposePrnByOrder("R1").Success);
            Assert.True(helper.ExpandDisposePrnByOrder("C1").Success);

            DateTime at = Assert.Single(Times("R1"));
            Assert.InRange(at, before, DateTime.Now.AddSeconds(1));
            Assert.Empty(Doses("C1"));
            Assert.Equal(2, Column("SELECT OrderNo FROM dbo.ExpandMedOrderQueue").Length);
        }

        [Fact]
        public void GetDisposeBatchOrderByWard_ThenExpandDisposeProfileByWard_ExpandsTheWardToTomorrowsTreatmentPoint()
        {
            Schedule("23:59:59");
            Schedule("06:00", IOrderType.药品);
            Db.Usage("QD", "08:00");
            Db.Order("T1", 1, "QD", DateTime.Today.AddDays(-1).AddHours(7));
            Db.Order("D1", 2, "QD", DateTime.Today.AddDays(-1).AddHours(7));

            DateTime cutOff;
            DataTable orders = helper.GetDisposeBatchOrderByWard("Z1", "W01", out cutOff);
            Assert.Equal(DateTime.Today.AddDays(1).Add(new TimeSpan(23, 59, 59)), cutOff);
            Assert.Equal("T1", Assert.Single(orders.Rows.Cast<DataRow>())["OrderNo"]);

            Assert.True(helper.ExpandDisposeProfileByWard("Z1", "W01", orders, cutOff));

            Assert.Equal(new[] { -1, 0, 1 }.Select(d => DateTime.Today.AddDays(d).AddHours(8)), Times("T1"));
            Assert.Equal(cutOff, Db.Scalar("SELECT ExpandTime FROM dbo.MedOrder WHERE OrderNo = @p0", "T1"));
            Assert.Equal(cutOff, Db.Scalar("SELECT UDDTime FROM dbo.Bed WHERE VisitNo = @p0", "V001"));
            DataRow log = Assert.Single(Db.Query("SELECT * FROM dbo.Log_MedExpandMt").Rows.Cast<DataRow>());
            Assert.Equal(new object[] { 2, 1, cutOff }, new[] { log["ExpandType"], log["ExpandStatus"], log["ExpandEndTime"] });
        }
    }
}
