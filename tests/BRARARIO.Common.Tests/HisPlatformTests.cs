using System;
using System.Data;
using System.Linq;
using System.ServiceModel;
using System.Xml.Linq;
using BRARARIO.Common.Expand;
using HisProxy.Interfaces.Expand;
using Xunit;

namespace BRARARIO.Common.Tests
{
    /// <summary>
    /// The HIS platform stand-in (stubs/HisPlatform, started by stubs/start-his.sh on port 18080): the site parameters that
    /// point the library at it, and seeding of one visit's account. Visit ids get a unique suffix, as the stand-in keeps
    /// its visits for its whole life and may be shared.
    /// </summary>
    internal static class His
    {
        /// <summary>
        /// Used both as the value of the site parameters and as the endpoint of the seeding client.
        /// </summary>
        internal const string Url = "http://127.0.0.1:18080/HisApplay";

        /// <summary>Db.Reset, then both platform addresses; BriviviaHisProxy caches the first value it reads, so it is always this one.</summary>
        internal static void Reset()
        {
            // The database is cleared first, so the two address parameters set next are the only
            // ones present.
            Db.Reset();
            Db.SiteParam("公用_HIS平台接口地址", Url);
            Db.SiteParam("公用_预约挂号平台地址", Url);
        }

        /// <summary>A new visit id "prefix-xxxxxxxx" (fits varchar(20)).</summary>
        internal static string NewId(string prefix)
        {
            // Eight hex characters of a new GUID: with a one-letter prefix the id is 10 characters
            // long.
            return prefix + "-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        /// <summary>Makes a visit known to the stand-in with its account status (0, 1 frozen, 2 never), expense and prepayment.</summary>
        internal static void Seed(string visitNo, string status, decimal expense, decimal prepaid)
        {
            // Two expense categories are sent, 西药费 with the given amount and 治疗费 with 0, so the
            // visit's total expense equals expense; the prepayment goes in YUJIAOKUAN.
            XElement msg = new XElement("STANDIN.SEED_IN", new XElement("BINGRENID", visitNo), new XElement("ZHANGHUZT", status),
                new XElement("FEIYONG", new XElement("FEIYONGLB", "西药费"), new XElement("JINE", expense)),
                new XElement("FEIYONG", new XElement("FEIYONGLB", "治疗费"), new XElement("JINE", 0m)),
                new XElement("YUJIAOKUAN", prepaid));
            // A new client for each seed, closed after its one call.
            HisApplayClient client = new HisApplayClient(ConfigBinding.BasicHttpBinding, new EndpointAddress(Url));
            string reply = string.Empty;
            // The service must return 0; any other code fails the test before the visit is used.
            Assert.Equal(0, client.RunService("STANDIN.SEED", msg.ToString(), ref reply));
            client.Close();
        }
    }

    /// <summary>
    /// Cost freeze and the other HIS platform calls against the stand-in.
    /// </summary>
    public class HisPlatformTests
    {
        public HisPlatformTests()
        {
            // A new instance is made for each fact, so every test starts from a reset database and
            // fresh addresses.
            His.Reset();
        }

        /// <summary>
        /// Builds the one-column VisitNo table that the proxy's batch calls take, one row per id in
        /// the given order.
        /// </summary>
        private static DataTable Visits(params string[] visitNos)
        {
            DataTable dt = new DataTable();
            dt.Columns.Add("VisitNo");
            foreach (string v in visitNos) dt.Rows.Add(v);
            return dt;
        }

