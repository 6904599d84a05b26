/*
 * Exercises the per-patient cost-freeze check, both through order expansion and through the
 * PubExpanHelper entry points, against the HIS platform service that His.Reset points the library
 * at. The constructor runs before every test: it resets the tables and platform addresses and
 * turns on writing InPatient.FreezeFlag. Patient creates a local ward W01 visit and, when given a
 * status, the matching platform account. FreezeFlag reads the local flag back. The tests cover
 * frozen doses under control type 2, department messages against unfrozen-item lists, InPatient
 * flag rules with the admission hours, and holding back take times inside an item's frozen period.
 */
using System;
using System.Data;
using System.Linq;
using Xunit;

namespace BRARARIO.Common.Tests
{
    /// <summary>
    /// The cost-freeze check that expansion makes on the HIS platform (stand-in) for each patient.
    /// What turns it on: the platform's answer (status 1 frozen, or status 0 with suggestion 2 建议冻结), an InPatient row
    /// admitted longer ago than 公用_入院不冻结医嘱时间 hours (24 when unset), and FreezeControl ('1006', 'A').ControlType:
    /// "1" or no row = message to the department only, "2" = the patient's doses are written flagged frozen.
    /// 公用_展开时是否设置Inpatient表冻结标志 = "1" lets it write InPatient.FreezeFlag.
    /// </summary>
    public class FreezeCheckTests
    {
        /// <summary>
        /// Midnight of the run day; every dose, freeze and cut-off time below is built from it, so
        /// the asserts can compare exact times such as 08:00.
        /// </summary>
        private static readonly DateTime Today = DateTime.Today;

        public FreezeCheckTests()
        {
            // xUnit creates a new instance for each fact, so each test starts from a reset
            // database with both platform addresses set.
            His.Reset();
            // Turned on so the checks write InPatient.FreezeFlag; the VisitNoVerFrozen test
            // switches it back to 0 partway through.
            Db.SiteParam("公用_展开时是否设置Inpatient表冻结标志", "1");
        }

        /// <summary>A patient of ward W01 (bed 02, admitted five days ago) whose account the stand-in holds as given (status null: unknown there).</summary>
        private static string Patient(string status, decimal expense = 0m, decimal prepaid = 0m, int freezeFlag = 0)
        {
            // A fresh id on each call, because the platform service keeps the visits seeded by
            // earlier tests.
            string v = His.NewId("V");
            Db.Exec("INSERT INTO dbo.VisitRecord (VisitNo, ChartNo, VisitType) VALUES (@p0, 'C001', '05')", v);
            // A CheckInTime five days back is 120 hours ago, past the default 24-hour window, so
            // admission does not spare these patients unless 公用_入院不冻结医嘱时间 is raised above 120.
            Db.Exec("INSERT INTO dbo.InPatient (VisitNo, DepartNo, Ward, Zone, BedNo, FreezeFlag, CheckInTime) VALUES (@p0, 'D01', 'W01', 'Z1', '02', @p1, @p2)",
                    v, freezeFlag, Today.AddDays(-5));
            // With a null status the visit exists only in the local tables, so the platform lookup
            // for it fails.
            if (status != null) His.Seed(v, status, expense, prepaid);
            return v;
        }

        private static int FreezeFlag(string visitNo)
        {
            // The local flag the checks write: the tests expect 0, 1, or 2 after an account with
            // status 2.
            return Convert.ToInt32(Db.Scalar("SELECT FreezeFlag FROM dbo.InPatient WHERE VisitNo = @p0", visitNo));
        }

