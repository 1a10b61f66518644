using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;

namespace X.CommLib.Miscellaneous
{
    /// <summary>
    /// 方法执行时间监测
    /// </summary>
    public class StopWatcher
    {
        private readonly Stopwatch stopwatch = new Stopwatch();
        private readonly List<KeyValuePair<string, TimeSpan>> timeSpanList = new List<KeyValuePair<string, TimeSpan>>();
        private readonly string name;
        private readonly bool enable;

        public StopWatcher(string name,bool enable = true)
        {
            this.name = name;
            this.enable = enable;
        }

        /// <summary>
        /// 计时
        /// </summary>
        /// <param name="title"></param>
        /// <param name="restart"></param>
        public void Recode(string title, bool restart = true)
        {
            if(!enable) return;
            // The watch is stopped first so that the logged time and the stored time are the same
            // reading.
            stopwatch.Stop();
            OutputInfos(title,string.Format("{0}",stopwatch.Elapsed));
            timeSpanList.Add(new KeyValuePair<string, TimeSpan>(title, stopwatch.Elapsed));
            // Without a restart, the watch runs on, and a later Recode sees the total time since
            // the last reset.
            if (!restart)
            {
                stopwatch.Start();
                return;
            }
            stopwatch.Reset();
            stopwatch.Start();
        }

        /// <summary>
        /// 计时统计，计时详细
        /// </summary>
        /// <param name="encoding"></param>
        public void ShowDetail(Encoding encoding = null)
        {
            // Encoding.Default is the system ANSI code page.
            encoding = encoding ?? Encoding.Default;
            var timeSum = TimeSpan.Zero;
            // This throws on an empty list, e.g. when Start was never called. Width is measured in
            // bytes so that double-byte titles line up, and each title is padded to it in bytes.
            var maxLength = timeSpanList.Select(timeSpan => encoding.GetByteCount(timeSpan.Key)).Max();
            foreach (var timeSpan in timeSpanList)
            {
                // The third column is the running total of all segments so far.
                timeSum += timeSpan.Value;
                var rightKey = timeSpan.Key.PadRight(maxLength - encoding.GetByteCount(timeSpan.Key) + timeSpan.Key.Length);
                OutputInfos(rightKey,timeSpan.Value.ToString(),timeSum.ToString());
            }
        }

        /// <summary>
        /// 开始
        /// </summary>
        /// <param name="title"></param>
        public void Start(string title = "启动")
        {
            if (!enable) return;
            // Each Start begins a fresh record, with a zero-time entry for its title.
            timeSpanList.Clear();
            OutputInfos(title);
            stopwatch.Restart();
            timeSpanList.Add(new KeyValuePair<string, TimeSpan>(title, TimeSpan.Zero)); 
        }
        /// <summary>
        /// 停止
        /// </summary>
        /// <param name="title"></param>
        /// <param name="showDetail"></param>
        public void Stop(string title = "停止",bool showDetail = false)
        {
            if (!enable) return;
            // The watch is not restarted, and it is stopped after the last reading.
            Recode(title, false);
            stopwatch.Stop();
            if (showDetail)
            {
                ShowDetail();
            }
        }

        void OutputInfos(params string[] infos)
        {
            // Output format is "name # title # time[# total]".
            Trace.WriteLine(string.Format("{0} # {1}", name, string.Join(" # ", infos)));
        }
    }
}
