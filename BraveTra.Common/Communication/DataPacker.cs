/*
 * Defines the request and status vocabulary and the binary frame that carries messages over
 * HSSocket connections. A DataPacker holds a function number and a string-keyed body. ToBytes
 * serializes the body to UTF-8 JSON behind an 8-byte header; HSSocket.Receive splits that header
 * off at the other end, and Unpacker turns the body back into a dictionary. Each subclass fixes
 * the body keys, and several also fix the function number from a RequestType ordinal. Their static
 * Unpacker* methods simply call Unpacker.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json;

namespace BraveTra.Common.Communication
{
    #region 枚举
    /// <summary>
    /// Members travel as their ordinal in the header's function number (Connect = 0 …
    /// ExitProcessResponse = 9). Inserting or reordering members changes the numbers that both ends
    /// must agree on.
    /// </summary>
    public enum RequestType
    {
        Connect,
        StopManager,
        StopScheduler,
        StopTaskHostExitProcess,
        ReportStatu,
        TaskStatu,
        ControlTaskStatus,
        ReportTaskDllLog,
        StopTask,
        ExitProcessResponse
    }

    /// <summary>
    /// The member names serve as ID prefixes that HSServer.IsManager and IsTaskHost test with
    /// StartsWith.
    /// </summary>
    public enum HSSocketType
    {
        Manager,
        Scheduler
    }

    /// <summary>
    /// Members of this enum and of the two below are sent by name through ToString, so renaming one
    /// changes the text the receiver sees.
    /// </summary>
    public enum ReportStatuType
    {
        Boot,
        BootFail,
        StopIng,
        NotReady,
        BeginRun,
        RunIng,
        RunEnd,
        RunSucc,
        RunFail,
        System_StopIng
    }

    public enum ControlTaskStatusType
    {
        Start,
        Stop,
        Enable,
        Disable,
        UpdateTaskSchedulePolicy,
        KeepUpTaskConfig
    }

    public enum ReportTaskStatusType
    {
        All,
        Batch,
        Single
    }
    #endregion

    #region 数据包
    /// <summary>
    /// 数据包:int32包体长度 + int32功能号 + 包体(UTF-8 JSON对象)
    /// </summary>
    public class DataPacker
    {
        private readonly int funcid;
        private readonly Dictionary<string, object> body;

        public DataPacker(int funcid, Dictionary<string, object> body)
        {
            this.funcid = funcid;
            // A null body is sent as the empty JSON object "{}".
            this.body = body ?? new Dictionary<string, object>();
        }

        public byte[] ToBytes()
        {
            byte[] data = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(body));
            // Worked example: for the empty body "{}", data is 2 bytes, so the frame is 10 bytes:
            // length 2, then funcid, then the 2 body bytes. Lengths count UTF-8 bytes, not
            // characters, and each of the CJK characters in the keys takes 3 bytes.
            byte[] bytes = new byte[8 + data.Length];
            // BitConverter uses the machine's byte order (little-endian on common hardware), and
            // HSSocket.Receive reads the header with BitConverter too.
            BitConverter.GetBytes(data.Length).CopyTo(bytes, 0);
            BitConverter.GetBytes(funcid).CopyTo(bytes, 4);
            data.CopyTo(bytes, 8);
            return bytes;
        }

        public static Dictionary<string, object> Unpacker(byte[] buffer)
        {
            // Values come back as Json.NET types: integers as long, ISO date strings as DateTime,
            // and nested objects as JObject. Callers must convert them, for example with
            // Convert.ToInt32.
            return JsonConvert.DeserializeObject<Dictionary<string, object>>(Encoding.UTF8.GetString(buffer));
        }

        public static string CreateExceptionInfo(Exception e)
        {
            return e.Message + "\n" + e.StackTrace;
        }
    }

    public class ConnectDataPacker : DataPacker
    {
        public ConnectDataPacker(string id)
            : base((int)RequestType.Connect, new Dictionary<string, object> { { "连接标识", id } }) { }

        public static Dictionary<string, object> UnpackerToConnect(byte[] buffer) { return Unpacker(buffer); }
    }

    public class ReplyDataPacker : DataPacker
    {
        public ReplyDataPacker(int funcid, string code)
            : base(funcid, new Dictionary<string, object> { { "返回码", code } }) { }
    }

    public class ReportStatuDataPacker : DataPacker
    {
        /// <summary>
        /// Json.NET writes time as an ISO 8601 string, which Unpacker parses back into a DateTime,
        /// and type goes out as its member name.
        /// </summary>
        public ReportStatuDataPacker(int funcid, DateTime time, string id, ReportStatuType type, string info, string description, string logJson, bool isAutoStart)
            : base(funcid, new Dictionary<string, object>
            {
                { "时间", time }, { "ID", id }, { "类型", type.ToString() }, { "状态信息", info },
                { "描述", description }, { "格式化日志", logJson }, { "是否自动执行", isAutoStart }
            }) { }

        public static Dictionary<string, object> UnpackerToReportStatu(byte[] buffer) { return Unpacker(buffer); }
    }

    public class TaskDataPacker : DataPacker
    {
        public TaskDataPacker(int funcid, string taskId, string @operator, bool isAutoStart)
            : base(funcid, new Dictionary<string, object> { { "任务ID", taskId }, { "操作员", @operator }, { "是否自动调度执行", isAutoStart } }) { }

        public static Dictionary<string, object> UnpackerToTask(byte[] buffer) { return Unpacker(buffer); }
    }

    public class CtrlTaskStatusDataPacker : DataPacker
    {
        /// <summary>
        /// json is stored as a string value, so it is encoded a second time inside the body and the
        /// receiver must deserialize it again. The same holds for the json and logJson arguments of
        /// the other packers.
        /// </summary>
        public CtrlTaskStatusDataPacker(ControlTaskStatusType type, string json, string @operator)
            : base((int)RequestType.ControlTaskStatus, new Dictionary<string, object> { { "命令类型", type.ToString() }, { "任务信息", json }, { "操作员", @operator } }) { }

        public static Dictionary<string, object> UnpackerToReportStatu(byte[] buffer) { return Unpacker(buffer); }
    }

    public class TaskStatusDataPacker : DataPacker
    {
        public TaskStatusDataPacker(ReportTaskStatusType type, string json)
            : base((int)RequestType.TaskStatu, new Dictionary<string, object> { { "汇报类型", type.ToString() }, { "汇报内容", json } }) { }

        public static Dictionary<string, object> UnpackerToAllTaskStatus(byte[] buffer) { return Unpacker(buffer); }
    }

    public class LogDataPacker : DataPacker
    {
        public LogDataPacker(string logJson)
            : base((int)RequestType.ReportTaskDllLog, new Dictionary<string, object> { { "日志实体类", logJson } }) { }
    }
    #endregion
}
