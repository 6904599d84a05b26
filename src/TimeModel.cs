using System;
using System.Collections.Generic;
using System.Linq;

namespace BRARARIO.Common
{
    /// <summary>
    /// 时间处理
    /// </summary>
    public class TimeModel
    {
        /// <summary>
        /// 初始化
        /// </summary>
        public TimeModel()
        {
            ExpandTime = new List<DTTemp>();
        }

        private List<DTTemp> expandTime;
        /// <summary>
        /// 执行时间
        /// </summary>
        public List<DTTemp> ExpandTime
        {
            get { return expandTime; }
            set { expandTime = value; }
        }

        private int dayNum;
        /// <summary>
        /// 天数
        /// </summary>
        public int DayNum
        {
            get { return dayNum; }
            set { dayNum = value; }
        }

        /// <summary>
        /// 格式化
        /// </summary>
        public void Format()
        {
            // Does nothing when the list is empty, because Min would throw on an empty sequence. A
            // null list is not guarded, so a null assigned through the setter makes Any throw
            // here.
            if (this.ExpandTime.Any())
            {
                // The list is replaced with a new sorted copy. Callers holding the old list keep
                // the unsorted order and do not see any Index2 values written below.
                this.ExpandTime = this.ExpandTime.OrderBy(n => n.ExpandTime).ToList();
                // This is the earliest time, the same as the first element after the sort. Only
                // its date part is used, to pick out the first day.
                DateTime firstTime = this.ExpandTime.Min(n => n.ExpandTime);
                //将第一天的时间提取出来
                List<DTTemp> dtFristDayTemp = this.ExpandTime.Where(n => n.ExpandTime.Date == firstTime.Date).ToList();
                //求出第一天的时间与用药总天数的差
                int firstOffset = this.DayNum - dtFristDayTemp.Count() - 1;
                // The first-day items are in ascending time order, so offsets rise with the time
                // of day. Example: DayNum 7 with 3 first-day doses gives firstOffset = 7 - 3 - 1 = 3, so
                // the offsets are 3, 4 and 5. A small DayNum or a large first-day count can make
                // the offsets negative. Only first-day items get Index2, and later days keep their
                // previous value. IsFirstDay is not set here.
                for (var i = 0; i < dtFristDayTemp.Count(); i++)
                {
                    //此属性标识，用于保存与表格的列偏移量
                    dtFristDayTemp[i].Index2 = firstOffset + i;
                }
            }
        }

    }
    /// <summary>
    /// 时间临时类
    /// </summary>
    public class DTTemp
    {
        /// <summary>
        /// 初始化
        /// </summary>
        public DTTemp()
        {

        }
        /// <summary>
        /// The backing field for Index2 comes before the other fields but is exposed through the
        /// property further down.
        /// </summary>
        private int index2;


        private DateTime expandTime;
        /// <summary>
        /// 执行时间
        /// </summary>
        public DateTime ExpandTime
        {
            get { return expandTime; }
            set { expandTime = value; }
        }

        private bool isFirstDay;

        /// <summary>
        /// 标识头一天
        /// </summary>
        public bool IsFirstDay
        {
            get { return isFirstDay; }
            set { isFirstDay = value; }
        }
        /// <summary>
        /// 标记 上一次列偏移量
        /// </summary>
        public int Index2
        {
            get { return index2; }
            set { index2 = value; }
        }  

    }
}
