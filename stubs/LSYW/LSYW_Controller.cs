// 替身(stand-in):业务服务LSYW的调用接口。真实的业务服务是一台此处无法获得的服务器;
// 此替身按功能号配置解析每个调用,在根目录下的JSON数据文件(配置项LSYWDataFile)上完成同样的工作:
// 任务组、任务与运行记录。
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BraveTra.Common
{
    #region 入参与出参
    public class Tpub_tran_getgrouplistIn
    {
        public int TaskgroupId { get; set; }
    }

    public class Tpub_tran_getgrouplistOut
    {
        public int TaskgroupId { get; set; }
        public string TaskgroupName { get; set; }
        public string TaskgroupConfig { get; set; }
        public string ComputerName { get; set; }
        public string IpAddress { get; set; }
        public int Port { get; set; }
        public string Remark { get; set; }
    }

    public class Tpub_tran_modgroupIn : Tpub_tran_getgrouplistOut
    {
    }

    public class Tpub_tran_modgroupOut
    {
    }

    public class Tpub_tran_gettasklistIn
    {
        public int TaskgroupId { get; set; }
    }

    public class Tpub_tran_gettasklistOut
    {
        public int TaskgroupId { get; set; }
        public int TrantaskId { get; set; }
        public string TrantaskName { get; set; }
        public char UseFlag { get; set; }
        public string TrantaskDllname { get; set; }
        public string TrantaskClassname { get; set; }
        public string TrantaskSchedule { get; set; }
        public string TrantaskConfig { get; set; }
    }

    public class Tjc_tran_addrunsuccIn
    {
        public int TaskgroupId { get; set; }
        public int TrantaskId { get; set; }
        public int BeginTime { get; set; }
        public int EndTime { get; set; }
        public int LastexecDate { get; set; }
        public int LastexecTime { get; set; }
        public int SuccTimes { get; set; }
    }

    public class Tjc_tran_addrunsuccOut
    {
    }
    #endregion

    /// <summary>
    /// 业务服务调用
    /// </summary>
    public class LSYW_Controller
    {
        /// <summary>
        /// 数据文件内容
        /// </summary>
        private class LSYWData
        {
            public List<Tpub_tran_getgrouplistOut> Groups { get; set; } = new List<Tpub_tran_getgrouplistOut>();
            public List<Tpub_tran_gettasklistOut> Tasks { get; set; } = new List<Tpub_tran_gettasklistOut>();
            public List<Tjc_tran_addrunsuccIn> RunRecords { get; set; } = new List<Tjc_tran_addrunsuccIn>();
        }

        private static readonly object lockObj = new object();

        /// <summary>
        /// 按功能号执行一次调用:读数据文件,执行,需要时写回
        /// </summary>
        private static List<T> Call<T>(string function, bool isWrite, Func<LSYWData, IEnumerable<T>> work)
        {
            int functionNumber;
            if (!ConfigConst.FunctionNumberDic.TryGetValue(function, out functionNumber))
            {
                throw new Exception(string.Format("业务服务功能号未配置:{0}", function));
            }
            lock (lockObj)
            {
                string file = Path.Combine(ConfigConst.GetRootPath(), ConfigConst.GetAppSetting("LSYWDataFile"));
                var data = JsonConvertHelper.JsonToObject<LSYWData>(File.ReadAllText(file));
                var result = work(data).ToList();
                if (isWrite)
                {
                    //先写临时文件再替换,其他进程(另一调度器)读到的总是完整的文件
                    string tempFile = file + "." + Environment.ProcessId + ".tmp";
                    File.WriteAllText(tempFile, Newtonsoft.Json.JsonConvert.SerializeObject(data, Newtonsoft.Json.Formatting.Indented));
                    File.Move(tempFile, file, true);
                }
                return result;
            }
        }

        public List<Tpub_tran_getgrouplistOut> pub_tran_getgrouplist(Tpub_tran_getgrouplistIn input)
        {
            return Call(nameof(pub_tran_getgrouplist), false, data => data.Groups.Where(p => p.TaskgroupId == input.TaskgroupId));
        }

        public List<Tpub_tran_gettasklistOut> pub_tran_gettasklist(Tpub_tran_gettasklistIn input)
        {
            return Call(nameof(pub_tran_gettasklist), false, data => data.Tasks.Where(p => p.TaskgroupId == input.TaskgroupId));
        }

        public List<Tpub_tran_modgroupOut> pub_tran_modgroup(Tpub_tran_modgroupIn input)
        {
            return Call(nameof(pub_tran_modgroup), true, data =>
            {
                int index = data.Groups.FindIndex(p => p.TaskgroupId == input.TaskgroupId);
                if (index < 0) throw new Exception(string.Format("任务组不存在:{0}", input.TaskgroupId));
                data.Groups[index] = input;
                return new Tpub_tran_modgroupOut[] { };
            });
        }

        /// <summary>
        /// 增加运行记录:每个任务组、任务、时间段一行,记录最后执行日期时间并累加成功次数
        /// </summary>
        public List<Tjc_tran_addrunsuccOut> jc_tran_addrunsucc(Tjc_tran_addrunsuccIn input)
        {
            return Call(nameof(jc_tran_addrunsucc), true, data =>
            {
                var record = data.RunRecords.FirstOrDefault(p => p.TaskgroupId == input.TaskgroupId && p.TrantaskId == input.TrantaskId
                    && p.BeginTime == input.BeginTime && p.EndTime == input.EndTime);
                if (record == null)
                {
                    data.RunRecords.Add(input);
                }
                else
                {
                    record.LastexecDate = input.LastexecDate;
                    record.LastexecTime = input.LastexecTime;
                    record.SuccTimes += input.SuccTimes;
                }
                return new Tjc_tran_addrunsuccOut[] { };
            });
        }
    }
}