        [Fact]
        public void PtCostFreezeHelper_QueryFreezeSetLimitUnfreeze_AndFailedReason()
        {
            string v = His.NewId("F");
            // 800 expense against 500 prepaid leaves 300 owed.
            His.Seed(v, "0", 800m, 500m);

            FreezeCostResult r = PtCostFreezeHelper.GetPtHisCostFreezeStatus(v, "E1", "张护士");
            Assert.True(r.IsSuccess);
            Assert.Equal(v, r.VisitNo);
            Assert.Equal("0", r.CostFreezeStatus);
            Assert.Equal("2", r.CostFreezeSuggest);   // owes 300 over the limit 0: 建议冻结

            // Freezing sets status 1 and a freeze date of today.
            r = PtCostFreezeHelper.FreezePtCost(v, "E1", "张护士");
            Assert.Equal("1", r.CostFreezeStatus);
            Assert.Equal(DateTime.Today, DateTime.Parse(r.CostFreezedDate).Date);

            // Sets a limit of 300.5, which covers the 300 owed.
            r = PtCostFreezeHelper.SetPtFreezedCost(v, 300.5m, "E1", "张护士");
            Assert.True(r.IsSuccess);
            Assert.Equal("1", r.CostFreezeSuggest);   // frozen, owing within the limit: 建议解冻

            // Unfreezing sets status 0 and returns the freeze date as an empty string.
            r = PtCostFreezeHelper.FreePtFreezedCost(v, "E1", "张护士");
            Assert.Equal("0", r.CostFreezeStatus);
            Assert.Equal(string.Empty, r.CostFreezedDate);
            // A query with the 300.5 limit still in place: not frozen and within the limit gives
            // suggestion 0.
            Assert.Equal("0", PtCostFreezeHelper.SetPtFreezedCost(v, CostFreezeActionType.查询, "E1", "张护士").CostFreezeSuggest);

            // An unseeded id: the result fails, and its reason carries both the library's text and
            // the platform's.
            r = PtCostFreezeHelper.FreezePtCost(His.NewId("X"), "E1", "张护士");
            Assert.False(r.IsSuccess);
            Assert.Contains("冻结操作返回失败标志", r.FailedReason);
            Assert.Contains("病人不存在", r.FailedReason);
        }

        [Fact]
        public void GetPtExpenseInfo_OneSettlementRowPerKnownVisitTaggedWithVisitNo()
        {
            string a = His.NewId("A"), b = His.NewId("B");
            His.Seed(a, "0", 120.5m, 500m);
            His.Seed(b, "1", 80m, 50m);

            // The middle id is unknown to the platform and gets no row; the rows keep input order
            // and carry a VisitNo column.
            DataTable dt = BriviviaHisProxy.GetPtExpenseInfo(Visits(a, His.NewId("X"), b), "E1", "张护士");
            Assert.Equal(new[] { a, b }, dt.Rows.Cast<DataRow>().Select(r => r["VisitNo"]).ToArray());
            Assert.Equal("120.50", dt.Rows[0]["FEIYONGZE"]);
            // b's 80 expense against 50 prepaid comes back as a balance of -30.00; amounts are
            // returned as two-decimal strings.
            Assert.Equal("-30.00", dt.Rows[1]["ZHANGHUYE"]);

            // The List<DataRow> overload also takes the id from a BINGRENZYID column and still
            // tags the result row with VisitNo.
            DataTable byId = Visits(b);
            byId.Columns[0].ColumnName = "BINGRENZYID";
            DataRow one = Assert.Single(BriviviaHisProxy.GetPtExpenseInfo(byId.Rows.Cast<DataRow>().ToList(), "E1", "张护士").Rows.Cast<DataRow>());
            Assert.Equal(b, one["VisitNo"]);
            // An empty input yields null, not an empty table.
            Assert.Null(BriviviaHisProxy.GetPtExpenseInfo(Visits(), "E1", "张护士"));
        }

        [Fact]
        public void GetPtExpenseInfoEx_SettlementExpenseAndPrepaymentTablesTaggedWithVisitNo()
        {
            string a = His.NewId("A"), b = His.NewId("B");
            His.Seed(a, "0", 120.5m, 500m);
            His.Seed(b, "0", 80m, 50m);

            // The unknown last id adds no rows to any of the three tables.
            DataSet ds = BriviviaHisProxy.GetPtExpenseInfoEx(Visits(a, b, His.NewId("X")), "E1", "张护士");
            Assert.Equal(new[] { "JIESUANJG", "FEIYONGGLXX", "YUJIAOKXX" }, ds.Tables.Cast<DataTable>().Select(t => t.TableName).ToArray());
            Assert.Equal(new[] { a, b }, ds.Tables["JIESUANJG"].Rows.Cast<DataRow>().Select(r => r["VisitNo"]).ToArray());
            // Two expense rows per visit, one for each category His.Seed sends, grouped by visit
            // in input order.
            Assert.Equal(new[] { a, a, b, b }, ds.Tables["FEIYONGGLXX"].Rows.Cast<DataRow>().Select(r => r["VisitNo"]).ToArray());
            Assert.Equal("西药费", ds.Tables["FEIYONGGLXX"].Rows[2]["FEIYONGLB"]);
            // b's prepayment of 50 comes back as the string 50.00.
            Assert.Equal("50.00", ds.Tables["YUJIAOKXX"].Select("VisitNo = '" + b + "'").Single()["JINE"]);
        }

