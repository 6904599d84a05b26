/*
 * Exercises the emergency drug expansion of ExpandHelper. The constructor adds an emergency ward,
 * department, patient V004 and drug M001 on top of Db.Reset. Each test places orders through
 * EmgOrder, runs an expansion by order or by ward, and reads back doses, charges, tasks, logs and
 * the queue. The ward's schedule puts the by-order cut-off at the next 10:00 on a make day after
 * the order time, and usages 8001 and 9999 get time masks with no dose point. A ward run takes the
 * table and expand time that GetEmgBatchOrderByWard returns.
 */
using System;
using System.Data;
using System.Linq;
using Xunit;

namespace BRARARIO.Common.Tests
{
    /// <summary>
    /// Emergency drug orders (visit type '04', V_Emg_ExpandDrug), by order and by ward.
    /// Patient V004 (chart C004) lies in bed E1-01 of the emergency ward E01 (zone Z1, department D02).
    /// </summary>
    public class EmgExpandTests
    {
        private readonly ExpandHelper helper = new ExpandHelper();
        /// <summary>
        /// Read once for the class; every expected time below is an offset from it.
        /// </summary>
        private static readonly DateTime Today = DateTime.Today;

        public EmgExpandTests()
        {
            Db.Reset();
            Db.Exec("INSERT INTO dbo.Depart (DepartCode, DepartName, Zone, DepartType, IsDel) VALUES ('E01', N'急诊留观', 'Z1', '99', 0), ('D02', N'急诊科', 'Z1', '1', 0)");
            Db.Exec("INSERT INTO dbo.Patient (ChartNo, PtName) VALUES ('C004', N'李四')");
            Db.Exec("INSERT INTO dbo.VisitRecord (VisitNo, ChartNo, VisitType) VALUES ('V004', 'C004', '04')");
            // Checked in three days ago, before any order the tests place.
            Db.Exec("INSERT INTO dbo.InPatient (VisitNo, DepartNo, Ward, Zone, BedNo, FreezeFlag, CheckInTime) VALUES ('V004', 'D02', 'E01', 'Z1', 'E1-01', 0, @p0)", Today.AddDays(-3));
            Db.Exec("INSERT INTO dbo.Bed (Zone, Ward, BedNo, LocArea, DepartNo, VisitNo) VALUES ('Z1', 'E01', 'E1-01', 'E1', 'D02', 'V004')");
            Db.Exec("INSERT INTO dbo.DrugSet (ItemCode, SaleUnit, IsAddCount, ExpireHour) VALUES ('M001', N'支', 0, 0)");
            Db.Usage("BID", "08:00", "16:00");
            // Both usages have all 288 five-minute slots cleared, so they carry no daily dose
            // time.
            Db.Exec("INSERT INTO dbo.MedUsageTime (UsageNo, DivNo, TimePoint, RepeatType, RepeatValue) VALUES ('8001', '0', @p0, 'D', '1'), ('9999', '0', @p0, 'D', '1')", new string('0', 288));
            // The ward's drug schedule: expansion at 10:00 on every make day from yesterday on.
            Db.Schedule("E01", 1, "10:00", "09:00");
            // Make days run from yesterday to today + 3, so for an order placed yesterday
            // afternoon the next 10:00 is today's.
            for (int d = -1; d <= 3; d++)
            {
                Db.Exec("INSERT INTO dbo.UddMakeSchedule (Zone, MakeDate, IsMake) VALUES ('Z1', @p0, 1)", Today.AddDays(d));
            }
        }

        /// <summary>A long-term drug order of V004: drug M001, dose 1, total 1, charged 2.5 a dose.</summary>
        private static void EmgOrder(string orderNo, string usageNo, DateTime start)
        {
            // Positional arguments are long-term, item M001, dose 1, not chemo, price 2.5 (which
            // makes it charged), queued, and visit V004.
            Db.Order(orderNo, 2, usageNo, start, 1, "M001", 1m, 0, 2.5m, true, "V004");
        }

        private static long Count(string sql, params object[] values)
        {
            // Convert.ToInt64 turns whatever numeric type the scalar comes back as into a long for
            // the asserts.
            return Convert.ToInt64(Db.Scalar(sql, values));
        }

