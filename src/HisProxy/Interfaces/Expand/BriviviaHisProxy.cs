/*
 * Client side of the HIS platform: turns a trade type and a dictionary of fields into an XML
 * request, sends it through one of two cached WCF clients and reads the XML reply into a DataSet.
 * GetTradeTypeName maps the enum to a wire name, CreateInParams builds the <name>_IN document with
 * a BASEINFO block, and XmlToDataSet parses the answer. GetBriviVia uses the first endpoint with a
 * "HIS4." prefix; GetSimpleBriviVia, GetMedStrInfo and GetMedStrInfoEx use the second endpoint
 * with the name as given. The expense, newborn and account helpers call the service once per input
 * row and merge the reply tables.
 */
using System;
using System.Data;
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using System.Reflection;
using BRARARIO.Common;
using BRARARIO.Common.Log4Net;

namespace HisProxy.Interfaces.Expand
{
    /// <summary>
    /// All members are static, so the two endpoint URLs and clients are shared by every caller in
    /// the process once created.
    /// </summary>
    public class BriviviaHisProxy
    {
        /// <summary>
        /// 交易类型，对应His提供的接口类型名称
        /// </summary>
        /// 
        public enum TradeType : int
        {
            /// <summary>
            /// GetTradeTypeName maps each member to its wire name. A member added here without a
            /// matching case there gets an empty name, which would give a request root of just
            /// "_IN".
            /// </summary>
            住院费用明细,
            住院费用信息,
            挂号号源信息,
            挂号预约,
            挂号病人信息查询,
            住院预约,
            挂号预约记录查询,
            上传签约,
            HIS4住院费用信息,
            住院账户状态信息,
            住院新生儿操作,
            住院费用按核算项目,
            住院费用按项目查询,
        }
        /// <summary>
        /// Cached address for HisApplay, filled on the first read of HisUrl.
        /// </summary>
        private static string _HisUrl;
        /// <summary>
        /// Prefix that GetBriviVia puts in front of the trade name. For 住院费用信息 the service sees
        /// "HIS4.ZHUYUANFYXX".
        /// </summary>
        private static string MsgHead = "HIS4.";
        /// <summary>
        /// Clients are created lazily from the URL on first use and then kept for the life of the
        /// process. A URL changed through the setters afterwards does not reach a client that
        /// already exists.
        /// </summary>
        private static HisApplayClient _HisApplay;
        /// <summary>
        /// Client for the second endpoint, used by RunSimpleService and so by GetSimpleBriviVia,
        /// GetMedStrInfo and GetMedStrInfoEx.
        /// </summary>
        private static HisApplayClient _HisSimpleApplay;
        private static HisApplayClient HisApplay
        {
            get
            {
                if (_HisApplay == null)
                {
                    System.ServiceModel.EndpointAddress endPoint = new System.ServiceModel.EndpointAddress(HisUrl);
                    _HisApplay = new HisApplayClient(ConfigBinding.BasicHttpBinding, endPoint);
                }
                return _HisApplay;
            }
        }

        private static HisApplayClient HisSimpleApplay
        {
            get
            {
                if (_HisSimpleApplay == null)
                {
                    System.ServiceModel.EndpointAddress endPoint = new System.ServiceModel.EndpointAddress(HisSimpleUrl);
                    _HisSimpleApplay = new HisApplayClient(ConfigBinding.BasicHttpBinding, endPoint);
                }
                return _HisSimpleApplay;
            }
        }
        /// <summary>
        /// Cached address for HisSimpleApplay, filled from the 公用_HIS平台接口地址 site parameter.
        /// </summary>
        private static string _HisSimpleUrl;
        #region His平台服务地址（2个）
        private static string HisUrl
        {
            get
            {
                // Only a non-empty value is cached. If the site parameter is blank, each read
                // queries again through a new Sql instance from SqlDB.GetIntace.
                if (string.IsNullOrEmpty(_HisUrl))
                {
                    BRARARIO.Common.Sql Query = SqlDB.GetIntace();
                    // The first endpoint comes from the 公用_预约挂号平台地址 parameter for the current site
                    // number.
                    _HisUrl = BRARARIO.Common.PubExpanHelper.GetSitePare(Query, BRARARIO.Common.StaticStr.StaitcSiteNo, "公用_预约挂号平台地址");
                }
                return _HisUrl;
            }
            set { _HisUrl = value; }
        }

