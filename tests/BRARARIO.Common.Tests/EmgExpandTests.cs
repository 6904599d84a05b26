using System;
using System.Data;
using System.Linq;
using Xunit;

namespace BRARARIO.Common.Tests
{
    /// <summary>
    /// Job 3 and the emergency part of job 6: emergency drug orders (visit type '04', V_Emg_ExpandDrug).
    /// Patient V004 (chart C004) lies in bed E1-01 of the emergency ward E01 (zone Z1, department D02).
    /// </summary>
    public class EmgExpandTests
    {
        private readonly ExpandHelper helper = new ExpandHelper();
        private static readonly DateTime Today = DateTime.Today;

        public EmgExpandTests()
        {
            Db.Reset();
            Db.Exec("INSERT INTO dbo.Depart (DepartCode, DepartName, Zone, DepartType, IsDel) VALUES ('E01', N'急诊留观', 'Z1', '99', 0), ('D02', N'急诊科', 'Z1', '1', 0)");
            Db.Exec("INSERT INTO dbo.Patient (ChartNo, PtName) VALUES ('C004', N'李四')");
            Db.Exec("INSERT INTO dbo.VisitRecord (VisitNo, ChartNo, VisitType) VALUES ('V004', 'C004', '04')");
            Db.Exec("INSERT INTO dbo.InPatient (VisitNo, DepartNo, Ward, Zone, BedNo, FreezeFlag, CheckInTime) VALUES ('V004', 'D02', 'E01', 'Z1', 'E1-01', 0, @p0)", Today.AddDays(-3));
            Db.Exec("INSERT INTO dbo.Bed (Zone, Ward, BedNo, LocArea, DepartNo, VisitNo) VALUES ('Z1', 'E01', 'E1-01', 'E1', 'D02', 'V004')");
            Db.Exec("INSERT INTO dbo.DrugSet (ItemCode, SaleUnit, IsAddCount, ExpireHour) VALUES ('M001', N'支', 0, 0)");
            Db.Usage("BID", "08:00", "16:00");
            // The ward's drug schedule: expansion at 10:00 on every make day from yesterday on.
            Db.Schedule("E01", 1, "10:00", "09:00");
            for (int d = -1; d <= 3; d++)
            {
                Db.Exec("INSERT INTO dbo.UddMakeSchedule (Zone, MakeDate, IsMake) VALUES ('Z1', @p0, 1)", Today.AddDays(d));
            }
        }

        private static void EmgOrder(string orderNo, string usageNo, DateTime start, decimal? price = 2.5m, int longOrTemp = 1)
        {
            Db.Order(orderNo, 2, usageNo, start, longOrTemp, "M001", 1m, 0, price, true, "V004");
        }

        private static DateTime[] Doses(string orderNo)
        {
            return Db.Query("SELECT PreExecTime FROM dbo.MedExpanOrder WHERE OrderNo = @p0 ORDER BY PreExecTime", orderNo)
                     .Rows.Cast<DataRow>().Select(r => (DateTime)r[0]).ToArray();
        }

        private static long Count(string sql, params object[] values)
        {
            return Convert.ToInt64(Db.Scalar(sql, values));
        }

        [Fact]
        public void ProfileByOrder_WritesDosesUpToTheScheduleCutOff_ThenASecondRunWritesNoDoseTwice()
        {
            Db.Exec("INSERT INTO dbo.MedCodeSpecialSet (ItemCode, ItemName, VisibleType, VisibleName) VALUES ('M001', N'急救药', 3, N'急救')");
            EmgOrder("E1", "BID", Today.AddDays(-1).AddHours(12));

            DataResult r = helper.ExpandEmgDrugProfileByOrder("E1", null);

            // Ordered yesterday 12:00; the ward's next expansion (today 10:00) is the cut-off: yesterday 16:00 and today 08:00.
            Assert.True(r.Success, r.ErrorMsg);
            DateTime[] doses = { Today.AddDays(-1).AddHours(16), Today.AddHours(8) };
            Assert.Equal(doses, Doses("E1"));
            DataTable items = Db.Query("SELECT ItemNo, Dose, TotDrugQty, TotDrugUnit, ExecStatus FROM dbo.MedExpanItem WHERE OrderNo = 'E1'");
            Assert.Equal(2, items.Rows.Count);
            Assert.All(items.Rows.Cast<DataRow>(), i => Assert.Equal(1m, i["TotDrugQty"]));
            Assert.Equal("支", items.Rows[0]["TotDrugUnit"]);
            DataTable fees = Db.Query("SELECT number, BillingPrice, VisitNo FROM dbo.MedExpandItemCharge WHERE ItemNo = 'E1-1'");
            Assert.Equal(2, fees.Rows.Count);
            Assert.Equal(2.5m, fees.Rows[0]["BillingPrice"]);
            Assert.Equal(Today.AddHours(10), Db.Scalar("SELECT ExpandTime FROM dbo.MedOrder WHERE OrderNo = 'E1'"));
            Assert.Equal(0L, Count("SELECT COUNT(*) FROM dbo.ExpandMedOrderQueue"));
            Assert.Equal(2L, Count("SELECT COUNT(*) FROM dbo.SITask WHERE VisitNo = 'V004' AND OtherNo2 = 'E1-1'"));
            Assert.Equal("急救药", Db.Scalar("SELECT ItemName FROM dbo.MedOrderAddons WHERE VisitNo = 'V004' AND VisibleType = 3"));
            DataRow log = Db.Query("SELECT LogMtID, DepartNo, DepartName, DepartCode, ExpandType, ExpandStatus FROM dbo.Log_MedExpandMt").Rows[0];
            Assert.Equal(new object[] { "D02", "急诊科", "E01", 1, 1 }, log.ItemArray.Skip(1).ToArray());
            Assert.Equal(2L, Count("SELECT COUNT(*) FROM dbo.Log_MedExpandDt WHERE LogMtID = @p0 AND ErrorType = 0", log["LogMtID"]));

            // Again up to the same cut-off: nothing new, one special-item row still.
            Assert.True(helper.ExpandEmgDrugProfileByOrder("E1", null).Success);
            Assert.Equal(doses, Doses("E1"));
            Assert.Equal(2L, Count("SELECT COUNT(*) FROM dbo.MedExpandItemCharge"));
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM dbo.MedOrderAddons"));
        }
    }
}
