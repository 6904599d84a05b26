/*
 * Date helpers that compare or trim DateTime values by round-tripping them through a format
 * string.
 */
using System;

namespace BRARARIO.Common
{
    public static class DateTimeExtend
    {
        /// <summary>
        /// 日期相等
        /// </summary>
        /// <param name="dt"></param>
        /// <param name="dt2"></param>
        /// <param name="fromat"></param>
        /// <returns></returns>
        public static bool  DateEqual(this DateTime dt,DateTime dt2, string fromat)
        {
            return dt.ToString(fromat) == dt2.ToString(fromat);
        }
        /// <summary>
        /// Drops whatever the format omits; for example, "yyyy-MM-dd HH:mm" clears the seconds. The
        /// text is parsed back using the current culture.
        /// </summary>
        public static DateTime ToFromat(this DateTime dt,string format)
        {
            return Convert.ToDateTime(dt.ToString(format));
        }
    }
}