        private static string HisSimpleUrl
        {
            get
            {
                // Same lazy, non-empty-only caching as HisUrl, for the second endpoint.
                if (string.IsNullOrEmpty(_HisSimpleUrl))
                {
                    BRARARIO.Common.Sql Query = SqlDB.GetIntace();
                    _HisSimpleUrl = BRARARIO.Common.PubExpanHelper.GetSitePare(Query, BRARARIO.Common.StaticStr.StaitcSiteNo, "公用_HIS平台接口地址");
                }
                return _HisSimpleUrl;
            }
            set { _HisSimpleUrl = value; }
        }
        #endregion

        #region 根据交易类型枚举返回交易类型名称
        /// <summary>
        /// 根据交易类型枚举返回交易类型名称
        /// </summary>
        /// <param name="tradeType">交易类型枚举</param>
        /// <returns>交易类型名称</returns>
        public static string GetTradeTypeName(TradeType tradeType)
        {
            // Example: 住院账户状态信息 returns "ZHUYUANZHZTCX", so CreateInParams builds a
            // ZHUYUANZHZTCX_IN root and ExcuteHospitalAccount looks for a reply table of that
            // name.
            switch (tradeType)
            {
                case TradeType.住院费用明细:
                    return "ZHUYUANFYMX";
                case TradeType.住院费用信息:
                    return "ZHUYUANFYXX";
                case TradeType.挂号号源信息:
                    return "GUAHAOHYXX";
                case TradeType.挂号预约:
                    return "GUAHAOYY";
                case TradeType.挂号病人信息查询:
                    return "GUAHAOBRXXCX";
                case TradeType.住院预约:
                    return "ZHUYUANYY";
                case TradeType.挂号预约记录查询:
                    return "YUYUEJLCX";
                case TradeType.上传签约:
                    return "GDT_CONTRACT_PERSON";
                // The dotted name is already complete and is passed as is by GetMedStrInfoEx.
                // Passing this enum value to GetBriviVia would prefix it a second time, giving
                // "HIS4.HIS4.ZHUYUANFYXX".
                case TradeType.HIS4住院费用信息:
                    return "HIS4.ZHUYUANFYXX";
                case TradeType.住院账户状态信息:
                    return "ZHUYUANZHZTCX";
                case TradeType.住院新生儿操作:
                    return "ZHUYUANXSECZ";
                case TradeType.住院费用按核算项目:
                    return "ZHUYUANFYHSXMCX";
                case TradeType.住院费用按项目查询:
                    return "ZHUYUANXMFYMX";
                // Any unmapped value yields an empty name instead of throwing.
                default:
                    return string.Empty;
            }
        }
        #endregion

        #region 调用远程接口
        /// <summary>
        /// 调用远程接口平台,返回值为1时代表成功,若返回值为-1时，TradeOut的值就是错误的描述
        /// </summary>
        /// <param name="TradeType">接口类型名称</param>
        /// <param name="TradeMsg">报文内容</param>
        /// <param name="TradeOut">输出结果</param>
        /// <returns></returns>
        private static int RunService(string TradeType, string TradeMsg, ref string TradeOut)
        {
            // The numeric return code is handed back, but GetBriviVia ignores it.
            return HisApplay.RunService(TradeType, TradeMsg, ref TradeOut);
        }
        #endregion

        #region 组织传入参数
        /// <summary>
        /// 组织传入参数
        /// </summary>
        /// <param name="inParams">传入参数字典</param>
        /// <param name="tradeType">交易类型(相当于WebService的方法名称)</param>
        /// <param name="operatorNo">操作员编号</param>
        /// <param name="operatorName">操作员姓名</param>
        /// <returns></returns>
        private static string CreateInParams(Dictionary<string, string> inParams, string tradeType, string operatorNo, string operatorName)
        {
            string inData = string.Empty;
            // For trade name ZHUYUANZHZTCX the result is <?xml version="1.0"
            // encoding="utf-8"?><ZHUYUANZHZTCX_IN><BASEINFO>…</BASEINFO><BINGRENID>…</BINGRENID>…</ZHUYUANZHZTCX_IN>,
            // with BASEINFO first and one child per dictionary entry after it.
            XmlDocument xmlInDocument = new XmlDocument();
            xmlInDocument.AppendChild(xmlInDocument.CreateXmlDeclaration("1.0", "utf-8", null));
            XmlElement root = xmlInDocument.CreateElement(tradeType + "_IN");
            xmlInDocument.AppendChild(root);
            XmlElement baseInfo = xmlInDocument.CreateElement("BASEINFO");
            root.AppendChild(baseInfo);
            // BASEINFO is filled by parsing markup, so operatorNo and operatorName must be plain
            // text without '<' or '&'. The date is local time as yyyy-MM-dd HH:mm:ss, the six
            // fields from XITONGBS to ZHONGDUANLSH are empty, and MessageId is a new GUID for
            // every request.
            baseInfo.InnerXml = string.Format(
            @"<CAOZUOYDM>{0}</CAOZUOYDM><CAOZUOYXM>{1}</CAOZUOYXM><CAOZUORQ>{2}</CAOZUORQ><XITONGBS>{3}</XITONGBS>
                                              <FENYUANDM>{4}</FENYUANDM><JIGOUDM>{5}</JIGOUDM><JESHOUJGDM>{6}</JESHOUJGDM><ZHONGDUANJBH>{7}</ZHONGDUANJBH>
                                              <ZHONGDUANLSH>{8}</ZHONGDUANLSH><MessageId>{9}</MessageId>"
            , operatorNo, operatorName, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, Guid.NewGuid().ToString());
            XmlElement node;
            foreach (KeyValuePair<string, string> pair in inParams)
            {
                // Keys become element names, so each must be a valid XML name; values go through
                // InnerText and are escaped.
                node = xmlInDocument.CreateElement(pair.Key);
                node.InnerText = pair.Value;
                root.AppendChild(node);
            }
            inData = xmlInDocument.OuterXml;
            return inData;
        }
        #endregion