        [Fact]
        public void ExpandInProfileByOrder_FrozenPatientUnderControlType2_WritesTheDoseFlaggedFrozenWithoutDrugTask()
        {
            // Zone Z1 makes drugs yesterday, today and tomorrow, so today's 14:00 ward time can
            // serve as the cut-off.
            Db.Exec("INSERT INTO dbo.UddMakeSchedule (Zone, MakeDate, IsMake) VALUES ('Z1', @p0, 1), ('Z1', @p1, 1), ('Z1', @p2, 1)", Today.AddDays(-1), Today, Today.AddDays(1));
            Db.Schedule("W01", 1, "14:00", "13:00");
            Db.Usage("BID", "08:00", "16:00");
            Db.Exec("INSERT INTO dbo.DrugSet (ItemCode, SaleUnit, IsAddCount, ExpireHour) VALUES ('I001', N'支', 0, 0)");
            // Control type 2 for site '1006', zone 'A': doses are written flagged frozen instead
            // of the department being messaged.
            Db.Exec("INSERT INTO dbo.FreezeControl (SiteNo, Zone, ControlType) VALUES ('1006', 'A', '2')");
            // Status 1 means the account is already frozen on the platform (100 expense, no
            // prepayment).
            string v = Patient("1", 100m, 0m);
            Db.Order("D1", 2, "BID", Today.AddHours(7), price: 2.5m, visitNo: v);

            Assert.True(new ExpandHelper().ExpandInProfileByOrder("D1").Success);

            // The order starts at 07:00 and the cut-off is 14:00, so of BID's 08:00 and 16:00 only
            // the 08:00 dose is written.
            DataRow dose = Assert.Single(Db.Query("SELECT o.PreExecTime, i.FreezeFlag, i.FreezeTime FROM dbo.MedExpanOrder o JOIN dbo.MedExpanItem i ON i.RecordId = o.RecordId").Rows.Cast<DataRow>());
            Assert.Equal(Today.AddHours(8), dose["PreExecTime"]);
            Assert.Equal(1, Convert.ToInt32(dose["FreezeFlag"]));
            // FreezeTime is stamped when expansion runs, so only its date is compared.
            Assert.Equal(Today, Convert.ToDateTime(dose["FreezeTime"]).Date);
            // The frozen dose is still charged at the order price of 2.5.
            Assert.Equal(2.5m, Db.Scalar("SELECT BillingPrice FROM dbo.MedExpandItemCharge"));
            // A frozen dose raises no drug task; an unfrozen one does, as InDrugExpandTests shows.
            Assert.Equal(0L, Convert.ToInt64(Db.Scalar("SELECT COUNT(*) FROM dbo.SITask")));
            Assert.Equal(1, FreezeFlag(v));
            Assert.Empty(Db.Query("SELECT * FROM dbo.SendMessage").Rows);
        }

        [Fact]
        public void WardVerFrozen_MessagesTheDepartmentUnderControlType1_ListsUnfrozenItemsForSetFreeDataUnderType2()
        {
            // The owing patient has 800 expense against 500 prepayment. The unknown patient was
            // never seeded on the platform.
            string owing = Patient("0", 800m, 500m), unknown = Patient(null);   // owing: not frozen yet, but 建议冻结
            Db.Order("D1", 2, "BID", Today, visitNo: owing);
            Db.Order("D2", 2, "BID", Today, visitNo: owing);
            // One row per order, so owing appears twice; the single message asserted below shows
            // the patient is handled once.
            DataTable orders = new DataTable();
            orders.Columns.Add("VisitNo");
            orders.Rows.Add(unknown);                     // the platform's check fails: taken as not frozen
            orders.Rows.Add(owing);
            orders.Rows.Add(owing);

            // With no FreezeControl row the check acts as type 1: it returns no tables and sends
            // only a message.
            Assert.Empty(PubExpanHelper.WardVerFrozen(null, orders).Tables);
            DataRow msg = Assert.Single(Db.Query("SELECT * FROM dbo.SendMessage").Rows.Cast<DataRow>());
            Assert.Equal(new object[] { owing, "病人费用冻结", "病人[张三],医嘱冻结", "D01", "内科" },
                         new[] { msg["RelatedVisitNo"], msg["MessageTitle"], msg["MessageContent"], msg["RecObjectId"], msg["RecObjectName"] });
            // Suggestion 2 alone raises owing's local flag to 1, because the constructor turned
            // the parameter on; the failed lookup leaves unknown at 0.
            Assert.Equal(new[] { 1, 0 }, new[] { FreezeFlag(owing), FreezeFlag(unknown) });

            Db.Exec("INSERT INTO dbo.FreezeControl (SiteNo, Zone, ControlType) VALUES ('1006', 'A', '2')");
            // D2's item counts as already frozen, so it is left out of the unfrozen-item list
            // under type 2.
            Db.Exec("UPDATE dbo.MedItem SET FreezeFlag = 1 WHERE ItemNo = 'D2-1'");
            DataSet frozen = PubExpanHelper.WardVerFrozen(null, orders);
            // Each patient to be frozen gets one table, named "Frozen" plus the visit number,
            // holding the items not yet frozen.
            DataTable items = Assert.Single(frozen.Tables.Cast<DataTable>());
            Assert.Equal("Frozen" + owing, items.TableName);
            Assert.Equal("D1-1", Assert.Single(items.Rows.Cast<DataRow>())["ItemNo"]);

            DataTable rows = new DataTable();
            foreach (string c in new[] { "VisitNo", "ItemNo", "FreezeFlag", "FreezeTime" }) rows.Columns.Add(c);
            rows.Rows.Add(owing, "D1-1");
            rows.Rows.Add(owing, "D1-1");
            // Every row whose item appears in the frozen set gets FreezeFlag "1" and a FreezeTime,
            // and a duplicate row is filled as well.
            Assert.True(PubExpanHelper.SetFreeData(null, rows, frozen).Rows.Cast<DataRow>().All(r => (string)r["FreezeFlag"] == "1" && r["FreezeTime"] != DBNull.Value));
            rows.Rows[0]["ItemNo"] = "D2-1";
            rows.Rows[0]["FreezeFlag"] = DBNull.Value;
            // D2-1 is not in the frozen set, so its cleared FreezeFlag stays DBNull.
            Assert.Equal(DBNull.Value, PubExpanHelper.SetFreeData(null, rows, frozen).Rows[0]["FreezeFlag"]);
        }

