/*
 * Shared helpers for the scheduler programs: timestamped console output, Json.NET wrappers,
 * configuration read from appSettings, and control of task-host processes. ConfigConst keeps its
 * settings in static fields, which stay at their defaults (null lists, zero, false) until
 * LoadFunctionNumberConf and GetSchedulerConfig are called. GetRootPath is the base for both the
 * TaskHost path and the Log folder. SetLastScheduleTaskHostProcessIdList writes one key back into
 * the executable's config file and refreshes the cached section, so later GetAppSetting calls see
 * the new value. Utility kills or probes processes by id and ignores lookup failures.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using Newtonsoft.Json;

namespace BraveTra.Common
{
    /// <summary>
    /// 日志级别
    /// </summary>
    public enum LogLevel
    {
        /// <summary>
        /// Log.WriteLog writes the member name into each log line, so renaming a member changes the
        /// log text.
        /// </summary>
        LogInfo,
        LogError,
        Error
    }

    /// <summary>
    /// 控制台输出(带时间)
    /// </summary>
    public class ConsoleWrite
    {
        public static readonly ConsoleWrite Instance = new ConsoleWrite();

        public void WriteLine(string msg)
        {
            // The time is local; a line reads "yyyy-MM-dd HH:mm:ss message".
            Console.WriteLine(string.Format("{0:yyyy-MM-dd HH:mm:ss} {1}", DateTime.Now, msg));
        }
    }

    /// <summary>
    /// JSON转换
    /// </summary>
    public static class JsonConvertHelper
    {
        public static string ObjectToJson(object obj)
        {
            return JsonConvert.SerializeObject(obj);
        }

        public static T JsonToObject<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }

        /// <summary>
        /// 取枚举的Description描述
        /// </summary>
        public static string EnumToDesc(this Enum value)
        {
            // The attribute is looked up on the enum field named by value.ToString(). A value that
            // is not a single named member has no such field, so GetField gives null and this line
            // throws.
            var attr = value.GetType().GetField(value.ToString()).GetCustomAttributes(typeof(DescriptionAttribute), false).FirstOrDefault() as DescriptionAttribute;
            // Without a DescriptionAttribute the member name is returned, so LogLevel.Error gives
            // "Error", while CronTimeType members give their Description text.
            return attr == null ? value.ToString() : attr.Description;
        }
    }

    /// <summary>
    /// 配置项(成员名即配置文件appSettings中的键名)
    /// </summary>
    public static class ConfigConst
    {
        private static readonly object lockObj = new object();
        /// <summary>
        /// A key such as "FunctionNumber.pub_tran_getgrouplist" is stored in FunctionNumberDic
        /// under "pub_tran_getgrouplist".
        /// </summary>
        private const string FUNCTION_NUMBER_PREFIX = "FunctionNumber.";

        /// <summary>
        /// 业务服务功能号(功能名-功能号)
        /// </summary>
        public static Dictionary<string, int> FunctionNumberDic = new Dictionary<string, int>();
        public static string SchedulerIP;
        public static int SchedulerPort;
        /// <summary>
        /// Both lists are null until GetSchedulerConfig runs.
        /// </summary>
        public static List<int> SchedulerGroupIdList;
        public static List<int> LastScheduleTaskHostProcessIdList;
        public static bool IsStartTaskSchedulerLaunch;
        public static bool SchedulerIsUseThisConfig;
        public static bool SchedulerIsAutoScheduleTask;
        public static bool SchedulerIsTaskRunFailRetry;
        public static int SchedulerRetryStartTaskInterval;

        public static string GetAppSetting(string key)
        {
            // A missing key gives "", so int.Parse on an absent numeric setting throws
            // FormatException, and the "true" checks give false.
            return ConfigurationManager.AppSettings[key] ?? "";
        }

        private static List<int> ToIntList(string value)
        {
            // "1, 2,,3" gives [1, 2, 3], because empty pieces are dropped and the rest are
            // trimmed. "" gives an empty list, and any piece that is not a number throws
            // FormatException.
            return value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(p => int.Parse(p.Trim())).ToList();
        }

        /// <summary>
        /// 加载业务服务功能号
        /// </summary>
        public static void LoadFunctionNumberConf()
        {
            // The prefix match is case-sensitive. Reloading overwrites entries that are still
            // configured and keeps entries whose keys were removed.
            foreach (string key in ConfigurationManager.AppSettings.AllKeys.Where(p => p.StartsWith(FUNCTION_NUMBER_PREFIX)))
            {
                // The value must be an integer, or the load stops with a FormatException.
                FunctionNumberDic[key.Substring(FUNCTION_NUMBER_PREFIX.Length)] = int.Parse(GetAppSetting(key));
            }
        }

        /// <summary>
        /// 读取调度器配置
        /// </summary>
        public static void GetSchedulerConfig()
        {
            SchedulerIP = GetAppSetting("SchedulerIP");
            SchedulerPort = int.Parse(GetAppSetting("SchedulerPort"));
            SchedulerGroupIdList = ToIntList(GetAppSetting("SchedulerGroupIdList"));
            LastScheduleTaskHostProcessIdList = ToIntList(GetAppSetting("LastScheduleTaskHostProcessIdList"));
            // Only the exact lowercase "true" switches these flags on; "True" or "1" give false.
            IsStartTaskSchedulerLaunch = GetAppSetting("IsStartTaskSchedulerLaunch") == "true";
            SchedulerIsUseThisConfig = GetAppSetting("SchedulerIsUseThisConfig") == "true";
            SchedulerIsAutoScheduleTask = GetAppSetting("SchedulerIsAutoScheduleTask") == "true";
            SchedulerIsTaskRunFailRetry = GetAppSetting("SchedulerIsTaskRunFailRetry") == "true";
            SchedulerRetryStartTaskInterval = int.Parse(GetAppSetting("SchedulerRetryStartTaskInterval"));
        }

        /// <summary>
        /// 根目录:配置了RootPath取配置,否则为程序所在目录
        /// </summary>
        public static string GetRootPath()
        {
            string path = GetAppSetting("RootPath");
            // A blank or whitespace-only setting falls back to the program folder; any other value
            // is returned untrimmed.
            return path.Trim() == "" ? AppDomain.CurrentDomain.BaseDirectory : path;
        }

        /// <summary>
        /// TaskHost程序路径
        /// </summary>
        public static string GetTaskHostDll()
        {
            // If TaskHostDll is an absolute path, Path.Combine returns it unchanged and the root
            // is ignored.
            return Path.Combine(GetRootPath(), GetAppSetting("TaskHostDll"));
        }

        /// <summary>
        /// 保存调度器启动的TaskHost进程ID到配置文件
        /// </summary>
        public static void SetLastScheduleTaskHostProcessIdList(string pids)
        {
            // The lock serializes writers inside this process only; other processes can still
            // write the same file.
            lock (lockObj)
            {
                Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                // The key must already exist in the file's appSettings, because the indexer gives
                // null for an unknown key and setting Value then throws.
                config.AppSettings.Settings["LastScheduleTaskHostProcessIdList"].Value = pids;
                config.Save(ConfigurationSaveMode.Modified);
                // Without this refresh, ConfigurationManager.AppSettings would keep returning the
                // cached old value.
                ConfigurationManager.RefreshSection("appSettings");
            }
        }
    }

    /// <summary>
    /// 通用工具
    /// </summary>
    public static class Utility
    {
        /// <summary>
        /// Given without an extension, which is the form Process.GetProcessesByName and ProcessName
        /// use.
        /// </summary>
        private const string TASK_HOST_PROCESS_NAME = "BraveTra.TaskHost";

        public static string ComputerName
        {
            get { return Environment.MachineName; }
        }

        public static string UrlEncode(string str)
        {
            return WebUtility.UrlEncode(str);
        }

        public static void KillProcess(int pid)
        {
            KillProcess(pid, null);
        }

        /// <summary>
        /// 结束进程(指定进程名时,仅当进程名相同才结束)
        /// </summary>
        public static void KillProcess(int pid, string processName)
        {
            try
            {
                // GetProcessById throws when no such process exists, and Kill throws if the
                // process has already exited; the catch below swallows both.
                using var process = Process.GetProcessById(pid);
                // A null name kills whatever process has that id. A name guards against a reused
                // pid now belonging to another program.
                if (processName == null || process.ProcessName == processName)
                {
                    process.Kill();
                }
            }
            catch (Exception)//进程不存在或已退出
            {
            }
        }

        public static bool IsTaskHostProcessExist(int pid)
        {
            // Pid 0 answers false without any lookup.
            if (pid == 0) return false;
            try
            {
                using var process = Process.GetProcessById(pid);
                return !process.HasExited;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static void KillAllTaskHostProcess()
        {
            // Processes are already filtered by name here, so the overload without a name check is
            // used.
            foreach (var process in Process.GetProcessesByName(TASK_HOST_PROCESS_NAME))
            {
                KillProcess(process.Id);
            }
        }
    }
}
