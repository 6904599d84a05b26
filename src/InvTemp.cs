/*
 * Holds the intravenous dispensary settings that PubCommon.GetIpInv fills in. Working hours are
 * stored as integers with the colon removed, so "08:30" becomes 830. The class also holds two
 * dispensary codes and a number of extension days.
 */
namespace BRARARIO.Common
{
    public class InvTemp
    {
        int startTime;
        int endTime;
        string impInvo;
        string otherInvo;
        int extendDay;
        public int StartTime
        {
            get { return startTime; }
            set { startTime = value; }
        }
        public int EndTime
        {
            get { return endTime; }
            set { endTime = value; }
        }
        public string ImpInvo
        {
            get { return impInvo; }
            set { impInvo = value; }
        }
        public string OtherInvo
        {
            get { return otherInvo; }
            set { otherInvo = value; }
        }
        /// <summary>
        /// 延长展开天数
        /// </summary>
        public int ExtendDay
        {
            get { return extendDay; }
            set { extendDay = value; }
        }
    }

}
