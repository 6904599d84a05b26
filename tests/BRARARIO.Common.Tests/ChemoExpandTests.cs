/*
 * Tests the inpatient chemotherapy dose expansion of ExpandHelper against a database. Db.Reset
 * clears that database in the constructor, and xUnit builds a new instance of the class for every
 * test method, so each test starts from the same seed: usage BID with slots at 08:00 and 20:00,
 * plus drug set rows for I001 and I002. The static helpers add ward make days, the chemo group and
 * dose queries. Each test then calls one or more expansion methods and checks the rows they wrote
 * with Db queries. Two tests run the same expansion a second time and check that the row counts do
 * not grow.
 */
using System;
using System.Data;
using System.Linq;
using Xunit;

namespace BRARARIO.Common.Tests
{
    /// <summary>
    /// Inpatient chemotherapy drug orders (ExpandInChemoDB), by order and by ward.
    /// A chemo group is main order C1 (item C1-1, 10.00 a dose) with order C2 in its group, both IsChemo = 1.
    /// </summary>
    public class ChemoExpandTests
    {
        /// <summary>
        /// Every expected time is built as today's midnight plus an offset; for example,
        /// D.AddDays(-1).AddHours(20) is yesterday's 20:00 dose.
        /// </summary>
        private static readonly DateTime D = DateTime.Today;
        private readonly ExpandHelper helper = new ExpandHelper();

        public ChemoExpandTests()
        {
            Db.Reset();
            Db.Usage("BID", "08:00", "20:00");
            Db.Exec("INSERT INTO dbo.DrugSet (ItemCode, SaleUnit, IsAddCount) VALUES ('I001', N'支', 0), ('I002', N'瓶', 0)");
        }

        /// <summary>Zone Z1 makes drugs on the given days (offsets from today); ward W01's drug schedule runs at 10:00.</summary>
        private static void WardSchedule(params int[] days)
        {
            foreach (int d in days)
            {
                // Each offset adds one make day for zone Z1, such as 0 for today and 1 for
                // tomorrow; the ward cut-offs in the tests fall on these days at 10:00.
                Db.Exec("INSERT INTO dbo.UddMakeSchedule (Zone, MakeDate, IsMake) VALUES ('Z1', @p0, 1)", D.AddDays(d));
            }
            Db.Schedule("W01", 1, "10:00", "09:00");
        }

        /// <summary>The chemo group C1 + C2 starting at the given time.</summary>
        private static void ChemoGroup(DateTime start, string usageNo = "BID")
        {
            Db.Order("C1", 2, usageNo, start, isChemo: 1, price: 10m);
            // C2 takes item I002 with dose 2; the PairItemNo update that follows puts it in the
            // group of C1's item C1-1.
            Db.Order("C2", 2, usageNo, start, itemCode: "I002", dose: 2m, isChemo: 1);
            Db.Exec("UPDATE dbo.MedItem SET PairItemNo = 'C1-1' WHERE OrderNo = 'C2'");
        }

