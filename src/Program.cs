/*
 * Runs a console task scheduler. Main loads the task groups and their tasks, and claims each group
 * by writing this machine's name, IP and port into the group record. It then starts a socket
 * server and a cron-driven scheduler. Managers and TaskHost child processes talk to the scheduler
 * over that server, and server_OnReceived routes each packet by function id to a Do* handler. Cron
 * units fire task_TaskCronEventHandler, which launches a TaskHost process through StartTaskHost or
 * sends it a stop command. TaskHost reports come back through ReportStatu, which updates the
 * shared SingletonScheduler.TaskList and forwards the new state to the managers in
 * server.MgrSocketList.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BraveTra.Common;
using BraveTra.Common.Communication;
using System.Threading;
using System.Runtime.InteropServices;

namespace BraveTra.TaskScheduler
{
    /// <summary>
    /// Main creates exactly one instance. The static fields (server, taskGroupList, the policy
    /// flags) are shared by the static startup and exit code and by the instance handlers that the
    /// socket events, the cron units and the worker threads call.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Win32 call that registers a routine for console control events such as Ctrl+C, console
        /// close, logoff and shutdown. Passing true adds the handler rather than removing it.
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern bool SetConsoleCtrlHandler(ControlCtrlDelegate HandlerRoutine, bool Add);
         

        /// <summary>
        /// 用于阻止多线程访问Task的锁
        /// </summary>
        private object lockObj = new object();


        /// <summary>
        /// Selects where the auto-schedule decisions come from. When true, the local flags below
        /// decide. When false, the TaskGroupConfigContent of the task's group decides. It is set
        /// only by SetScheduleConfig.
        /// </summary>
        public static bool IsUseLocalSchedulerPolicy = false;//是否使用本地调度配置策略
        private static bool IsStartTaskSchedulerLaunch = false;//调度器启动时，是否判断任务在执行时间段内启动运行任务
        private static bool IsAutoScheduleTask = false;//调度器自动调度任务 (客户端启动或重载任务，不会更改此策略)
        private static bool IsTaskRunFailRetry = false;//执行失败策略：失败重试启动任务
        /// <summary>
        /// The default is 1200 seconds (20 × 60). SetScheduleConfig overwrites it only when the
        /// local config is in use. Otherwise the failure retry takes its delay from the group
        /// config instead.
        /// </summary>
        private static int RetryStartTaskInterval = 20 * 60;//失败重试启动 启动间隔时间（秒）

       
        /// <summary>
        /// True while startup has failed, or while the user is being asked whether to run next to
        /// another scheduler. ExitAction checks it so that an early exit leaves group records
        /// untouched, because those records may belong to another running scheduler.
        /// </summary>
        private static bool IsStartException = false;//启动异常
        /// <summary>
        /// Native code keeps only a function pointer to this delegate. If the delegate were
        /// collected, a later console event would call into freed memory.
        /// </summary>
        private static ControlCtrlDelegate controlCtrlDelegate;//交给SetConsoleCtrlHandler的委托，须一直被引用
        /// <summary>
        /// 服务器端Socket相关
        /// </summary>
        private static HSServer server;
        /// <summary>
        /// Log category passed to MgrWriteLog for every socket-level event in this class.
        /// </summary>
        private static string SOCKET_LOG = "SchedulerSocket";

        /// <summary>
        /// 任务组列表
        /// </summary>
        private static List<TaskGroup> taskGroupList;
        /// <summary>
        /// 任务列表
        /// </summary>
        private static List<TaskConfig> taskList;
    
        #region 构造函数
        /// <summary>
        /// Requires the static server to be assigned already. Main creates it just before
        /// constructing this object.
        /// </summary>
        public Program(int Port)
        {
            // The handlers are attached before Start so that the begin-listen event and the first
            // received packets reach them.
            server.OnBeginListen += new EventHandler(server_OnBeginListen);
            server.OnReceived += new EventHandler<SocketReceiveArgs>(server_OnReceived);
            server.OnSocketDroped += new EventHandler<SocketDropArgs>(server_OnSocketDroped);
            server.OnStoped += new EventHandler(server_OnStoped);
            server.Start(Port);
            // Sets the working directory to the executable's folder, so relative paths used later
            // resolve there whatever directory the process was started from.
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;//记录任务工程根目录
        }
        #endregion

        #region Main

        /// <summary>
        /// 处理控制台关闭事件
        /// </summary>
        /// <param name="CtrlType"></param>
        /// <returns></returns>
        public static bool HandlerRoutine(int CtrlType)
        {
            // CtrlType is ignored: every console event runs the same cleanup.
            try
            {
                // Returning false passes the event on to the next handler. For close or Ctrl+C
                // that is normally the default handler, which ends the process.
                ExitAction();
                return false;
            }
            catch (Exception ex)
            {
                // If cleanup throws, the error is printed and true reports the event as handled,
                // so the default handler does not run for it.
                ConsoleWrite.Instance.WriteLine(ex.Message + "\n" + ex.StackTrace);
                return true;
            }
        }


        /// <summary>
        /// Cleanup shared by the console handler and ProcessExit, so it can run from either path.
        /// It releases group claims, tells the manager to stop, and kills TaskHost processes.
        /// </summary>
        private static void ExitAction()
        {
            // A failed or declined startup skips all cleanup. Otherwise the scheduler fields of a
            // group owned by another scheduler would be wiped.
            if (IsStartException) return;//是在调用时异常退出

            // Blanking the name, IP and port releases the claim. The next scheduler's startup
            // check in Main looks for a non-empty IP together with a non-zero port.
            if (taskGroupList != null)
            {
                foreach (var group in taskGroupList)
                {
                    group.SchedulerComputerName = "";
                    group.SchedulerIpAddr = "";
                    group.SchedulerPort = 0;
                    Util.UpdateTaskGroup(group);
                }
            }

            //关闭管理器
            try
            {
                // Errors here are swallowed, including a null server when exit happens before Main
                // created it. The TaskHost cleanup below still runs.
                var socket = server.MgrSocket;
                var dataPacker = new DataPacker((int)RequestType.StopScheduler, null);
                socket.Send(dataPacker.ToBytes());
            }
            catch (Exception) { }


            // TaskHost processes are children that the scheduler launched. Killing them keeps
            // tasks from running with no scheduler behind them.
            Utility.KillAllTaskHostProcess();
        }

        /// <summary>
        /// 未处理异常的处理
        /// </summary>
        private static void UnhandledExceptionEventHandler(object sender, UnhandledExceptionEventArgs e)
        {
            // Logs the crash and then always exits. The finally block runs even when the cast or
            // the logging throws.
            try
            {
                Exception appException = (Exception)e.ExceptionObject;
                Common.Log.Log.SchedulerWriteLog(LogLevel.LogInfo, 0, "", "调度器执行<%异常%>:", appException.Message + "\n" + appException.StackTrace);
            }
            catch
            {
            }
            finally
            {
                // Ends the process with code 0. ProcessExit handlers run, so ExitAction also runs
                // if it was registered by then.
                Environment.Exit(0);//结束掉所有进程，包括创建的线程，并停止执行堆栈
            }
        }

        /// <summary>
        /// Runs the startup sequence in a fixed order: handlers, config, group checks, server, task
        /// loading, policy flags, stale process cleanup, then scheduling. Any failure is printed
        /// and marks IsStartException.
        /// </summary>
        private static void Main(string[] args)
        {
            try
            {

                // Registered first so that a crash during startup is still logged and the process
                // exits.
                AppDomain.CurrentDomain.UnhandledException
                    += new UnhandledExceptionEventHandler(UnhandledExceptionEventHandler);

                // Stored in the static field before registration so the delegate outlives this
                // method.
                controlCtrlDelegate = new ControlCtrlDelegate(HandlerRoutine);
                SetConsoleCtrlHandler(controlCtrlDelegate, true);

                ConfigConst.LoadFunctionNumberConf();
                string baseDir = ConfigConst.GetRootPath();
                ConfigConst.GetSchedulerConfig();
                string schedulerIP = ConfigConst.SchedulerIP;
                int schedulerPort = ConfigConst.SchedulerPort;

                taskGroupList = new List<TaskGroup>();
                // Loads every configured group id. Each group is checked for an existing claim
                // before this scheduler takes it.
                foreach (var gid in ConfigConst.SchedulerGroupIdList)
                {
                    TaskGroup taskGroup = Util.LoadTaskGroup(gid);
                    taskGroupList.Add(taskGroup);
                    string msgInfo = string.Format("已成功获取任务组信息(ID:{0} Name:{1})", taskGroup.GroupOrder, taskGroup.GroupName);
                    ConsoleWrite.Instance.WriteLine(msgInfo);
                    BraveTra.Common.Log.Log.SchedulerWriteLog(LogLevel.LogInfo, 0, "", "加载任务组", msgInfo);
                    // A non-empty IP with a non-zero port means another scheduler claimed this
                    // group and has not released it, whether it is still running or stopped
                    // without cleanup.
                    if (taskGroup.SchedulerIpAddr.Trim() != "" && taskGroup.SchedulerPort != 0)//任务组下已有运行的调度器
                    {
                        // Raised while the prompt is shown. Closing the console at that point
                        // makes ExitAction return early and keep the other scheduler's claim.
                        IsStartException = true;

                        msgInfo = string.Format("已有调度器(Name:{0} IP:{1} Port:{2})\n运行任务组(ID:{3} Name:{4})\n请先关闭其他调度器!", taskGroup.SchedulerComputerName, taskGroup.SchedulerIpAddr, taskGroup.SchedulerPort, taskGroup.GroupOrder, taskGroup.GroupName);
                        ConsoleWrite.Instance.WriteLine(msgInfo);

                        ConsoleWrite.Instance.WriteLine("是否继续运行:Y/N?");
                        // If standard input is closed, ReadLine returns null and the ToUpper call
                        // throws. The outer catch then records a failed start.
                        string inputstr = Console.ReadLine();
                        // Only Y or y, with surrounding spaces ignored, continues. Any other
                        // answer leaves Main without starting the server.
                        if (inputstr.ToUpper().Trim() != "Y")
                        {
                            return;
                        }
                        // The user chose to continue, so normal cleanup is allowed again.
                        IsStartException = false;
                    }
                }
                // Created only after every group has passed the claim check, so a declined start
                // never opens the listening port.
                server = new HSServer(schedulerIP, HSSocketType.Scheduler.ToString());

                AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
                // ProcessExit also covers Environment.Exit calls, such as the one in
                // DoStopScheduler, so the group claims are released on those paths too.
                AppDomain.CurrentDomain.ProcessExit += CurrentDomain_ProcessExit;
                // The constructor wires the server events and starts listening on the configured
                // port.
                Program scheduler = new Program(schedulerPort);


                // The list is shared by the whole process. Handlers, cron events and the monitor
                // thread look tasks up in it by ID or by group name and order.
                SingletonScheduler.TaskList = new List<TaskConfig>();
                foreach (var taskGroup in taskGroupList)
                {
                    List<TaskConfig> taskList = Util.LoadTaskList(taskGroup);

                    //读取或生成任务类
                    ConsoleWrite.Instance.WriteLine(string.Format("已成功获取任务组(ID:{0} Name:{1})下任务列表", taskGroup.GroupOrder, taskGroup.GroupName));
                    foreach (var task in taskList)
                    {
                        ConsoleWrite.Instance.WriteLine(string.Format("任务信息(ID:{0} Name:{1} Enable:{2} \n     TaskDll:{3} TaskConfig:{4})", task.Order, task.TaskName, task.Enabled, task.TaskDllName, task.TaskConfigContent));
                    }

                    // Adds this group's tasks to the shared list and then stamps the group with
                    // this scheduler's identity. That stamp is the claim that other schedulers
                    // check and that ExitAction clears.
                    SingletonScheduler.TaskList.AddRange(taskList);
                    taskGroup.SchedulerComputerName = Utility.ComputerName;
                    taskGroup.SchedulerIpAddr = schedulerIP;
                    taskGroup.SchedulerPort = schedulerPort;
                    Util.UpdateTaskGroup(taskGroup);
                }

                //设定配置
                SetScheduleConfig();//从配置文件获取调度器调度策略
                //杀掉上一次异常终止的TaskHost进程
                foreach (var pid in ConfigConst.LastScheduleTaskHostProcessIdList)
                {
                    // The ids come from the list that SaveAllTaskHostProcessId wrote during the
                    // previous run. The TaskHost process name is passed along with each id.
                    Utility.KillProcess(pid, "BraveTra.TaskHost");
                }
                // Must come after SetScheduleConfig, because Initialize reads the policy flags to
                // decide which tasks to launch at once.
                scheduler.StartTaskScheduler();
            }
            catch (Exception e)
            {
                // The flag suppresses group cleanup on exit. The process stays alive in the loop
                // below only so the error stays visible.
                IsStartException = true;
                ConsoleWrite.Instance.WriteLine("启动调度器异常:" + e.Message + "\n" + e.StackTrace);
            }
            // Keeps the process alive. Work happens on socket, cron and worker threads, and the
            // monitor thread is a background thread that would not keep the process running by
            // itself.
            while (true) { Thread.Sleep(1000); }
        }

        /// <summary>
        /// Copies the policy from ConfigConst. If the read fails partway through, the error is
        /// logged and the fields keep whatever values they had.
        /// </summary>
        private static void SetScheduleConfig()
        {
            try
            {
                IsStartTaskSchedulerLaunch = ConfigConst.IsStartTaskSchedulerLaunch;
                IsUseLocalSchedulerPolicy = ConfigConst.SchedulerIsUseThisConfig;
                // The auto-schedule, retry and interval flags are read only for the local policy.
                // With the group policy they keep their defaults and are never consulted.
                if (ConfigConst.SchedulerIsUseThisConfig)
                {
                    IsAutoScheduleTask = ConfigConst.SchedulerIsAutoScheduleTask;
                    IsTaskRunFailRetry = ConfigConst.SchedulerIsTaskRunFailRetry;
                    RetryStartTaskInterval = ConfigConst.SchedulerRetryStartTaskInterval;
                }
            }
            catch (Exception e)
            {
                BraveTra.Common.Log.Log.SchedulerWriteLog(LogLevel.LogInfo, 0, "", "设置调度器配置<%异常%>:", e.Message + "\n" + e.StackTrace);
            }
        }

        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
        }

        private static void CurrentDomain_ProcessExit(object sender, EventArgs e)
        {
            // This is the path through which Environment.Exit and a normal return from Main
            // release the group claims and kill the TaskHost processes.
            ExitAction();
        }
        #endregion

        #region 调度器处理流程
        /// <summary>
        /// 开始任务调度器
        /// </summary>
        private void StartTaskScheduler()
        {
            // Initialize runs on the caller's thread. After it finishes, connection monitoring
            // continues on a background thread for the life of the process.
            Initialize();
            new Thread(CheckTaskHostSocketConnect) { IsBackground = true }.Start();
        }
        #endregion

        /// <summary>
        /// 服务器端关闭监听
        /// </summary>
        void server_OnStoped(object sender, EventArgs e)
        {
            // Assumes the sender is an HSSocket. Its SocketID is logged as the connection that
            // stopped.
            HSSocket hsSocket = sender as HSSocket;
            Common.Log.Log.MgrWriteLog(LogLevel.LogError, SOCKET_LOG, string.Format("调度器HSSocket({0})连接断开server_OnStoped", hsSocket.SocketID), "");
        }

        /// <summary>
        /// 检测与TaskHost的连接状态，如果连接不存在，结束对应的TaskHost进程，并转变任务状态为就绪
        /// </summary>
        private void CheckTaskHostSocketConnect()
        {
            // Runs forever. Any exception in one pass is logged, and the next pass starts after
            // the following sleep.
            while (true)//定时检测与TaskHost的连接
            {
                try
                {
                    Thread.Sleep(5000);//每5秒中检测一次

                    // Takes a snapshot of every task that is not NotReady, meaning a TaskHost
                    // should be alive for it. Later changes to the shared list do not affect this
                    // pass.
                    var notReadyTaskList = SingletonScheduler.TaskList.Where(p => p.TaskRunStatus != TaskRunStatus.NotReady).ToList();
                    foreach (var task in notReadyTaskList)
                    {
                        // TaskHost connections are looked up by task ID, which is the identifier
                        // each TaskHost gives in its Connect request.
                        var hsSocket = server.GetHSSocket(task.ID);
                        // Socket.Connected reflects the state as of the last send or receive. A
                        // dropped peer is therefore detected only after I/O on that socket has
                        // failed.
                        if (!hsSocket.Socket.Connected)//连接已中断
                        {
                            // Kills the orphaned process, marks the task NotReady and reports the
                            // change. The task can then be started again by a schedule or by a
                            // manager.
                            Utility.KillProcess(task.ProcessId);
                            task.TaskRunStatus = TaskRunStatus.NotReady;
                            ReportTaskStatus(task);
                            Common.Log.Log.SchedulerWriteLog(LogLevel.LogInfo, task.TaskGroupOrder, task.ID, "与TaskHost连接失败", string.Format("结束TaskHost进程，进程ID({0}),任务转为就绪状态", task.ProcessId));
                        }
                    }
                }
                catch (Exception e)
                {
                    BraveTra.Common.Log.Log.SchedulerWriteLog(LogLevel.LogInfo, 0, "0", "检查与TaskHost连接异常", e.Message + "\n" + e.StackTrace);
                }
            }
        }

        /// <summary>
        /// 服务器端DropSocket监听
        /// </summary>
        void server_OnSocketDroped(object sender, SocketDropArgs e)
        {
            // Only builds a log line. Each endpoint is guarded separately, so a socket that has
            // already been torn down still logs with empty endpoint text.
            HSSocket currsender = sender as HSSocket;
            string socketID = server.GetHSSocketId(currsender);
            string strException = "";
            if (e.Exception != null)
                strException = "\n" + e.Exception.Message + "\n" + e.Exception.StackTrace;
            string strLocalEndPoint = "";
            if (currsender != null && currsender.Socket != null && currsender.Socket.LocalEndPoint != null)
                strLocalEndPoint = currsender.Socket.LocalEndPoint.ToString();
            string strRemoteEndPoint = "";
            if (currsender != null && currsender.Socket != null && currsender.Socket.RemoteEndPoint != null)
                strRemoteEndPoint = currsender.Socket.RemoteEndPoint.ToString();

            Common.Log.Log.MgrWriteLog(LogLevel.LogError, SOCKET_LOG, string.Format("调度器HSSocket({0})异常server_OnSocketDroped,LocalEndPoint({1}),RemoteEndPoint({2})", socketID, strLocalEndPoint, strRemoteEndPoint), strException);

        }
        /// <summary>
        /// 服务器端Receive监听
        /// </summary>
        void server_OnReceived(object sender, SocketReceiveArgs e)
        {
            // Datagram layout used by every handler: index 0 holds the length and check value,
            // index 1 the function id, and index 2 the raw payload bytes.
            HSSocket hsSocket = sender as HSSocket;
            object[] datagram = e.Data;
            int lengthAndCheckNo = (int)datagram[0];
            int funcid = (int)datagram[1];


            byte[] buffer = (byte[])datagram[2];
            // Function ids with no case are dropped silently. Each handler decodes the payload
            // itself and checks who sent it.
            switch (funcid)
            {

                case (int)RequestType.Connect://连接
                    DoConnect(hsSocket, lengthAndCheckNo, funcid, buffer);
                    break;
                case (int)RequestType.StopManager://管理器请求停止
                    DoStopManager(hsSocket, lengthAndCheckNo, funcid, buffer);
                    break;
                case (int)RequestType.StopScheduler://调度器请求停止
                    DoStopScheduler(hsSocket, lengthAndCheckNo, funcid, buffer);
                    break;
                case (int)RequestType.StopTaskHostExitProcess://退出进程
                    DoTaskHostExitProcess(hsSocket, lengthAndCheckNo, funcid, buffer);
                    break;
                case (int)RequestType.ReportStatu://执行状态汇报
                    DoReportStatu(hsSocket, lengthAndCheckNo, funcid, buffer);
                    break;
                case (int)RequestType.TaskStatu:
                    DoTaskStatus(hsSocket, lengthAndCheckNo, funcid, buffer);
                    break;
                case (int)RequestType.ControlTaskStatus:
                    DoControlTaskStatus(hsSocket, lengthAndCheckNo, funcid, buffer);
                    break;
                case (int)RequestType.ReportTaskDllLog:
                    DoReportTaskDllLog(hsSocket, lengthAndCheckNo, funcid, buffer);
                    break;
                case (int)RequestType.StopTask:
                    DoStopTask(hsSocket, lengthAndCheckNo, funcid, buffer);
                    break;
            }
        }

        /// <summary>
        /// 服务器端开始监听
        /// </summary>
        void server_OnBeginListen(object sender, EventArgs e)
        {
            ConsoleWrite.Instance.WriteLine("等待客户机进行连接......");
        }

        #region 处理调度器逻辑
        /// <summary>
        /// 处理调度器逻辑
        /// </summary>
        /// <param name="reportTime"></param>
        /// <param name="sourceID"></param>
        /// <param name="reportType"></param>
        /// <param name="reportInfo"></param>
        /// <param name="description"></param>
        private void ReportStatu(DateTime reportTime, string sourceID, ReportStatuType reportType, string reportInfo, string description, string logEntityJson = "", bool isAutoStart = true)
        {
            // Forwarding to the managers is wrapped on its own, so a send failure is logged and
            // the local task state below is still updated.
            try
            {
                // The same status packet is rebuilt and sent to each manager socket. Null entries
                // are logged instead of sent.
                foreach (HSSocket socket in server.MgrSocketList)
                {
                    if (socket != null)
                    {
                        ReportStatuDataPacker dataPacker = new ReportStatuDataPacker((int)RequestType.ReportStatu, reportTime, sourceID, reportType, reportInfo, description, logEntityJson, isAutoStart);
                        socket.Send(dataPacker.ToBytes());
                    }
                    else
                    {
                        Common.Log.Log.MgrWriteLog(LogLevel.LogError, SOCKET_LOG, "调度器HSSocket向管理器汇报状态异常", "调度器中连接管理器的HSSocket为空");
                    }
                }
            }
            catch (Exception e)
            {
                BraveTra.Common.Log.Log.MgrWriteLog(LogLevel.LogError, SOCKET_LOG, "调度器HSSocket向管理器汇报状态异常", e.Message + "\n" + e.StackTrace);
            }

            // Maps each report type onto the task's local run status. Types with no case only
            // resend the task's current state to the managers.
            switch (reportType)
            {
                case Common.Communication.ReportStatuType.Boot://任务启动中
                    var taskBoot = SingletonScheduler.GetTaskConfig(sourceID);
                    if (taskBoot != null)
                    {
                        taskBoot.TaskRunStatus = Common.TaskRunStatus.BootIng;
                        // reportInfo carries a percentage without the sign. For example, "40"
                        // becomes "40%", and a null value becomes "0%".
                        taskBoot.TaskRunProcess = (reportInfo ?? "0") + "%";

                        ReportTaskStatus(taskBoot);

                        Common.Log.Log.SchedulerWriteLog(LogLevel.LogInfo, taskBoot.TaskGroupOrder, taskBoot.ID, "TaskHost汇报任务启动进度:", taskBoot.TaskRunProcess);
                    }
                    ConsoleWrite.Instance.WriteLine(string.Format("{0}  启动进度 :{1}", sourceID ?? "", (reportInfo ?? "0") + "%"));
                    break;

                case Common.Communication.ReportStatuType.StopIng://任务停止中
                    var taskStopIng = SingletonScheduler.GetTaskConfig(sourceID);
                    if (taskStopIng != null)
                    {
                        taskStopIng.TaskRunStatus = Common.TaskRunStatus.StopIng;
                        taskStopIng.TaskRunProcess = (reportInfo ?? "0") + "%";

                        ReportTaskStatus(taskStopIng);

                        Common.Log.Log.SchedulerWriteLog(LogLevel.LogInfo, taskStopIng.TaskGroupOrder, taskStopIng.ID, "TaskHost汇报任务停止进度:", taskStopIng.TaskRunProcess);
                    }
                    ConsoleWrite.Instance.WriteLine(string.Format("{0}  停止进度 :{1}", sourceID ?? "", (reportInfo ?? "0") + "%"));
                    break;

                case Common.Communication.ReportStatuType.NotReady://任务转为就绪
                    var taskNotReady = SingletonScheduler.GetTaskConfig(sourceID);
                    if (taskNotReady != null)
                    {
                        taskNotReady.TaskRunStatus = Common.TaskRunStatus.NotReady;
                        taskNotReady.TaskRunProcess = "";
                        ReportTaskStatus(taskNotReady);
                        Common.Log.Log.SchedulerWriteLog(LogLevel.LogInfo, taskNotReady.TaskGroupOrder, taskNotReady.ID, "任务转为就绪状态", "");
                    }
                    break;
                case Common.Communication.ReportStatuType.BeginRun://开始执行任务
                    var taskBeginRun = SingletonScheduler.GetTaskConfig(sourceID);
                    if (taskBeginRun != null)
                    {
                        // BeginRun shares the BootIng status with Boot but clears the progress
                        // text.
                        taskBeginRun.TaskRunStatus = Common.TaskRunStatus.BootIng;
                        taskBeginRun.TaskRunProcess = "";
                        ReportTaskStatus(taskBeginRun);
                        Common.Log.Log.SchedulerWriteLog(LogLevel.LogInfo, taskBeginRun.TaskGroupOrder, taskBeginRun.ID, "TaskHost汇报任务开始启动", "");
                    }
                    break;
                case Common.Communication.ReportStatuType.RunIng://任务正在执行阶段
                    var taskRunIng = SingletonScheduler.GetTaskConfig(sourceID);
                    if (taskRunIng != null)
                    {
                        // Creates an empty policy when the task has none, so the start time can be
                        // stored. RecordTaskRunStatus later reads that start time when it logs the
                        // run's date and time.
                        if (taskRunIng.TaskSchedulePolicy == null) taskRunIng.TaskSchedulePolicy = new TaskSchedulePolicy();
                        taskRunIng.TaskSchedulePolicy.TaskStartRunTime = reportTime;
                        taskRunIng.TaskRunStatus = Common.TaskRunStatus.RunIng;
                        taskRunIng.TaskRunProcess = "";
                        Common.Log.Log.SchedulerWriteLog(LogLevel.LogInfo, taskRunIng.TaskGroupOrder, taskRunIng.ID, "TaskHost汇报任务开始执行", "");
                        ReportTaskStatus(taskRunIng);
                    }
                    break;
                case Common.Communication.ReportStatuType.RunEnd://任务执行结束阶段
                    var taskRunEnd = SingletonScheduler.GetTaskConfig(sourceID);
                    if (taskRunEnd != null)
                    {
                        taskRunEnd.TaskRunStatus = Common.TaskRunStatus.RunEnd;
                        taskRunEnd.TaskRunProcess = "";
                        ReportTaskStatus(taskRunEnd);

                        Common.Log.Log.SchedulerWriteLog(LogLevel.LogInfo, taskRunEnd.TaskGroupOrder, taskRunEnd.ID, "TaskHost汇报任务执行结束", "");
                    }
                    break;
                case Common.Communication.ReportStatuType.RunSucc://执行结果:成功
                    var taskSucc = SingletonScheduler.GetTaskConfig(sourceID);
                    if (taskSucc != null)
                    {
                        Common.Log.Log.SchedulerWriteLog(LogLevel.LogInfo, taskSucc.TaskGroupOrder, taskSucc.ID, "TaskHost汇报任务执行成功", "");

                        // Only automatic runs move the interval schedule forward. A manual start
                        // from a manager is logged and leaves the next automatic run unchanged.
                        if (isAutoStart)
                        {
                            taskSucc.TaskSchedulePolicy.LastExecuteSuccessTime = reportTime;
                            AddScheduleJobAfterTaskIntervalRun(taskSucc, true);
                        }
                        else
                        {
                            Common.Log.Log.SchedulerWriteLog(LogLevel.LogInfo, taskSucc.TaskGroupOrder, taskSucc.ID, "不加入间隔调度", "任务是手动执行，不加入下次自动调度");
                        }

                        // The result is recorded and the status sent to the managers for both
                        // automatic and manual runs.
                        RecordTaskRunStatus(taskSucc, true);

                        ReportTaskStatus(taskSucc);
                    }
                    break;
                case Common.Communication.ReportStatuType.RunFail://执行结果:失败
                    var taskFail = SingletonScheduler.GetTaskConfig(sourceID);
                    if (taskFail != null)
                    {
                        Common.Log.Log.SchedulerWriteLog(LogLevel.LogInfo, taskFail.TaskGroupOrder, taskFail.ID, "TaskHost汇报任务执行失败", "");

                        if (isAutoStart)
                        {
                            taskFail.TaskSchedulePolicy.LastExecuteFailureTime = reportTime;
                            AddScheduleJobAfterTaskIntervalRun(taskFail, false);
                        }
                        else
                        {
                            Common.Log.Log.SchedulerWriteLog(LogLevel.LogInfo, taskFail.TaskGroupOrder, taskFail.ID, "不加入间隔调度", "任务是手动执行，不加入下次自动调度");
                        }

                        RecordTaskRunStatus(taskFail, false);

                        ReportTaskStatus(taskFail);

                        // The retry decision needs the task's group because the non-local policy
                        // comes from the group config.
                        var group = taskGroupList.FirstOrDefault(p => p.GroupOrder == taskFail.TaskGroupOrder);
                        if (group != null)
                        {
                            // Retry is enabled either by the local retry flag or, under the group
                            // policy, by the group's IsAutoScheduleTask flag.
                            if ((IsUseLocalSchedulerPolicy && IsTaskRunFailRetry) || (!IsUseLocalSchedulerPolicy && group.TaskGroupConfigContent != null && group.TaskGroupConfigContent.IsAutoScheduleTask))
                            {
                                // Only FullTime tasks with the StartRun policy are retried.
                                // Interval-style tasks are rescheduled by
                                // AddScheduleJobAfterTaskIntervalRun instead.
                                if (taskFail.TaskSchedulePolicy != null && taskFail.TaskSchedulePolicy.RunPolicy == RunPolicy.StartRun
                                    && taskFail.TaskSchedulePolicy.RunStyle == RunStyle.FullTime)//任务在时间段运行
                                {
                                    Common.Log.Log.SchedulerWriteLog(LogLevel.LogInfo, taskFail.TaskGroupOrder, taskFail.ID, string.Format("任务执行失败,{0}秒后向TaskHost发送启动任务命令", RetryStartTaskInterval), "");

                                    // Runs on its own thread so that the sleep, 1200 seconds with
                                    // the default interval, does not block the socket event that
                                    // delivered the failure report.
                                    var startTh = new Thread(new ThreadStart(() =>
                                    {
                                        // The delay is read when the thread starts, so a group
                                        // config change arriving before then is honoured.
                                        int Interval = IsUseLocalSchedulerPolicy ? RetryStartTaskInterval : group.TaskGroupConfigContent.RetryStartTaskInterval;//失败重试启动 启动间隔时间（秒）
                                        Thread.Sleep(Interval * 1000);
                                        // Checked again after the wait, because an EndTime cron
                                        // event may have closed the time window meanwhile, and the
                                        // retry must not start a task outside its window.
                                        if (taskFail.TaskSchedulePolicy.IsInTimeRange)
                                        {
                                            Common.Log.Log.SchedulerWriteLog(LogLevel.LogInfo, taskFail.TaskGroupOrder, taskFail.ID, "重试启动时间到", string.Format("当前时间({0})在任务执行时间段内,向TaskHost发送启动任务命令", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")));

                                            // Checked after the wait as well, since a manager may
                                            // have disabled the task during the delay.
                                            if (taskFail != null && taskFail.Enabled)
                                            {
                                                StartTaskHost(taskFail);
                                            }
                                        }
                                        else
                                        {
                                            Common.Log.Log.SchedulerWriteLog(LogLevel.LogInfo, taskFail.TaskGroupOrder, taskFail.ID, "重试启动时间到", string.Format("当前时间({0})不在任务执行时间段内,不向TaskHost发送启动任务命令", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")));
                                        }
                                    }
                                                ));
                                    startTh.Start();
                                }
                            }
                        }
                    }
                    break;
                case Common.Communication.ReportStatuType.System_StopIng:
                    var task = SingletonScheduler.GetTaskConfig(sourceID);
                    if (task != null)
                    {
                        task.TaskRunStatus = Common.TaskRunStatus.StopIng;
                        task.TaskRunProcess = "";

                        ReportTaskStatus(task);
                        Common.Log.Log.SchedulerWriteLog(LogLevel.LogInfo, task.TaskGroupOrder, task.ID, "TaskHost汇报任务执行停止", "");
                    }
                    break;
                // Also covers BootFail, which StartTaskHost reports with the scheduler type name
                // as sourceID. Nothing is updated unless a task matches that ID.
                default:
                    var t = SingletonScheduler.GetTaskConfig(sourceID);
                    if (t != null)
                    {
                        ReportTaskStatus(t);
                    }
                    break;
            }
        }
        /// <summary>
        /// Unpacks the keyed report from a TaskHost and calls the typed overload. A missing key
        /// throws, and the exception propagates to the receive handler.
        /// </summary>
        private void ReportStatu(Dictionary<string, object> packer)
        {
            bool isAutoStart = true;
            // bool.TryParse writes false when it cannot parse the text, so only a parsable true
            // keeps automatic-run handling.
            bool.TryParse(packer["是否自动执行"].ToString(), out isAutoStart);
            ReportStatu(Convert.ToDateTime(packer["时间"]), packer["ID"].ToString(), (Common.Communication.ReportStatuType)Enum.Parse(typeof(Common.Communication.ReportStatuType), packer["类型"].ToString()), packer["状态信息"].ToString(), packer["描述"].ToString(), packer["格式化日志"].ToString(), isAutoStart);
        }

        private void ShowMsg(string msg)
        {
            ConsoleWrite.Instance.WriteLine(msg);
        }

        private void DoReportStatu(HSSocket hsSocket, int lengthAndCheckNo, int funcid, byte[] buffer)
        {
            // Status reports are accepted only from TaskHost connections. The same packet type
            // from any other connection is ignored.
            if (server.IsTaskHost(hsSocket.ID))//若是TaskHost发送的请求，转发给管理器
            {
                Dictionary<string, object> packer = ReportStatuDataPacker.UnpackerToReportStatu(buffer);

                ShowMsg(packer["状态信息"].ToString());

                ReportStatu(packer);
            }
        }

        /// <summary>
        /// 连接信息请求
        /// </summary>
        private void DoConnect(HSSocket hsSocket, int lengthAndCheckNo, int funcid, byte[] buffer)
        {
            // The connection identifier in the payload becomes the socket's ID. Later routing
            // relies on it: TaskHosts are found by task ID, and managers by the Manager type name
            // prefix.
            Dictionary<string, object> packer = ConnectDataPacker.UnpackerToConnect(buffer);
            hsSocket.ID = packer["连接标识"].ToString();
            BraveTra.Common.Log.Log.SchedulerWriteLog(LogLevel.LogInfo, 0, "", "收到连接请求", "ID:" + hsSocket.ID);
            //删除此之前相同标识的连接
            try
            {
                // Shares lockObj with the cron handler, so two Connect requests cannot prune the
                // same socket list at the same time.
                lock (lockObj)
                {
                    List<HSServer.HsServerSocket> socketRelationList = new List<HSServer.HsServerSocket>();
                    for (int i = 0; i < server.ServerSocketList.Count; i++)
                    {
                        // Collects every manager socket that carries exactly the identifier just
                        // received, the new socket included.
                        if (server.ServerSocketList[i].HSSocket.ID != null && server.ServerSocketList[i].HSSocket.ID.StartsWith(HSSocketType.Manager.ToString()) && server.ServerSocketList[i].HSSocket.ID == hsSocket.ID)
                        {
                            socketRelationList.Add(server.ServerSocketList[i]);
                        }
                    }
                    // A count above one means this manager reconnected while its old socket was
                    // still registered. For example, with one old entry and one new entry, the old
                    // one is removed and disposed, and the new one is kept.
                    if (socketRelationList.Count > 1)
                    {
                        foreach (var serverSocket in socketRelationList)
                        {
                            if (serverSocket.HSSocket != hsSocket)
                            {
                                server.RemoveSocket(serverSocket.Socket);
                                serverSocket.HSSocket.Dispose();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                string exception = ex.Message + "\n" + ex.StackTrace;
                BraveTra.Common.Log.Log.MgrWriteLog(LogLevel.LogError, SOCKET_LOG, string.Format("调度器删除上一次与启动TaskHost连接的Socket({0})异常", hsSocket.ID), exception);
            }

            // Replies with code "0" after the cleanup, so the manager can use the connection once
            // it sees the response.
            ReplyDataPacker replyDataPacker = new ReplyDataPacker((int)RequestType.Connect, "0");
            BraveTra.Common.Log.Log.SchedulerWriteLog(LogLevel.LogInfo, 0, "", "发送连接响应", "ID:" + hsSocket.ID);
            //发送响应信息
            hsSocket.Send(replyDataPacker.ToBytes());

            ShowMsg(hsSocket.ID + "连接成功...");
        }
        /// <summary>
        /// Handles a TaskHost that is about to exit. It answers that TaskHost, reports the task
        /// NotReady to the managers and drops the requesting socket.
        /// </summary>
        private void DoTaskHostExitProcess(HSSocket hsSocket, int lengthAndCheckNo, int funcid, byte[] buffer)
        {
            Dictionary<string, object> packer = TaskDataPacker.UnpackerToTask(buffer);
            string taskID = packer["任务ID"].ToString();
            bool isAutoStart = true;
            // As in ReportStatu, a value that does not parse becomes false.
            bool.TryParse(packer["是否自动调度执行"].ToString(), out isAutoStart);

            //退出响应
            TaskConfig task = SingletonScheduler.GetTaskConfig(taskID);
            if (task != null)
            {
                try
                {
                    var taskDataPacker = new TaskDataPacker((int)RequestType.ExitProcessResponse, task.ID, "0", true);
                    // The reply goes to the socket registered under the task ID. Nothing is
                    // answered or reported when no socket is found.
                    var taskHostSocket = server.GetHSSocket(task.ID);
                    if (taskHostSocket != null)
                    {
                        Common.Log.Log.SchedulerWriteLog(LogLevel.LogInfo, task.TaskGroupOrder, task.ID, "TaskHost退出响应", "向TaskHost发出退出进程响应");
                        taskHostSocket.Send(taskDataPacker.ToBytes());
                        string msgInfo = string.Format("{0}-任务转为就绪状态", task.ID);
                        string msgDescription = string.Format("{0}-任务转为就绪状态", task.ID);
                        ShowMsg(msgInfo);
                        // Routed through ReportStatu, so the managers are told and the local
                        // status becomes NotReady in one step.
                        ReportStatu(DateTime.Now, task.ID, ReportStatuType.NotReady, msgInfo, msgDescription, "", isAutoStart);

                        try
                        {
                            if (hsSocket.Socket != null)
                            {
                                // The socket is removed only after the reply has been sent on the
                                // looked-up socket. Removing it earlier could drop the response
                                // before it goes out.
                                server.RemoveSocket(hsSocket.Socket);
                                hsSocket.Dispose();
                            }
                        }
                        catch (Exception ex)
                        {
                            Common.Log.Log.SchedulerWriteLog(LogLevel.LogError, task.TaskGroupOrder, task.ID, "发送退出进程响应异常", ex.Message + "\n" + ex.StackTrace);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Common.Log.Log.SchedulerWriteLog(LogLevel.LogError, task.TaskGroupOrder, task.ID, "发送退出进程响应异常", ex.Message + "\n" + ex.StackTrace);
                }
            }

            GC.Collect();
        }

        /// <summary>
        /// Manager commands that control one task, or replace a group's config. Requests from other
        /// connections are ignored, and any failure is logged once at the bottom.
        /// </summary>
        private void DoControlTaskStatus(HSSocket hsSocket, int lengthAndCheckNo, int funcid, byte[] buffer)
        {
            try
            {
                if (hsSocket.ID.StartsWith(HSSocketType.Manager.ToString()))//若是管理器发送的 只能转发给TaskHost
                {
                    Dictionary<string, object> packer = CtrlTaskStatusDataPacker.UnpackerToReportStatu(buffer);
                    ControlTaskStatusType reportType = (ControlTaskStatusType)Enum.Parse(typeof(ControlTaskStatusType), packer["命令类型"].ToString());

                    // Replaces only the group's config content in memory. Later auto-schedule and
                    // retry decisions made under the group policy read this object.
                    if (reportType == ControlTaskStatusType.KeepUpTaskConfig)//保持任务配置
                    {
                        var group = JsonConvertHelper.JsonToObject<TaskGroup>(packer["任务信息"].ToString());
                        if (group != null)
                        {
                            var currGroup = taskGroupList.FirstOrDefault(p => p.GroupOrder == group.GroupOrder);
                            if (currGroup != null)
                            {
                                currGroup.TaskGroupConfigContent = group.TaskGroupConfigContent;
                            }
                        }

                        return;
                    }

                    // The incoming task is matched by group name and order, not by ID, so a
                    // command built from a manager's copy of the task still finds the live object.
                    var task = JsonConvertHelper.JsonToObject<TaskConfig>(packer["任务信息"].ToString());
                    string @operator = packer["操作员"].ToString();
                    var currTask = SingletonScheduler.GetTaskConfig(task.TaskGroupName, task.Order);
                    switch (reportType)
                    {
                        case ControlTaskStatusType.Start:
                            //启动
                            bool isTaskHostExist = currTask != null && Utility.IsTaskHostProcessExist(currTask.ProcessId);
                            // A start is refused only when the TaskHost process is alive and the
                            // task is not NotReady. If the process is gone, a stale running status
                            // does not block a new start.
                            if (isTaskHostExist
                                && currTask.TaskRunStatus != TaskRunStatus.NotReady)
                            {
                                Common.Log.Log.SchedulerWriteLog(LogLevel.LogInfo, currTask.TaskGroupOrder, currTask.ID, "收到执行任务命令", "此任务不是就绪状态，忽略此命令");
                                return;
                            }
                            if (currTask != null && currTask.Enabled)
                            {
                                Common.Log.Log.SchedulerWriteLog(LogLevel.LogInfo, currTask.TaskGroupOrder, currTask.ID, "启动TaskHost", "启动TaskHost,执行任务");
                                // Passes false for isAutoStart, so the run's result will not
                                // schedule the next interval run.
                                StartTaskHost(currTask, @operator, false);
                            }
                            break;
                        case ControlTaskStatusType.Stop://停止任务
                            // Stop is forwarded only for enabled tasks that are not NotReady. It
                            // goes to the TaskHost socket, not to the process, so the TaskHost
                            // decides how to wind down.
                            if (currTask != null && currTask.Enabled && currTask.TaskRunStatus != TaskRunStatus.NotReady)
                            {
                                Common.Log.Log.SchedulerWriteLog(LogLevel.LogInfo, currTask.TaskGroupOrder, currTask.ID, "接收任务停止命令", "收到管理器停止任务命令");
                                var taskDataPacker = new TaskDataPacker((int)RequestType.StopTask, currTask.ID, @operator, true);
                                var taskHostSocket = server.GetHSSocket(currTask.ID);
                                if (taskHostSocket != null)
                                {
                                    Common.Log.Log.SchedulerWriteLog(LogLevel.LogInfo, currTask.TaskGroupOrder, currTask.ID, "发送任务停止命令", "向TaskHost发送停止任务命令");
                                    taskHostSocket.Send(taskDataPacker.ToBytes());
                                }
                            }
                            break;
                        case ControlTaskStatusType.Enable:
                            if (currTask != null)
                            {
                                // Enabled is checked by cron events, by the startup launch and by
                                // failure retries, so this takes effect at the next scheduled
                                // point.
                                currTask.Enabled = true;
                            }

                            ReportTaskStatus(currTask);
                            break;
                        case ControlTaskStatusType.Disable:
                            if (currTask != null)
                            {
                                currTask.Enabled = false;
                            }

                            ReportTaskStatus(currTask);
                            break;
                        case ControlTaskStatusType.UpdateTaskSchedulePolicy:
                            if (currTask != null)
                            {
                                // Must run before the assignment below, since it needs the old
                                // policy to find and delete the cron units created from it.
                                UpdateTaskSchedulePolicy(currTask, currTask.TaskSchedulePolicy, task.TaskSchedulePolicy);//更新调度策略
                                // InitInTime is called on the new policy so its in-range state is
                                // recomputed rather than taken from the incoming JSON.
                                currTask.TaskSchedulePolicy = task.TaskSchedulePolicy;
                                currTask.TaskSchedulePolicy.InitInTime();
                            }

                            ReportTaskStatus(currTask);
                            break;
                        default:
                            ReportTaskStatus(currTask);
                            break;
                    }


                }
            }
            catch (Exception e)
            {
                Common.Log.Log.SchedulerWriteLog(LogLevel.LogError, 0, "", "DoControlTaskStatus执行<%异常%>:", e.Message + "\n" + e.StackTrace);
            }
        }

        /// <summary>
        /// Answers a manager's status query on the same socket it came from. Batch returns the
        /// whole task list, and Single returns one task.
        /// </summary>
        private void DoTaskStatus(HSSocket hsSocket, int lengthAndCheckNo, int funcid, byte[] buffer)
        {
            try
            {
                if (hsSocket.ID.StartsWith(HSSocketType.Manager.ToString()))//若是管理器发送的 只能转发给TaskHost
                {
                    Dictionary<string, object> packer = TaskStatusDataPacker.UnpackerToAllTaskStatus(buffer);
                    // The request type is compared by enum name text. A value matching neither
                    // name gets no reply.
                    if (packer["汇报类型"].ToString() == ReportTaskStatusType.Batch.ToString())
                    {
                        if (SingletonScheduler.TaskList == null) return;
                        string json = JsonConvertHelper.ObjectToJson(SingletonScheduler.TaskList);
                        Common.Log.Log.SchedulerWriteLog(LogLevel.LogInfo, 0, "", "发送所有任务信息", "");
                        TaskStatusDataPacker dataPacker = new TaskStatusDataPacker(ReportTaskStatusType.Batch, json);
                        // Sends the serialized shared task list on the requesting socket only, not
                        // to the other managers.
                        hsSocket.Send(dataPacker.ToBytes());
                        Common.Log.Log.SchedulerWriteLog(LogLevel.LogInfo, 0, "", "发送所有任务信息完毕", "");
                    }
                    else if (packer["汇报类型"].ToString() == ReportTaskStatusType.Single.ToString())
                    {
                        string strTask = packer["汇报内容"].ToString();
                        var compTask = JsonConvertHelper.JsonToObject<TaskConfig>(strTask);
                        // Matched by group name and order, as in DoControlTaskStatus. An unknown
                        // task gets no reply.
                        var task = SingletonScheduler.GetTaskConfig(compTask.TaskGroupName, compTask.Order);
                        if (task != null)
                        {
                            string json = JsonConvertHelper.ObjectToJson(task);
                            TaskStatusDataPacker dataPacker = new TaskStatusDataPacker(ReportTaskStatusType.Single, json);
                            hsSocket.Send(dataPacker.ToBytes());
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Common.Log.Log.SchedulerWriteLog(LogLevel.LogError, 0, "", "DoTaskStatus执行<%异常%>:", e.Message + "\n" + e.StackTrace);
            }
        }
        #region 汇报任务状态

        /// <summary>
        /// 汇报单个任务状态
        /// </summary>
        private void ReportTaskStatus(TaskConfig task)
        {
            // Serializes once and sends the same bytes to each manager. Errors are logged under
            // the task's group and ID.
            try
            {
                string json = JsonConvertHelper.ObjectToJson(task);
                TaskStatusDataPacker dataPacker = new TaskStatusDataPacker(ReportTaskStatusType.Single, json);

                // A null manager list means there is nobody to notify. The packet is still built
                // beforehand.
                if (server.MgrSocketList == null) return;

                foreach (var socket in server.MgrSocketList)
                {
                    if (socket != null)
                    {
                        socket.Send(dataPacker.ToBytes());
                    }
                }
            }
            catch (Exception e)
            {
                Common.Log.Log.SchedulerWriteLog(LogLevel.LogError, task.TaskGroupOrder, task.ID, "ReportTaskStatus执行<%异常%>:", e.Message + "\n" + e.StackTrace);
            }
        }
        /// <summary>
        /// 报告所有任务状态
        /// </summary>
        /// <param name="taskList"></param>
        private void ReportTaskStatus(List<TaskConfig> taskList)
        {
            // Sends the given list as an All-type report. Unlike the single-task overload, it
            // targets only server.MgrSocket and has no exception handling.
            string json = JsonConvertHelper.ObjectToJson(taskList);
            TaskStatusDataPacker dataPacker = new TaskStatusDataPacker(ReportTaskStatusType.All, json);

            var socket = server.MgrSocket;
            if (socket != null)
            {
                socket.Send(dataPacker.ToBytes());
            }
        }

        #endregion


        /// <summary>
        /// Relays a TaskHost's log entry to each manager. Requests from any other connection are
        /// ignored.
        /// </summary>
        private void DoReportTaskDllLog(HSSocket hsSocket, int lengthAndCheckNo, int funcid, byte[] buffer)
        {
            if (server.IsTaskHost(hsSocket.ID))//若是TaskHost发送的请求，转发给管理器
            {
                var packer = LogDataPacker.Unpacker(buffer);
                // Only the log entity string is kept from the incoming packet and rewrapped in a
                // new packet for forwarding.
                LogDataPacker dataPacker = new LogDataPacker(packer["日志实体类"].ToString());

                foreach (var socket in server.MgrSocketList)
                {
                    if (socket != null)
                    {
                        socket.Send(dataPacker.ToBytes());
                    }
                }
            }
        }

        /// <summary>
        /// A manager leaving only closes its own socket. Tasks and other connections are
        /// unaffected.
        /// </summary>
        private void DoStopManager(HSSocket hsSocket, int lengthAndCheckNo, int funcid, byte[] buffer)
        {
            if (hsSocket.ID.StartsWith(HSSocketType.Manager.ToString()))//管理器请求停止
            {
                // Removing the socket before disposing it keeps the server from sending to a
                // disposed socket.
                server.RemoveSocket(hsSocket.Socket);
                hsSocket.Dispose();
                string msgInfo = string.Format("任务管理器({0})退出", hsSocket.ID);
                ShowMsg(msgInfo);
                BraveTra.Common.Log.Log.SchedulerWriteLog(LogLevel.LogInfo, 0, "管理器退出", msgInfo, "");
            }
        }

        /// <summary>
        /// A stop request from a manager shuts the whole process down. Only connections with the
        /// Manager type name prefix are obeyed.
        /// </summary>
        private void DoStopScheduler(HSSocket hsSocket, int lengthAndCheckNo, int funcid, byte[] buffer)
        {
            if (hsSocket.ID.StartsWith(HSSocketType.Manager.ToString()))//管理器请求停止
            {
                try
                {

                    // The reply goes out first, while the manager's socket is still open, so the
                    // manager learns the stop was accepted.
                    ReplyDataPacker replyDataPacker = new ReplyDataPacker((int)RequestType.StopScheduler, "0");
                    //发送响应信息

                    hsSocket.Send(replyDataPacker.ToBytes());
                    ShowMsg("调度器停止...");
                    //调度器停止时，向TaskHost发送停止命令，TaskHost关闭自己的SOCKET,并退出进程执行
                    var taskHostDataPacker = new DataPacker((int)RequestType.StopScheduler, null);
                    // Sent to the TaskHosts before the server stops, so they get the command while
                    // their connections are still up.
                    server.SendToTaskHost(taskHostDataPacker);
                    server.Stop();
                }
                catch (Exception) { }
                finally
                {
                    // Runs even if a send throws. The ProcessExit handler then calls ExitAction,
                    // which releases the group claims and kills any TaskHost still running.
                    Environment.Exit(0);//结束掉所有进程，包括创建的线程，并停止执行堆栈
                }
            }
        }

        private void DoStartTask(HSSocket hsSocket, int lengthAndCheckNo, int funcid, byte[] buffer)
        {
        }
        //停止任务
        private void DoStopTask(HSSocket hsSocket, int lengthAndCheckNo, int funcid, byte[] buffer)
        {
            // Forwards a manager's stop request to TaskHosts without changing local state. The
            // status changes once the TaskHost reports back.
            if (hsSocket.ID.StartsWith(HSSocketType.Manager.ToString()))//若是管理器发送的 只能转发给TaskHost
            {
                Dictionary<string, object> packer = TaskDataPacker.UnpackerToTask(buffer);
                string @operator = packer["操作员"].ToString();
                string ID = packer["任务ID"].ToString();
                // An ID of "-1" means every task. The command is sent to every TaskHost
                // connection, carrying that ID.
                if (ID == "-1")//停止所有任务(关闭调度器时)
                {
                    var taskDataPacker = new TaskDataPacker((int)RequestType.StopTask, ID, @operator, true);
                    server.SendToTaskHost(taskDataPacker);
                }
                else
                {
                    var taskDataPacker = new TaskDataPacker((int)RequestType.StopTask, ID, @operator, true);
                    // For a single task, the command goes to the socket registered under that task
                    // ID. Nothing is sent when there is none.
                    var taskHostSocket = server.GetHSSocket(ID);
                    if (taskHostSocket != null)
                    {
                        taskHostSocket.Send(taskDataPacker.ToBytes());
                    }
                }
            }
        }
        #endregion

        #region 初始化并开始进行任务调度

        /// <summary>
        /// 调度器初始化
        /// </summary>
        private void Initialize()
        {
            // Builds the schedule from scratch. It kills the TaskHosts, resets statuses, registers
            // cron units, starts the scheduler and then launches the tasks whose window is already
            // open.
            try
            {
                // All TaskHosts are killed first, so resetting every task to NotReady below
                // matches the fact that no task process is running.
                Utility.KillAllTaskHostProcess();//杀掉相关进程
                //初始化所有任务为就绪状态
                for (int k = 0; k < SingletonScheduler.TaskList.Count; k++)
                {
                    TaskConfig task = SingletonScheduler.TaskList[k];
                    task.TaskRunStatus = TaskRunStatus.NotReady;
                }


                // A new list replaces any previous units. The loop below registers two units per
                // time range: one for its begin cron and one for its end cron.
                SingletonScheduler.TaskCronSchedulerUnitList = new List<TaskCronSchedulerUnit>();//新建调度时间点调度器
                //设置
                for (int i = 0; i < SingletonScheduler.TaskList.Count; i++)
                {
                    TaskConfig task = SingletonScheduler.TaskList[i];
                    // Tasks without a policy get no cron units and are never started
                    // automatically.
                    if (task.TaskSchedulePolicy == null) continue;

                    //为所有任务创建时间点调度器
                    foreach (var cron in task.TaskSchedulePolicy.CronTimeRangeList)
                    {

                        SingletonScheduler.AddTaskScheduler(new TaskCronSchedulerUnit(cron.BeginCron, task.TaskGroupOrder.ToString(), task.Order.ToString()));

                        SingletonScheduler.AddTaskScheduler(new TaskCronSchedulerUnit(cron.EndCron, task.TaskGroupOrder.ToString(), task.Order.ToString()));

                    }
                }



                //所有任务初始化为不在执行时间段内
                for (int j = 0; j < SingletonScheduler.TaskList.Count; j++)
                {
                    TaskConfig task = SingletonScheduler.TaskList[j];
                    if (task.TaskSchedulePolicy != null)
                    {
                        // Each task's in-range flag is set before the scheduler starts. The launch
                        // loop below depends on that flag.
                        task.TaskSchedulePolicy.InitInTime();
                    }
                }


                foreach (var taskCronSchedulerUnit in SingletonScheduler.TaskCronSchedulerUnitList)
                {
                    //开始调度..........
                    try
                    {
                        // The handler is attached before the job is scheduled, so a unit that
                        // fires at once still reaches task_TaskCronEventHandler.
                        taskCronSchedulerUnit.TaskCronEventHandler += new TaskEventHandler(task_TaskCronEventHandler);
                        SingletonScheduler.ScheduleJob(taskCronSchedulerUnit);
                        Common.Log.Log.SchedulerWriteLog(LogLevel.LogInfo, int.Parse(taskCronSchedulerUnit.TaskGroupOrder), taskCronSchedulerUnit.TaskOrder, "加入调度", "任务加入自动调度");
                    }
                    catch (Exception e2)
                    {
                        // One bad cron expression is logged and skipped, and the other units are
                        // still scheduled.
                        Common.Log.Log.SchedulerWriteLog(LogLevel.LogInfo, 0, "", string.Format("加入调度<%异常%>(Cron:{0})", taskCronSchedulerUnit.CronTime.CronExpression), e2.Message + "\n" + e2.StackTrace);
                    }
                }

                // Starts firing only after every unit has been registered and wired.
                SingletonScheduler.Scheduler.Start();

                //判断启动任务
                for (int j = 0; j < SingletonScheduler.TaskList.Count; j++)//处于启动时间段内的进行任务执行
                {
                    var task = SingletonScheduler.TaskList[j];
                    // Tasks whose group is not loaded are skipped, because StartTaskHost needs the
                    // group to build the TaskHost arguments.
                    var group = taskGroupList.FirstOrDefault(p => p.GroupOrder == task.TaskGroupOrder);
                    if (group == null) continue;
                    if (task.TaskSchedulePolicy != null)
                    {
                        // An immediate launch needs both an open window and the config option that
                        // allows launching at startup.
                        if (task.TaskSchedulePolicy.IsInTimeRange && IsStartTaskSchedulerLaunch)
                        {
                            // Same gate as the cron handler: local policy uses IsAutoScheduleTask,
                            // and group policy uses the group config. A null group config does not
                            // block the launch.
                            if (IsUseLocalSchedulerPolicy)
                            {
                                //使用本地配置，判断
                                if (!IsAutoScheduleTask)
                                {
                                    Common.Log.Log.SchedulerWriteLog(LogLevel.LogInfo, task.TaskGroupOrder, task.ID, "调度器启动，任务在执行时间段内", "使用本地配置调度策略，调度器不是自动调度任务,不调度任务");

                                    continue;
                                }
                            }
                            else
                            {
                                //使用从组中下载策略配置，
                                if (group.TaskGroupConfigContent != null)
                                {
                                    if (!group.TaskGroupConfigContent.IsAutoScheduleTask)
                                    {
                                        Common.Log.Log.SchedulerWriteLog(LogLevel.LogInfo, task.TaskGroupOrder, task.ID, "调度器启动，任务在执行时间段内", "使用数据库中任务组调度策略，调度器不是自动调度任务,不调度任务");

                                        continue;
                                    }
                                }
                            }

                            // A disabled task is skipped even inside its window.
                            if (!task.Enabled)
                            {
                                Common.Log.Log.SchedulerWriteLog(LogLevel.LogInfo, task.TaskGroupOrder, task.ID, "调度器启动，任务在执行时间段内", "任务已禁用,不调度任务");

                                continue;
                            }

                            string msgInfo = string.Format("任务({0})在执行时间段内,启动执行!", task.ID);
                            ConsoleWrite.Instance.WriteLine(msgInfo);
                            Common.Log.Log.SchedulerWriteLog(LogLevel.LogInfo, task.TaskGroupOrder, task.ID, "调度器启动在任务执行时间段内", "启动TaskHost执行任务");
                            // Starts asynchronously, so the loop does not wait for one process to
                            // launch before handling the next task.
                            StartTaskHost(task);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Common.Log.Log.SchedulerWriteLog(LogLevel.LogInfo, 0, "", "调度器初始化<%异常%>", e.Message + "\n" + e.StackTrace);
            }

        }

        /// <summary>
        ///启动TaskHost进程
        /// </summary>
        /// <param name="task">任务</param>
        /// <param name="isAutoStart">标示是调度器自动启动还是管理器手动启动</param>
        private void StartTaskHost(TaskConfig task, string @operator = "", bool isAutoStart = true)
        {
            // Each launch runs on its own thread, so callers on socket, cron or retry threads are
            // not blocked by process start-up.
            var th = new Thread(new ThreadStart(() =>
            {
                // Stays 0 when the failure happens before the group lookup, and the catch logs it
                // under that value.
                int groupOrder = 0;
                try
                {
                    // Kills the task's previous process first, so one task never has two TaskHosts
                    // running at once.
                    if (Utility.IsTaskHostProcessExist(task.ProcessId))
                    {
                        Utility.KillProcess(task.ProcessId);
                    }
                    // Throws when the task's group is not loaded. The catch below then reports a
                    // boot failure.
                    var group = taskGroupList.FirstOrDefault(p => p.GroupOrder == task.TaskGroupOrder);
                    groupOrder = group.GroupOrder;
                    string strArgs = string.Format("{0} {1} {2} {3} {4} {5} {6}",
                        Utility.UrlEncode(ConfigConst.GetRootPath()),
                        Utility.UrlEncode(ConfigConst.SchedulerIP.Trim() == "" ? "127.0.0.1" : ConfigConst.SchedulerIP),
                        Utility.UrlEncode(ConfigConst.SchedulerPort.ToString()), Utility.UrlEncode(group.ToJsonString()),
                        Utility.UrlEncode(task.ToJsonString()),
                        @operator == "" ? "0" : Utility.UrlEncode(@operator), Utility.UrlEncode(isAutoStart.ToString()));
                    // Disposing the Process object releases the handle only and does not end the
                    // child process. The Id is read before disposal.
                    using var myProcess = new System.Diagnostics.Process();
                    myProcess.StartInfo.FileName = ConfigConst.GetTaskHostDll();
                    myProcess.StartInfo.Arguments = strArgs;

                    if (!myProcess.Start())
                    {
                        string msgInfo = string.Format("{0}:启动失败", task.TaskName);
                        // The failure is reported with the scheduler type name as the source
                        // rather than the task ID, so ReportStatu's default case handles it.
                        ReportStatu(DateTime.Now, HSSocketType.Scheduler.ToString(), ReportStatuType.BootFail, msgInfo, "", "", isAutoStart);
                        Common.Log.Log.SchedulerWriteLog(LogLevel.LogInfo, groupOrder, task.ID, "启动TaskHost进程<%异常%>", msgInfo);
                    }
                    else
                    {
                        // The process id is stored on the task so that later launches, the monitor
                        // thread and the Start check can find the TaskHost.
                        task.ProcessId = myProcess.Id;
                        // Saved on every launch, so a crash of the scheduler still leaves a list
                        // that the next startup can kill.
                        SaveAllTaskHostProcessId();
                    }
                }
                catch (Exception e)
                {
                    string msgInfo = string.Format("{0}:启动失败", task.TaskName);
                    ReportStatu(DateTime.Now, HSSocketType.Scheduler.ToString(), ReportStatuType.BootFail, msgInfo, DataPacker.CreateExceptionInfo(e), "", isAutoStart);
                    Common.Log.Log.SchedulerWriteLog(LogLevel.LogInfo, groupOrder, task.ID, "启动TaskHost进程<%异常%>:", e.Message + "\n" + e.StackTrace);
                }
            }
                ));
            th.Start();
        }

        /// <summary>
        /// 保存调度器启动的所有TaskHost进程的ProcessId,以便下次启动调度器时关闭
        /// </summary>
        private void SaveAllTaskHostProcessId()
        {
            // Writes the ProcessId of every task in the shared list, started or not, as
            // comma-separated text.
            string pids = "";
            foreach (var task in SingletonScheduler.TaskList)
            {
                pids += task.ProcessId + ",";
            }
            // Drops the trailing comma. For example, ids 1200 and 3400 build "1200,3400," and are
            // stored as "1200,3400". An empty task list stores an empty string.
            if (pids.EndsWith(",")) pids = pids.Remove(pids.Length - 1);
            ConfigConst.SetLastScheduleTaskHostProcessIdList(pids);
        }

        /// <summary>
        /// 更新任务的调度策略
        /// </summary>
        private void UpdateTaskSchedulePolicy(TaskConfig task, TaskSchedulePolicy origPolicy, TaskSchedulePolicy newPolicy)
        {
            // Swaps a task's cron units from the old policy to the new one. Any exception is
            // logged, and units processed before it remain as they are.
            try
            {
                // With no old policy, only new units are added.
                if (origPolicy != null)
                {
                    foreach (var timeRange in origPolicy.CronTimeRangeList)
                    {
                        // Units are matched by the cron's Guid together with the group and task
                        // order strings, so units belonging to other ranges or other tasks are
                        // left alone.
                        TaskCronSchedulerUnit unit = SingletonScheduler.TaskCronSchedulerUnitList.Where(p => p.CronTime.Guid == timeRange.BeginCron.Guid && p.TaskGroupOrder == task.TaskGroupOrder.ToString() && p.TaskOrder == task.Order.ToString()).FirstOrDefault();
                        if (unit != null)
                        {
                            // Removing the unit from the list and deleting its job are both
                            // needed. The list is what lookups search, and the job is what
                            // actually fires.
                            SingletonScheduler.RemoveTaskScheduler(unit);
                            SingletonScheduler.DeleteJob(unit);
                        }
                        unit = SingletonScheduler.TaskCronSchedulerUnitList.Where(p => p.CronTime.Guid == timeRange.EndCron.Guid && p.TaskGroupOrder == task.TaskGroupOrder.ToString() && p.TaskOrder == task.Order.ToString()).FirstOrDefault();
                        if (unit != null)
                        {
                            SingletonScheduler.RemoveTaskScheduler(unit);
                            SingletonScheduler.DeleteJob(unit);
                        }
                    }
                    // Also cancels a pending interval run, which
                    // AddScheduleJobAfterTaskIntervalRun stores in SuccessNextRunTime after either
                    // a success or a failure.
                    if (origPolicy.SuccessNextRunTime != null)
                    {
                        TaskCronSchedulerUnit unit = SingletonScheduler.TaskCronSchedulerUnitList.Where(p => p.CronTime.Guid == origPolicy.SuccessNextRunTime.Guid && p.TaskGroupOrder == task.TaskGroupOrder.ToString() && p.TaskOrder == task.Order.ToString()).FirstOrDefault();
                        if (unit != null)
                        {
                            SingletonScheduler.RemoveTaskScheduler(unit);
                            SingletonScheduler.DeleteJob(unit);
                        }
                    }
                }
                // Adds a begin and an end unit for each new range, registered like the units in
                // Initialize. A null new policy throws here and is logged.
                foreach (var timeRange in newPolicy.CronTimeRangeList)
                {
                    TaskCronSchedulerUnit unit = new TaskCronSchedulerUnit(timeRange.BeginCron, task.TaskGroupOrder.ToString(), task.Order.ToString());
                    SingletonScheduler.AddTaskScheduler(unit);
                    // The handler is attached before ScheduleJob, so the unit is never scheduled
                    // without one.
                    unit.TaskCronEventHandler += new TaskEventHandler(task_TaskCronEventHandler);
                    SingletonScheduler.ScheduleJob(unit);

                    unit = new TaskCronSchedulerUnit(timeRange.EndCron, task.TaskGroupOrder.ToString(), task.Order.ToString());
                    SingletonScheduler.AddTaskScheduler(unit);
                    unit.TaskCronEventHandler += new TaskEventHandler(task_TaskCronEventHandler);
                    SingletonScheduler.ScheduleJob(unit);
                }
            }
            catch (Exception e)
            {
                Common.Log.Log.SchedulerWriteLog(LogLevel.LogInfo, 0, task.ID, "任务更新调度策略<%异常%>", e.Message + "\n" + e.StackTrace);
            }
        }


        /// <summary>
        /// 到达调度时间点事件
        /// </summary>
        private void task_TaskCronEventHandler(object sender, EventArgs e)
        {
            // Called by a cron unit. Start and end of a time window, and one-shot interval runs,
            // all pass through here.
            TaskCronSchedulerUnit cronUnit = sender as TaskCronSchedulerUnit;
            SingletonScheduler.CronTimeType cronType;
            TaskSchedulePolicy.CronTimeRange cronTimeRange;
            // Resolves which task the unit belongs to, whether it is a begin, end or interval
            // point, and its time range.
            var task = SingletonScheduler.GetTaskFromCronTime(cronUnit, out cronType, out cronTimeRange);
            if (task == null) return;
            TaskGroup group = taskGroupList.FirstOrDefault(p => p.GroupOrder == task.TaskGroupOrder);
            // Unknown tasks or groups end the event with no log entry.
            if (group == null) return;
            try
            {
                // Shares lockObj with DoConnect. Only the bookkeeping and the policy checks below
                // run under the lock, and the start or stop actions run outside it.
                lock (lockObj)
                {
                    // RecordTaskRunStatus later reads this range to log the window's begin and end
                    // times when the run's result arrives.
                    task.TaskSchedulePolicy.CurrCronTimeRange = cronTimeRange;//注：这里赋值的变量为了记录执行结果信息使用，如果调度策略中有间隔调度，导致有相同的时间点，会导致出现错误
                    string desc = string.Format("任务信息(组ID:{0} 组名称:{1} 任务ID:{2} 任务名称:{3}),{4}",
                        task.TaskGroupOrder, task.TaskGroupName, task.ID, task.TaskName, cronType.EnumToDesc());
                    if (cronTimeRange != null)
                    {
                        desc += string.Format(",时间段:{0}-{1},", cronTimeRange.BeginCron.StringTime, cronTimeRange.EndCron.StringTime);
                    }
                    if (cronType == SingletonScheduler.CronTimeType.SuccessInterVal)
                    {
                        desc += string.Format(":{0}秒", task.TaskSchedulePolicy.SuccessRunInterval);
                    }
                    Common.Log.Log.SchedulerWriteLog(LogLevel.LogInfo, task.TaskGroupOrder, task.ID, "调度时间到", desc);

                    // The early returns below skip the whole event, EndTime included. With
                    // auto-scheduling off or the task disabled, IsInTimeRange is not updated
                    // either.
                    if (IsUseLocalSchedulerPolicy)
                    {
                        //使用本地配置，判断
                        if (!IsAutoScheduleTask)
                        {
                            Common.Log.Log.SchedulerWriteLog(LogLevel.LogInfo, task.TaskGroupOrder, task.ID, "调度时间到", "使用本地配置调度策略，调度器不是自动调度任务,不调度任务");
                            return;
                        }
                    }
                    else
                    {
                        //使用从组中下载策略配置，
                        if (group.TaskGroupConfigContent != null)
                        {
                            if (!group.TaskGroupConfigContent.IsAutoScheduleTask)
                            {
                                Common.Log.Log.SchedulerWriteLog(LogLevel.LogInfo, task.TaskGroupOrder, task.ID, "调度时间到", "使用数据库中任务组调度策略，调度器不是自动调度任务,不调度任务");
                                return;
                            }
                        }
                    }

                    // Disabled tasks are checked last, after the policy gate, using the same order
                    // as the startup launch.
                    if (!task.Enabled)
                    {
                        Common.Log.Log.SchedulerWriteLog(LogLevel.LogInfo, task.TaskGroupOrder, task.ID, "调度时间到", "任务已禁用,不调度任务");
                        return;
                    }
                }

                // The window opens. The flag set here is what failure retries and interval runs
                // check before starting.
                if (cronType == SingletonScheduler.CronTimeType.BeginTime)
                {
                    task.TaskSchedulePolicy.IsInTimeRange = true;
                    Common.Log.Log.SchedulerWriteLog(LogLevel.LogInfo, task.TaskGroupOrder, task.ID, "调度时间到", "开始时间，调度执行任务");
                    Common.Log.Log.SchedulerWriteLog(LogLevel.LogInfo, task.TaskGroupOrder, task.ID, "启动TaskHost", "启动TaskHost，执行任务");
                    StartTaskHost(task);
                }
                else if (cronType == SingletonScheduler.CronTimeType.EndTime)
                {
                    // The window closes. Only FullTime tasks get an explicit stop, while interval
                    // tasks just stop being restarted because the flag is now false.
                    task.TaskSchedulePolicy.IsInTimeRange = false;
                    // A stop is sent only when the task is not NotReady, and only through its
                    // TaskHost socket. Operator "0" marks the stop as coming from the scheduler.
                    if (task.TaskSchedulePolicy.RunStyle == RunStyle.FullTime)
                    {
                        //*结束时间点 任务发送转向停止
                        if (task.TaskRunStatus != TaskRunStatus.NotReady)//调度器处于执行状态
                        {
                            var taskDataPacker = new TaskDataPacker((int)RequestType.StopTask, task.ID, "0", true);
                            var taskHostSocket = server.GetHSSocket(task.ID);
                            if (taskHostSocket != null)
                            {
                                Common.Log.Log.SchedulerWriteLog(LogLevel.LogInfo, task.TaskGroupOrder, task.ID, "发送任务停止命令", "开始向任务发送启动命令");
                                taskHostSocket.Send(taskDataPacker.ToBytes());
                                Common.Log.Log.SchedulerWriteLog(LogLevel.LogInfo, task.TaskGroupOrder, task.ID, "发送任务停止命令", "向任务发送启动命令完毕");
                            }
                        }

                    }
                }
                else if (cronType == SingletonScheduler.CronTimeType.SuccessInterVal)
                {
                    // Interval points are one-shot. AddScheduleJobAfterTaskIntervalRun created
                    // this one after the previous result.
                    task.TaskSchedulePolicy.IsSuccessInterValTimeCome = true;
                    // Interval points act only for IntervalTime tasks, and the run is started only
                    // while the window is open.
                    if (task.TaskSchedulePolicy.RunStyle == RunStyle.IntervalTime)
                    {
                        if (task.TaskSchedulePolicy.IsInTimeRange)
                        {
                            Common.Log.Log.SchedulerWriteLog(LogLevel.LogInfo, task.TaskGroupOrder, task.ID, "调度时间到", "间隔时间，调度执行任务");
                            Common.Log.Log.SchedulerWriteLog(LogLevel.LogInfo, task.TaskGroupOrder, task.ID, "启动TaskHost", "启动TaskHost，执行任务");
                            StartTaskHost(task);
                            // Recorded after StartTaskHost returns. The launch itself is still
                            // running on its own thread.
                            task.TaskSchedulePolicy.SendStartCommandTime = DateTime.Now;
                        }
                        else
                        {
                            Common.Log.Log.SchedulerWriteLog(LogLevel.LogInfo, task.TaskGroupOrder, task.ID, "调度时间到", "时间间隔运行,不在时间段范围内,不调度任务");
                        }

                        // The used unit is removed from both the list and the scheduler. The next
                        // interval unit is created only when the next run's result arrives.
                        SingletonScheduler.RemoveTaskScheduler(cronUnit);
                        SingletonScheduler.DeleteJob(cronUnit);
                    }
                }
            }
            catch (Exception ex)
            {
                Common.Log.Log.SchedulerWriteLog(LogLevel.LogInfo, 0, task.ID, "执行调度时间点事件<%异常%>", ex.Message + "\n" + ex.StackTrace);

            }

        }

        /// <summary>
        /// 任务开始执行，汇报执行结果 之后 ，加入下次间隔时间调度
        /// </summary>
        private void AddScheduleJobAfterTaskIntervalRun(TaskConfig task, bool isSuccess)
        {
            // Only IntervalTime tasks chain runs. Other run styles rely on the begin and end
            // window events alone.
            if (task.TaskSchedulePolicy != null && task.TaskSchedulePolicy.RunStyle == RunStyle.IntervalTime)
            {
                try
                {
                    // Cleared until the new interval point fires and sets it again.
                    task.TaskSchedulePolicy.IsSuccessInterValTimeCome = false;
                    int interval = 0;
                    if (isSuccess)
                    {
                        // The delay depends on the outcome: SuccessRunInterval after a success,
                        // FailureRunInterval after a failure.
                        interval = task.TaskSchedulePolicy.SuccessRunInterval;
                    }
                    else
                    {
                        interval = task.TaskSchedulePolicy.FailureRunInterval;
                    }
                    // A one-shot time counted from now. For example, with an interval of 300 and a
                    // result at 10:00:00, the next run fires at 10:05:00.
                    var newCronTime = new CronTime(DateTime.Now.AddSeconds(interval));
                    // Stored even after a failure, so UpdateTaskSchedulePolicy can find and cancel
                    // the pending unit in either case.
                    task.TaskSchedulePolicy.SuccessNextRunTime = newCronTime;
                    // The unit carries group and task order as strings. The cron handler resolves
                    // the task from these strings when the unit fires.
                    TaskCronSchedulerUnit unit = new TaskCronSchedulerUnit(newCronTime, task.TaskGroupOrder.ToString(), task.Order.ToString());
                    unit.TaskCronEventHandler += new TaskEventHandler(task_TaskCronEventHandler);
                    Common.Log.Log.SchedulerWriteLog(LogLevel.LogInfo, task.TaskGroupOrder, task.ID, "加入下次间隔时间调度", "加入下次间隔时间调度");
                    // Added to the list and then scheduled. The handler was attached above, before
                    // scheduling.
                    SingletonScheduler.AddTaskScheduler(unit);
                    SingletonScheduler.ScheduleJob(unit);
                }
                catch (Exception e)
                {
                    Common.Log.Log.SchedulerWriteLog(LogLevel.LogInfo, task.TaskGroupOrder, task.ID, "加入下次间隔时间调度异常", e.Message + "\n" + e.StackTrace);
                }
            }
        }

        /// <summary>
        /// 记录任务执行的结果
        /// </summary>
        /// <param name="task"></param>
        /// <param name="isSuccess"></param>
        private void RecordTaskRunStatus(TaskConfig task, bool isSuccess)
        {
            // Persists one result row for tasks with the StartRun policy. Any parse or storage
            // error is logged and does not reach the caller.
            try
            {
                // Other run policies are neither logged nor stored here.
                if (task.TaskSchedulePolicy != null && task.TaskSchedulePolicy.RunPolicy == RunPolicy.StartRun)
                {
                    // Begin and end are parsed from the range's StringTime as integers, and stay 0
                    // when no current range is known.
                    int beginTime = 0;
                    if (task.TaskSchedulePolicy != null && task.TaskSchedulePolicy.CurrCronTimeRange != null && task.TaskSchedulePolicy.CurrCronTimeRange.BeginCron != null)
                    {
                        beginTime = int.Parse(task.TaskSchedulePolicy.CurrCronTimeRange.BeginCron.StringTime);
                    }
                    int endTime = 0;
                    if (task.TaskSchedulePolicy != null && task.TaskSchedulePolicy.CurrCronTimeRange != null && task.TaskSchedulePolicy.CurrCronTimeRange.EndCron != null)
                    {
                        endTime = int.Parse(task.TaskSchedulePolicy.CurrCronTimeRange.EndCron.StringTime);
                    }
                    // The start date and time come from TaskStartRunTime, set by the RunIng
                    // report, and fall back to now. The date becomes an eight-digit integer.
                    int runStartTimeDate = int.Parse(DateTime.Now.ToString("yyyyMMdd"));
                    if (task.TaskSchedulePolicy.TaskStartRunTime.HasValue)
                    {
                        runStartTimeDate = int.Parse(task.TaskSchedulePolicy.TaskStartRunTime.Value.ToString("yyyyMMdd"));
                    }
                    // "HHmmss" as an integer drops the leading zero. For example, 09:05:30 becomes
                    // 90530.
                    int runStartTime = int.Parse(DateTime.Now.ToString("HHmmss"));
                    if (task.TaskSchedulePolicy.TaskStartRunTime.HasValue)
                    {
                        runStartTime = int.Parse(task.TaskSchedulePolicy.TaskStartRunTime.Value.ToString("HHmmss"));
                    }
                    string logStr = string.Format("起始时间:{0} 结束时间:{1} 执行日期:{2} 执行时间{3} 是否成功:{4}", beginTime, endTime, runStartTimeDate, runStartTime, isSuccess);
                    Common.Log.Log.SchedulerWriteLog(LogLevel.LogInfo, task.TaskGroupOrder, task.ID, "任务执行结果记录", logStr);
                    // The result is stored as 1 for success and 0 for failure.
                    Util.AddTaskRunSucc(task, beginTime, endTime, runStartTimeDate, runStartTime, isSuccess ? 1 : 0);
                }
            }
            catch (Exception ex)
            {
                Common.Log.Log.SchedulerWriteLog(LogLevel.LogInfo, task.TaskGroupOrder, task.ID, "任务执行结果记录<%异常%>", ex.Message + "\n" + ex.StackTrace);
            }
        }

        #endregion
    }
}
