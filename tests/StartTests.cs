/*
 * Checks the scheduler's startup and shutdown through SchedulerRun: loading the group and tasks,
 * claiming the group in the data file, and listening. It also checks the Y/N question when the
 * group is already claimed, and that SIGINT releases the group and ends the TaskHosts.
 */
using System;
using System.IO;
using System.Net.Sockets;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BraveTra.TaskScheduler.Tests
{
    [Collection("scheduler")]
    public class StartTests
    {
        private static JArray OneTask()
        {
            // The range lies one to two hours ahead, so no TaskHost starts.
            return new JArray(SchedulerRun.Task(1, "FullTime", DateTime.Now.AddHours(1), DateTime.Now.AddHours(2)));
        }

        [Fact]
        public void StartLoadsGroupAndTasksClaimsGroupAndListens()
        {
            using (var run = new SchedulerRun(OneTask()).Start())
            {
                Assert.True(SchedulerRun.Until(() => run.Output.Contains("任务信息(ID:1 Name:T1 Enable:True"), 5), run.Output);
                Assert.Contains("已成功获取任务组信息(ID:1 Name:G)", run.Output);
                using (var client = new TcpClient("127.0.0.1", run.Port)) Assert.True(client.Connected);
                Assert.True(SchedulerRun.Until(() => (int)run.Group["Port"] == run.Port, 5));
                Assert.Equal(Environment.MachineName, (string)run.Group["ComputerName"]);
                Assert.Equal("127.0.0.1", (string)run.Group["IpAddress"]);
                Assert.Contains("加载任务组", run.Log);
            }
        }

        [Fact]
        public void GroupClaimedByAnotherSchedulerAsksAndEndsOnNGoesOnOnY()
        {
            using (var run = new SchedulerRun(OneTask()))
            {
                File.WriteAllText(run.DataFile, File.ReadAllText(run.DataFile).Replace("\"IpAddress\": \"\"", "\"IpAddress\": \"127.0.0.1\"").Replace("\"Port\": 0", "\"Port\": 1"));
                // Answering N ends the scheduler and leaves the other claim in place. Start's wait
                // returns because the process has exited.
                run.Start("N");
                Assert.True(run.Process.WaitForExit(10000));
                Assert.Contains("请先关闭其他调度器!", run.Output);
                Assert.Contains("是否继续运行:Y/N?", run.Output);
                Assert.Equal(1, (int)run.Group["Port"]);

                // A restart with Y takes the group over.
                run.Start("Y");
                Assert.True(SchedulerRun.Until(() => (int)run.Group["Port"] == run.Port, 10), run.Output);
            }
        }

        [Fact]
        public void SigintReleasesTheGroupAndEndsTheTaskHosts()
        {
            var tasks = new JArray(SchedulerRun.Task(1, "FullTime", DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1)));
            using (var run = new SchedulerRun(tasks).Start())
            {
                Assert.True(SchedulerRun.Until(() => run.TaskHosts().Count == 1 && run.Output.Contains("1_1执行中"), 15), run.Output);
                // SIGINT lets the scheduler run its shutdown, which must clear the claim fields
                // and end the TaskHost.
                run.Signal(SchedulerRun.SIGINT);
                Assert.True(run.Process.WaitForExit(10000));
                Assert.Equal(new object[] { "", "", 0 }, new object[] { (string)run.Group["ComputerName"], (string)run.Group["IpAddress"], (int)run.Group["Port"] });
                Assert.True(SchedulerRun.Until(() => run.TaskHosts().Count == 0, 5));
            }
        }
    }
}
