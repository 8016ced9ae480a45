// 替身(stand-in):任务管理器程序。连接调度器(标识以Manager开头),发送一条命令,
// 在<秒数>内打印收到的每个数据包(请求类型与JSON包体),然后请求管理器退出。
// 用法:BraveTra.Manager <IP> <端口> <秒数> <命令> [参数]
//   status [组名 任务序号] | start|stop|enable|disable 组名 任务序号 | policy 组名 任务序号 策略.json
//   groupconfig 组序号 配置JSON | stoptask 任务ID|-1 | stop-scheduler | stop-manager | watch
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using BraveTra.Common.Communication;
using Newtonsoft.Json.Linq;

namespace BraveTra.Manager
{
    class Program
    {
        private static void Main(string[] args)
        {
            var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            socket.Connect(args[0], int.Parse(args[1]));
            var hsSocket = new HSSocket(socket);
            new Thread(() =>
            {
                try
                {
                    object[] data;
                    while ((data = hsSocket.Receive()) != null)
                    {
                        Console.WriteLine("{0} {1}", (RequestType)(int)data[1], Encoding.UTF8.GetString((byte[])data[2]));
                    }
                }
                catch (Exception)//连接已关闭
                {
                }
            }) { IsBackground = true }.Start();

            hsSocket.Send(new ConnectDataPacker("Manager_" + Environment.ProcessId).ToBytes());
            string command = args[3], @operator = Environment.UserName;
            //任务信息:组名与任务序号(策略文件原样放入)
            Func<JObject> taskJson = () => new JObject { { "TaskGroupName", args[4] }, { "Order", int.Parse(args[5]) } };
            DataPacker dataPacker = null;
            switch (command)
            {
                case "status":
                    dataPacker = args.Length > 4
                        ? new TaskStatusDataPacker(ReportTaskStatusType.Single, taskJson().ToString())
                        : new TaskStatusDataPacker(ReportTaskStatusType.Batch, "");
                    break;
                case "start":
                case "stop":
                case "enable":
                case "disable":
                    var type = (ControlTaskStatusType)Enum.Parse(typeof(ControlTaskStatusType), command, true);
                    dataPacker = new CtrlTaskStatusDataPacker(type, taskJson().ToString(), @operator);
                    break;
                case "policy":
                    var policyTask = taskJson();
                    policyTask["TaskSchedulePolicy"] = new JRaw(File.ReadAllText(args[6]));
                    dataPacker = new CtrlTaskStatusDataPacker(ControlTaskStatusType.UpdateTaskSchedulePolicy, policyTask.ToString(), @operator);
                    break;
                case "groupconfig":
                    var group = new JObject { { "GroupOrder", int.Parse(args[4]) }, { "TaskGroupConfigContent", new JRaw(args[5]) } };
                    dataPacker = new CtrlTaskStatusDataPacker(ControlTaskStatusType.KeepUpTaskConfig, group.ToString(), @operator);
                    break;
                case "stoptask":
                    dataPacker = new TaskDataPacker((int)RequestType.StopTask, args[4], @operator, false);
                    break;
                case "stop-scheduler":
                    dataPacker = new DataPacker((int)RequestType.StopScheduler, null);
                    break;
            }
            if (dataPacker != null) hsSocket.Send(dataPacker.ToBytes());

            Thread.Sleep(int.Parse(args[2]) * 1000);
            try
            {
                hsSocket.Send(new DataPacker((int)RequestType.StopManager, null).ToBytes());
                Thread.Sleep(200);
            }
            catch (Exception)//调度器已停止
            {
            }
        }
    }
}
