/*
 * Each test starts the scheduler process through SchedulerRun with a JSON task list, sometimes
 * joins it as a manager through ManagerClient on the run's port, and then polls the output, log,
 * data file and live TaskHost processes until an expected state appears or a timeout in seconds
 * runs out. The tests cover starts by manual command, by range begin and by interval, stops by
 * command and by range end, retries after failure, and the ending of TaskHost processes that a
 * killed scheduler left behind.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BraveTra.Common.Communication;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BraveTra.TaskScheduler.Tests
{
    /// <summary>
    /// TaskHost runs and the times that start and stop them, through the running scheduler and the TaskHost stand-in.
    /// </summary>
    [Collection("scheduler")]
    public class TaskHostTests
    {
        /// <summary>
        /// Builds a one-task list whose range runs from one minute ago to one minute ahead, so the
        /// task is already inside its range when the scheduler starts; the dll defaults to one that
        /// exists and both intervals default to zero.
        /// </summary>
        private static JArray InRange(string runStyle, string dll = "BraveTra.Common.dll", int successInterval = 0, int failureInterval = 0)
        {
            return new JArray(SchedulerRun.Task(1, runStyle, DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1), dll, successInterval, failureInterval));
        }

        [Fact]
        public void ManualStartRunsTheTaskHostRelaysItsReportsAndLogAndRecordsTheRun()
        {
            // The range begins an hour ahead, so the run comes only from the manual Start; the log
            // checks below then show that a manual run is not put back into interval scheduling
            // even with a success interval set.
            var tasks = new JArray(SchedulerRun.Task(1, "IntervalTime", DateTime.Now.AddHours(1), DateTime.Now.AddHours(2), successInterval: 1));
            using (var run = new SchedulerRun(tasks).Start())
            using (var manager = new ManagerClient(run.Port))
            {
                manager.Control(ControlTaskStatusType.Start, SchedulerRun.TaskInfo(1));
                // Each of these report types must arrive for task 1_1, ending with NotReady once
                // the host has finished.
                foreach (var type in new[] { ReportStatuType.Boot, ReportStatuType.BeginRun, ReportStatuType.RunIng, ReportStatuType.RunSucc, ReportStatuType.NotReady })
                {
                    Assert.True(manager.WaitReport("1_1", type), type.ToString());
                }
                // The success report must carry the auto-run flag false, because the run was
                // started by hand.
                Assert.False((bool)manager.WaitFrame(RequestType.ReportStatu, p => (string)p["类型"] == "RunSucc")["是否自动执行"]);
                Assert.Contains("1_1", (string)manager.WaitFrame(RequestType.ReportTaskDllLog, p => true)["日志实体类"]);
                var states = manager.TaskStates("1_1").Select(p => (int)p["TaskRunStatus"]).ToList();
                // Distinct keeps first appearances in order, so the status must go 1, then 2, then
                // back to 0.
                Assert.Equal(new[] { 1, 2, 0 }, states.Distinct());
                Assert.True(SchedulerRun.Until(() => run.Output.Contains("  启动进度 :100%"), 5), run.Output);
                Assert.Contains("TaskHost退出响应", run.Log);
                Assert.Contains("不加入间隔调度", run.Log);
                Assert.DoesNotContain("加入下次间隔时间调度", run.Log);
                // Exactly one run record must be written for the single manual run.
                Assert.True(SchedulerRun.Until(() => run.Data["RunRecords"].Count() == 1, 5));
                Assert.True(SchedulerRun.Until(() => run.TaskHosts().Count == 0, 5));
            }
        }

        [Fact]
        public void ManagerStopEndsARunningFullTimeTask()
        {
            using (var run = new SchedulerRun(InRange("FullTime")).Start())
            using (var manager = new ManagerClient(run.Port))
            {
                // Waits up to 15 seconds for the range start to launch the host before Stop is
                // sent.
                Assert.True(SchedulerRun.Until(() => run.Output.Contains("1_1执行中"), 15), run.Output);
                manager.Control(ControlTaskStatusType.Stop, SchedulerRun.TaskInfo(1));
                Assert.True(manager.WaitReport("1_1", ReportStatuType.StopIng));
                Assert.True(SchedulerRun.Until(() => run.TaskHosts().Count == 0, 5));
            }
        }

        [Fact]
        public void RangeBeginStartsAndRangeEndStopsAFullTimeTask()
        {
            var begin = DateTime.Now.AddSeconds(3);
            // The range begins three seconds from now and lasts three seconds, so both the start
            // and the stop come from the clock and not from the manager.
            var tasks = new JArray(SchedulerRun.Task(1, "FullTime", begin, begin.AddSeconds(3)));
            using (var run = new SchedulerRun(tasks).Start())
            using (var manager = new ManagerClient(run.Port))
            {
                Assert.True(manager.WaitReport("1_1", ReportStatuType.RunIng));
                Assert.Contains("开始时间，调度执行任务", run.Log);
                Assert.True(manager.WaitReport("1_1", ReportStatuType.StopIng));
                Assert.Contains("发送任务停止命令", run.Log);
                // BeginTime is stored as an HHmmss int, so a begin at 14:05:09 must match 140509.
                Assert.True(SchedulerRun.Until(() => run.Data["RunRecords"].Any(p => (int)p["BeginTime"] == int.Parse(begin.ToString("HHmmss"))), 5));
            }
        }

        [Fact]
        public void IntervalTaskRunsAgainAfterItsSuccessOrFailureInterval()
        {
            // Task 1 succeeds and repeats after its 2-second success interval; task 2 names a dll
            // that does not exist, so it fails and repeats after its 2-second failure interval,
            // and its 60-second success interval never applies.
            var tasks = InRange("IntervalTime", successInterval: 2);
            tasks.Add(SchedulerRun.Task(2, "IntervalTime", DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1), "missing.dll", 60, 2));
            using (var run = new SchedulerRun(tasks).Start())
            {
                // Two outputs of each within 15 seconds show that both intervals led to a repeat.
                Assert.True(SchedulerRun.Until(() => SchedulerRun.Count(run.Output, "1_1执行成功") >= 2 && SchedulerRun.Count(run.Output, "1_2任务DLL不存在") >= 2, 15), run.Output);
                Assert.Contains("间隔时间，调度执行任务", run.Log);
                Assert.True(SchedulerRun.Until(() => run.Data["RunRecords"].Any(p => (int)p["TrantaskId"] == 1 && (int)p["SuccTimes"] >= 2), 5));
                Assert.True(SchedulerRun.Until(() => run.Data["RunRecords"].Any(p => (int)p["TrantaskId"] == 2), 5));
                // Task 2 may have a record, but never with a success counted.
                Assert.DoesNotContain(run.Data["RunRecords"], p => (int)p["TrantaskId"] == 2 && (int)p["SuccTimes"] != 0);
            }
        }

        [Fact]
        public void FailedFullTimeTaskInItsRangeIsRetried()
        {
            // A FullTime task whose dll is missing fails and, while still in range, is started
            // again; two failure outputs and the retry log line show it.
            using (var run = new SchedulerRun(InRange("FullTime", "missing.dll")).Start())
            {
                Assert.True(SchedulerRun.Until(() => SchedulerRun.Count(run.Output, "1_1任务DLL不存在") >= 2, 15), run.Output);
                Assert.Contains("重试启动时间到", run.Log);
            }
        }

        [Fact]
        public void LocalPolicyWithoutAutoScheduleStartsNothingAtLaunch()
        {
            // SchedulerIsUseThisConfig true makes the scheduler follow local settings, and
            // SchedulerIsAutoScheduleTask false then keeps it from starting the task that is
            // already in range.
            var settings = new Dictionary<string, string> { { "SchedulerIsUseThisConfig", "true" }, { "SchedulerIsAutoScheduleTask", "false" } };
            using (var run = new SchedulerRun(InRange("FullTime"), settings: settings).Start())
            {
                Assert.True(SchedulerRun.Until(() => run.Log.Contains("使用本地配置调度策略，调度器不是自动调度任务,不调度任务"), 5), run.Log);
                Assert.Empty(run.TaskHosts());
            }
        }

        [Fact]
        public void KilledTaskHostIsEndedAndItsTaskReadied()
        {
            using (var run = new SchedulerRun(InRange("FullTime")).Start())
            using (var manager = new ManagerClient(run.Port))
            {
                Assert.True(SchedulerRun.Until(() => run.Output.Contains("1_1执行中"), 15), run.Output);
                // Killing the host from outside must make the scheduler log the lost connection
                // within 12 seconds and set the task's last status back to 0.
                run.TaskHosts().ForEach(p => p.Kill());
                Assert.True(SchedulerRun.Until(() => run.Log.Contains("与TaskHost连接失败"), 12), run.Log);
                Assert.Equal(0, (int)manager.TaskStates("1_1").Last()["TaskRunStatus"]);
            }
        }

        [Fact]
        public void NextStartEndsTheTaskHostsThatAKilledRunLeft()
        {
            using (var run = new SchedulerRun(InRange("FullTime")).Start())
            {
                Assert.True(SchedulerRun.Until(() => run.Output.Contains("1_1执行中"), 15), run.Output);
                var taskHost = run.TaskHosts().Single();
                string config = File.ReadAllText(Path.Combine(run.Dir, "BraveTra.TaskScheduler.dll.config"));
                // The scheduler writes the host's process id into its config file, which lets a
                // later start find the host.
                Assert.Contains("value=\"" + taskHost.Id, config);
                // SIGKILL ends the scheduler without any cleanup, so the host outlives it.
                run.Signal(SchedulerRun.SIGKILL);
                Assert.True(run.Process.WaitForExit(5000));
                Assert.False(taskHost.HasExited);

                // A new start with argument "Y" must end the leftover host within 10 seconds.
                run.Start("Y");
                Assert.True(taskHost.WaitForExit(10000));
            }
        }
    }
}