        [Fact]
        public void ProfileByOrder_WritesDosesUpToTheScheduleCutOff_ThenASecondRunWritesNoDoseTwice()
        {
            // A special item with VisibleType 3, whose name is copied once into MedOrderAddons for
            // V004.
            Db.Exec("INSERT INTO dbo.MedCodeSpecialSet (ItemCode, ItemName, VisibleType, VisibleName) VALUES ('M001', N'急救药', 3, N'急救')");
            EmgOrder("E1", "BID", Today.AddDays(-1).AddHours(12));

            // The second argument is null in every call here.
            DataResult r = helper.ExpandEmgDrugProfileByOrder("E1", null);

            // Ordered yesterday 12:00; the ward's next expansion (today 10:00) is the cut-off: yesterday 16:00 and today 08:00.
            Assert.True(r.Success, r.ErrorMsg);
            DateTime[] doses = { Today.AddDays(-1).AddHours(16), Today.AddHours(8) };
            Assert.Equal(doses, Db.DoseTimes("E1"));
            Assert.Equal(2L, Count("SELECT COUNT(*) FROM dbo.MedExpanItem WHERE OrderNo = 'E1' AND TotDrugQty = 1 AND TotDrugUnit = N'支'"));
            Assert.Equal(2L, Count("SELECT COUNT(*) FROM dbo.MedExpandItemCharge WHERE ItemNo = 'E1-1' AND BillingPrice = 2.5"));
            // ExpandTime records the cut-off, today 10:00.
            Assert.Equal(Today.AddHours(10), Db.Scalar("SELECT ExpandTime FROM dbo.MedOrder WHERE OrderNo = 'E1'"));
            Assert.Equal(0L, Count("SELECT COUNT(*) FROM dbo.ExpandMedOrderQueue"));
            Assert.Equal(2L, Count("SELECT COUNT(*) FROM dbo.SITask WHERE VisitNo = 'V004' AND OtherNo2 = 'E1-1'"));
            Assert.Equal("急救药", Db.Scalar("SELECT ItemName FROM dbo.MedOrderAddons WHERE VisitNo = 'V004' AND VisibleType = 3"));
            DataRow log = Db.Query("SELECT LogMtID, DepartNo, DepartName, DepartCode, ExpandType, ExpandStatus FROM dbo.Log_MedExpandMt").Rows[0];
            Assert.Equal(new object[] { "D02", "急诊科", "E01", 1, 1 }, log.ItemArray.Skip(1).ToArray());
            // Each written dose has one detail row with ErrorType 0 under the single master row.
            Assert.Equal(2L, Count("SELECT COUNT(*) FROM dbo.Log_MedExpandDt WHERE LogMtID = @p0 AND ErrorType = 0", log["LogMtID"]));

            // Again up to the same cut-off: nothing new, one special-item row still.
            Assert.True(helper.ExpandEmgDrugProfileByOrder("E1", null).Success);
            Assert.Equal(doses, Db.DoseTimes("E1"));
            Assert.Equal(2L, Count("SELECT COUNT(*) FROM dbo.MedExpandItemCharge"));
            // The rerun leaves the charges at two and the special-item row at one.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM dbo.MedOrderAddons"));
        }

        [Fact]
        public void CxByOrder_OneDoseAtTheCallWithTheQuantity_NoneWhileOneIsPending()
        {
            EmgOrder("C1", "9999", Today.AddDays(-1).AddHours(12));
            DateTime before = DateTime.Now.AddSeconds(-1);

            // The first call writes one dose timed at the call, with 2 as both ExecQty and
            // TotDrugQty.
            Assert.True(helper.ExpandEmgDrugCxByOrder("C1", 2m).Success);
            // The second call finds that dose still pending and writes none.
            Assert.True(helper.ExpandEmgDrugCxByOrder("C1", 2m).Success);

            DateTime dose = Assert.Single(Db.DoseTimes("C1"));
            Assert.InRange(dose, before, DateTime.Now);
            DataRow item = Db.Query("SELECT ExecQty, TotDrugQty FROM dbo.MedExpanItem WHERE OrderNo = 'C1'").Rows[0];
            Assert.Equal(new object[] { 2m, 2m }, item.ItemArray);
            // Charged once, at the price set by EmgOrder.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM dbo.MedExpandItemCharge WHERE ItemNo = 'C1-1'"));
            // The Cx call leaves the queue as it is.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM dbo.ExpandMedOrderQueue WHERE OrderNo = 'C1'"));
        }

