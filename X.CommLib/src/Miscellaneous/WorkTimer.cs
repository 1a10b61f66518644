/*
 * Decides whether a time of day falls inside configured working hours. LoadTimeRange splits a
 * semicolon-separated string, and LoadTimeRanges parses each "begin-end" piece into a TimeRange,
 * replacing the whole list. IsInTime is true when any range contains the time, and with no ranges
 * it returns EmptyIsAllWorkTime. A range whose end comes before its begin wraps past midnight, and
 * equal ends mean the whole day. ToString gives a readable form, and Value gives the raw Begin -
 * End pairs.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace X.CommLib.Miscellaneous
{
    /// <summary>
    /// 工作时间
    /// </summary>
    public class WorkTimer
    {
        private static void Test()
        {
            var workTime = new WorkTimer();
            // Loads three ranges: 1:10 to 3:12:32, a whole-day range, and 23:00 to 1:00 the next
            // day.
            workTime.LoadTimeRanges("1:10-3:12:32","0-0","23:00-1");
        }

        /// <summary>
        /// 时间段
        /// </summary>
        private struct TimeRange
        {
            /// <summary>
            /// 修整时间
            /// </summary>
            /// <param name="timeSpan"></param>
            /// <returns></returns>
            public static TimeSpan TrimTime(TimeSpan timeSpan)
            {
                // Drops whole days so the span lies within one day, e.g. 25:30 (1 day 1:30)
                // becomes 1:30.
                if (timeSpan.Days == 0) return timeSpan;
                timeSpan = timeSpan.Add(TimeSpan.FromDays(-1*timeSpan.Days));
                return timeSpan;
            }

            /// <summary>
            /// 开始
            /// </summary>
            public TimeSpan Begin { get; set; }

            /// <summary>
            /// 结束
            /// </summary>
            public TimeSpan End { get; set; }

            public override string ToString()
            {
                // Equal begin and end, such as "0-0", is shown and treated as the whole day.
                if (Begin == End)
                {
                    return "全天";
                }
                return string.Format(End > Begin ? "{0} - {1}" : "{0} - 第二天{1}", Begin, End);
            }

            public string Value
            {
                get { return string.Format("{0} - {1}", Begin, End); }
            }

            /// <summary>
            /// 是否在指定时间内
            /// </summary>
            /// <param name="timeOfDay"></param>
            /// <returns></returns>
            public bool IsInTime(TimeSpan timeOfDay)
            {
                // Three cases: equal bounds cover the whole day; a normal range is inclusive at
                // both ends; a wrapped range such as 23:00-1:00 contains 23:30 and 0:30, since
                // either test passes, but not 12:00.
                timeOfDay = TrimTime(timeOfDay);
                if (Begin == End)
                {
                    return true;
                }
                if (End > Begin)
                {
                    return timeOfDay >= Begin && timeOfDay <= End;
                }
                return timeOfDay <= End || timeOfDay >= Begin;
            }
        }

        private readonly List<TimeRange> _timeRanges = new List<TimeRange>();

        public WorkTimer()
        {
            EmptyIsAllWorkTime = true;
        }

        /// <summary>
        /// 如果未指定工作时间则视为全天工作
        /// </summary>
        public bool EmptyIsAllWorkTime { get; set; }

        /// <summary>
        /// 加载时间
        /// </summary>
        /// <param name="time"></param>
        public void LoadTimeRange(string time)
        {
            // Splits on ';' only; whitespace around each piece is trimmed later in ParseTimeRange,
            // but an empty piece, such as one after a trailing ';', throws.
            LoadTimeRanges(time.Split(';'));
        }

        /// <summary>
        /// 加载时间,各个时间必须使用半角;分开
        /// </summary>
        /// <param name="times"></param>
        public void LoadTimeRanges(params string[] times)
        {
            // Every piece is parsed before the list is cleared, so a FormatException in any piece
            // leaves the previous ranges in place.
            var timeRanges = Array.ConvertAll(times, ParseTimeRange);
            _timeRanges.Clear();
            _timeRanges.AddRange(timeRanges);
        }

        /// <summary>
        /// 解析时间范围
        /// </summary>
        /// <param name="time"></param>
        /// <returns></returns>
        private TimeRange ParseTimeRange(string time)
        {
            // Splits at the first '-' only: "9-17" gives "9" and "17", and a piece with no '-'
            // throws.
            var times = time.Split(new[] { '-' }, 2);
            if (times.Length != 2)
            {
                throw new FormatException("错误的时间格式，开始及结束时间使用-进行分隔");
            }
            // hh:mm[:ss]
            var begin = ParseTime(times[0].Trim());
            var end = ParseTime(times[1].Trim());
            return new TimeRange
                {
                    Begin = begin,
                    End = end
                };
        }

        /// <summary>
        /// 解析时间
        /// </summary>
        /// <param name="time"></param>
        /// <returns></returns>
        private TimeSpan ParseTime(string time)
        {
            // hh:mm:ss
            var match = Regex.Match(time, @"^(?<hours>\d{1,2})(:(?<minutes>\d{0,2})(:(?<seconds>\d{0,2}))?)?$");
            // Accepts forms such as "9", "9:30" and "09:30:15"; any other text throws.
            if (!match.Success)
            {
                throw new FormatException(string.Format("错误的时间格式：{0}", time));
            }
            var hourGroup = match.Groups["hours"];
            var minuteGroup = match.Groups["minutes"];
            var secondGroup = match.Groups["seconds"];
            // An omitted part counts as zero, so "9" gives 9:00:00.
            var hour = hourGroup.Success ? int.Parse(hourGroup.Value) : 0;
            var minute = minuteGroup.Success ? int.Parse(minuteGroup.Value) : 0;
            var second = secondGroup.Success ? int.Parse(secondGroup.Value) : 0;
            // TimeSpan carries overflowing parts, so "23:75" becomes 24:15, which TrimTime then
            // turns into 0:15.
            var timeSpan = new TimeSpan(hour, minute, second);
            // 重置为24小时内
            timeSpan = TrimTime(timeSpan);
            return timeSpan;
        }

        /// <summary>
        /// 修整时间
        /// </summary>
        /// <param name="timeSpan"></param>
        /// <returns></returns>
        private TimeSpan TrimTime(TimeSpan timeSpan)
        {
            return TimeRange.TrimTime(timeSpan);
        }

        /// <summary>
        /// 使用指定时间判断是否在工作时间内
        /// </summary>
        /// <param name="dateTime"></param>
        /// <returns></returns>
        public bool IsInTime(DateTime dateTime)
        {
            // Only the time-of-day part is used; the date is ignored.
            return IsInTime(dateTime.TimeOfDay);
        }

        /// <summary>
        /// 使用指定时间判断是否在工作时间内
        /// </summary>
        /// <param name="timeOfDay"></param>
        /// <returns></returns>
        private bool IsInTime(TimeSpan timeOfDay)
        {
            // With no ranges loaded, the answer comes from EmptyIsAllWorkTime alone.
            if (_timeRanges.Count == 0)
            {
                return EmptyIsAllWorkTime;
            }
            // Ranges are checked in load order, and the first that contains the time decides, so
            // overlapping ranges are harmless.
            foreach (var timeRange in _timeRanges)
            {
                if (timeRange.IsInTime(timeOfDay))
                {
                    return true;
                }
            }
            return false;
        }

        public override string ToString()
        {
            if (_timeRanges.Count == 0)
            {
                return EmptyIsAllWorkTime ? "全天" : "无";
            }

            var strings = _timeRanges.ConvertAll(timeRange=>timeRange.ToString());
            return string.Join("; ", strings.ToArray() );
        }

        public string Value
        {
            get
            {
                // Gives an empty string when no ranges are loaded, unlike ToString. Its "; "
                // separated output, e.g. "01:10:00 - 03:12:32; 23:00:00 - 01:00:00", parses again
                // through LoadTimeRange.
                if (_timeRanges.Count == 0)
                {
                    return string.Empty;
                }

                var strings = _timeRanges.ConvertAll(timeRange => timeRange.Value);
                return string.Join("; ", strings.ToArray());
            }
        }

        /// <summary>
        /// 使用当前时间判断是否在工作时间内
        /// </summary>
        /// <returns></returns>
        public bool IsInTime()
        {
            // Uses the local clock through DateTime.Now.
            return IsInTime(DateTime.Now);
        }
    }
}