        private static DataTable Doses(string orderNo)
        {
            return Db.Query(@"SELECT o.PreExecTime, i.TotDrugQty, i.ItemCode FROM dbo.MedExpanOrder o JOIN dbo.MedExpanItem i ON i.RecordId = o.RecordId
                              WHERE o.OrderNo = @p0 ORDER BY o.PreExecTime", orderNo);
        }

        private static int Count(string table)
        {
            return Convert.ToInt32(Db.Scalar("SELECT COUNT(*) FROM dbo." + table));
        }

        [Fact]
        public void ProfileByOrder_ExpandsTheGroupUpToTheWardCutOff_ASecondRunWritesNothing()
        {
            WardSchedule(0, 1);
            ChemoGroup(D.AddDays(-1).AddHours(7));
            Db.Exec("INSERT INTO dbo.MedCodeSpecialSet (ItemCode, ItemName, VisibleType, VisibleName) VALUES ('I001', N'化疗药', 2, N'化疗')");

            DataResult result = helper.ExpandInChemoProfileByOrder("C1", null);

            // Cut-off: the ward's first schedule point after the start, today 10:00, so today's 20:00 dose waits.
            Assert.True(result.Success, result.ErrorMsg);
            // Worked trace: C1 starts yesterday at 07:00 and BID slots are 08:00 and 20:00, so the
            // doses up to today's 10:00 are yesterday 08:00, yesterday 20:00 and today 08:00.
            DateTime[] expected = { D.AddDays(-1).AddHours(8), D.AddDays(-1).AddHours(20), D.AddHours(8) };
            Assert.Equal(expected, Db.DoseTimes("C1"));
            Assert.Equal(expected, Db.DoseTimes("C2"));
            Assert.Equal(new object[] { 1m, 1m, 1m }, Doses("C2").Rows.Cast<DataRow>().Select(r => r["TotDrugQty"]).ToArray());
            DataTable charges = Db.Query("SELECT ItemNo, FeeItemCode, number, StandardPrice FROM dbo.MedExpandItemCharge");
            // Charges are written for the main item only: three doses of C1-1 at 10.00 each, and
            // no rows for C2.
            Assert.Equal(3, charges.Rows.Count);
            Assert.All(charges.Rows.Cast<DataRow>(), r => { Assert.Equal("C1-1", r["ItemNo"]); Assert.Equal(10m, r["StandardPrice"]); });
            // Both orders of the group get the cut-off, today 10:00, as their ExpandTime.
            Assert.Equal(2, Convert.ToInt32(Db.Scalar("SELECT COUNT(*) FROM dbo.MedOrder WHERE ExpandTime = @p0", D.AddHours(10))));
            Assert.Equal(0, Count("ExpandMedOrderQueue"));
            // Nursing tasks for the group's main item only; the special item code gives its addon row.
            Assert.Equal(new object[] { "C1-1" }, Db.Query("SELECT DISTINCT OtherNo2 FROM dbo.SITask").Rows.Cast<DataRow>().Select(r => r[0]).ToArray());
            // Three tasks, one for each dose time of C1-1.
            Assert.Equal(3, Count("SITask"));
            Assert.Equal("I001", Db.Scalar("SELECT ItemCode FROM dbo.MedOrderAddons WHERE VisitNo = 'V001' AND VisibleType = 2"));
            DataRow log = Db.Query("SELECT ExpandType, ExpandStatus, DepartName, ExpandEndTime FROM dbo.Log_MedExpandMt").Rows.Cast<DataRow>().Single();
            Assert.Equal(new object[] { 1, 1, "内科", D.AddHours(10) }, log.ItemArray);
            // Six detail rows, as many as the three dose times of C1 and of C2 together.
            Assert.Equal(6, Count("Log_MedExpandDt"));

            // Second run with the same cut-off: the counts stay at six dose rows and three
            // charges, so nothing is written twice.
            Assert.True(helper.ExpandInChemoProfileByOrder("C1", null).Success);
            Assert.Equal(6, Count("MedExpanOrder"));
            Assert.Equal(3, Count("MedExpandItemCharge"));
        }

        [Fact]
        public void ProfileByOrder_AnOrderMissingFromTheViewIsLoggedWithStatus2AndLeavesTheQueue()
        {
            // T1 is created without isChemo and no ward schedule exists; the call still succeeds
            // but writes no dose, logs ExpandStatus 2 and leaves the queue empty.
            Db.Order("T1", 1, "BID", D.AddHours(7));

            Assert.True(helper.ExpandInChemoProfileByOrder("T1", null).Success);

            Assert.Equal(0, Count("MedExpanOrder"));
            Assert.Equal(0, Count("ExpandMedOrderQueue"));
            Assert.Equal(2, Db.Scalar("SELECT ExpandStatus FROM dbo.Log_MedExpandMt"));
        }

        [Fact]
        public void CxAndPrn_CxNeedsAQuantity_PrnExpandsOnceUntilGiven()
        {
            Db.Order("X1", 2, PubExpanHelper.U_持续使用, D.AddHours(-2), isChemo: 1, price: 10m);
            Db.Order("P1", 2, PubExpanHelper.U_需要时使用, D.AddHours(-2), isChemo: 1);
            // One second is taken off so that the InRange check below still holds when the dose
            // time is written within the same second.
            DateTime before = DateTime.Now.AddSeconds(-1);

            // The Prn path writes nothing for X1, which carries the usage constant of the Cx path;
            // only the Cx call with quantity 2 writes one dose at the current time.
            Assert.True(helper.ExpandInChemoPrnByOrder("X1").Success);
            Assert.Empty(Db.DoseTimes("X1"));
            Assert.True(helper.ExpandInChemoCxByOrder("X1", 2m).Success);
            DataRow cx = Doses("X1").Rows.Cast<DataRow>().Single();
            Assert.Equal(2m, cx["TotDrugQty"]);
            Assert.InRange((DateTime)cx["PreExecTime"], before, DateTime.Now.AddSeconds(1));
            Assert.Equal(1, Count("MedExpandItemCharge"));

            Assert.True(helper.ExpandInChemoPrnByOrder("P1").Success);
            // A second Prn call, while the first dose has no executing user, adds nothing; once
            // ExecuteUserId1 is set, the next call adds a second dose.
            Assert.True(helper.ExpandInChemoPrnByOrder("P1").Success);
            Assert.Single(Db.DoseTimes("P1"));
            Db.Exec("UPDATE dbo.MedExpanItem SET ExecuteUserId1 = 'N1' WHERE OrderNo = 'P1'");
            Assert.True(helper.ExpandInChemoPrnByOrder("P1").Success);
            Assert.Equal(2, Db.DoseTimes("P1").Length);
        }

        [Fact]
        public void WardBatch_PicksTheChemoGroupAndExpandsItUpToTomorrowsSchedulePoint()
        {
            WardSchedule(0, 1, 2);
            Db.Pharmacy("08:00", 1);
            ChemoGroup(D.AddHours(7));
            // N1 is created without isChemo, so the ward batch leaves it out and it gets no doses.
            Db.Order("N1", 2, "BID", D.AddHours(7));

            DateTime cutOff;
            DataTable orders = helper.GetInChemoBatchOrderByWard("Z1", "W01", out cutOff);
            // Worked trace: with make days today, tomorrow and the day after, the cut-off is
            // tomorrow 10:00, so the doses are today 08:00, today 20:00 and tomorrow 08:00.
            Assert.Equal(D.AddDays(1).AddHours(10), cutOff);
            Assert.Equal(new object[] { "C1" }, orders.Rows.Cast<DataRow>().Select(r => r["OrderNo"]).ToArray());

            Assert.True(helper.ExpandInChemoProfileByWard("Z1", "W01", orders, cutOff));

            DateTime[] expected = { D.AddHours(8), D.AddHours(20), D.AddDays(1).AddHours(8) };
            Assert.Equal(expected, Db.DoseTimes("C1"));
            Assert.Equal(expected, Db.DoseTimes("C2"));
            Assert.Empty(Db.DoseTimes("N1"));
            Assert.Equal(3, Count("MedExpandItemCharge"));
            Assert.Equal(cutOff, Db.Scalar("SELECT ExpandTime FROM dbo.MedOrder WHERE OrderNo = 'C2'"));
            Assert.Equal(cutOff, Db.Scalar("SELECT UDDTime FROM dbo.Bed WHERE VisitNo = 'V001'"));
            // ExpandType is 2 for a ward batch, against 1 for the by-order run in the first test.
            Assert.Equal(2, Db.Scalar("SELECT ExpandType FROM dbo.Log_MedExpandMt"));
            Assert.Equal(6, Count("Log_MedExpandDt"));

            // Running the same batch again keeps six dose rows, three for each order.
            Assert.True(helper.ExpandInChemoProfileByWard("Z1", "W01", orders, cutOff));
            Assert.Equal(6, Count("MedExpanOrder"));
        }

        [Fact]
        public void FirstDayNum_AddsDosesFromTheStartOrSkipsTheFirstDay_FewerSkipsOnlyTheFirstDaysSlots()
        {
            WardSchedule(0);
            DateTime start = D.AddDays(-1).AddHours(15);
            Db.Order("F2", 2, "BID", start, isChemo: 1);
            Db.Order("F0", 2, "BID", start, isChemo: 1);
            Db.Order("F1", 2, "BID", D.AddDays(-1).AddHours(7), isChemo: 1);
            // FirstDayNum is taken from the second character of the order number: F2 gives 2, F0
            // gives 0 and F1 gives 1.
            Db.Exec("UPDATE dbo.MedItem SET FirstDayNum = CAST(SUBSTRING(OrderNo, 2, 1) AS int)");

            foreach (string o in new[] { "F2", "F0", "F1" })
            {
                Assert.True(helper.ExpandInChemoProfileByOrder(o, null).Success);
            }

            // Two first-day doses: one at the start itself, then the day's 20:00.
            Assert.Equal(new[] { start, D.AddDays(-1).AddHours(20), D.AddHours(8) }, Db.DoseTimes("F2"));
            // With FirstDayNum 0, nothing is added on the start day, which is yesterday, so the
            // only dose is today's 08:00 before the 10:00 cut-off.
            Assert.Equal(new[] { D.AddHours(8) }, Db.DoseTimes("F0"));
            // One first-day dose where two are due: the first day's 08:00 is skipped, the next day's is not.
            Assert.Equal(new[] { D.AddDays(-1).AddHours(20), D.AddHours(8) }, Db.DoseTimes("F1"));
        }

        [Fact]
        public void CourseRepeat_EveryOtherDayAndWeekdays()
        {
            WardSchedule(0);
            Db.Usage("QOD", "08:00");
            Db.Usage("QW", "08:00");
            DateTime yesterday = D.AddDays(-1);
            // Monday to Saturday map to 1 to 6 and Sunday to 7; for example, a Sunday yesterday
            // writes RepeatValue '7' for QW.
            int weekday = yesterday.DayOfWeek == DayOfWeek.Sunday ? 7 : (int)yesterday.DayOfWeek;
            Db.Exec("UPDATE dbo.MedUsageTime SET RepeatValue = '2' WHERE UsageNo = 'QOD'");
            Db.Exec("UPDATE dbo.MedUsageTime SET RepeatType = 'W', RepeatValue = @p0 WHERE UsageNo = 'QW'", weekday.ToString());
            // R2 repeats every 2 days from three days ago: 08:00 on D-3 and on D-1 fall before the
            // cut-off, and the next dose would be tomorrow, past today's 10:00.
            Db.Order("R2", 2, "QOD", D.AddDays(-3).AddHours(7), isChemo: 1);
            // RW is due only on yesterday's weekday, so within the window from D-3 to today 10:00
            // there is one dose, yesterday at 08:00.
            Db.Order("RW", 2, "QW", D.AddDays(-3).AddHours(7), isChemo: 1);

            Assert.True(helper.ExpandInChemoProfileByOrder("R2", null).Success);
            Assert.True(helper.ExpandInChemoProfileByOrder("RW", null).Success);

            Assert.Equal(new[] { D.AddDays(-3).AddHours(8), D.AddDays(-1).AddHours(8) }, Db.DoseTimes("R2"));
            Assert.Equal(new[] { yesterday.AddHours(8) }, Db.DoseTimes("RW"));
        }
    }
}