        #region 将XML字符串转换成数据集
        /// <summary>
        /// 将XML字符串转换成数据集
        /// </summary>
        /// <param name="xmlStr">需要转换的Xml字符串</param>
        /// <returns>返回转换后的数据集</returns>
        private static DataSet XmlToDataSet(string xmlStr)
        {
            // A null or empty reply returns null rather than an empty DataSet, which is why every
            // caller checks for null or missing tables.
            if (!string.IsNullOrEmpty(xmlStr))
            {
                System.IO.StringReader strReader = null;
                XmlTextReader xmlReader = null;
                try
                {
                    DataSet ds = new DataSet();
                    strReader = new System.IO.StringReader(xmlStr);
                    xmlReader = new XmlTextReader(strReader);
                    // With no resolver, DTDs or external entities named in the reply are not
                    // fetched while the DataSet reads it.
                    xmlReader.XmlResolver = null;
                    // Table names are inferred from element names in the reply, which is how
                    // callers find tables such as OUTMSG or JIESUANJG.
                    ds.ReadXml(xmlReader);
                    return ds;
                }
                catch (Exception ex)
                {
                    throw ex;
                }
                finally
                {
                    // The readers are closed only if the XmlTextReader was created; strReader is
                    // always set before it.
                    if (xmlReader != null)
                    {
                        xmlReader.Close();
                        strReader.Close();
                        strReader.Dispose();
                    }
                }
            }
            return null;
        }
        #endregion

        #region 调用His四代接口
        /// <summary>
        /// 调用His4接口
        /// </summary>
        /// <param name="tradeType">接口类型</param>
        /// <param name="inParams">入参</param>
        /// <param name="operatorNo">操作员编号</param>
        /// <param name="operatorName">操作员姓名</param>
        /// <returns>结果集</returns>
        public static DataSet GetBriviVia(TradeType tradeType, Dictionary<string, string> inParams, string operatorNo, string operatorName)
        {
            try
            {
                // This sends the trade name with MsgHead in front to the first endpoint, while the
                // XML root keeps the bare name. For example, 住院费用信息 calls "HIS4.ZHUYUANFYXX" with
                // root ZHUYUANFYXX_IN.
                string tradeTypeName = GetTradeTypeName(tradeType);
                //组织入参
                string inData = CreateInParams(inParams, tradeTypeName, operatorNo, operatorName);
                //访问平台
                string outData = string.Empty;
                RunService(MsgHead + tradeTypeName, inData, ref outData);
                //将接口传回的数据转换成数据集返回
                DataSet result = XmlToDataSet(outData);
                // Whatever text the service left in outData is parsed; the result is null only
                // when it is empty.
                return result;
            }
            catch (Exception ex)
            {
                // Any failure, including a reply that cannot be parsed, reaches the caller as a
                // new Exception whose message carries the original message and stack trace.
                throw new Exception("访问平台接口发生异常：" + ex.Message + ex.StackTrace);
            }
        }
        #endregion

