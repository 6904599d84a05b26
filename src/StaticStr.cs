namespace BRARARIO.Common
{
    /// <summary>
    /// 静态常量
    /// </summary>
    internal class StaticStr
    {
        /// <summary>
        /// JY 系统用户名
        /// </summary>
        public static readonly string UpdateUser = "8188";

        /// <summary>
        /// SiteNo,默认‘0000’ 
        /// </summary>
        public static readonly string StaitcSiteNo = "0000";

        /// <summary>
        /// 静脉药局 V_In_PIVAQC.DivisorDose 静脉药物处方调剂反馈数据 DivisorDose 溶媒  (EveryTotDrugQty 每一组药品分母系数)
        /// </summary>
        public static readonly string StaticDivisorDose = "EveryTotDrugQty";
    }
}
