/*
 * Drives a real scheduler process, started by SchedulerRun from a copied build with one group
 * named G and the given task rows, through the commands a manager sends. Each test connects a
 * ManagerClient, sends control or status packets, and then polls for the effect. It looks in the
 * frames the client collected, the scheduler's console output, its log files, the data file or the
 * list of TaskHost processes. The using blocks close the client, kill the scheduler and its
 * TaskHosts, and delete the copy, so each test starts from a fresh folder.
 */
using System;
using System.Linq;
using BraveTra.Common.Communication;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BraveTra.TaskScheduler.Tests
{
    /// <summary>
    /// The managers' commands, through the running scheduler, with a socket client as the manager.
    /// </summary>
    [Collection("scheduler")]
    public class ManagerTests
    {
        /// <summary>
        /// Order 1 is FullTime with a one-minute range starting beginSeconds from now, and order 2
        /// is IntervalTime one to two hours ahead. By default nothing starts during a test; passing
        /// 3 puts task 1's begin inside the tests' 8-second waits.
        /// </summary>
        private static JArray LaterTasks(int beginSeconds = 3600)
        {
            return new JArray(SchedulerRun.Task(1, "FullTime", DateTime.Now.AddSeconds(beginSeconds), DateTime.Now.AddSeconds(beginSeconds + 60)),
                SchedulerRun.Task(2, "IntervalTime", DateTime.Now.AddHours(1), DateTime.Now.AddHours(2)));
        }

        /// <summary>
        /// Both ranges run from a minute ago to a minute ahead, so TaskHosts start right after
        /// startup. With the TaskHost shown here, a FullTime task whose DLL file is found then
        /// waits for StopTask instead of ending.
        /// </summary>
        private static JArray RunningTasks()
        {
            return new JArray(SchedulerRun.Task(1, "FullTime", DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1)),
                SchedulerRun.Task(2, "FullTime", DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1)));
        }

        [Fact]
        public void ConnectRepliesAndTheSameManagerIdReplacesTheOldConnection()
        {
            using (var run = new SchedulerRun(LaterTasks()).Start())
            using (var first = new ManagerClient(run.Port, "Manager_same"))
            {
                // Waiting for the printed 连接成功 makes sure the first connection is registered
                // before the second one uses the same ID.
                Assert.True(SchedulerRun.Until(() => run.Output.Contains("Manager_same连接成功..."), 5));
                using (var second = new ManagerClient(run.Port, "Manager_same"))
                {
                    // The scheduler must drop the older socket, which ends the first client's
                    // receive loop, while the new connection stays open.
                    Assert.True(SchedulerRun.Until(() => first.Closed, 5));
                    Assert.False(second.Closed);
                }
            }
        }

        [Fact]
        public void StatusAnswersEveryTaskInBatchAndOneTaskSingle()
        {
            using (var run = new SchedulerRun(LaterTasks()).Start())
            using (var manager = new ManagerClient(run.Port))
            {
                manager.Send(new TaskStatusDataPacker(ReportTaskStatusType.Batch, ""));
                var batch = manager.WaitFrame(RequestType.TaskStatu, p => (string)p["汇报类型"] == "Batch");
                // 汇报内容 is a JSON array held in a string, and Assert.Equal also checks order: the
                // tasks of orders 1 and 2 in group 1 must come back as 1_1, then 1_2.
                Assert.Equal(new[] { "1_1", "1_2" }, JArray.Parse((string)batch["汇报内容"]).Select(p => (string)p["ID"]));

                manager.Send(new TaskStatusDataPacker(ReportTaskStatusType.Single, SchedulerRun.TaskInfo(2).ToString()));
                // A Single request names the task by group name and order. The wait succeeds once
                // exactly one Single frame for 1_2 has arrived.
                Assert.True(SchedulerRun.Until(() => manager.TaskStates("1_2").Count == 1, 5));
            }
        }

        [Fact]
        public void DisableKeepsTheTaskFromItsTimesAndEnableTurnsItBackOn()
        {
            using (var run = new SchedulerRun(LaterTasks(3)).Start())
            using (var manager = new ManagerClient(run.Port))
            {
                manager.Control(ControlTaskStatusType.Disable, SchedulerRun.TaskInfo(1));
                // After a control command the scheduler pushes a Single TaskStatu frame for the
                // task, so Enabled is read from the frames rather than from the data file.
                Assert.True(SchedulerRun.Until(() => manager.TaskStates("1_1").Any(p => !(bool)p["Enabled"]), 5));
                Assert.True(SchedulerRun.Until(() => run.Log.Contains("任务已禁用,不调度任务"), 8), run.Log);
                Assert.Empty(run.TaskHosts());

                manager.Control(ControlTaskStatusType.Enable, SchedulerRun.TaskInfo(1));
                // Any runs over every Single frame so far, so the earlier Enabled false frame does
                // not hide the new one.
                Assert.True(SchedulerRun.Until(() => manager.TaskStates("1_1").Any(p => (bool)p["Enabled"]), 5));
            }
        }

        [Fact]
        public void PolicyUpdateReplacesTheTaskTimes()
        {
            // The old range begins 6 s ahead and the new one 2 s ahead. The 4-second gap gives
            // different HHmmss strings, so the log shows which range fired.
            var oldBegin = DateTime.Now.AddSeconds(6);
            using (var run = new SchedulerRun(new JArray(SchedulerRun.Task(1, "FullTime", oldBegin, oldBegin.AddMinutes(1)))).Start())
            using (var manager = new ManagerClient(run.Port))
            {
                var begin = DateTime.Now.AddSeconds(2);
                var task = SchedulerRun.TaskInfo(1);
                task["TaskSchedulePolicy"] = SchedulerRun.Policy("FullTime", begin, begin.AddMinutes(1));
                manager.Control(ControlTaskStatusType.UpdateTaskSchedulePolicy, task);
                Assert.True(SchedulerRun.Until(() => run.Log.Contains("调度时间到") && run.Log.Contains("时间段:" + begin.ToString("HHmmss")), 8), run.Log);
                // Sleeping until a second past the old begin gives the old range's chance to fire.
                // Its absence shows that the update replaced the old times instead of adding to
                // them.
                System.Threading.Thread.Sleep(oldBegin.AddSeconds(1) - DateTime.Now);
                Assert.DoesNotContain("时间段:" + oldBegin.ToString("HHmmss"), run.Log);
            }
        }

        [Fact]
        public void GroupConfigWithoutAutoScheduleKeepsTimedStartsFromLaunching()
        {
            using (var run = new SchedulerRun(LaterTasks(3)).Start())
            using (var manager = new ManagerClient(run.Port))
            {
                // Only IsAutoScheduleTask false is sent. When task 1's begin arrives about 3 s
                // later, the scheduler must log that it does not auto-schedule and must start no
                // TaskHost.
                var group = new JObject { { "GroupOrder", 1 }, { "TaskGroupConfigContent", new JObject { { "IsAutoScheduleTask", false } } } };
                manager.Control(ControlTaskStatusType.KeepUpTaskConfig, group);
                Assert.True(SchedulerRun.Until(() => run.Log.Contains("使用数据库中任务组调度策略，调度器不是自动调度任务,不调度任务"), 8), run.Log);
                Assert.Empty(run.TaskHosts());
            }
        }

        [Fact]
        public void StopTaskReachesThatTaskHostOrAllOfThem()
        {
            using (var run = new SchedulerRun(RunningTasks()).Start())
            using (var manager = new ManagerClient(run.Port))
            {
                // Both TaskHosts must have reported 执行中 before StopTask is sent, so each is
                // already waiting for a stop.
                Assert.True(SchedulerRun.Until(() => run.Output.Contains("1_1执行中") && run.Output.Contains("1_2执行中"), 15), run.Output);
                manager.Send(new TaskDataPacker((int)RequestType.StopTask, "1_1", "tester", false));
                // The StopIng report of 1_1 reaches the manager as a ReportStatu frame. 1_2 must
                // stay silent for the following second.
                Assert.True(manager.WaitReport("1_1", ReportStatuType.StopIng));
                Assert.False(manager.WaitReport("1_2", ReportStatuType.StopIng, 1));

                // Sending -1 instead of one ID must reach the remaining TaskHost too.
                manager.Send(new TaskDataPacker((int)RequestType.StopTask, "-1", "tester", false));
                Assert.True(manager.WaitReport("1_2", ReportStatuType.StopIng));
            }
        }

        [Fact]
        public void StopManagerDropsTheManager()
        {
            using (var run = new SchedulerRun(LaterTasks()).Start())
            using (var manager = new ManagerClient(run.Port))
            {
                manager.Send(new DataPacker((int)RequestType.StopManager, null));
                // Closed turns true only when the scheduler closes this manager's socket.
                Assert.True(SchedulerRun.Until(() => run.Output.Contains("任务管理器(" + manager.ID + ")退出") && manager.Closed, 5), run.Output);
            }
        }

        [Fact]
        public void StopSchedulerRepliesEndsTheTaskHostsAndReleasesTheGroup()
        {
            using (var run = new SchedulerRun(RunningTasks()).Start())
            using (var manager = new ManagerClient(run.Port))
            {
                Assert.True(SchedulerRun.Until(() => run.TaskHosts().Count == 2 && run.Output.Contains("1_2执行中"), 15), run.Output);
                manager.Send(new DataPacker((int)RequestType.StopScheduler, null));
                // The scheduler must answer StopScheduler with a frame of the same type before it
                // exits.
                Assert.NotNull(manager.WaitFrame(RequestType.StopScheduler, p => true));
                Assert.True(run.Process.WaitForExit(10000));
                // Output lines arrive through events that can come after the exit, so the stop
                // message is polled for.
                Assert.True(SchedulerRun.Until(() => run.Output.Contains("调度器停止..."), 5), run.Output);
                // The group is released: the scheduler resets its Port in the data file to 0.
                Assert.Equal(0, (int)run.Group["Port"]);
                Assert.True(SchedulerRun.Until(() => run.TaskHosts().Count == 0, 5));
            }
        }

        [Fact]
        public void UnknownTaskIsIgnoredMalformedJsonIsLoggedAndServingGoesOn()
        {
            using (var run = new SchedulerRun(LaterTasks()).Start())
            using (var manager = new ManagerClient(run.Port))
            {
                // Order 9 names no task; this Start must be ignored without leaving an exception
                // entry in the log.
                manager.Control(ControlTaskStatusType.Start, SchedulerRun.TaskInfo(9));
                manager.Send(new CtrlTaskStatusDataPacker(ControlTaskStatusType.Enable, "{bad", "tester"));
                manager.Send(new TaskStatusDataPacker(ReportTaskStatusType.Single, "{bad"));
                // The wait is for the entry caused by the last of the three packets. Then exactly
                // one DoControlTaskStatus entry must exist: the one from the malformed Enable.
                Assert.True(SchedulerRun.Until(() => run.Log.Contains("DoTaskStatus执行<%异常%>"), 5), run.Log);
                Assert.Equal(1, SchedulerRun.Count(run.Log, "DoControlTaskStatus执行<%异常%>"));

                // A Batch request after the failures must still be answered on the same
                // connection.
                manager.Send(new TaskStatusDataPacker(ReportTaskStatusType.Batch, ""));
                Assert.NotNull(manager.WaitFrame(RequestType.TaskStatu, p => (string)p["汇报类型"] == "Batch"));
            }
        }
    }
}