        #region 患者费用信息查询
        /// <summary>
        /// 获取患者费用信息
        /// </summary>
        /// <param name="table">表</param>
        /// <returns>费用信息</returns>
        public static DataTable GetPtExpenseInfo(DataTable table, string EmpNo, string EmpName)
        {
            // Returns null when the input has no rows. Each row's VisitNo is sent as BINGRENID
            // with the other fields empty, one service call per row.
            if (table.Rows == null || table.Rows.Count <= 0) return null;
            DataTable dtResult = null;
            foreach (DataRow dataRow in table.Rows)
            {
                #region 入参
                Dictionary<string, string> inParams = new Dictionary<string, string>();
                inParams.Add("BINGRENID", Convert.ToString(dataRow["VisitNo"]));
                inParams.Add("BINGRENLB", string.Empty);
                inParams.Add("BINGRENXZ", string.Empty);
                inParams.Add("YIBAOKLX", string.Empty);
                inParams.Add("YIBAOKMM", string.Empty);
                inParams.Add("YIBAOKXX", string.Empty);
                inParams.Add("YIBAOBRXX", string.Empty);
                inParams.Add("YILIAOLB", string.Empty);
                inParams.Add("JIESUANLB", string.Empty);
                inParams.Add("HISBRXX", string.Empty);
                inParams.Add("JIAOYANMM", string.Empty);
                #endregion
                //调用His接口
                DataSet result = GetBriviVia(TradeType.住院费用信息, inParams, EmpNo, EmpName);
                // Replies without JIESUANJG, null ones included, are skipped, so the result is
                // null if no row produced that table.
                if (result != null && result.Tables.Contains("JIESUANJG"))
                {
                    if (dtResult == null)
                    {
                        // The first JIESUANJG table is copied so it no longer belongs to the reply
                        // DataSet and can take the extra VisitNo column; later replies are merged
                        // into it.
                        dtResult = result.Tables["JIESUANJG"].Copy();
                        dtResult.Columns.Add("VisitNo");
                        dtResult.Rows[dtResult.Rows.Count - 1]["VisitNo"] = Convert.ToString(dataRow["VisitNo"]);
                    }
                    else
                    {
                        dtResult.Merge(result.Tables["JIESUANJG"]);
                        dtResult.Rows[dtResult.Rows.Count - 1]["VisitNo"] = Convert.ToString(dataRow["VisitNo"]);
                    }
                }
            }
            return dtResult;
        }

        /// <summary>
        /// Same as the DataTable overload, but takes the visit number from each row's BINGRENZYID
        /// column; returns null for an empty list.
        /// </summary>
        public static DataTable GetPtExpenseInfo(List<DataRow> table, string EmpNo, string EmpName)
        {
            if (table.Count>0)
            {
                DataTable dtResult = null;
                foreach (DataRow dataRow in table)
                {
                    #region 入参
                    Dictionary<string, string> inParams = new Dictionary<string, string>();
                    inParams.Add("BINGRENID", Convert.ToString(dataRow["BINGRENZYID"]));
                    inParams.Add("BINGRENLB", string.Empty);
                    inParams.Add("BINGRENXZ", string.Empty);
                    inParams.Add("YIBAOKLX", string.Empty);
                    inParams.Add("YIBAOKMM", string.Empty);
                    inParams.Add("YIBAOKXX", string.Empty);
                    inParams.Add("YIBAOBRXX", string.Empty);
                    inParams.Add("YILIAOLB", string.Empty);
                    inParams.Add("JIESUANLB", string.Empty);
                    inParams.Add("HISBRXX", string.Empty);
                    inParams.Add("JIAOYANMM", string.Empty);
                    #endregion
                    //调用His接口
                    DataSet result = GetBriviVia(TradeType.住院费用信息, inParams, EmpNo, EmpName);
                    if (result != null && result.Tables.Contains("JIESUANJG"))
                    {
                        if (dtResult == null)
                        {
                            dtResult = result.Tables["JIESUANJG"].Copy();
                            dtResult.Columns.Add("VisitNo");
                            dtResult.Rows[dtResult.Rows.Count - 1]["VisitNo"] = Convert.ToString(dataRow["BINGRENZYID"]);
                        }
                        else
                        {
                            dtResult.Merge(result.Tables["JIESUANJG"]);
                            dtResult.Rows[dtResult.Rows.Count - 1]["VisitNo"] = Convert.ToString(dataRow["BINGRENZYID"]);
                        }
                    }
                }
                return dtResult;
            }

            return null;
        }

        /// <summary>
        /// Columns come from the public properties of the first item, in GetProperties order and
        /// with each property's type. Every item is read through those same PropertyInfo objects,
        /// so all must be of that type or derived from it. An empty list gives a table with no
        /// columns, and a Nullable&lt;T&gt; property type is rejected by DataColumn.
        /// </summary>
        public static DataTable ToDataTableTow(IList list)
        {
            DataTable result = new DataTable();
            if (list.Count > 0)
            {
                PropertyInfo[] propertys = list[0].GetType().GetProperties();
                foreach (PropertyInfo pi in propertys)
                {
                    result.Columns.Add(pi.Name, pi.PropertyType);
                }

                for (int i = 0; i < list.Count; i++)
                {
                    ArrayList tempList = new ArrayList();
                    foreach (PropertyInfo pi in propertys)
                    {
                        object obj = pi.GetValue(list[i], null);
                        tempList.Add(obj);
                    }
                    object[] array = tempList.ToArray();
                    // LoadDataRow with acceptChanges true adds each row in Unchanged state; with
                    // no primary key, every item becomes a new row.
                    result.LoadDataRow(array, true);
                }
            }
            return result;
        }

