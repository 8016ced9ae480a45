/*
 * Util is called directly inside the test process: a static SchedulerRun prepares a data file with
 * a group and two tasks without starting the scheduler, RootPath in the copied config is pointed
 * at its folder, and the AppDomain is switched to that config before ConfigConst loads it. xUnit
 * makes a new instance for each test, so the data file is read as each test begins and written
 * back on Dispose, and writes by one test do not reach the next.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BraveTra.Common;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BraveTra.TaskScheduler.Tests
{
    /// <summary>
    /// Util's four calls through the business-service stand-in, in this process, on a copy of the settings.
    /// </summary>
    public class UtilTests : IDisposable
    {
        /// <summary>
        /// Built once for the class, so the config switch is done before any Util call.
        /// </summary>
        private static readonly SchedulerRun run = CreateRun();

        private static SchedulerRun CreateRun()
        {
            // Task 1 has use flag '1' and task 2 has '0'; nothing is scheduled, so the times do
            // not matter.
            var tasks = new JArray(SchedulerRun.Task(1, "FullTime", DateTime.Now, DateTime.Now, useFlag: '1'),
                SchedulerRun.Task(2, "FullTime", DateTime.Now, DateTime.Now, useFlag: '0'));
            var created = new SchedulerRun(tasks, dir: Path.Combine(Path.GetTempPath(), "scheduler-util-test"));
            string config = Path.Combine(created.Dir, "BraveTra.TaskScheduler.dll.config");
            SchedulerRun.SetSettings(config, new Dictionary<string, string> { { "RootPath", created.Dir } });
            // APP_CONFIG_FILE makes this AppDomain read settings from the copied config instead of
            // the test host's own.
            AppDomain.CurrentDomain.SetData("APP_CONFIG_FILE", config);
            ConfigConst.LoadFunctionNumberConf();
            return created;
        }

        private readonly string data = File.ReadAllText(run.DataFile);

        public void Dispose()
        {
            File.WriteAllText(run.DataFile, data);
        }

        [Fact]
        public void LoadTaskGroupRaisesForAGroupThatIsNotThere()
        {
            Assert.Equal("G", Util.LoadTaskGroup(1).GroupName);
            // Group 2 is absent and must raise a plain Exception with this message.
            var e = Assert.Throws<Exception>(() => Util.LoadTaskGroup(2));
            Assert.Contains("获取不到指定任务组信息!", e.Message);
        }

        [Fact]
        public void LoadTaskListEnablesOnlyUseFlagOne()
        {
            var tasks = Util.LoadTaskList(Util.LoadTaskGroup(1));
            // Enabled follows the use flag: '1' gives true and '0' gives false.
            Assert.Equal(new[] { true, false }, tasks.Select(p => p.Enabled));
            Assert.Equal("1_2", tasks[1].ID);
        }

        [Fact]
        public void UpdateTaskGroupWritesTheClaim()
        {
            var group = Util.LoadTaskGroup(1);
            group.SchedulerComputerName = "host";
            group.SchedulerIpAddr = "127.0.0.1";
            group.SchedulerPort = 9000;
            Util.UpdateTaskGroup(group);
            var saved = Util.LoadTaskGroup(1);
            // Reloading must return the claim fields just written, and IsAutoScheduleTask must
            // read true.
            Assert.Equal(new object[] { "host", "127.0.0.1", 9000, true },
                new object[] { saved.SchedulerComputerName, saved.SchedulerIpAddr, saved.SchedulerPort, saved.TaskGroupConfigContent.IsAutoScheduleTask });
        }

        [Fact]
        public void AddTaskRunSuccAddsUpRunsInOneTimeRange()
        {
            var task = Util.LoadTaskList(Util.LoadTaskGroup(1))[0];
            // The first two calls share the range 80000 to 90000, so they add up in one record
            // with SuccTimes 2 and the second call's last exec values; the third call's range
            // 100000 to 110000 starts a second record with SuccTimes 1.
            Assert.True(Util.AddTaskRunSucc(task, 80000, 90000, 20260101, 80001, 1));
            Assert.True(Util.AddTaskRunSucc(task, 80000, 90000, 20260102, 80002, 1));
            Assert.True(Util.AddTaskRunSucc(task, 100000, 110000, 20260102, 100001, 1));
            var records = run.Data["RunRecords"];
            Assert.Equal(2, records.Count());
            Assert.Equal(new[] { 2, 20260102, 80002 }, new[] { (int)records[0]["SuccTimes"], (int)records[0]["LastexecDate"], (int)records[0]["LastexecTime"] });
            Assert.Equal(1, (int)records[1]["SuccTimes"]);
        }
    }
}
