/*
 * Builds a separate scheduler for each test: SchedulerRun copies the scheduler's build folder into
 * a new temp folder, takes a free loopback port, writes it into the copied config, and writes a
 * JSON data file with one group G and the given task rows. Start then launches the process there
 * and waits until it listens and has scheduled every task. Tests read its captured output, its Log
 * folder and the data file, and the last two are read anew on each access. ManagerClient connects
 * as a manager and records every frame on a background thread; all waits poll through Until.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using BraveTra.Common.Communication;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BraveTra.TaskScheduler.Tests
{
    /// <summary>
    /// Tests in this collection run one at a time, and DisableParallelization keeps the collection
    /// from running alongside others. This matters because each test starts processes and counts
    /// TaskHost processes by name.
    /// </summary>
    [CollectionDefinition("scheduler", DisableParallelization = true)]
    public class SchedulerCollection { }

    /// <summary>
    /// A copy of the scheduler's build output in a temp folder, with its own port, settings and
    /// data file, and the scheduler process started from it.
    /// </summary>
    public sealed class SchedulerRun : IDisposable
    {
        /// <summary>
        /// Signal uses the C library's kill so that a signal such as SIGINT reaches the scheduler
        /// and lets it run its shutdown, which Process.Kill would not. It needs a platform that has
        /// libc.
        /// </summary>
        [DllImport("libc", SetLastError = true)]
        private static extern int kill(int pid, int sig);

        public const int SIGINT = 2, SIGKILL = 9;
        /// <summary>
        /// From the test output folder it goes four levels up, then into src/bin with the same
        /// configuration folder name. For a base of /repo/tests/bin/Debug/net10.0 this gives
        /// /repo/src/bin/Debug/net10.0.
        /// </summary>
        public static readonly string BuildDir = Path.Combine(AppContext.BaseDirectory, "../../../../src/bin",
            new DirectoryInfo(AppContext.BaseDirectory).Parent.Name, "net10.0");

        /// <summary>
        /// The field initializer runs before the constructor body, so a dir passed to the
        /// constructor replaces this unique name.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "scheduler-test-" + Guid.NewGuid().ToString("N"));
        public readonly int Port;
        public Process Process;
        /// <summary>
        /// Filled from the process's output event thread while tests read it, so every access locks
        /// it. It is not cleared when Start runs again, so a restarted run keeps the earlier lines.
        /// </summary>
        private readonly StringBuilder output = new StringBuilder();
        private readonly int taskCount;

        /// <summary>
        /// Prepares the folder, port, config and data file but does not start the process, so a
        /// test can edit the data file before Start.
        /// </summary>
        public SchedulerRun(JArray tasks, JObject groupConfig = null, Dictionary<string, string> settings = null, string dir = null)
        {
            if (dir != null) Dir = dir;
            taskCount = tasks.Count;
            // Copies only the top-level files, overwriting any that exist.
            CopyDirectory(BuildDir, Dir);
            // Port 0 lets the system pick a free port. The listener stops right away so the
            // scheduler can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var all = new Dictionary<string, string> { { "SchedulerPort", Port.ToString() } };
            // SchedulerPort is set first, so a caller's settings can override it as well as any
            // other key.
            foreach (var kv in settings ?? new Dictionary<string, string>()) all[kv.Key] = kv.Value;
            SetSettings(Path.Combine(Dir, "BraveTra.TaskScheduler.dll.config"), all);
            // By default the group auto-schedules, with RetryStartTaskInterval 1. The config is
            // stored as a JSON string inside TaskgroupConfig.
            groupConfig = groupConfig ?? new JObject { { "IsAutoScheduleTask", true }, { "RetryStartTaskInterval", 1 } };
            // An empty ComputerName and IpAddress with Port 0 leave the group unclaimed. The
            // scheduler writes its own values there when it takes the group.
            var data = new JObject
            {
                { "Groups", new JArray(new JObject { { "TaskgroupId", 1 }, { "TaskgroupName", "G" }, { "TaskgroupConfig", groupConfig.ToString() },
                    { "ComputerName", "" }, { "IpAddress", "" }, { "Port", 0 }, { "Remark", "" } }) },
                { "Tasks", tasks }, { "RunRecords", new JArray() }
            };
            File.WriteAllText(DataFile, data.ToString());
        }

        public string DataFile { get { return Path.Combine(Dir, "LSYWData.json"); } }
        /// <summary>
        /// Parsed from disk on every access, so it shows what the scheduler has written since the
        /// last read.
        /// </summary>
        public JObject Data { get { return JObject.Parse(File.ReadAllText(DataFile)); } }
        public JObject Group { get { return (JObject)Data["Groups"][0]; } }

        public string Output { get { lock (output) return output.ToString(); } }

        public string Log
        {
            get
            {
                string dir = Path.Combine(Dir, "Log");
                // The files are joined in the order GetFiles returns them, or an empty string
                // before the folder exists. Callers only search the text.
                return Directory.Exists(dir) ? string.Concat(Directory.GetFiles(dir).Select(File.ReadAllText)) : "";
            }
        }

        public static void SetSettings(string configFile, Dictionary<string, string> settings)
        {
            var doc = XDocument.Load(configFile);
            foreach (var kv in settings)
            {
                // Single throws when a key is missing from the config or appears twice, so only
                // keys already in the file can be set.
                doc.Descendants("add").Single(p => (string)p.Attribute("key") == kv.Key).SetAttributeValue("value", kv.Value);
            }
            doc.Save(configFile);
        }

        private static void CopyDirectory(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (var file in Directory.GetFiles(from)) File.Copy(file, Path.Combine(to, Path.GetFileName(file)), true);
        }

        /// <summary>
        /// A task row of the data file, whose one time range runs from begin to end.
        /// </summary>
        public static JObject Task(int order, string runStyle, DateTime begin, DateTime end, string dll = "BraveTra.Common.dll",
            int successInterval = 0, int failureInterval = 0, char useFlag = '1')
        {
            // TrantaskId is the order and the name is T plus the order, so order 2 gives T2. The
            // policy is stored as a JSON string.
            return new JObject
            {
                { "TaskgroupId", 1 }, { "TrantaskId", order }, { "TrantaskName", "T" + order }, { "UseFlag", useFlag.ToString() },
                { "TrantaskDllname", dll }, { "TrantaskClassname", "C" }, { "TrantaskConfig", "" },
                { "TrantaskSchedule", Policy(runStyle, begin, end, successInterval, failureInterval).ToString() }
            };
        }

        /// <summary>
        /// The task's name in a manager's command: group name and order.
        /// </summary>
        public static JObject TaskInfo(int order)
        {
            // G matches the only group the constructor writes.
            return new JObject { { "TaskGroupName", "G" }, { "Order", order } };
        }

        public static int Count(string text, string part)
        {
            // Split yields one piece more than the number of non-overlapping matches. For example,
            // "abab" split by "ab" gives three empty pieces, so 2; text without the part gives one
            // piece, so 0.
            return text.Split(part).Length - 1;
        }

        public static JObject Policy(string runStyle, DateTime begin, DateTime end, int successInterval = 0, int failureInterval = 0)
        {
            // Each time is written as a time of day only, so a begin at 14:05:09 becomes 140509
            // and no date is stored.
            return new JObject
            {
                { "RunPolicy", "StartRun" }, { "RunStyle", runStyle }, { "SuccessRunInterval", successInterval }, { "FailureRunInterval", failureInterval },
                { "CronTimeRangeList", new JArray(new JObject {
                    { "BeginCron", new JObject { { "StringTime", begin.ToString("HHmmss") } } },
                    { "EndCron", new JObject { { "StringTime", end.ToString("HHmmss") } } } }) }
            };
        }

        /// <summary>
        /// Can run again on the same folder after the process has exited; this replaces Process.
        /// </summary>
        public SchedulerRun Start(string input = null)
        {
            Process = new Process();
            Process.StartInfo = new ProcessStartInfo(Path.Combine(Dir, "BraveTra.TaskScheduler"))
            {
                WorkingDirectory = Dir,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                UseShellExecute = false
            };
            Process.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
            Process.Start();
            Process.BeginOutputReadLine();
            // The line goes to standard input and answers the Y/N question the scheduler asks when
            // the group is claimed.
            if (input != null) Process.StandardInput.WriteLine(input);
            // Each task's one range puts its begin and end times into the schedule; a command sent before that
            // would change the task and time lists while the scheduler is still initializing them.
            Assert.True(Until(() => Output.Contains("等待客户机进行连接") && Count(Log, "加入调度") >= 2 * taskCount || Process.HasExited, 20), Output);
            return this;
        }

        public void Signal(int sig)
        {
            kill(Process.Id, sig);
        }

        public static bool Until(Func<bool> condition, double seconds)
        {
            // Polls every 100 ms. The condition is checked at least once, so one that is already
            // true returns true even with zero seconds; false comes only after the deadline has
            // passed with the last check false.
            var end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > end) return false;
                Thread.Sleep(100);
            }
            return true;
        }

        /// <summary>
        /// TaskHost processes started from this copy
        /// </summary>
        public List<Process> TaskHosts()
        {
            // Only executables under Dir count, so TaskHosts of other runs are ignored. A process
            // whose MainModule cannot be read is left out.
            return Process.GetProcessesByName("BraveTra.TaskHost").Where(p =>
            {
                try { return p.MainModule.FileName.StartsWith(Dir); }
                catch (Exception) { return false; }
            }).ToList();
        }

        public void Dispose()
        {
            // Failures to kill the scheduler or to delete the folder are swallowed.
            try { if (Process != null && !Process.HasExited) Process.Kill(); } catch (Exception) { }
            TaskHosts().ForEach(p => p.Kill());
            try { Directory.Delete(Dir, true); } catch (Exception) { }
        }
    }

    /// <summary>
    /// A socket client that plays the manager: connects with a Manager ID and keeps every frame it receives.
    /// </summary>
    public sealed class ManagerClient : IDisposable
    {
        public readonly HSSocket Socket;
        public readonly string ID;
        /// <summary>
        /// Set by the receiver thread once Receive returns null or throws, which includes a body
        /// that is not a JSON object.
        /// </summary>
        public bool Closed;
        /// <summary>
        /// Written by the receiver thread and read by the test thread, always under its own lock.
        /// </summary>
        private readonly List<KeyValuePair<RequestType, JObject>> frames = new List<KeyValuePair<RequestType, JObject>>();

        public ManagerClient(int port, string id = null)
        {
            // Without an id, a unique ID with the Manager_ prefix is used.
            ID = id ?? "Manager_" + Guid.NewGuid().ToString("N");
            var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            socket.Connect(IPAddress.Loopback, port);
            Socket = new HSSocket(socket);
            // The receiver starts before Connect is sent, so the reply is stored. data[1] is the
            // request type and data[2] the UTF-8 JSON body.
            new Thread(() =>
            {
                try
                {
                    object[] data;
                    while ((data = Socket.Receive()) != null)
                    {
                        var frame = new KeyValuePair<RequestType, JObject>((RequestType)(int)data[1], JObject.Parse(Encoding.UTF8.GetString((byte[])data[2])));
                        lock (frames) frames.Add(frame);
                    }
                }
                catch (Exception) { }
                Closed = true;
            }) { IsBackground = true }.Start();
            Send(new ConnectDataPacker(ID));
            // Construction fails unless the scheduler answers Connect within WaitFrame's 15
            // seconds.
            Assert.True(WaitFrame(RequestType.Connect, p => true) != null, "no Connect reply");
        }

        public void Send(DataPacker dataPacker)
        {
            Socket.Send(dataPacker.ToBytes());
        }

        public void Control(ControlTaskStatusType type, JObject info)
        {
            Send(new CtrlTaskStatusDataPacker(type, info.ToString(), "tester"));
        }

        public List<JObject> Frames(RequestType type)
        {
            // Returns a copy, so callers can enumerate it while frames keep arriving.
            lock (frames) return frames.Where(p => p.Key == type).Select(p => p.Value).ToList();
        }

        /// <summary>
        /// Task JSON of the TaskStatu Single frames about one task
        /// </summary>
        public List<JObject> TaskStates(string taskId)
        {
            // 汇报内容 holds the task as a JSON string, which is parsed before its ID is matched.
            return Frames(RequestType.TaskStatu).Where(p => (string)p["汇报类型"] == "Single")
                .Select(p => JObject.Parse((string)p["汇报内容"])).Where(p => (string)p["ID"] == taskId).ToList();
        }

        public JObject WaitFrame(RequestType type, Func<JObject, bool> condition, double seconds = 15)
        {
            JObject found = null;
            // Frames are never removed, so the first match in arrival order is returned, even one
            // received before this call. Repeating a wait returns the same frame, and null means
            // the time ran out.
            SchedulerRun.Until(() => (found = Frames(type).FirstOrDefault(condition)) != null, seconds);
            return found;
        }

        public bool WaitReport(string taskId, ReportStatuType type, double seconds = 15)
        {
            // Matches the ID and compares 类型 with the enum name, such as StopIng.
            return WaitFrame(RequestType.ReportStatu, p => (string)p["ID"] == taskId && (string)p["类型"] == type.ToString(), seconds) != null;
        }

        public void Dispose()
        {
            Socket.Dispose();
        }
    }
}