        /// <summary>
        /// 获取患者费用信息(HIS4)
        /// </summary>
        /// <param name="table">表</param>
        /// <returns>费用信息</returns>
        public static DataSet GetPtExpenseInfoEx(DataTable table, string EmpNo, string EmpName, TradeType tradeType = TradeType.HIS4住院费用信息)
        {
            // Returns null for an input without rows. Otherwise returns a DataSet holding only
            // those of JIESUANJG, FEIYONGGLXX and YUJIAOKXX that appeared in at least one reply,
            // so it can be empty.
            if (table.Rows == null || table.Rows.Count <= 0) return null;
            DataSet ds = new DataSet();
            DataTable dtResult = null;
            DataTable feiYongGlxxDt = null;
            DataTable yuJiaoKxxDt = null;
            foreach (DataRow dataRow in table.Rows)
            {
                #region 入参
                Dictionary<string, string> inParams = new Dictionary<string, string>();
                inParams.Add("BINGRENID", Convert.ToString(dataRow["VisitNo"]));
                inParams.Add("BINGRENLB", "TODO");
                inParams.Add("BINGRENXZ", "TODO");
                inParams.Add("YIBAOKLX", "TODO");
                inParams.Add("YIBAOKMM", "TODO");
                inParams.Add("YIBAOKXX", "TODO");
                inParams.Add("YIBAOBRXX", "TODO");
                inParams.Add("YILIAOLB", "TODO");
                inParams.Add("JIESUANLB", "TODO");
                inParams.Add("HISBRXX", "TODO");
                inParams.Add("JIAOYANMM", "TODO");
                #endregion
                string tradeTypeName = "";
                // The XML root is built from 住院费用信息 (ZHUYUANFYXX_IN) whatever tradeType is passed;
                // tradeType only chooses the service name handed to GetMedStrInfoEx.
                tradeTypeName = GetTradeTypeName(TradeType.住院费用信息);
                string inMsg = CreateInParams(inParams, tradeTypeName, EmpNo, EmpName);
                // An empty string here, from an exception or a non-zero return code, makes
                // XmlToDataSet return null, and that row adds nothing.
                string outStr = GetMedStrInfoEx(tradeType, inMsg);
                //调用His接口
                DataSet result = XmlToDataSet(outStr);
                if (result != null && result.Tables.Contains("JIESUANJG"))
                {
                    if (dtResult == null)
                    {
                        // Every row of the copied table gets the visit number, so the merged table
                        // shows which visit each row came from. Later replies are stamped the same
                        // way before Merge, so their rows carry it too.
                        dtResult = result.Tables["JIESUANJG"].Copy();
                        dtResult.Columns.Add("VisitNo");
                        for (int i = 0; i < dtResult.Rows.Count; i++)
                        {
                            dtResult.Rows[i]["VisitNo"] = Convert.ToString(dataRow["VisitNo"]);
                        }
                    }
                    else
                    {
                        DataTable jieSuanDt = result.Tables["JIESUANJG"].Copy();
                        jieSuanDt.Columns.Add("VisitNo");
                        for (int i = 0; i < jieSuanDt.Rows.Count; i++)
                        {
                            jieSuanDt.Rows[i]["VisitNo"] = Convert.ToString(dataRow["VisitNo"]);
                        }
                        dtResult.Merge(jieSuanDt);
                    }
                }

                // FEIYONGGLXX and YUJIAOKXX are collected the same way, each independently of
                // whether the other tables were present.
                if (result != null && result.Tables.Contains("FEIYONGGLXX"))
                {
                    if (feiYongGlxxDt == null)
                    {
                        feiYongGlxxDt = result.Tables["FEIYONGGLXX"].Copy();
                        feiYongGlxxDt.Columns.Add("VisitNo");
                        for (int i = 0; i < feiYongGlxxDt.Rows.Count; i++)
                        {
                            feiYongGlxxDt.Rows[i]["VisitNo"] = Convert.ToString(dataRow["VisitNo"]);
                        }
                    }
                    else
                    {
                        DataTable feiYongGlxxDtTemp = result.Tables["FEIYONGGLXX"].Copy();
                        feiYongGlxxDtTemp.Columns.Add("VisitNo");
                        for (int i = 0; i < feiYongGlxxDtTemp.Rows.Count; i++)
                        {
                            feiYongGlxxDtTemp.Rows[i]["VisitNo"] = Convert.ToString(dataRow["VisitNo"]);
                        }
                        feiYongGlxxDt.Merge(feiYongGlxxDtTemp);
                    }
                }
                //预缴款信息
                if (result != null && result.Tables.Contains("YUJIAOKXX"))
                {
                    if (yuJiaoKxxDt == null)
                    {
                        yuJiaoKxxDt = result.Tables["YUJIAOKXX"].Copy();
                        yuJiaoKxxDt.Columns.Add("VisitNo");
                        for (int i = 0; i < yuJiaoKxxDt.Rows.Count; i++)
                        {
                            yuJiaoKxxDt.Rows[i]["VisitNo"] = Convert.ToString(dataRow["VisitNo"]);
                        }
                    }
                    else
                    {
                        DataTable yuJiaoKxxDtTemp = result.Tables["YUJIAOKXX"].Copy();
                        yuJiaoKxxDtTemp.Columns.Add("VisitNo");
                        for (int i = 0; i < yuJiaoKxxDtTemp.Rows.Count; i++)
                        {
                            yuJiaoKxxDtTemp.Rows[i]["VisitNo"] = Convert.ToString(dataRow["VisitNo"]);
                        }
                        yuJiaoKxxDt.Merge(yuJiaoKxxDtTemp);
                    }
                }
            }
            if (dtResult != null)
                ds.Tables.Add(dtResult);
            if (feiYongGlxxDt != null)
                ds.Tables.Add(feiYongGlxxDt);

            if (yuJiaoKxxDt != null)
                ds.Tables.Add(yuJiaoKxxDt);

            return ds;
        }
        #endregion