        [Fact]
        public void VisitNoVerFrozen_SetsInPatientFreezeFlagFromTheAccount_ButSparesNewAdmissions()
        {
            // never has status 2 and owes 800; paid is frozen with 500 prepaid and local flag 1;
            // settled is not frozen, owes nothing, and starts with local flag 1.
            string never = Patient("2", 800m, 0m), paid = Patient("1", 0m, 500m, freezeFlag: 1), settled = Patient("0", 0m, 500m, freezeFlag: 1);
            Assert.Null(PubExpanHelper.VisitNoVerFrozen(null, never));
            Assert.Null(PubExpanHelper.VisitNoVerFrozen(null, paid));         // frozen: stays 1 (建议解冻 is only acted on when not frozen)
            Assert.Null(PubExpanHelper.VisitNoVerFrozen(null, settled));      // not frozen, nothing owed: back to 0
            // The local flag takes the account status for never (2), stays 1 for paid, and drops
            // to 0 for settled.
            Assert.Equal(new[] { 2, 1, 0 }, new[] { FreezeFlag(never), FreezeFlag(paid), FreezeFlag(settled) });
            Assert.Single(Db.Query("SELECT * FROM dbo.SendMessage").Rows);    // the frozen one

            // Turned off before the owing patient is checked.
            Db.SiteParam("公用_展开时是否设置Inpatient表冻结标志", "0");
            string owing = Patient("0", 800m, 0m);
            // 200 hours is more than the 120 since admission, so the patient is still inside the
            // no-freeze window.
            Db.SiteParam("公用_入院不冻结医嘱时间", "200");                  // admitted 120 hours ago
            Assert.Null(PubExpanHelper.VisitNoVerFrozen(null, owing));
            // Although the account suggests freezing, the flag stays 0 and no second message is
            // added.
            Assert.Equal(0, FreezeFlag(owing));
            Assert.Single(Db.Query("SELECT * FROM dbo.SendMessage").Rows);
        }

        [Fact]
        public void IsInsertFreezeTimeFlag_HoldsBackTakeTimesInTheItemsFrozenPeriodWhenTheParameterIs0()
        {
            Db.Order("D1", 2, "BID", Today, visitNo: "V001");
            // The order's items get a frozen period from 06:00 to 12:00 today.
            Db.Exec("UPDATE dbo.MedItem SET FreezeTime = @p0, UnfreezeTime = @p1", Today.AddHours(6), Today.AddHours(12));
            Sql q = new Sql("HealthCare");
            // With the parameter unset, a take time inside the frozen period is still allowed.
            Assert.True(PubExpanHelper.IsInsertFreezeTimeFlag(q, Today.AddHours(8), "D1"));     // parameter unset
            Db.SiteParam("医嘱展开_冻结时间内药品是否补展开", "0");
            // With value 0, 08:00 lies between 06:00 and 12:00 and is held back; 13:00 is after
            // the unfreeze and passes.
            Assert.False(PubExpanHelper.IsInsertFreezeTimeFlag(q, Today.AddHours(8), "D1"));
            Assert.True(PubExpanHelper.IsInsertFreezeTimeFlag(q, Today.AddHours(13), "D1"));
            // An UnfreezeTime earlier than FreezeTime leaves the item frozen since 06:00 with no
            // end, so a time three days later is also held back.
            Db.Exec("UPDATE dbo.MedItem SET UnfreezeTime = @p0", Today.AddHours(-6));          // frozen again since 06:00
            Assert.False(PubExpanHelper.IsInsertFreezeTimeFlag(q, Today.AddDays(3), "D1"));
        }
    }
}
