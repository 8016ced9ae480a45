/*
 * Static helpers that move task-scheduler data between LSYW_Controller calls and the in-memory
 * TaskGroup and TaskConfig types, and write group changes and run-success records back.
 * LoadTaskGroup builds the TaskGroup whose GroupOrder and GroupName LoadTaskList then needs, so it
 * comes first. The two load methods log failures and rethrow them wrapped. UpdateTaskGroup lets
 * exceptions through to its caller. AddTaskRunSucc logs its failures and returns false instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using BraveTra.Common;
using BraveTra.Common.Log;
using System.Net.Mail;
using Quartz.Impl;

namespace BraveTra.TaskScheduler
{
	/// <summary>
	/// 调度引擎工具类
	/// </summary>
	internal static class Util
	{
		#region Main
        /// <summary>
        /// 加载任务组
        /// </summary>
        internal static TaskGroup LoadTaskGroup(int groupOrder)
        {
            // Every failure, including the empty-result exception thrown below, is caught here,
            // logged, and rethrown as a new Exception whose text holds the message and stack
            // trace; the original exception object is not attached.
            try
            {
                List<TaskGroup> taskGroupLst = new List<TaskGroup>();
                // Rows are filtered by groupOrder, but the result is still a list and may hold
                // several rows.
                List<Tpub_tran_getgrouplistOut> lst = new LSYW_Controller().pub_tran_getgrouplist(new Tpub_tran_getgrouplistIn()
                    {
                        TaskgroupId = groupOrder
                    });
                foreach (Tpub_tran_getgrouplistOut r in lst)
                {
                    TaskGroup taskGroup = new TaskGroup();
                    taskGroup.GroupOrder = r.TaskgroupId;
                    taskGroup.GroupName = r.TaskgroupName;
                    // The group's config column is JSON text, parsed here; a parse failure ends in
                    // the catch block.
                    taskGroup.TaskGroupConfigContent = TaskGroupConfigContent.JsonToObject(r.TaskgroupConfig);
                    taskGroup.SchedulerComputerName = r.ComputerName;
                    taskGroup.SchedulerIpAddr = r.IpAddress;
                    taskGroup.SchedulerPort = r.Port;
                    taskGroup.Remark = r.Remark;
                    taskGroupLst.Add(taskGroup);
                }
                // An empty result counts as an error. It is thrown inside the try, so the catch
                // wraps it again and the logged text nests the first message.
                if (taskGroupLst.Count == 0)
                {
                    throw new Exception("获取不到指定任务组信息!");
                }
                // Every row is mapped, but only the first is returned. It cannot be null, because
                // the count was checked above.
                return taskGroupLst.FirstOrDefault();
            }
            catch (Exception ex)
            {
                string msg = string.Format("加载任务组{0}<%异常%>:{1}", groupOrder, ex.Message + "\n" + ex.StackTrace);
                Log.SchedulerWriteLog(LogLevel.Error, groupOrder, "", @"加载任务组<%异常%>", msg);
                throw new Exception(msg);
            }
        }

        /// <summary>
        /// 加载任务列表
        /// </summary>
        internal static List<TaskConfig> LoadTaskList(TaskGroup taskGroup)
        {
            try
            {
                // An empty task list is returned as-is rather than treated as an error, unlike in
                // LoadTaskGroup.
                List<TaskConfig> taskLst = new List<TaskConfig>();
                List<Tpub_tran_gettasklistOut> lst = new LSYW_Controller().pub_tran_gettasklist(new Tpub_tran_gettasklistIn()
                {
                     TaskgroupId  = taskGroup.GroupOrder
                });
                foreach (Tpub_tran_gettasklistOut t in lst)
				{
					TaskConfig task = new TaskConfig();
                    task.TaskGroupOrder = t.TaskgroupId;
                    // The group name comes from the TaskGroup passed in, not from the task row.
                    task.TaskGroupName = taskGroup.GroupName;
                    task.Order = t.TrantaskId;
                    task.TaskName = t.TrantaskName;
                    // Enabled is true only when UseFlag is the character '1'; for example '0' or
                    // any other character gives false.
                    task.Enabled = t.UseFlag == '1';
                    task.TaskDllName = t.TrantaskDllname;
                    task.TaskClassName = t.TrantaskClassname;
                    // The schedule column is JSON; a malformed value throws and is reported
                    // through the catch for the whole group.
                    task.TaskSchedulePolicy = TaskSchedulePolicy.JsonToObject(t.TrantaskSchedule);
                    task.TaskConfigContent = t.TrantaskConfig;
					taskLst.Add(task);
				}
                return taskLst;
            }
            catch (Exception ex)
            {
                string msg = string.Format("加载任务组{0}所有任务<%异常%>{1}", taskGroup.GroupOrder, ex.Message + "\n" + ex.StackTrace);
                Log.SchedulerWriteLog(LogLevel.Error, taskGroup.GroupOrder, "", @"加载任务列表<%异常%>", msg);
                throw new Exception(msg);
            }
        }

        /// <summary>
        /// 更新任务组
        /// </summary>
        internal static void UpdateTaskGroup(TaskGroup taskGroup)
        {
            // There is no try/catch here, so controller errors reach the caller. A null config is
            // stored as an empty string rather than serialized.
            new LSYW_Controller().pub_tran_modgroup(new Tpub_tran_modgroupIn()
                {
                    TaskgroupId = taskGroup.GroupOrder,
                    TaskgroupName = taskGroup.GroupName,
                    TaskgroupConfig = taskGroup.TaskGroupConfigContent == null ? "" : taskGroup.TaskGroupConfigContent.ToJsonString(),
                    ComputerName = taskGroup.SchedulerComputerName,
                    IpAddress = taskGroup.SchedulerIpAddr,
                    Port = taskGroup.SchedulerPort,
                    Remark = taskGroup.Remark
                });
        }

        /// <summary>
        /// 增加任务运行成功记录
        /// </summary>
        internal static bool AddTaskRunSucc(TaskConfig task, int beginTime, int endTime, int lastexecDate, int lastexecTime, int succTime)
        {
            // A failed write is logged and reported as false instead of thrown, so the caller must
            // check the result.
            try
            {
                new LSYW_Controller().jc_tran_addrunsucc(new Tjc_tran_addrunsuccIn()
                    {
                        TaskgroupId = task.TaskGroupOrder,
                        TrantaskId = task.Order,
                        BeginTime = beginTime,
                        EndTime = endTime,
                        LastexecDate = lastexecDate,
                        LastexecTime = lastexecTime,
                        SuccTimes = succTime
                    });
                return true;
            }
            catch (Exception ex)
            {
                // Only ex.Message goes into this text, without a stack trace, unlike the load
                // methods.
                string msg = string.Format("记录任务(ID:{0} Name:{1})运行(起始时间:{2} 结束时间:{3} 是否成功{4})异常:{5}", task.Order, task.TaskName, beginTime, endTime, succTime, ex.Message);
                Log.SchedulerWriteLog(LogLevel.Error, task.TaskGroupOrder, task.ID, @"增加任务运行记录<%异常%>", msg);
                return false;
            }
        }
		#endregion
	}

    /// <summary>
    /// Delegate type taking an int control type and returning a bool.
    /// </summary>
    public delegate bool ControlCtrlDelegate(int CtrlType);
}
