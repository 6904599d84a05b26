/*
 * Drives ExpandHelper over ordinary inpatient drug orders and checks the doses, charges, tasks,
 * statuses and logs it writes. Before each test the constructor resets the database, marks zone Z1
 * as making from yesterday through the day after tomorrow, sets up ward W01's drug schedule and
 * usage BID, and adds three drugs. I001 is one unit per dose. I002 is a box of three tablets,
 * counted cumulatively. I003 is the same as I002 but expires 12 hours after dispensing. Each test
 * adds orders with Db.Order, runs a single-order, PRN, extra-dose or ward expansion, and reads the
 * results back through Rows, ExpandTime and Db.DoseTimes.
 */
using System;
using System.Data;
using System.Linq;
using Xunit;

namespace BRARARIO.Common.Tests
{
    /// <summary>
    /// Ordinary inpatient drug orders (ExpandInpDB), by order and by ward.
    /// Ward W01 takes its drugs at 14:00 every made day; usage BID doses at 08:00 and 16:00.
    /// </summary>
    public class InDrugExpandTests
    {
        private static readonly DateTime Today = DateTime.Today;
        /// <summary>
        /// A new helper for each fact, since xUnit creates a new instance of the class per test.
        /// </summary>
        private readonly ExpandHelper helper = new ExpandHelper();

