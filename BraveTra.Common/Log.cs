/*
 * Appends timestamped lines to text files in a Log folder under ConfigConst.GetRootPath(), one
 * file per log name per day. Both public methods format a message and pass it to WriteLog, which
 * creates the folder if needed and appends under a process-wide lock.
 */
using System;
using System.IO;

namespace BraveTra.Common.Log
{
    /// <summary>
    /// 文件日志:写入根目录下Log文件夹
    /// </summary>
    public static class Log
    {
        private static readonly object lockObj = new object();

        /// <summary>
        /// 调度器日志,按任务组分文件
        /// </summary>
        public static void SchedulerWriteLog(LogLevel level, int groupOrder, string taskId, string title, string text)
        {
            // With groupOrder 3 and taskId "3_1", the line goes to "Scheduler_3_yyyyMMdd.log" as
            // "[3_1] title text".
            WriteLog(string.Format("Scheduler_{0}", groupOrder), level, string.Format("[{0}] {1} {2}", taskId, title, text));
        }

        /// <summary>
        /// 管理日志,按日志名分文件
        /// </summary>
        public static void MgrWriteLog(LogLevel level, string logName, string title, string text)
        {
            WriteLog(logName, level, title + " " + text);
        }

        private static void WriteLog(string logName, LogLevel level, string content)
        {
            lock (lockObj)
            {
                string dir = Path.Combine(ConfigConst.GetRootPath(), "Log");
                Directory.CreateDirectory(dir);
                string file = Path.Combine(dir, string.Format("{0}_{1:yyyyMMdd}.log", logName, DateTime.Now));
                // Each line reads "yyyy-MM-dd HH:mm:ss.fff Level content".
                File.AppendAllText(file, string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2}{3}", DateTime.Now, level, content, Environment.NewLine));
            }
        }
    }
}