        #region 新生儿接口
        /// <summary>
        /// 新生儿信息操作(HIS4)
        /// </summary>
        /// <param name="dataRow">新生儿信息行</param>
        /// <returns>操作结果</returns>
        public static DataSet GetPtNewBornEx(DataRow dataRow, string EmpNo, string EmpName,string HisZone,string InfantId,string CAOZUOLX, TradeType tradeType = TradeType.住院新生儿操作)
        {
            // Returns null for a null row. Otherwise builds one newborn request from the row,
            // sends it through GetMedStrInfoEx and returns the parsed reply, which is null when
            // GetMedStrInfoEx returned an empty string.
            if (dataRow == null) return null;
            #region 入参
            Dictionary<string, string> inParams = new Dictionary<string, string>();
            // For operation type "1", BINGRENID is sent empty; any other type sends the row's
            // VisitID.
            if (CAOZUOLX == "1")
            { inParams.Add("BINGRENID", string.Empty); }
            else
            {
                inParams.Add("BINGRENID", Convert.ToString(dataRow["VisitID"]));
            }
            inParams.Add("BINGRENWBID", InfantId);
            inParams.Add("XINGMING", Convert.ToString(dataRow["InfantName"]));
            // Sex "1" is sent as 男 and every other value, empty included, as 女.
            if (Convert.ToString(dataRow["Sex"]) == "1")
            { inParams.Add("XINGBIE", "男"); }
            else
            {
                inParams.Add("XINGBIE", "女");
            }
            inParams.Add("MUQINZYID", Convert.ToString(dataRow["MotherVisitNo"]));
            inParams.Add("CHUSHENGRQ", Convert.ToString(dataRow["BirthDay"]));
            // DueDate must convert to a DateTime, and DBNull throws. Its time part is dropped, but
            // Convert.ToString still prints the midnight time in the current culture's format.
            inParams.Add("YUCHANQI", Convert.ToString(Convert.ToDateTime(dataRow["DueDate"]).Date));
            inParams.Add("YUNZHOU", Convert.ToString(dataRow["GestationalWeeks"]));
            inParams.Add("YUNZHOUTS", Convert.ToString(dataRow["GestationalDays"]));
            inParams.Add("TAICI", Convert.ToString(dataRow["TregnanciesTimes"]));
            inParams.Add("CHANCI", Convert.ToString(dataRow["DeliveryTimes"]));
            inParams.Add("FENMIANFS", Convert.ToString(dataRow["DeliveryMethods"]));
            inParams.Add("SHENCHANG", Convert.ToString(dataRow["Height"]));
            inParams.Add("TIZHONG", Convert.ToString(dataRow["Weight"]));
            inParams.Add("FUQIXM", Convert.ToString(dataRow["FatherName"]));
            inParams.Add("FENYUANDM", HisZone);
            // The health code is mapped 1→3, 2→2, 3→1, 4→4; anything else sends JIANKANGZK empty.
            if (Convert.ToString(dataRow["health"]) == "1")
            { inParams.Add("JIANKANGZK", "3"); }
            else if (Convert.ToString(dataRow["health"]) == "2")
            { inParams.Add("JIANKANGZK", "2"); }
            else if (Convert.ToString(dataRow["health"]) == "3")
            { inParams.Add("JIANKANGZK", "1"); }
            else if (Convert.ToString(dataRow["health"]) == "4")
            { inParams.Add("JIANKANGZK", "4"); }
            else
            {
                inParams.Add("JIANKANGZK", string.Empty);
            }
            
            inParams.Add("JIANDANGREN", Convert.ToString(dataRow["CreateUser"]));
            inParams.Add("JIANDANGRQ", Convert.ToString(dataRow["CreateTime"]));
            inParams.Add("DENGJIREN", Convert.ToString(dataRow["SignUser"]));
            inParams.Add("DENGJIRQ", Convert.ToString(dataRow["SignTime"]));
            inParams.Add("CAOZUOLX", CAOZUOLX);
            #endregion
            string tradeTypeName = "";
            // The XML root uses 住院新生儿操作's name even when another tradeType is passed, since
            // tradeType only picks the service name.
            tradeTypeName = GetTradeTypeName(TradeType.住院新生儿操作);
            string inMsg = CreateInParams(inParams, tradeTypeName, EmpNo, EmpName);
            string outStr = GetMedStrInfoEx(tradeType, inMsg);
            //调用His接口
            DataSet result = XmlToDataSet(outStr);
            return result;

        
        }
        #endregion