        [Fact]
        public void PrnByOrder_ExpandsPrn8001_ButCx9999OnlyWithAQuantity()
        {
            EmgOrder("P1", "8001", Today.AddDays(-1).AddHours(12));
            EmgOrder("C1", "9999", Today.AddDays(-1).AddHours(12));

            // PRN usage 8001 gets one dose with the order's total quantity of 1.
            Assert.True(helper.ExpandEmgDrugPrnByOrder("P1").Success);
            Assert.True(helper.ExpandEmgDrugPrnByOrder("C1").Success);
            // A Cx call with a null quantity writes nothing, and so does the PRN call on the Cx
            // order.
            Assert.True(helper.ExpandEmgDrugCxByOrder("C1", null).Success);

            Assert.Single(Db.DoseTimes("P1"));
            Assert.Equal(1m, Db.Scalar("SELECT TotDrugQty FROM dbo.MedExpanItem WHERE OrderNo = 'P1'"));
            Assert.Empty(Db.DoseTimes("C1"));
        }

        [Fact]
        public void WardBatch_ExpandsTheWardsEmergencyOrdersToTomorrowsExpansion_ThenNothingTwice()
        {
            // The batch reads the emergency inventory settings (GetIpInv); without them it stops.
            Db.Pharmacy("08:00", 1);
            // Ordered yesterday 12:00; the batch's expand time is tomorrow 10:00, one make day
            // past the by-order cut-off.
            EmgOrder("W1", "BID", Today.AddDays(-1).AddHours(12));

            DateTime expandTime;
            DataTable orders = helper.GetEmgBatchOrderByWard("Z1", "E01", out expandTime);

            Assert.Equal(Today.AddDays(1).AddHours(10), expandTime);
            Assert.Equal("W1", Assert.Single(orders.Rows.Cast<DataRow>())["OrderNo"]);
            Assert.True(helper.ExpandEmgProfileByWard("Z1", "E01", orders, expandTime));
            // BID from yesterday 16:00 to tomorrow 08:00; tomorrow 16:00 lies past the 10:00
            // cut-off.
            DateTime[] doses = { Today.AddDays(-1).AddHours(16), Today.AddHours(8), Today.AddHours(16), Today.AddDays(1).AddHours(8) };
            Assert.Equal(doses, Db.DoseTimes("W1"));
            Assert.Equal(4L, Count("SELECT COUNT(*) FROM dbo.MedExpandItemCharge WHERE ItemNo = 'W1-1'"));
            Assert.Equal(expandTime, Db.Scalar("SELECT ExpandTime FROM dbo.MedOrder WHERE OrderNo = 'W1'"));
            // The bed's UDDTime takes the expand time as well.
            Assert.Equal(expandTime, Db.Scalar("SELECT UDDTime FROM dbo.Bed WHERE VisitNo = 'V004'"));
            DataRow log = Db.Query("SELECT ExpandType, ExpandStatus, DepartNo, ExpandEndTime FROM dbo.Log_MedExpandMt").Rows[0];
            // ExpandType 2 marks the ward run, logged under the patient's department D02.
            Assert.Equal(new object[] { 2, 1, "D02", expandTime }, log.ItemArray);

            // The batch now returns no orders, and feeding the old table back in still writes no
            // duplicate dose.
            Assert.Empty(helper.GetEmgBatchOrderByWard("Z1", "E01", out expandTime).Rows);
            Assert.True(helper.ExpandEmgProfileByWard("Z1", "E01", orders, expandTime));
            Assert.Equal(doses, Db.DoseTimes("W1"));
        }

