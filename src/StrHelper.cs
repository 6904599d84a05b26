using System;
using System.Collections.Generic;

namespace BRARARIO.Common
{
    /// <summary>
    /// 字符串转换帮助
    /// </summary>
    public static class StrHelper
    {
        /// <summary>
        /// 对象转字符串，null 与 DBNull 为空串
        /// </summary>
        public static string Obj2Str(object obj)
        {
            return obj == null || obj is DBNull ? string.Empty : obj.ToString();
        }

        /// <summary>
        /// 对象转字符串并去掉首尾空白
        /// </summary>
        public static string Obj2StrTrim(this object obj)
        {
            return Obj2Str(obj).Trim();
        }

        /// <summary>
        /// 转换为整数，失败为 0
        /// </summary>
        public static int TryParseByInt32(string str)
        {
            int result;
            return int.TryParse(str, out result) ? result : 0;
        }
    }

    /// <summary>
    /// 集合扩展
    /// </summary>
    public static class EnumerableExtension
    {
        /// <summary>
        /// 对每个元素执行操作
        /// </summary>
        public static void ForEach<T>(this IEnumerable<T> source, Action<T> action)
        {
            foreach (T item in source)
            {
                action(item);
            }
        }
    }

    /// <summary>
    /// 时间常量
    /// </summary>
    public static class Time
    {
        /// <summary>
        /// 最大时间，作为取时间失败的返回值
        /// </summary>
        public static readonly DateTime MaxDateTime = DateTime.MaxValue;
    }

    /// <summary>
    /// 异常日志
    /// </summary>
    public static class LogManager
    {
        /// <summary>
        /// 记录异常
        /// </summary>
        public static void LogError(Exception ex)
        {
            Log4Net.Log4net.Error(ex);
        }
    }
}
