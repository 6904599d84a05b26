// Stand-in for the HIS platform web service, used only here: the trades it answers and the visit state it keeps in memory.
//
// Seeding (stand-in only, over the same RunService call): TradeType "STANDIN.SEED", TradeMsg
//   <STANDIN.SEED_IN>
//     <BINGRENID>visit no</BINGRENID>                                 required
//     <ZHANGHUZT>0|1|2</ZHANGHUZT>                                     optional account status, default 0
//     <DONGJIEXE>0</DONGJIEXE>                                         optional freeze limit, default 0
//     <FEIYONG><FEIYONGLB>西药费</FEIYONGLB><JINE>120.5</JINE></FEIYONG>  expense by category, repeatable
//     <YUJIAOKUAN>500</YUJIAOKUAN>                                      one prepayment, repeatable
//   </STANDIN.SEED_IN>
// makes the visit known (replacing an earlier seed of the same id) and answers 0 with the account status reply.
//
// Trades (an optional "HIS4." prefix on the trade name is ignored; XML replies are <ROOT_OUT> for request root <ROOT_IN>):
//   ZHUYUANZHZTCX   CAOZUOLX 1 query, 2 freeze, 3 unfreeze, 4 set limit DONGJIEXE. Reply: OUTMSG(ERRNO, ERRMSG), the root
//                   ZHUYUANZHZTCX_OUT with BINGRENZYID, ZHANGHUZT, DONGJIEJY, DONGJIERQ, DONGJIEXE, and the same fields
//                   again in child ZHUYUANZHZTCX (the table ExcuteHospitalAccount reads). Returns 0, or -1 with ERRNO -1.
//   ZHUYUANFYXX, ZHUYUANFYMX, ZHUYUANFYHSXMCX, ZHUYUANXMFYMX
//                   Reply: OUTMSG, JIESUANJG(BINGRENID, FEIYONGZE, YUJIAOKZE, ZHANGHUYE, ZHANGHUZT),
//                   FEIYONGGLXX(FEIYONGLB, JINE) per category, YUJIAOKXX(XUHAO, JINE) per prepayment. Returns 0 / -1.
//   ZHUYUANXSECZ    CAOZUOLX 1 registers an infant of the known visit MUQINZYID (same BINGRENWBID again gives the same
//                   infant); other values update the known infant BINGRENID. The infant becomes a known visit.
//                   Reply: root ZHUYUANXSECZ_OUT with BINGRENID, MUQINZYID, XINGMING, plus OUTMSG. Returns 0 / -1.
//   GDT_CONTRACT_PERSON  plain text "visitNo#": returns 1 with "1#签约成功", or -1 with "0#reason".
// Unknown trades and visits answer -1 (XML OUTMSG with ERRNO -1 where the request was XML).
// Freeze suggestion DONGJIEJY: 2 (freeze) when the owed amount (expense - prepayments, plus XINZENGJE if DONGJIEZTJSFS=1)
// is above the limit, else 1 (unfreeze) when frozen, else 0; status 2 (never freeze) always gives 0.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace HisPlatform
{
    /// <summary>
    /// One visit (or registered infant) as the stand-in keeps it.
    /// </summary>
    internal sealed class Visit
    {
        public string Id;
        /// <summary>ZHANGHUZT: 0 not frozen, 1 frozen, 2 never freeze.</summary>
        public string Status = "0";
        public decimal Limit;
        public string FrozenDate = string.Empty;
        public List<KeyValuePair<string, decimal>> Fees = new List<KeyValuePair<string, decimal>>();
        public List<decimal> Prepays = new List<decimal>();
        public string Mother, InfantKey, Name;
        public bool Contracted;
        public decimal Total { get { return Fees.Sum(f => f.Value); } }
        public decimal Prepaid { get { return Prepays.Sum(); } }
    }

    /// <summary>
    /// Answers RunService trades from the visits held in memory.
    /// </summary>
    internal static class HisTrades
    {
        private static readonly object Gate = new object();
        private static readonly Dictionary<string, Visit> Visits = new Dictionary<string, Visit>();
        private static int _infantSeq;

        #region Dispatch
        /// <summary>Runs one trade; the return value is the RunService result code.</summary>
        public static int Run(string tradeType, string tradeMsg, out string tradeOut)
        {
            lock (Gate)
            {
                string name = tradeType ?? string.Empty;
                if (name.StartsWith("HIS4.", StringComparison.Ordinal)) name = name.Substring(5);
                if (name == "GDT_CONTRACT_PERSON") return Contract(tradeMsg, out tradeOut);
                string outRoot = (string.IsNullOrEmpty(name) ? "TRADE" : name) + "_OUT";
                try
                {
                    bool empty = string.IsNullOrWhiteSpace(tradeMsg);
                    XElement req = empty ? new XElement("TRADE_IN") : XElement.Parse(tradeMsg);
                    if (!empty && req.Name.LocalName.EndsWith("_IN", StringComparison.Ordinal))
                        outRoot = req.Name.LocalName.Substring(0, req.Name.LocalName.Length - 3) + "_OUT";
                    switch (name)
                    {
                        case "STANDIN.SEED": return Seed(req, outRoot, out tradeOut);
                        case "ZHUYUANZHZTCX": return Account(req, outRoot, out tradeOut);
                        case "ZHUYUANFYXX":
                        case "ZHUYUANFYMX":
                        case "ZHUYUANFYHSXMCX":
                        case "ZHUYUANXMFYMX": return Expense(req, outRoot, out tradeOut);
                        case "ZHUYUANXSECZ": return NewBorn(req, outRoot, out tradeOut);
                        default: return Fail(outRoot, "未知交易类型: " + tradeType, out tradeOut);
                    }
                }
                catch (Exception ex)
                {
                    return Fail(outRoot, "交易处理失败: " + ex.Message, out tradeOut);
                }
            }
        }
        #endregion

        #region Trades
        /// <summary>STANDIN.SEED: makes a visit known with its status, limit, expenses and prepayments.</summary>
        private static int Seed(XElement req, string outRoot, out string tradeOut)
        {
            string id = Val(req, "BINGRENID");
            if (id.Length == 0) return Fail(outRoot, "BINGRENID为空", out tradeOut);
            Visit v = new Visit { Id = id, Status = Val(req, "ZHANGHUZT").Length > 0 ? Val(req, "ZHANGHUZT") : "0", Limit = Amount(Val(req, "DONGJIEXE")) };
            foreach (XElement fee in req.Elements("FEIYONG"))
                v.Fees.Add(new KeyValuePair<string, decimal>(Val(fee, "FEIYONGLB"), Amount(Val(fee, "JINE"))));
            foreach (XElement pay in req.Elements("YUJIAOKUAN"))
                v.Prepays.Add(Amount(pay.Value));
            if (v.Status == "1") v.FrozenDate = Now();
            Visits[id] = v;
            tradeOut = AccountReply(outRoot, v, 0m);
            return 0;
        }

        /// <summary>ZHUYUANZHZTCX: query, freeze, unfreeze or set the limit of a visit's account.</summary>
        private static int Account(XElement req, string outRoot, out string tradeOut)
        {
            Visit v = Find(req, "BINGRENID") ?? Find(req, "BINGRENZYID");
            if (v == null) return Fail(outRoot, "病人不存在: " + Val(req, "BINGRENID"), out tradeOut);
            switch (Val(req, "CAOZUOLX"))
            {
                case "1": break;
                case "2": v.Status = "1"; v.FrozenDate = Now(); break;
                case "3": v.Status = "0"; v.FrozenDate = string.Empty; break;
                case "4": v.Limit = Amount(Val(req, "DONGJIEXE")); break;
                default: return Fail(outRoot, "未知操作类型: " + Val(req, "CAOZUOLX"), out tradeOut);
            }
            decimal added = Val(req, "DONGJIEZTJSFS") == "1" ? Amount(Val(req, "XINZENGJE")) : 0m;
            tradeOut = AccountReply(outRoot, v, added);
            return 0;
        }

        /// <summary>Expense trades: settlement totals, expense by category and prepayments of a visit.</summary>
        private static int Expense(XElement req, string outRoot, out string tradeOut)
        {
            Visit v = Find(req, "BINGRENID");
            if (v == null) return Fail(outRoot, "病人不存在: " + Val(req, "BINGRENID"), out tradeOut);
            List<object> content = new List<object>
            {
                new XElement("JIESUANJG", new XElement("BINGRENID", v.Id), new XElement("FEIYONGZE", Money(v.Total)),
                    new XElement("YUJIAOKZE", Money(v.Prepaid)), new XElement("ZHANGHUYE", Money(v.Prepaid - v.Total)),
                    new XElement("ZHANGHUZT", v.Status))
            };
            content.AddRange(v.Fees.Select(f => new XElement("FEIYONGGLXX", new XElement("FEIYONGLB", f.Key), new XElement("JINE", Money(f.Value)))));
            content.AddRange(v.Prepays.Select((p, i) => new XElement("YUJIAOKXX", new XElement("XUHAO", i + 1), new XElement("JINE", Money(p)))));
            tradeOut = Reply(outRoot, 0, "成功", content.ToArray());
            return 0;
        }

        /// <summary>ZHUYUANXSECZ: registers an infant of a known visit (CAOZUOLX 1) or updates a registered infant.</summary>
        private static int NewBorn(XElement req, string outRoot, out string tradeOut)
        {
            Visit infant;
            if (Val(req, "CAOZUOLX") == "1")
            {
                Visit mother = Find(req, "MUQINZYID");
                if (mother == null) return Fail(outRoot, "母亲住院信息不存在: " + Val(req, "MUQINZYID"), out tradeOut);
                string key = mother.Id + "|" + Val(req, "BINGRENWBID");
                infant = Visits.Values.FirstOrDefault(x => x.InfantKey == key);
                if (infant == null)
                {
                    infant = new Visit { Id = "XSE" + (++_infantSeq).ToString("D6"), Mother = mother.Id, InfantKey = key };
                    Visits[infant.Id] = infant;
                }
            }
            else
            {
                infant = Find(req, "BINGRENID");
                if (infant == null || infant.Mother == null) return Fail(outRoot, "新生儿不存在: " + Val(req, "BINGRENID"), out tradeOut);
            }
            infant.Name = Val(req, "XINGMING");
            tradeOut = Reply(outRoot, 0, "成功", new XElement("BINGRENID", infant.Id), new XElement("MUQINZYID", infant.Mother), new XElement("XINGMING", infant.Name));
            return 0;
        }

        /// <summary>GDT_CONTRACT_PERSON: plain text "visitNo#"; success is return code 1 and reply "1#...".</summary>
        private static int Contract(string tradeMsg, out string tradeOut)
        {
            string id = (tradeMsg ?? string.Empty).Split('#')[0].Trim();
            Visit v;
            if (!Visits.TryGetValue(id, out v))
            {
                tradeOut = "0#病人不存在: " + id;
                return -1;
            }
            v.Contracted = true;
            tradeOut = "1#签约成功";
            return 1;
        }
        #endregion

        #region Helpers
        /// <summary>Account status reply, fields both on the root and in child ZHUYUANZHZTCX.</summary>
        private static string AccountReply(string outRoot, Visit v, decimal added)
        {
            decimal owed = v.Total - v.Prepaid + added;
            string suggest = v.Status == "2" ? "0" : owed > v.Limit ? "2" : v.Status == "1" ? "1" : "0";
            Func<object[]> fields = () => new object[]
            {
                new XElement("BINGRENZYID", v.Id), new XElement("ZHANGHUZT", v.Status), new XElement("DONGJIEJY", suggest),
                new XElement("DONGJIERQ", v.FrozenDate), new XElement("DONGJIEXE", Money(v.Limit))
            };
            return Reply(outRoot, 0, "成功", fields(), new XElement("ZHUYUANZHZTCX", fields()));
        }

        private static int Fail(string outRoot, string message, out string tradeOut)
        {
            tradeOut = Reply(outRoot, -1, message);
            return -1;
        }

        private static string Reply(string outRoot, int errNo, string errMsg, params object[] content)
        {
            XElement root = new XElement(outRoot, new XElement("OUTMSG", new XElement("ERRNO", errNo), new XElement("ERRMSG", errMsg)), content);
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?>" + root.ToString(SaveOptions.DisableFormatting);
        }

        private static Visit Find(XElement req, string element)
        {
            Visit v;
            return Visits.TryGetValue(Val(req, element), out v) ? v : null;
        }

        private static string Val(XElement e, string name)
        {
            XElement child = e.Element(name);
            return child == null ? string.Empty : child.Value.Trim();
        }

        private static decimal Amount(string text)
        {
            return text.Length == 0 ? 0m : decimal.Parse(text.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture);
        }

        private static string Money(decimal value) { return value.ToString("0.00", CultureInfo.InvariantCulture); }

        private static string Now() { return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"); }
        #endregion
    }
}
