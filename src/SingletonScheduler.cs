/*
 * Process-wide state for the task scheduler: the task list, the registered time-point units and
 * one Quartz scheduler. ScheduleJob registers a job keyed by group, task and the time point's
 * Guid, with a cron trigger built from the CronTime. When the trigger fires, CronJob takes the
 * unit from the job data and raises its event. GetTaskFromCronTime maps a unit back to its
 * TaskConfig and reports whether the point is a range begin, a range end or a success-interval
 * point. Both lists are null until assigned, and the lock covers only adding and removing units.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using BraveTra.Common;
using Quartz;
using Quartz.Impl;

namespace BraveTra.TaskScheduler
{
    /// <summary>
    /// 调度器单例:任务列表、调度时间点与Quartz调度
    /// </summary>
    public static class SingletonScheduler
    {
        /// <summary>
        /// EnumToDesc returns the Description text of these members.
        /// </summary>
        public enum CronTimeType
        {
            [Description("开始时间")]
            BeginTime,
            [Description("结束时间")]
            EndTime,
            [Description("间隔时间")]
            SuccessInterVal
        }

        /// <summary>
        /// 调度时间点到达时触发单元事件的作业
        /// </summary>
        private class CronJob : IJob
        {
            /// <summary>
            /// Runs on a Quartz worker thread, so the unit's handlers run there too. The unit
            /// object itself is passed through JobDataMap.
            /// </summary>
            public Task Execute(IJobExecutionContext context)
            {
                ((TaskCronSchedulerUnit)context.JobDetail.JobDataMap["unit"]).RaiseTaskCronEvent();
                return Task.CompletedTask;
            }
        }

        private static readonly object lockObj = new object();

        public static List<TaskConfig> TaskList { get; set; }
        public static List<TaskCronSchedulerUnit> TaskCronSchedulerUnitList { get; set; }
        /// <summary>
        /// Created once when the class is first used, through the default factory. Quartz fires no
        /// trigger until Scheduler.Start is called.
        /// </summary>
        public static IScheduler Scheduler { get; } = new StdSchedulerFactory().GetScheduler().GetAwaiter().GetResult();

        public static void AddTaskScheduler(TaskCronSchedulerUnit unit)
        {
            lock (lockObj)
            {
                TaskCronSchedulerUnitList.Add(unit);
            }
        }

        public static void RemoveTaskScheduler(TaskCronSchedulerUnit unit)
        {
            lock (lockObj)
            {
                TaskCronSchedulerUnitList.Remove(unit);
            }
        }

        private static JobKey GetJobKey(TaskCronSchedulerUnit unit)
        {
            // Group 2, task 5 gives "2_5_" followed by the Guid, so each time point of a task gets
            // its own job.
            return new JobKey(string.Format("{0}_{1}_{2}", unit.TaskGroupOrder, unit.TaskOrder, unit.CronTime.Guid));
        }

        public static bool ScheduleJob(TaskCronSchedulerUnit unit)
        {
            IJobDetail job = JobBuilder.Create<CronJob>().WithIdentity(GetJobKey(unit)).Build();
            job.JobDataMap["unit"] = unit;
            ITrigger trigger = TriggerBuilder.Create().WithCronSchedule(unit.CronTime.CronExpression).Build();
            // Quartz throws if a job with this key already exists, or if a dated expression lies
            // in the past and can never fire. Otherwise this method returns true.
            Scheduler.ScheduleJob(job, trigger).GetAwaiter().GetResult();
            return true;
        }

        public static bool DeleteJob(TaskCronSchedulerUnit unit)
        {
            // Returns false when no job with that key is scheduled.
            return Scheduler.DeleteJob(GetJobKey(unit)).GetAwaiter().GetResult();
        }

        public static TaskConfig GetTaskConfig(string id)
        {
            return TaskList.FirstOrDefault(p => p.ID == id);
        }

        public static TaskConfig GetTaskConfig(string groupName, int order)
        {
            return TaskList.FirstOrDefault(p => p.TaskGroupName == groupName && p.Order == order);
        }

        /// <summary>
        /// 取调度时间点对应的任务,及时间点类型和所属时间段(间隔时间点取任务当前时间段)
        /// </summary>
        public static TaskConfig GetTaskFromCronTime(TaskCronSchedulerUnit unit, out CronTimeType cronTimeType, out TaskSchedulePolicy.CronTimeRange cronTimeRange)
        {
            cronTimeType = CronTimeType.BeginTime;
            cronTimeRange = null;
            // The integers are compared as strings, so a unit order of "2" matches but "02" does
            // not.
            var task = TaskList.FirstOrDefault(p => p.TaskGroupOrder.ToString() == unit.TaskGroupOrder && p.Order.ToString() == unit.TaskOrder);
            if (task == null || task.TaskSchedulePolicy == null) return null;
            var policy = task.TaskSchedulePolicy;
            foreach (var range in policy.CronTimeRangeList)
            {
                // The first range containing the Guid wins. A CronTime object used as both begin
                // and end is reported as BeginTime.
                if (range.BeginCron.Guid == unit.CronTime.Guid || range.EndCron.Guid == unit.CronTime.Guid)
                {
                    cronTimeType = range.BeginCron.Guid == unit.CronTime.Guid ? CronTimeType.BeginTime : CronTimeType.EndTime;
                    cronTimeRange = range;
                    return task;
                }
            }
            // A success-interval point belongs to no range of its own, so the task's current range
            // is reported.
            if (policy.SuccessNextRunTime != null && policy.SuccessNextRunTime.Guid == unit.CronTime.Guid)
            {
                cronTimeType = CronTimeType.SuccessInterVal;
                cronTimeRange = policy.CurrCronTimeRange;
                return task;
            }
            // When nothing matches, the out values stay BeginTime and null.
            return null;
        }
    }
}
