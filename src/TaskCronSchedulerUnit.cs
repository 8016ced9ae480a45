/*
 * Links one CronTime to one task, which is identified by group order and task order as strings.
 * CronJob raises the event when Quartz fires that point. Handlers run on the Quartz worker thread,
 * and with no subscriber the firing does nothing.
 */
using System;
using BraveTra.Common;

namespace BraveTra.TaskScheduler
{
    public delegate void TaskEventHandler(object sender, EventArgs e);

    /// <summary>
    /// 任务调度时间点单元
    /// </summary>
    public class TaskCronSchedulerUnit
    {
        public TaskCronSchedulerUnit(CronTime cronTime, string groupOrder, string taskOrder)
        {
            CronTime = cronTime;
            TaskGroupOrder = groupOrder;
            TaskOrder = taskOrder;
        }

        public CronTime CronTime { get; private set; }
        public string TaskGroupOrder { get; private set; }
        public string TaskOrder { get; private set; }

        /// <summary>
        /// 到达调度时间点事件
        /// </summary>
        public event TaskEventHandler TaskCronEventHandler;

        internal void RaiseTaskCronEvent()
        {
            if (TaskCronEventHandler != null) TaskCronEventHandler(this, EventArgs.Empty);
        }
    }
}
