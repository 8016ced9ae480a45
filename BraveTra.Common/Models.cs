/*
 * Data shapes for task groups, tasks and their schedules, serialized with Json.NET through
 * JsonConvertHelper. A TaskConfig carries a TaskSchedulePolicy whose CronTimeRangeList holds begin
 * and end CronTime points. Each CronTime turns its HHmmss time and optional yyyyMMdd date into a
 * Quartz cron expression, and its Guid identifies that point in job keys and lookups. InitInTime
 * compares the current local time with the ranges and stores the result in IsInTimeRange.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BraveTra.Common
{
    #region 任务组
    public class TaskGroup
    {
        public int GroupOrder { get; set; }
        public string GroupName { get; set; }
        public TaskGroupConfigContent TaskGroupConfigContent { get; set; }
        public string SchedulerComputerName { get; set; }
        public string SchedulerIpAddr { get; set; }
        public int SchedulerPort { get; set; }
        public string Remark { get; set; }

        public string ToJsonString()
        {
            return JsonConvertHelper.ObjectToJson(this);
        }
    }

    /// <summary>
    /// 任务组调度配置
    /// </summary>
    public class TaskGroupConfigContent
    {
        public bool IsAutoScheduleTask { get; set; }
        public int RetryStartTaskInterval { get; set; }

        public static TaskGroupConfigContent JsonToObject(string json)
        {
            return JsonConvertHelper.JsonToObject<TaskGroupConfigContent>(json);
        }

        public string ToJsonString()
        {
            return JsonConvertHelper.ObjectToJson(this);
        }
    }
    #endregion

    #region 任务
    /// <summary>
    /// Json.NET with default settings writes enums as numbers, so reordering these members changes
    /// the meaning of stored values.
    /// </summary>
    public enum TaskRunStatus
    {
        NotReady,
        BootIng,
        RunIng,
        RunEnd,
        StopIng
    }

    public class TaskConfig
    {
        public int TaskGroupOrder { get; set; }
        public string TaskGroupName { get; set; }
        public int Order { get; set; }
        public string TaskName { get; set; }
        public bool Enabled { get; set; }
        public string TaskDllName { get; set; }
        public string TaskClassName { get; set; }
        public TaskSchedulePolicy TaskSchedulePolicy { get; set; }
        public string TaskConfigContent { get; set; }
        public TaskRunStatus TaskRunStatus { get; set; }
        public string TaskRunProcess { get; set; }
        public int ProcessId { get; set; }

        /// <summary>
        /// 任务标识:组序号_任务序号
        /// </summary>
        public string ID
        {
            // Group 2, task order 5 gives "2_5". This is the form GetTaskConfig(id) and IsTaskHost
            // work with.
            get { return string.Format("{0}_{1}", TaskGroupOrder, Order); }
        }

        public string ToJsonString()
        {
            return JsonConvertHelper.ObjectToJson(this);
        }
    }
    #endregion

    #region 调度策略
    public enum RunPolicy
    {
        StartRun
    }

    public enum RunStyle
    {
        FullTime,//时间段内一直运行
        IntervalTime//时间段内间隔运行
    }

    /// <summary>
    /// 调度时间点
    /// </summary>
    public class CronTime
    {
        /// <summary>
        /// Used by Json.NET when deserializing; StringTime and StringDate stay null until set.
        /// </summary>
        public CronTime()
        {
        }

        /// <summary>
        /// 只在指定日期时间执行一次
        /// </summary>
        public CronTime(DateTime time)
        {
            // A time of 08:30:00 gives StringTime "083000".
            StringTime = time.ToString("HHmmss");
            StringDate = time.ToString("yyyyMMdd");
        }

        public string StringTime { get; set; }//HHmmss
        public string StringDate { get; set; }//yyyyMMdd,为空时每天执行
        /// <summary>
        /// Each construction draws a new Guid, and Json.NET overwrites it with the stored value
        /// when one is present. A point therefore keeps its identity across a round trip only if
        /// its Guid was serialized.
        /// </summary>
        public Guid Guid { get; set; } = Guid.NewGuid();

        public string CronExpression
        {
            get
            {
                // Quartz fields are seconds, minutes, hours, day-of-month, month, day-of-week and
                // an optional year. "083000" with no date gives "00 30 08 * * ?", which fires
                // daily. StringTime must have 6 characters, or Substring throws.
                string time = string.Format("{0} {1} {2}", StringTime.Substring(4, 2), StringTime.Substring(2, 2), StringTime.Substring(0, 2));
                if (string.IsNullOrEmpty(StringDate)) return time + " * * ?";
                // A date gives "ss mm HH dd MM ? yyyy", which fires once on that day. StringDate
                // must have 8 characters.
                return string.Format("{0} {1} {2} ? {3}", time, StringDate.Substring(6, 2), StringDate.Substring(4, 2), StringDate.Substring(0, 4));
            }
        }
    }

    public class TaskSchedulePolicy
    {
        public class CronTimeRange
        {
            public CronTime BeginCron { get; set; }
            public CronTime EndCron { get; set; }
        }

        public RunPolicy RunPolicy { get; set; }
        public RunStyle RunStyle { get; set; }
        public List<CronTimeRange> CronTimeRangeList { get; set; } = new List<CronTimeRange>();
        public int SuccessRunInterval { get; set; }//秒
        public int FailureRunInterval { get; set; }//秒
        public CronTime SuccessNextRunTime { get; set; }
        public CronTimeRange CurrCronTimeRange { get; set; }
        public bool IsInTimeRange { get; set; }
        public bool IsSuccessInterValTimeCome { get; set; }
        public DateTime? TaskStartRunTime { get; set; }
        public DateTime? LastExecuteSuccessTime { get; set; }
        public DateTime? LastExecuteFailureTime { get; set; }
        public DateTime? SendStartCommandTime { get; set; }

        public static TaskSchedulePolicy JsonToObject(string json)
        {
            return JsonConvertHelper.JsonToObject<TaskSchedulePolicy>(json);
        }

        /// <summary>
        /// 当前时间是否在某个执行时间段内(结束时间小于开始时间的时间段跨过零点)
        /// </summary>
        public void InitInTime()
        {
            // Fixed-width digit strings compare ordinally in the same order as the times they
            // hold. Begin is inclusive and end is exclusive, and an empty list gives false.
            string now = DateTime.Now.ToString("HHmmss");
            IsInTimeRange = CronTimeRangeList.Any(p =>
            {
                string begin = p.BeginCron.StringTime, end = p.EndCron.StringTime;
                // For 220000–060000 the range wraps past midnight, so now = 230000 or 050000 is
                // inside and 120000 is not. If begin equals end, neither branch can match, so that
                // range is never inside.
                return string.CompareOrdinal(begin, end) <= 0
                    ? string.CompareOrdinal(now, begin) >= 0 && string.CompareOrdinal(now, end) < 0
                    : string.CompareOrdinal(now, begin) >= 0 || string.CompareOrdinal(now, end) < 0;
            });
        }
    }
    #endregion
}
