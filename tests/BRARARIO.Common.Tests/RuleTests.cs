/*
 * Checks rules that run without a database: date stepping, same-day tests, wire names for trade
 * types, conversions between lists and tables, and parsing a cost-freeze reply. Each test builds
 * its input in memory, and FreezeReply assembles the reply DataSet that the freeze parser reads.
 */
using System;
using System.Collections.Generic;
using System.Data;
using BRARARIO.Common;
using BRARARIO.Common.Expand;
using HisProxy.Interfaces.Expand;
using Xunit;

namespace BRARARIO.Common.Tests
{
    /// <summary>
    /// Rules the expansion rests on that need neither the database nor the HIS platform.
    /// </summary>
    public class RuleTests
    {
        [Fact]
        public void GetTakeDate_DailyAddsDays_WeeklyFindsNextListedWeekday()
        {
            DateTime monday = new DateTime(2026, 12, 14);
            // A daily rule with "2" moves two days ahead, so Monday becomes Wednesday.
            Assert.Equal(monday.AddDays(2), PubExpanHelper.GetTakeDate(monday, "D", "2"));
            // "7" means Sunday; Monday with "37" goes to Wednesday, Thursday with "37" to Sunday.
            Assert.Equal(new DateTime(2026, 12, 16), PubExpanHelper.GetTakeDate(monday, "W", "37"));
            Assert.Equal(new DateTime(2026, 12, 20), PubExpanHelper.GetTakeDate(new DateTime(2026, 12, 17), "W", "37"));
        }

        [Fact]
        public void IsOneDay_ComparesCalendarDatesOnly()
        {
            // Only the calendar date counts: 23:59 and 00:01 of one day match, while the same
            // times across midnight do not, even though they are two minutes apart.
            Assert.True(PubCommon.IsOneDay(new DateTime(2026, 12, 13, 23, 59, 0), new DateTime(2026, 12, 13, 0, 1, 0)));
            Assert.False(PubCommon.IsOneDay(new DateTime(2026, 12, 13, 23, 59, 0), new DateTime(2026, 12, 14, 0, 1, 0)));
        }

        [Fact]
        public void GetTradeTypeName_GivesWireNames()
        {
            Assert.Equal("ZHUYUANFYXX", BriviviaHisProxy.GetTradeTypeName(BriviviaHisProxy.TradeType.住院费用信息));
            Assert.Equal("HIS4.ZHUYUANFYXX", BriviviaHisProxy.GetTradeTypeName(BriviviaHisProxy.TradeType.HIS4住院费用信息));
            Assert.Equal("ZHUYUANZHZTCX", BriviviaHisProxy.GetTradeTypeName(BriviviaHisProxy.TradeType.住院账户状态信息));
            // A value outside the enum yields an empty string rather than an exception.
            Assert.Equal(string.Empty, BriviviaHisProxy.GetTradeTypeName((BriviviaHisProxy.TradeType)99));
        }

        private class Fee
        {
            public string VisitNo { get; set; }
            public decimal Amount { get; set; }
        }

        [Fact]
        public void ToDataTableTow_OneColumnPerPropertyAndOneUnchangedRowPerElement()
        {
            DataTable dt = BriviviaHisProxy.ToDataTableTow(new List<Fee> { new Fee { VisitNo = "V1", Amount = 1.5m }, new Fee { VisitNo = "V2", Amount = 2m } });
            Assert.Equal(2, dt.Columns.Count);
            // Each column takes the type of its property, here decimal for Amount.
            Assert.Equal(typeof(decimal), dt.Columns["Amount"].DataType);
            Assert.Equal("V2", dt.Rows[1]["VisitNo"]);
            // The rows are accepted after loading, so none of them is left in the Added state.
            Assert.Equal(DataRowState.Unchanged, dt.Rows[0].RowState);
            // An empty list yields a table with no columns at all.
            Assert.Empty(BriviviaHisProxy.ToDataTableTow(new List<Fee>()).Columns);
        }

        /// <summary>
        /// Builds an OUTMSG table holding one error code and message. When withOut is set, it also
        /// adds an output table with one row of V1, 1 and 0.
        /// </summary>
        private static DataSet FreezeReply(string errNo, bool withOut)
        {
            DataSet ds = new DataSet();
            DataTable msg = ds.Tables.Add("OUTMSG");
            msg.Columns.Add("ERRNO");
            msg.Columns.Add("ERRMSG");
            msg.Rows.Add(errNo, "账户不存在");
            if (withOut)
            {
                DataTable o = ds.Tables.Add("ZHUYUANZHZTCX_OUT");
                o.Columns.Add("BINGRENZYID");
                o.Columns.Add("ZHANGHUZT");
                o.Columns.Add("DONGJIEJY");
                o.Rows.Add("V1", "1", "0");
            }
            return ds;
        }

        [Fact]
        public void GetFreezeCostResult_SuccessErrorAndMissingTables()
        {
            // Code 0 with the output table succeeds, and VisitNo and CostFreezeStatus take V1 and
            // 1 from its row. The reply gives no date, so CostFreezedDate stays null.
            FreezeCostResult ok = PtCostFreezeHelper.GetFreezeCostResult(FreezeReply("0", true), CostFreezeActionType.查询);
            Assert.True(ok.IsSuccess);
            Assert.Equal("V1", ok.VisitNo);
            Assert.Equal("1", ok.CostFreezeStatus);
            Assert.Null(ok.CostFreezedDate);

            // A nonzero code fails and carries ERRMSG into FailedReason.
            FreezeCostResult failed = PtCostFreezeHelper.GetFreezeCostResult(FreezeReply("-1", true), CostFreezeActionType.冻结);
            Assert.False(failed.IsSuccess);
            Assert.Contains("账户不存在", failed.FailedReason);

            // Code 0 without the output table also fails, and an empty DataSet fails without
            // throwing.
            Assert.False(PtCostFreezeHelper.GetFreezeCostResult(FreezeReply("0", false), CostFreezeActionType.解冻).IsSuccess);
            Assert.False(PtCostFreezeHelper.GetFreezeCostResult(new DataSet(), CostFreezeActionType.解冻).IsSuccess);
        }

        private class Row
        {
            public string OrderNo { get; set; }
            public int SeqNo { get; set; }
        }

        [Fact]
        public void List_MapsColumnsByExactNameAndSkipsNulls()
        {
            DataTable dt = new DataTable();
            dt.Columns.Add("OrderNo");
            // Lower-case seqno does not match SeqNo, so SeqNo stays 0. Extra has no matching
            // property and is ignored.
            dt.Columns.Add("seqno", typeof(int));
            dt.Columns.Add("Extra");
            dt.Rows.Add("O1", 3, "x");
            dt.Rows.Add(DBNull.Value, 4, "y");
            List<Row> rows = dt.List<Row>();
            Assert.Equal(2, rows.Count);
            Assert.Equal("O1", rows[0].OrderNo);
            Assert.Equal(0, rows[0].SeqNo);
            // A DBNull cell leaves the property null.
            Assert.Null(rows[1].OrderNo);
        }
    }
}
