/*
 * Wraps a single log4net logger behind static Error and Info methods. The second Log4net class, in
 * namespace Log4Net, forwards its three Error overloads to the first, so both names write to the
 * same logger. Configuration happens once, in the static constructor, before the first message is
 * logged.
 */
using System;

namespace BRARARIO.Common.Log4Net
{
    /// <summary>
    /// log4net 日志门面，配置取自宿主程序的配置文件
    /// </summary>
    public static class Log4net
    {
        private static readonly log4net.ILog Log;

        static Log4net()
        {
            // Configure with no arguments reads the log4net section of the host application's
            // configuration file; if this initializer throws, every later call fails with
            // TypeInitializationException.
            log4net.Config.XmlConfigurator.Configure();
            Log = log4net.LogManager.GetLogger(typeof(Log4net));
        }

        /// <summary>错误</summary>
        public static void Error(string msg) { Log.Error(msg); }
        /// <summary>错误及异常</summary>
        public static void Error(string msg, Exception ex) { Log.Error(msg, ex); }
        /// <summary>异常</summary>
        public static void Error(Exception ex) { Log.Error(ex.Message, ex); }
        /// <summary>信息</summary>
        public static void Info(string msg) { Log.Info(msg); }
    }
}

namespace Log4Net
{
    /// <summary>
    /// 同一 log4net 日志门面（全局命名空间 Log4Net 下的名称）
    /// </summary>
    public static class Log4net
    {
        /// <summary>错误</summary>
        public static void Error(string msg) { BRARARIO.Common.Log4Net.Log4net.Error(msg); }
        /// <summary>错误及异常</summary>
        public static void Error(string msg, Exception ex) { BRARARIO.Common.Log4Net.Log4net.Error(msg, ex); }
        /// <summary>异常</summary>
        public static void Error(Exception ex) { BRARARIO.Common.Log4Net.Log4net.Error(ex); }
    }
}