        #region 获取住院患者账户状态信息
        /// <summary>
        /// 住院患者账户状态操作(HIS4)
        /// </summary>
        /// <param name="table">表</param>
        /// <returns>账户状态信息</returns>
        public static DataSet ExcuteHospitalAccount(DataTable table, string EmpNo, string EmpName, TradeType tradeType = TradeType.住院账户状态信息)
        {
            // Returns null when the input has no rows. Each row supplies VisitNo and the four
            // operation columns, sent as text exactly as stored, and the ZHUYUANZHZTCX tables from
            // the replies are merged. No VisitNo column is added here. The DataSet is empty, not
            // null, when no reply carried the table.
            if (table.Rows == null || table.Rows.Count <= 0) return null;
            DataSet ds = new DataSet();
            DataTable dt = null;
            foreach (DataRow dataRow in table.Rows)
            {
                #region 入参
                Dictionary<string, string> inParams = new Dictionary<string, string>();
                inParams.Add("BINGRENID", Convert.ToString(dataRow["VisitNo"]));
                inParams.Add("CAOZUOLX", Convert.ToString(dataRow["CAOZUOLX"]));
                inParams.Add("XINZENGJE", Convert.ToString(dataRow["XINZENGJE"]));
                inParams.Add("DONGJIEZTJSFS", Convert.ToString(dataRow["DONGJIEZTJSFS"]));
                inParams.Add("DONGJIEXE", Convert.ToString(dataRow["DONGJIEXE"]));
                #endregion
                string tradeTypeName = "";
                tradeTypeName = GetTradeTypeName(TradeType.住院账户状态信息);
                string inMsg = CreateInParams(inParams, tradeTypeName, EmpNo, EmpName);
                string outStr = GetMedStrInfoEx(tradeType, inMsg);
                //调用His接口
                DataSet result = XmlToDataSet(outStr);
                if (result != null && result.Tables.Contains("ZHUYUANZHZTCX"))
                {
                    if (result != null && result.Tables.Contains("ZHUYUANZHZTCX"))
                    {
                        if (dt == null)
                        {
                            dt = result.Tables["ZHUYUANZHZTCX"].Copy();
                        }
                        else
                        {
                            DataTable dt2 = result.Tables["ZHUYUANZHZTCX"].Copy();
                            dt.Merge(dt2);
                        }
                    }
                }
            }
            if (dt != null)
                ds.Tables.Add(dt);
            return ds;
        }
        #endregion

