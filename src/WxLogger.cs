using System;
using System.Diagnostics;

namespace WxDocEditor
{
    /// <summary>
    /// 日志类
    /// </summary>
    public static class WxLogger
    {
        /// <summary>
        /// 打印日志到控制台
        /// </summary>
        /// <param name="msg"></param>
        public static void Trace(string msg)
        {
            Console.WriteLine(msg);
            System.Diagnostics.Trace.WriteLine("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "]" + msg);
            System.Diagnostics.Trace.Flush();
        }

        /// <summary>
        /// 产生debug等级
        /// </summary>
        /// <param name="message"></param>
        public static void Debug(string message)
        {
            string displayMessage = FormatString("Debug", message);
        }

        /// <summary>
        /// 产生error等级
        /// </summary>
        /// <param name="message"></param>
        public static void Error(string message)
        {
            string displayMessage = FormatString("Error", message);


#if TRACE
            System.Diagnostics.Trace.TraceError(displayMessage);
#endif
        }

        /// <summary>
        /// 产生Error等级
        /// </summary>
        /// <param name="message"></param>
        public static void Error(Exception ex)
        {
            string displayMessage = FormatString("Error", ex.Message);

#if TRACE
            System.Diagnostics.Trace.TraceError(displayMessage);
#endif
        }

        /// <summary>
        /// 产生warning等级
        /// </summary>
        /// <param name="message"></param>
        public static void Warning(string message)
        {
            string displayMessage = FormatString("Warning", message);

#if TRACE
            System.Diagnostics.Trace.TraceWarning(displayMessage);
#endif
        }

        /// <summary>
        /// 产生Info等级
        /// </summary>
        /// <param name="message"></param>
        public static void Info(string message)
        {
            string displayMessage = FormatString("Info", message);

#if TRACE
            System.Diagnostics.Trace.TraceInformation(displayMessage);
#endif
        }

        /// <summary>
        /// 对日志进行格式化
        /// </summary>
        /// <param name="type"></param>
        /// <param name="message"></param>
        /// <returns></returns>
        private static string FormatString(string type, string message)
        {
            StackTrace stackTrace = new StackTrace(true);
            Type callerType = stackTrace.GetFrame(2).GetMethod().DeclaringType;
            string methodName = stackTrace.GetFrame(2).GetMethod().Name;

            return $@"[{type}]{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")},{callerType.Name}->{methodName}:{message}";
        }

    }
}