        [Fact]
        public void CutOff_UnscheduledWardTakesTheSiteDefault_CappedAtTreatTime_NoLaterExpansionFailsTheOrder()
        {
            EmgOrder("E1", "BID", Today.AddDays(-1).AddHours(12));
            EmgOrder("E2", "BID", Today.AddDays(-1).AddHours(12));
            // E2's TreatTime of today 09:00 caps its cut-off later on.
            Db.Exec("UPDATE dbo.MedItem SET TreatTime = @p0 WHERE OrderNo = 'E2'", Today.AddHours(9));
            // This leaves yesterday as the last make day.
            Db.Exec("DELETE FROM dbo.UddMakeSchedule WHERE MakeDate > @p0", Today.AddDays(-1));
            // Yesterday 11:00 lies after yesterday's 10:00 point, the last one scheduled.
            Db.Exec("UPDATE dbo.MedOrder SET OrderTime = @p0, TranTime = @p0 WHERE OrderNo = 'E1'", Today.AddDays(-1).AddHours(11));

            // The last make day is yesterday; its 10:00 is before the order: no cut-off.
            Assert.False(helper.ExpandEmgDrugProfileByOrder("E1", null).Success);
            // The failure is logged with this remark, and no dose is written.
            Assert.Equal("首次展开获取截止时间错误", Db.Scalar("SELECT ReMark FROM dbo.Log_MedExpandMt"));
            Assert.Empty(Db.DoseTimes("E1"));

            // Without a schedule the site's default time of day is taken on today's date.
            Db.Exec("DELETE FROM dbo.WardExpandSchedule");
            // The default 22:00 on today's date is taken even though no make day after yesterday
            // remains.
            Db.SiteParam("公用_未设置展开时间的病区默认展开时间", "22:00");
            Assert.True(helper.ExpandEmgDrugProfileByOrder("E1", null).Success);
            Assert.True(helper.ExpandEmgDrugProfileByOrder("E2", null).Success);
            // E1 gets yesterday 16:00, today 08:00 and today 16:00, all before 22:00.
            Assert.Equal(new[] { Today.AddDays(-1).AddHours(16), Today.AddHours(8), Today.AddHours(16) }, Db.DoseTimes("E1"));
            Assert.Equal(new[] { Today.AddDays(-1).AddHours(16), Today.AddHours(8) }, Db.DoseTimes("E2"));
            // E2's cut-off is its TreatTime of today 09:00, so today's 16:00 dose is left out.
            Assert.Equal(Today.AddHours(9), Db.Scalar("SELECT ExpandTime FROM dbo.MedOrder WHERE OrderNo = 'E2'"));
        }

        [Fact]
        public void FirstDayNum_ZeroSkipsTheFirstDay_FewerSkipsItsFirstSlots_MoreAddsDosesFromTheStart()
        {
            Db.Usage("TID", "08:00", "12:00", "16:00");
            EmgOrder("F0", "BID", Today.AddDays(-1).AddHours(7));
            EmgOrder("F1", "TID", Today.AddDays(-1).AddHours(7));
            EmgOrder("F2", "BID", Today.AddDays(-1).AddHours(17));
            // FirstDayNum becomes the order number's second character: 0, 1 and 2.
            Db.Exec("UPDATE dbo.MedItem SET FirstDayNum = CAST(SUBSTRING(OrderNo, 2, 1) AS int)");
            // Ordered yesterday 12:00 (cut-off today 10:00), to start at 07:00 or 17:00.
            Db.Exec("UPDATE dbo.MedOrder SET OrderTime = @p0, TranTime = @p0", Today.AddDays(-1).AddHours(12));

            foreach (string o in new[] { "F0", "F1", "F2" })
            {
                Assert.True(helper.ExpandEmgDrugProfileByOrder(o, null).Success);
            }

            DateTime y = Today.AddDays(-1);
            // F0 (BID from yesterday 07:00) skips its start day, which leaves only today 08:00
            // before the 10:00 cut-off.
            Assert.Equal(new[] { Today.AddHours(8) }, Db.DoseTimes("F0"));
            // F1 (TID) keeps one of yesterday's three slots, the last one at 16:00.
            Assert.Equal(new[] { y.AddHours(16), Today.AddHours(8) }, Db.DoseTimes("F1"));
            // F2 starts at 17:00 with no slot left that day, so both first-day doses are placed
            // from the start, one minute apart.
            Assert.Equal(new[] { y.AddHours(17), y.AddHours(17).AddMinutes(1), Today.AddHours(8) }, Db.DoseTimes("F2"));
        }

        [Fact]
        public void OrderMissingFromTheEmergencyView_IsTakenOffTheQueueAndLoggedWithStatus2()
        {
            // Inpatient V001 (visit type 05): not in V_Emg_ExpandDrug.
            Db.Order("I1", 2, "BID", Today.AddDays(-1).AddHours(12), itemCode: "M001");

            // V001's order is not found by the emergency expansion, yet the call reports success.
            Assert.True(helper.ExpandEmgDrugProfileByOrder("I1", null).Success);

            Assert.Empty(Db.DoseTimes("I1"));
            // Unlike the treatment case, the order is taken off the queue.
            Assert.Equal(0L, Count("SELECT COUNT(*) FROM dbo.ExpandMedOrderQueue"));
            DataRow log = Db.Query("SELECT ReMark, ExpandStatus FROM dbo.Log_MedExpandMt").Rows[0];
            Assert.Equal(new object[] { "查找数据失败", 2 }, log.ItemArray);
        }
    }
}