        [Fact]
        public void GetPtNewBornEx_RegistersTheInfantOnceThenUpdatesIt()
        {
            string mother = His.NewId("M");
            His.Seed(mother, "0", 0m, 0m);
            DataTable dt = new DataTable();
            foreach (string c in new[] { "VisitID", "InfantName", "Sex", "MotherVisitNo", "BirthDay", "DueDate", "GestationalWeeks", "GestationalDays",
                                         "TregnanciesTimes", "DeliveryTimes", "DeliveryMethods", "Height", "Weight", "FatherName", "health",
                                         "CreateUser", "CreateTime", "SignUser", "SignTime" })
                dt.Columns.Add(c);
            // VisitID is left null, so the first call registers a new infant under the seeded
            // mother.
            DataRow row = dt.Rows.Add(null, "张三之子", "1", mother, "2026-01-02 08:30", "2026-01-05", "39", "2", "1", "1", "1", "50", "3.2", "张父", "1");

            // The last argument is 1 here; the platform answers with an infant id beginning with
            // XSE.
            string infant = BriviviaHisProxy.GetPtNewBornEx(row, "E1", "张护士", "01", "1", "1").Tables["ZHUYUANXSECZ_OUT"].Rows[0]["BINGRENID"].ToString();
            Assert.StartsWith("XSE", infant);
            // Sending the same row again returns the same infant id, not a second registration.
            Assert.Equal(infant, BriviviaHisProxy.GetPtNewBornEx(row, "E1", "张护士", "01", "1", "1").Tables["ZHUYUANXSECZ_OUT"].Rows[0]["BINGRENID"]);

            // With the infant id filled in and the last argument 2, the call updates the existing
            // record and returns the new name.
            row["VisitID"] = infant;
            row["InfantName"] = "张小宝";
            DataRow updated = BriviviaHisProxy.GetPtNewBornEx(row, "E1", "张护士", "01", "1", "2").Tables["ZHUYUANXSECZ_OUT"].Rows[0];
            Assert.Equal(new object[] { infant, mother, "张小宝" }, new[] { updated["BINGRENID"], updated["MUQINZYID"], updated["XINGMING"] });

            row["MotherVisitNo"] = His.NewId("X");
            // A mother unknown to the platform makes the call return null.
            Assert.Null(BriviviaHisProxy.GetPtNewBornEx(row, "E1", "张护士", "01", "1", "1"));
        }

        [Fact]
        public void ExcuteHospitalAccount_OneStatusRowPerKnownVisit()
        {
            string a = His.NewId("A"), b = His.NewId("B");
            His.Seed(a, "0", 100m, 500m);
            His.Seed(b, "0", 100m, 500m);
            DataTable dt = Visits(a, His.NewId("X"), b);
            // Adds the four columns the call reads alongside VisitNo.
            foreach (string c in new[] { "CAOZUOLX", "XINZENGJE", "DONGJIEZTJSFS", "DONGJIEXE" }) dt.Columns.Add(c);
            dt.Rows[0].ItemArray = new object[] { a, "2", "0", "0", "0" };
            // The unknown middle visit keeps its own id and also gets values, but produces no
            // status row.
            dt.Rows[1].ItemArray = new object[] { dt.Rows[1][0], "1", "0", "0", "0" };
            dt.Rows[2].ItemArray = new object[] { b, "1", "450", "1", "0" };   // counting 450 new: owes 50 over the limit

            // Status rows come back in the ZHUYUANZHZTCX table, keyed by BINGRENZYID, one per
            // known visit in input order.
            DataTable status = BriviviaHisProxy.ExcuteHospitalAccount(dt, "E1", "张护士").Tables["ZHUYUANZHZTCX"];
            Assert.Equal(new[] { a, b }, status.Rows.Cast<DataRow>().Select(r => r["BINGRENZYID"]).ToArray());
            // a, with operation 2, ends frozen with suggestion 1; b, 100 plus 450 against 500, is
            // not frozen and gets suggestion 2.
            Assert.Equal(new object[] { "1", "1" }, new[] { status.Rows[0]["ZHANGHUZT"], status.Rows[0]["DONGJIEJY"] });
            Assert.Equal(new object[] { "0", "2" }, new[] { status.Rows[1]["ZHANGHUZT"], status.Rows[1]["DONGJIEJY"] });
        }

        [Fact]
        public void UploadPtContractInfo_TrueForAKnownVisitFalseOtherwise()
        {
            string v = His.NewId("C");
            His.Seed(v, "0", 0m, 0m);
            // True for the seeded visit, false for an id the platform does not know.
            Assert.True(BriviviaHisProxy.UploadPtContractInfo(v, "E1", "张护士"));
            Assert.False(BriviviaHisProxy.UploadPtContractInfo(His.NewId("X"), "E1", "张护士"));
        }
    }
}