        #region 上传患者签约信息
        /// <summary>
        /// 上传患者签约信息
        /// </summary>
        /// <param name="VisitNo">挂号流水号</param>
        /// <param name="EmpNo">操作员编号</param>
        /// <param name="EmpName">操作员姓名</param>
        /// <returns>上传成功标识</returns>
        /// 
        public static bool UploadPtContractInfo(string VisitNo, string EmpNo, string EmpName)
        {
            try
            {
                // The request is the visit number followed by '#', and the reply is '#'-separated.
                // Only a first field of "1" counts as success: "1#..." gives true, while "0#..."
                // gives false and is logged with the whole reply.
                string inMsg = string.Format("{0}#", VisitNo);
                string outMsg = GetMedStrInfo(TradeType.上传签约, inMsg);
                // An empty reply, which GetMedStrInfo returns for any code other than 1 or on an
                // exception, gives false without a log entry here.
                if (string.IsNullOrEmpty(outMsg)) return false;
                string[] outMsgArr = outMsg.Split('#');
                bool result = outMsgArr[0].Trim() == "1";
                if (!result)
                    BRARARIO.Common.Log4Net.Log4net.Error("签约出差:" + outMsg);
                return result;
            }
            catch (Exception ex)
            {
                // Exceptions are logged and turned into false, so callers only ever see a bool.
                BRARARIO.Common.Log4Net.Log4net.Error("上传签约信息失败" + ex);
                return false;
            }
        }
        #endregion

        #region 调用His远程接口
        /// <summary>
        /// 调用His远程接口
        /// </summary>
        /// <param name="tradeType">接口交易类型名称</param>
        /// <param name="inData">输入信息</param>
        /// <returns>输出信息，调用失败时返回string.Empty</returns>
        public static string GetMedStrInfo(TradeType tradeType, string inData)
        {
            try
            {
                // Success here means return code 1. Any other code or an exception gives an empty
                // string, and only the exception is logged.
                string tradeTypeName = GetTradeTypeName(tradeType);
                string outMsg = string.Empty;
                int ret = RunSimpleService(tradeTypeName, inData, ref outMsg);
                if (ret != 1)
                {

                    return string.Empty;
                }
                return outMsg;
            }
            catch (Exception ex)
            {
                BRARARIO.Common.Log4Net.Log4net.Error("访问平台接口发生异常：" + ex.Message + ex.StackTrace);
                return string.Empty;
            }
        }

        public static string GetMedStrInfoEx(TradeType tradeType, string inData)
        {
            try
            {
                // Same as GetMedStrInfo except that success means return code 0; this is the
                // variant the HIS4 expense, newborn and account helpers use.
                string tradeTypeName = GetTradeTypeName(tradeType);
                string outMsg = string.Empty;
                int ret = RunSimpleService(tradeTypeName, inData, ref outMsg);
                if (ret != 0)
                {
                    return string.Empty;
                }
                return outMsg;
            }
            catch (Exception ex)
            {
                BRARARIO.Common.Log4Net.Log4net.Error("访问平台接口发生异常：" + ex.Message + ex.StackTrace);
                return string.Empty;
            }
        }

        /// <summary>
        /// 调用远程接口平台,返回值为1时代表成功,若返回值为-1时，TradeOut的值就是错误的描述
        /// </summary>
        /// <param name="TradeType">接口类型名称</param>
        /// <param name="TradeMsg">报文内容</param>
        /// <param name="TradeOut">输出结果</param>
        /// <returns></returns>
        private static int RunSimpleService(string TradeType, string TradeMsg, ref string TradeOut)
        {
            // Uses the second client; the code is passed back unchanged for GetMedStrInfo and
            // GetMedStrInfoEx to judge.
            return HisSimpleApplay.RunService(TradeType, TradeMsg, ref TradeOut);
        }
        #endregion

        #region 调用His接口(普通类型，直接返回变更后状态)
        /// <summary>
        /// Builds the XML request like GetBriviVia, but sends the bare trade name (no "HIS4."
        /// prefix) to the simple endpoint. The return code is ignored.
        /// </summary>
        public static DataSet GetSimpleBriviVia(TradeType tradeType, Dictionary<string, string> inParams, string operatorNo, string operatorName)
        {
            try
            {
                // Used by PtCostFreezeHelper for account state. An empty reply gives null, and any
                // failure is rethrown as a new Exception carrying the original message and stack
                // trace.
                string tradeTypeName = GetTradeTypeName(tradeType);
                //组织入参
                string inData = CreateInParams(inParams, tradeTypeName, operatorNo, operatorName);
                //访问平台
                string outData = string.Empty;
                RunSimpleService(tradeTypeName, inData, ref outData);
                //将接口传回的数据转换成数据集返回
                DataSet result = XmlToDataSet(outData);
                return result;
            }
            catch (Exception ex)
            {
                throw new Exception("访问平台接口发生异常：" + ex.Message + ex.StackTrace);
            }
        }
        #endregion
    }
}
