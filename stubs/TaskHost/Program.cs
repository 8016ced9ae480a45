// 替身(stand-in):TaskHost程序。真实的TaskHost加载任务DLL并执行任务;此替身按调度器
// StartTaskHost传入的7个参数连接调度器,依次汇报启动、开始执行、执行中,发送一条任务DLL日志,
// 任务DLL(TaskDllName)不是根目录下的文件时汇报执行失败,否则汇报执行成功(时间段内一直运行的任务
// 等到停止任务命令后先汇报停止中);然后请求退出进程,收到退出响应或调度器停止命令后退出。
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using BraveTra.Common;
using BraveTra.Common.Communication;

namespace BraveTra.TaskHost
{
    class Program
    {
        private static HSSocket hsSocket;
        private static TaskConfig task;
        private static bool isAutoStart;

        private static void Report(ReportStatuType type, string info)
        {
            var dataPacker = new ReportStatuDataPacker((int)RequestType.ReportStatu, DateTime.Now, task.ID, type, info, type.ToString(), "", isAutoStart);
            hsSocket.Send(dataPacker.ToBytes());
        }

        private static void Main(string[] args)
        {
            //参数:根目录 调度器IP 调度器端口 任务组JSON 任务JSON 操作员 是否自动调度执行
            args = args.Select(WebUtility.UrlDecode).ToArray();
            string rootPath = args[0];
            task = JsonConvertHelper.JsonToObject<TaskConfig>(args[4]);
            string @operator = args[5];
            isAutoStart = bool.Parse(args[6]);

            var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            socket.Connect(args[1], int.Parse(args[2]));
            hsSocket = new HSSocket(socket);
            var stopTask = new ManualResetEvent(false);
            new Thread(() =>
            {
                try
                {
                    object[] data;
                    while ((data = hsSocket.Receive()) != null)
                    {
                        var requestType = (RequestType)(int)data[1];
                        if (requestType == RequestType.StopTask) stopTask.Set();
                        if (requestType == RequestType.ExitProcessResponse || requestType == RequestType.StopScheduler) break;
                    }
                }
                finally
                {
                    Environment.Exit(0);
                }
            }) { IsBackground = true }.Start();

            hsSocket.Send(new ConnectDataPacker(task.ID).ToBytes());
            Report(ReportStatuType.Boot, "100");
            Report(ReportStatuType.BeginRun, task.ID + "开始执行");
            Report(ReportStatuType.RunIng, task.ID + "执行中");
            string log = JsonConvertHelper.ObjectToJson(new { 任务ID = task.ID, 时间 = DateTime.Now, 内容 = "任务DLL:" + task.TaskDllName });
            hsSocket.Send(new LogDataPacker(log).ToBytes());

            if (!File.Exists(Path.Combine(rootPath, task.TaskDllName ?? "")))
            {
                Report(ReportStatuType.RunFail, task.ID + "任务DLL不存在");
            }
            else
            {
                if (task.TaskSchedulePolicy.RunStyle == RunStyle.FullTime)
                {
                    stopTask.WaitOne();
                    Report(ReportStatuType.StopIng, "100");
                }
                Report(ReportStatuType.RunSucc, task.ID + "执行成功");
            }
            hsSocket.Send(new TaskDataPacker((int)RequestType.StopTaskHostExitProcess, task.ID, @operator, isAutoStart).ToBytes());
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