        public InDrugExpandTests()
        {
            Db.Reset();
            // Four made days; the ward cut-offs used below fall within them.
            Db.Exec("INSERT INTO dbo.UddMakeSchedule (Zone, MakeDate, IsMake) VALUES ('Z1', @p0, 1), ('Z1', @p1, 1), ('Z1', @p2, 1), ('Z1', @p3, 1)",
                    Today.AddDays(-1), Today, Today.AddDays(1), Today.AddDays(2));
            Db.Schedule("W01", (int)IOrderType.药品, "14:00", "13:00");
            Db.Usage("BID", "08:00", "16:00");
            // Divisor 3 with IsAddCount 1 makes I002 and I003 three tablets per box, dispensed
            // cumulatively; I003's ExpireHour 12 limits how long a box lasts.
            Db.Exec(@"INSERT INTO dbo.DrugSet (ItemCode, SaleUnit, DoseUnit, Divisor, IsAddCount, ExpireHour) VALUES ('I001', N'支', N'支', 1, 0, 0),
                    ('I002', N'盒', N'片', 3, 1, 0), ('I003', N'盒', N'片', 3, 1, 12)");
        }

        /// <summary>
        /// Each dose joined to its item and sorted by planned time, so array index follows time.
        /// </summary>
        private static DataRow[] Rows(string orderNo) => Db.Query(@"SELECT o.RecordId, o.PreExecTime, i.TotDrugQty, i.InvNo FROM dbo.MedExpanOrder o
            JOIN dbo.MedExpanItem i ON i.RecordId = o.RecordId WHERE o.OrderNo = @p0 ORDER BY o.PreExecTime", orderNo).Rows.Cast<DataRow>().ToArray();

        /// <summary>
        /// The order's ExpandTime, which each expansion moves forward to the cut-off it reached.
        /// </summary>
        private static object ExpandTime(string orderNo) => Db.Scalar("SELECT ExpandTime FROM dbo.MedOrder WHERE OrderNo = @p0", orderNo);

        /// <summary>Expands with an explicit cut-off (nowExpandTime), as the nurse's station does.</summary>
        private DataResult ExpandUntil(string orderNo, DateTime cutOff) =>
            helper.ExpandInProfileByOrder(orderNo, true, cutOff, 0m, "8188", null, null, null, null, null);

        [Fact]
        public void ExpandInProfileByOrder_DosesUpToTheWardCutOffWithChargeTaskAddonAndLog()
        {
            // Starts at 07:00 today, priced at 2.5.
            Db.Order("D1", 2, "BID", Today.AddHours(7), price: 2.5m);
            // A special-drug setting of visible type 3 for I001, which the expansion turns into an
            // addon row for the visit.
            Db.Exec("INSERT INTO dbo.MedCodeSpecialSet (ItemCode, ItemName, VisibleType, VisibleName) VALUES ('I001', N'特殊药', 3, N'特')");

            Assert.True(helper.ExpandInProfileByOrder("D1").Success);

            // Cut-off 14:00 from a 07:00 start: only the 08:00 BID dose qualifies, at one unit.
            DataRow dose = Assert.Single(Rows("D1"));
            Assert.Equal(Today.AddHours(8), dose["PreExecTime"]);
            Assert.Equal(1m, dose["TotDrugQty"]);
            // BigType 1 is none of the types 11, 12 and 13 that set DrugExpandType.
            Assert.Equal(DBNull.Value, Db.Scalar("SELECT DrugExpandType FROM dbo.MedExpanItem WHERE ItemNo = 'D1-1'"));
            // One charge row, tied to the dose by RecordId and carrying the order price.
            DataRow fee = Assert.Single(Db.Query("SELECT RecordId, BillingPrice FROM dbo.MedExpandItemCharge").Rows.Cast<DataRow>());
            Assert.Equal(dose["RecordId"].ToString(), fee["RecordId"].ToString());
            Assert.Equal(2.5m, fee["BillingPrice"]);
            Assert.Equal(Today.AddHours(14), ExpandTime("D1"));
            Assert.Equal("12", Db.Scalar("SELECT OrderStatus FROM dbo.MedItem WHERE OrderNo = 'D1'"));
            // The order is removed from the expansion queue once it has been handled.
            Assert.Empty(Db.Query("SELECT * FROM dbo.ExpandMedOrderQueue").Rows);
            DataRow task = Assert.Single(Db.Query("SELECT OtherNo1, OtherNo3, TaskType FROM dbo.SITask").Rows.Cast<DataRow>());
            Assert.Equal(dose["RecordId"].ToString(), task["OtherNo1"]);
            // The task carries the planned time as a text string in OtherNo3.
            Assert.Equal(Today.ToString("yyyy-MM-dd") + " 08:00:00", task["OtherNo3"]);
            Assert.Equal("I001", Db.Scalar("SELECT ItemCode FROM dbo.MedOrderAddons WHERE VisitNo = 'V001' AND VisibleType = 3"));
            DataRow log = Assert.Single(Db.Query("SELECT LogMtID, ExpandStatus, DepartNo, DepartName, DepartCode, ExpandEndTime FROM dbo.Log_MedExpandMt").Rows.Cast<DataRow>());
            // Skips LogMtID; expects status 1, the department, ward W01, and an end time equal to
            // the 14:00 cut-off.
            Assert.Equal(new object[] { 1, "D01", "内科", "W01", Today.AddHours(14) }, log.ItemArray.Skip(1).ToArray());
            Assert.Equal(Today.AddHours(8), Db.Scalar("SELECT PreExecTime FROM dbo.Log_MedExpandDt WHERE LogMtID = @p0", log["LogMtID"]));
        }

        [Fact]
        public void ExpandInProfileByOrder_OrderMissingFromTheDrugViewIsDequeuedAndLoggedWithStatus2()
        {
            // Unlike the other orders this one passes 1 as the second argument, and the test
            // expects no dose for it, a cleared queue, and a status-2 log.
            Db.Order("T1", 1, "BID", Today.AddHours(7));

            Assert.True(helper.ExpandInProfileByOrder("T1").Success);

            Assert.Empty(Rows("T1"));
            Assert.Empty(Db.Query("SELECT * FROM dbo.ExpandMedOrderQueue").Rows);
            DataRow log = Assert.Single(Db.Query("SELECT ExpandStatus, ReMark FROM dbo.Log_MedExpandMt").Rows.Cast<DataRow>());
            Assert.Equal(2, log["ExpandStatus"]);
            Assert.Contains("查找数据失败", (string)log["ReMark"]);
        }

        [Fact]
        public void ExpandInPrnByOrder_PrnDoseNowAndNoNewOneUntilItIsGiven()
        {
            // Usage 8001 is expanded through the PRN path.
            Db.Order("P1", 2, "8001", Today.AddHours(7));
            // One second of slack, so a PRN dose stamped at the moment of the call still falls
            // within the range.
            DateTime before = DateTime.Now.AddSeconds(-1);

            Assert.True(helper.ExpandInPrnByOrder("P1").Success);
            // A second call while the first PRN dose has not been given adds nothing.
            Assert.True(helper.ExpandInPrnByOrder("P1").Success);
            DateTime prn = Assert.Single(Db.DoseTimes("P1"));
            Assert.InRange(prn, before, DateTime.Now);

            // Once an executing user is recorded, the dose counts as given, so the next call
            // writes a new one.
            Db.Exec("UPDATE dbo.MedExpanItem SET ExecuteUserId1 = 'N1' WHERE OrderNo = 'P1'");
            helper.ExpandInPrnByOrder("P1");
            Assert.Equal(2, Db.DoseTimes("P1").Length);
        }

        [Fact]
        public void ExpandInCxByOrder_OneDoseAtTheGivenTimeWithTheQuantity_NoneWithoutOne()
        {
            Db.Order("C1", 2, "9999", Today.AddHours(7));
            DateTime at = Today.AddHours(9).AddMinutes(30);

            // No quantity: no dose is written.
            helper.ExpandInCxByOrder("C1", null, "8188", at);
            Assert.Empty(Db.DoseTimes("C1"));

            // With a quantity, a single dose is written at exactly the given time.
            Assert.True(helper.ExpandInCxByOrder("C1", 3m, "8188", at).Success);
            DataRow dose = Assert.Single(Rows("C1"));
            Assert.Equal(at, dose["PreExecTime"]);
            Assert.Equal(3m, dose["TotDrugQty"]);
        }

        [Fact]
        public void ExpandInProfileByWard_ExpandsTheWardsLongTermOrdersUpToTheNextDrugTime_AFailedOrderIsLeftForTheNextRun()
        {
            Db.Pharmacy("09:00", 1);
            // A usage with no time points, for the order that must fail.
            Db.Usage("NONE");
            Db.Order("D1", 2, "BID", Today.AddHours(7));
            // A temporary order, which the ward batch does not pick up.
            Db.Order("T1", 2, "BID", Today.AddHours(7), longOrTemp: 2);
            Db.Order("P1", 2, "8001", Today.AddHours(7));
            Db.Order("N1", 2, "NONE", Today.AddHours(7));
            // Saved before the run to show that the failed order's ExpandTime stays unchanged.
            object noTimeExpandTime = ExpandTime("N1");

            DateTime cutOff;
            DataTable orders = helper.GetInBatchOrderByWard("Z1", "W01", out cutOff);
            // The ward batch reaches 14:00 tomorrow and lists D1, N1 and P1, but not temporary T1.
            Assert.Equal(Today.AddDays(1).AddHours(14), cutOff);
            Assert.Equal(new object[] { "D1", "N1", "P1" }, orders.Rows.Cast<DataRow>().Select(r => r["OrderNo"]).OrderBy(o => o).ToArray());

            // N1's usage has no time points: it fails, and only it.
            Assert.False(helper.ExpandInProfileByWard("Z1", "W01", orders, cutOff));

            // Every BID time from the 07:00 start up to 14:00 tomorrow: 08:00, 16:00, and 08:00
            // tomorrow.
            Assert.Equal(new[] { Today.AddHours(8), Today.AddHours(16), Today.AddDays(1).AddHours(8) }, Db.DoseTimes("D1"));
            // The PRN order gets its single dose at the cut-off.
            Assert.Equal(new[] { cutOff }, Db.DoseTimes("P1"));
            Assert.Equal(cutOff, ExpandTime("D1"));
            Assert.Empty(Db.DoseTimes("N1"));
            Assert.Equal(noTimeExpandTime, ExpandTime("N1"));
            // The failed order keeps status P.
            Assert.Equal("P", Db.Scalar("SELECT OrderStatus FROM dbo.MedItem WHERE OrderNo = 'N1'"));
            // The patient's bed records the cut-off in UDDTime.
            Assert.Equal(cutOff, Db.Scalar("SELECT UDDTime FROM dbo.Bed WHERE VisitNo = 'V001'"));
            // Four detail rows: D1's three doses and P1's one.
            Assert.Equal(4, Convert.ToInt32(Db.Scalar("SELECT COUNT(*) FROM dbo.Log_MedExpandDt")));
            // Two master log rows, both with ExpandType 2.
            Assert.Equal(new object[] { 2, 2 }, Db.Query("SELECT ExpandType FROM dbo.Log_MedExpandMt").Rows.Cast<DataRow>().Select(r => r[0]).ToArray());
        }

        [Fact]
        public void CutOff_WardScheduleForPlainDrugs_PivaDrugsExtendedByTheExtensionDaysWithBottleChange()
        {
            Db.Pharmacy("09:00", 2);
            Db.Order("D1", 2, "BID", Today.AddHours(7));
            Db.Order("V1", 2, "BID", Today.AddHours(7));
            // PIVAType 1 sends V1 to pharmacy P1.
            Db.Exec("UPDATE dbo.MedItem SET PIVAType = 1, InvNo = 'P1' WHERE OrderNo = 'V1'");

            helper.ExpandInProfileByOrder("D1");
            helper.ExpandInProfileByOrder("V1");

            // The plain drug stops at the ward's 14:00 cut-off.
            Assert.Equal(new[] { Today.AddHours(8) }, Db.DoseTimes("D1"));
            Assert.Equal(Today.AddHours(14), ExpandTime("D1"));
            // The PIVA order runs to the end of tomorrow, so all four BID doses are written.
            Assert.Equal(new[] { Today.AddHours(8), Today.AddHours(16), Today.AddDays(1).AddHours(8), Today.AddDays(1).AddHours(16) }, Db.DoseTimes("V1"));
            Assert.Equal(Today.AddDays(1).AddHours(23).AddMinutes(59).AddSeconds(59), ExpandTime("V1"));
            // Before the mixing pharmacy opens on the first day the dose goes to the other pharmacy.
            Assert.Equal(new object[] { "P2", "P1", "P1", "P1" }, Rows("V1").Select(r => r["InvNo"]).ToArray());
        }

        [Fact]
        public void FirstDayNum_ZeroSkipsTheFirstDay_MoreThanTheRegularDosesLeftAddsDosesFromTheStart()
        {
            foreach (int n in new[] { 0, 1, 3 })
            {
                Db.Order("F" + n, 2, "BID", Today.AddHours(10));
                Db.Exec("UPDATE dbo.MedItem SET FirstDayNum = @p0 WHERE OrderNo = @p1", n, "F" + n);
                // Each order starts at 10:00, with a cut-off of 23:00 today.
                Assert.True(ExpandUntil("F" + n, Today.AddHours(23)).Success);
            }

            // FirstDayNum 0: no doses on the first day.
            Assert.Empty(Db.DoseTimes("F0"));
            // FirstDayNum 1: only the 16:00 dose, since 08:00 came before the 10:00 start.
            Assert.Equal(new[] { Today.AddHours(16) }, Db.DoseTimes("F1"));
            // FirstDayNum 3 is two more than the one regular dose left, so extra doses are added
            // from the 10:00 start, one minute apart, before 16:00.
            Assert.Equal(new[] { Today.AddHours(10), Today.AddHours(10).AddMinutes(1), Today.AddHours(16) }, Db.DoseTimes("F3"));
        }

        [Fact]
        public void TemporaryOrder_OneDoseAtItsStartWhateverItsUsage_LongTermFollowsTheUsage()
        {
            Db.Order("T1", 2, "BID", Today.AddHours(7), longOrTemp: 2);
            Db.Order("L1", 2, "BID", Today.AddHours(7));

            helper.ExpandInProfileByOrder("T1");
            helper.ExpandInProfileByOrder("L1");

            // The temporary order gets one dose at its 07:00 start despite BID, and its ExpandTime
            // stops there.
            Assert.Equal(new[] { Today.AddHours(7) }, Db.DoseTimes("T1"));
            Assert.Equal(Today.AddHours(7), ExpandTime("T1"));
            // The long-term order follows BID up to the 14:00 cut-off.
            Assert.Equal(new[] { Today.AddHours(8) }, Db.DoseTimes("L1"));
        }

        [Fact]
        public void SecondRun_ToTheSameCutOffWritesNoDoseTwice_ALaterCutOffAddsOnlyNewDoses()
        {
            Db.Order("D1", 2, "BID", Today.AddHours(7));

            helper.ExpandInProfileByOrder("D1");
            // Repeating the run to the same cut-off leaves the single 08:00 dose unduplicated.
            helper.ExpandInProfileByOrder("D1");
            Assert.Equal(new[] { Today.AddHours(8) }, Db.DoseTimes("D1"));

            // An end time of 15:00 today asks for the next drug time after it: 14:00 tomorrow.
            helper.ExpandInProfileByOrder("D1", null, (DateTime?)Today.AddHours(15));
            // The repeat to the later cut-off adds only the doses not yet written.
            helper.ExpandInProfileByOrder("D1", null, (DateTime?)Today.AddHours(15));
            Assert.Equal(new[] { Today.AddHours(8), Today.AddHours(16), Today.AddDays(1).AddHours(8) }, Db.DoseTimes("D1"));
            Assert.Equal(Today.AddDays(1).AddHours(14), ExpandTime("D1"));
        }

        [Fact]
        public void DrugQuantity_AccumulatedDrugDispensesABoxWhenTheLastIsUsedUpOrExpired()
        {
            // One box (盒) holds 3 tablets (片); a dose is 1 tablet, a dispense 1 box. I003's box expires 12 hours after dispensing.
            foreach (string code in new[] { "I002", "I003" })
            {
                Db.Order(code, 2, "BID", Today.AddHours(7), itemCode: code);
                Db.Exec("UPDATE dbo.MedItem SET DoseUnit = N'片', TotDrugUnit = N'盒' WHERE OrderNo = @p0", code);
                // First run to 23:00 today gives the 08:00 and 16:00 doses; the second, to 23:00
                // tomorrow, adds tomorrow's two.
                ExpandUntil(code, Today.AddHours(23));
                ExpandUntil(code, Today.AddDays(1).AddHours(23));
            }

            // I002: the box dispensed at the first dose covers three tablets (08:00, 16:00,
            // 08:00), and the fourth dose needs a new box.
            Assert.Equal(new[] { 1m, 0m, 0m, 1m }, Rows("I002").Select(r => (decimal)r["TotDrugQty"]).ToArray());
            // I003: the box dispensed at 08:00 lasts until 20:00, so it covers 16:00. Tomorrow at
            // 08:00 it has expired, so a new box is dispensed, and that box covers tomorrow's
            // 16:00 dose.
            Assert.Equal(new[] { 1m, 0m, 1m, 0m }, Rows("I003").Select(r => (decimal)r["TotDrugQty"]).ToArray());
        }
    }
}
