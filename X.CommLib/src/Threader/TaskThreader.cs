/*
 * Runs one caller-supplied work function on several dedicated threads that all share a single
 * work-parameter object, so the function reads the caller's input and the stop flag from the same
 * place. StartThreads creates the threads under a lock on the thread list and raises a Running
 * state event. Each thread runs ThreadCore, which calls the function, pauses and retries after a
 * failure until the shared error count reaches the limit, and finally removes itself from the
 * list; the thread that empties the list raises the Stopped event. StopThreads sets the stop flag,
 * waits for each thread and aborts any that outlive the timeout, while the static WaitTime helpers
 * sleep in slices that the stop flag can cut short.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace X.CommLib.Threader
{
    /// <summary>
    /// 多线程工作框架
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class TaskThreader<T>
    {
        /// <summary>
        /// 创建 TaskThreader 的新实例
        /// </summary>
        /// <param name="threadFunc"></param>
        /// <param name="maxError"></param>
        public TaskThreader(TaskThreadFunc threadFunc, int maxError = 0)
        {
            // Every worker thread invokes this delegate directly, so a null is rejected here
            // rather than failing once per thread inside ThreadCore.
            if (threadFunc == null)
            {
                throw new ArgumentNullException("threadFunc");
            }
            _threadFunc = threadFunc;
            // ThreadNeedStop reads this limit: a negative value means unlimited retries, zero
            // stops a thread on its first error, and a positive N stops once the shared error
            // count reaches N.
            _maxError = maxError;
        }

        /// <summary>
        /// 发生异常时允许的最大错误次数
        /// </summary>
        private readonly int _maxError = 0;

        /// <summary>
        /// 工作线程集合
        /// </summary>
        readonly List<Thread> _threaders = new List<Thread>();

        /// <summary>
        /// 工作函数
        /// </summary>
        readonly TaskThreadFunc _threadFunc;

        /// <summary>
        /// 工作参数
        /// </summary>
        readonly TaskThreaderWorkParameter<T> _workParameter = new TaskThreaderWorkParameter<T>();

        /// <summary>
        /// Logging 事件
        /// </summary>
        public event LoggingEventHandler OnLoggingEvent;

        /// <summary>
        /// Thread 状态变更事件
        /// </summary>
        public event OnTaskThreaderStateChangedEventHandler OnTaskThreaderStateChangedEvent;

        /// <summary>
        /// 发生错误后的暂停时间
        /// </summary>
        public TimeSpan ErrorWaitTime
        {
            // No constructor sets this, so it starts as TimeSpan.Zero; SendErrorMessage turns any
            // value that rounds to zero or fewer whole seconds into a 10-second pause.
            get;
            set;
        }

        /// <summary>
        /// 多线程工作是否正在运行
        /// </summary>
        public bool IsRunning
        {
            get
            {
                // Worker threads remove themselves from this list under the same lock in
                // ThreadIsStoped, so the scan cannot run while the list changes; an empty list
                // yields false.
                lock (_threaders)
                {
                    foreach (var item in _threaders)
                    {
                        if (item.IsAlive)
                        {
                            return true;
                        }
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// 当前工作线程名称
        /// </summary>
        public string ThreadName
        {
            get;
            set;
        }

        /// <summary>
        /// Thread  状态
        /// </summary>
        public TaskThreaderState ThreadState
        {
            get
            {
                // Computed from IsRunning on every read; no separate state value is stored.
                if (this.IsRunning)
                {
                    return TaskThreaderState.Running;
                }
                return TaskThreaderState.Stopped;
            }
        }

        /// <summary>
        /// 等待一定的时间
        /// </summary>
        /// <param name="waitTime"></param>
        /// <param name="parameter"></param>
        public static void WaitTime(int waitTime, TaskThreaderWorkParameter<T> parameter)
        {
            // Passing the same value as minimum and maximum makes the core overload take its
            // fixed-length branch, with no random part.
            WaitTime(waitTime, waitTime, parameter);
        }

        /// <summary>
        /// 等待一定的时间
        /// </summary>
        /// <param name="waitTime"></param>
        /// <param name="parameter"></param>
        public static void WaitTime(TimeSpan waitTime, TaskThreaderWorkParameter<T> parameter)
        {
            WaitTime(waitTime, waitTime, parameter);
        }

        /// <summary>
        /// 等待一段随机时长
        /// </summary>
        /// <param name="minWaitTime"></param>
        /// <param name="maxWaitTime"></param>
        /// <param name="parameter"></param>
        public static void WaitTime(TimeSpan minWaitTime, TimeSpan maxWaitTime, TaskThreaderWorkParameter<T> parameter)
        {
            // Reversed bounds are swapped, so callers may pass them in either order; for example
            // (5 s, 2 s) becomes (2 s, 5 s).
            if (minWaitTime > maxWaitTime)
            {
                var e = minWaitTime;
                minWaitTime = maxWaitTime;
                maxWaitTime = e;
            }
            if (minWaitTime == TimeSpan.Zero && maxWaitTime == TimeSpan.Zero)
            {
                //如果最大最小都是0 不需要进行等待
                return;
            }

            TimeSpan needWaitTime;

            if (minWaitTime == maxWaitTime)
            {
                needWaitTime = maxWaitTime;
            }
            else
            {
                // A new Random, seeded from the hash of a fresh GUID, is made on each call, so
                // concurrent callers never share one Random instance.
                var random = new Random(Guid.NewGuid().GetHashCode());
                // NextDouble is in [0, 1), so the result is at least the minimum and below the
                // maximum; for example min 2000 ms, max 5000 ms and 0.25 give 2000 + 3000 × 0.25 =
                // 2750 ms.
                needWaitTime = minWaitTime + TimeSpan.FromMilliseconds((maxWaitTime - minWaitTime).TotalMilliseconds * random.NextDouble());
            }
            // A negative duration puts the end time in the past, so the loop below returns without
            // sleeping.
            var endTime = DateTime.Now + needWaitTime;
            // Sleeping in 500 ms steps and checking NeedStop between them lets a stop request end
            // the wait within about half a second; the wait can also overrun its target by up to
            // one step, so 1200 ms sleeps three times, about 1500 ms.
            while (DateTime.Now < endTime && parameter.NeedStop == false)
            {
                Thread.Sleep(500);
            }
        }

        /// <summary>
        /// 等待一段随机时长
        /// </summary>
        /// <param name="minTime">单位：毫秒</param>
        /// <param name="maxTime">单位：毫秒</param>
        /// <param name="parameter"></param>
        public static void WaitTime(int minTime, int maxTime, TaskThreaderWorkParameter<T> parameter)
        {
            // Both integers are milliseconds.
            WaitTime(TimeSpan.FromMilliseconds(minTime), TimeSpan.FromMilliseconds(maxTime), parameter);
            return;
        }

        /// <summary>
        /// 阻止调用线程，直到工作线程完成工作
        /// </summary>
        public void Join()
        {
            List<Thread> joinThreadList;
            // The list is copied under the lock and joined outside it, because a finishing thread
            // needs this lock in ThreadIsStoped to remove itself; joining while holding it would
            // block that thread forever.
            lock (_threaders)
            {
                joinThreadList = new List<Thread>(_threaders);
            }
            // Threads are joined one after another, so the call returns when the slowest has
            // ended; threads started after the snapshot are not waited for.
            while (joinThreadList.Count > 0)
            {
                var thread = joinThreadList[0];
                thread.Join();
                joinThreadList.Remove(thread);
            }
        }

        /// <summary>
        /// 触发 ThreaderStateChanged 事件
        /// </summary>
        /// <param name="state"></param>
        /// <param name="message"></param>
        public void SendTaskThreaderStateChangeEvent(TaskThreaderState state, string message)
        {
            // The handler list is copied to a local so that another thread removing the last
            // handler between the check and the call cannot cause a NullReferenceException.
            var newEvent = OnTaskThreaderStateChangedEvent;
            if (newEvent == null)
            {
                return;
            }
            // Handlers run on the calling thread: for Running that is the StartThreads caller, and
            // for Stopped it is the last worker thread to exit.
            newEvent(this, new TaskThreaderStateChangedEventArgs(state, message));
        }

        /// <summary>
        /// 启动工作线程
        /// </summary>
        /// <param name="parameter">工作参数</param>
        /// <param name="maxThreader">最大工作线程数</param>
        /// <param name="state">工作线程的单元线程状态</param>
        /// <param name="isBackground">工作线程是否后台线程。</param>
        public void StartThreads(T parameter, int maxThreader = 1, ApartmentState? state = ApartmentState.STA, bool isBackground = true)
        {
            // The count check and the additions happen under one lock, so two concurrent
            // StartThreads calls cannot both pass the check.
            lock (_threaders)
            {
                // A thread leaves the list only when its ThreadCore exits, so any thread still
                // present blocks a restart.
                if (_threaders.Count > 0)
                {
                    throw new NotSupportedException("当前工作线程正在运行，无法再次启动");
                }
                if (maxThreader <= 0)
                {
                    throw new ArgumentException("不能指定小于等于0的工作线程数", "maxThreader");
                }
                // NeedStop is reset before starting threads because a previous StopThreads left it
                // set. Without the reset, the new threads would exit at once. The errors of a
                // previous run do not count against this one.
                _workParameter.NeedStop = false;
                _workParameter.ErrorCount = 0;
                // Every thread receives this one shared object, so the input value, the stop flag
                // and the error count are common to all threads of a run.
                _workParameter.Parameter = parameter;
                for (int index = 0; index < maxThreader; index++)
                {
                    var thread = new Thread(ThreadCore);
                    thread.IsBackground = isBackground;
                    // A null apartment state leaves each thread with its default; the parameter's
                    // own default is STA.
                    if (state != null)
                    {
                        thread.SetApartmentState(state.Value);
                    }
                    // Start comes before Add, but a thread that ends at once blocks in
                    // ThreadIsStoped until this lock is released, so it removes itself only after
                    // it has been added and the list never keeps a dead thread.
                    thread.Start(_workParameter);
                    _threaders.Add(thread);
                }
                // Running is raised once per call, after all threads have started and while the
                // lock is still held.
                SendTaskThreaderStateChangeEvent(TaskThreaderState.Running, "工作启动");
            }
        }

        /// <summary>
        /// 终止工作线程
        /// </summary>
        /// <param name="asynchronous">是否以异步方式终止线程</param>
        /// <param name="waitTime"></param>
        public void StopThreads(bool asynchronous = false, TimeSpan? waitTime = null)
        {
            // NeedStop is set first so that work functions that poll it, and WaitTime, can return
            // on their own; only threads that do not end within the wait time are aborted.
            var stopWorkThread = new WaitCallback((param) =>
            {
                _workParameter.NeedStop = true;
                List<Thread> stopThreadList;
                lock (_threaders)
                {
                    // The list is copied under the lock because threads that end remove themselves
                    // from it while this loop waits.
                    stopThreadList = new List<Thread>(_threaders);
                }
                while (stopThreadList.Count > 0)
                {
                    var thread = stopThreadList[0];
                    stopThreadList.RemoveAt(0);
                    // The timeout applies to each thread in turn, so three stuck threads with the
                    // default 5 s take about 15 s before the last is aborted.
                    var sp = waitTime ?? TimeSpan.FromSeconds(5);
                    if (thread.IsAlive && !thread.Join(sp))
                    {
                        // This string becomes the exception's ExceptionState, which
                        // SendThreadAbortMessage appends to the logged message.
                        thread.Abort("强制中止");
                    }
                }
            });
            // The same routine runs on a thread-pool thread and the call returns at once; callers
            // can use Join or the Stopped event to learn when the threads have ended.
            if (asynchronous)
            {
                ThreadPool.QueueUserWorkItem(stopWorkThread);
                return;
            }
            stopWorkThread(null);
        }

        /// <summary>
        /// 线程主体
        /// </summary>
        /// <param name="parameter"></param>
        protected void ThreadCore(object parameter)
        {
            // The object is the shared work parameter that StartThreads passes to Thread.Start.
            var workParameter = (TaskThreaderWorkParameter<T>)parameter;
            var threadName = GetThreadName(Thread.CurrentThread.ManagedThreadId);

            SendThreadStartMessage(threadName);

            var lastMsg = string.Empty;
            try
            {
                // If NeedStop is already set, the function is never called, lastMsg stays empty
                // and the quit message reports normal completion.
                while (!workParameter.NeedStop)
                {
                    try
                    {
                        _threadFunc(workParameter);
                        // A normal return ends this thread; the loop repeats only after an
                        // exception, so a function that should run continuously must loop by
                        // itself.
                        break;
                    }
                    catch (ThreadAbortException absex)
                    {
                        // The runtime raises a ThreadAbortException again when this catch block
                        // ends, yet the finally block still runs and logs the stored abort
                        // message.
                        lastMsg = SendThreadAbortMessage(threadName, absex);
                        break;
                    }
                    catch (Exception ex)
                    {
                        SendErrorMessage(threadName, ex);
                        workParameter.AttachException(ex);
                        // The count is shared, so errors from all threads add up: with a limit of
                        // 3 and three threads each failing once, the thread that records the third
                        // error stops, and the others stop at their next error.
                        var errCount = workParameter.ErrorCount;
                        // With a limit of 0 the count is 1 after the first error and 1 ≥ 0 stops
                        // the thread; with -1 the thread pauses and retries without end.
                        if (ThreadNeedStop(errCount, _maxError))
                        {
                            lastMsg = SendErrorStopMessage(threadName, ex, errCount);
                            break;
                        }
                        else
                        {
                            // After the pause, which NeedStop can cut short, the loop checks
                            // NeedStop again before calling the function.
                            SendErrorMessage(threadName, ex, this.ErrorWaitTime, workParameter);
                            continue;
                        }
                    }
                }
            }
            finally
            {
                // The finally block runs on every exit path, whether normal return, error limit or
                // abort, so the quit message is logged and the thread always leaves the list,
                // which drives IsRunning and the Stopped event.
                SendQuiteMessage(threadName, lastMsg);
                ThreadIsStoped(Thread.CurrentThread);
            }
        }

        /// <summary>
        /// 获取线程名称
        /// </summary>
        /// <param name="threadId"></param>
        /// <returns></returns>
        string GetThreadName(int threadId)
        {
            // ThreadName is read once when a thread starts; for example "Sync" and id 12 give
            // "Sync(12)", and a null name falls back to the default label.
            var operationName = this.ThreadName;
            return string.Format("{0}({1})", operationName ?? "工作线程", threadId);
        }

        /// <summary>
        /// 发送错误信息，并等待一段时间
        /// </summary>
        /// <param name="threadName"></param>
        /// <param name="err"></param>
        /// <param name="errorWaitTime"></param>
        /// <param name="parameter"></param>
        void SendErrorMessage(string threadName, Exception err, TimeSpan errorWaitTime, TaskThreaderWorkParameter<T> parameter)
        {
            //正常情况下，错误处理的等待是不能为空的。当这个值为空时，说明这个值没有设置，那就需要默认等待时间。
            int errorWaitSeconds = Convert.ToInt32(errorWaitTime.TotalSeconds);
            // Convert.ToInt32 rounds to the nearest whole second, ties to even, so 2.5 s becomes 2
            // and 0.4 s becomes 0, which is then replaced by 10.
            if (errorWaitSeconds <= 0)
            {
                errorWaitSeconds = 10;
            }
            var errMessage = string.Format("{0}因发生错误错误进行{1}秒暂停，错误原因：{2}",
                                            threadName, errorWaitSeconds, err == null ? "未知" : err.Message);
            // The exception object is left out because the two-argument overload has already
            // logged it for this failure.
            SendLoggingEvent(errMessage, null);
            // Seconds are turned into milliseconds for the fixed-length wait.
            TaskThreader<T>.WaitTime(errorWaitSeconds * 1000, parameter);
        }

        /// <summary>
        /// Logs each failed call together with its exception, before the stop-or-retry decision is
        /// made.
        /// </summary>
        void SendErrorMessage(string threadname, Exception err)
        {
            var errMessage = String.Format("{0}发生错误，{1}",
                threadname,
                err == null ? "未知" : err.Message);
            this.SendLoggingEvent(errMessage, err);
        }

        /// <summary>
        /// 发送工作终止消息
        /// </summary>
        /// <param name="threadName"></param>
        /// <param name="err"></param>
        /// <param name="errCount"></param>
        string SendErrorStopMessage(string threadName, Exception err, int errCount)
        {
            // errCount is the shared count read just after this thread's increment, so it may
            // include failures of other threads.
            var lastMsg = string.Format("{0}因发生{1}次错误，被中止工作，最后一次错误原因：{2}", threadName, errCount,
                err == null ? "未知" : err.Message);
            SendLoggingEvent(lastMsg, null);
            return lastMsg;
        }

        /// <summary>
        /// 触发Logging事件
        /// </summary>
        /// <param name="loggingType"></param>
        /// <param name="message"></param>
        /// <param name="error"></param>
        void SendLoggingEvent(LoggingType loggingType, string message, Exception error = null)
        {
            // Logging happens on whichever worker thread calls this, so subscribers may be invoked
            // from several threads at once.
            var newEvent = this.OnLoggingEvent;
            if (newEvent == null)
            {
                return;
            }
            newEvent(this, new LoggingEventArgs(loggingType, message, error));
        }

        /// <summary>
        /// 触发Logging事件
        /// </summary>
        /// <param name="message"></param>
        /// <param name="error"></param>
        void SendLoggingEvent(string message, Exception error = null)
        {
            // Every message raised by this class uses LoggingType.Log.
            this.SendLoggingEvent(LoggingType.Log, message, error);
        }

        /// <summary>
        /// 发送工作结束消息
        /// </summary>
        /// <param name="threadName"></param>
        /// <param name="lastMsg"></param>
        void SendQuiteMessage(string threadName, string lastMsg)
        {
            // lastMsg is set only by an abort or an error-limit stop; otherwise the thread name
            // plus the completion text is logged.
            var message = string.IsNullOrEmpty(lastMsg) ? string.Format("{0}工作完成", threadName) : string.Format("{0}", lastMsg);
            SendLoggingEvent(message, null);
        }

        /// <summary>
        /// 向Logging 事件发送线程的强制退出消息
        /// </summary>
        /// <param name="threadName"></param>
        /// <param name="err"></param>
        /// <returns></returns>
        string SendThreadAbortMessage(string threadName, ThreadAbortException err)
        {
            // ExceptionState is the object given to Thread.Abort; StopThreads passes a string, so
            // ex is null and the string is formatted, while a null state formats as an empty
            // string and leaves only the first part.
            var ex = err.ExceptionState as Exception;
            var msg = ex == null ? String.Format("{0}", err.ExceptionState) : ex.Message;
            var firstPart = String.Format("{0}被强制中止。", threadName);
            var message = msg.Length == 0 ? firstPart : String.Format("{0}{1}", firstPart, msg);
            SendLoggingEvent(message, err);
            return message;
        }

        /// <summary>
        /// 线程启动消息发送
        /// </summary>
        /// <param name="threadName"></param>
        void SendThreadStartMessage(string threadName)
        {
            SendLoggingEvent(string.Format("{0}启动", threadName), null);
        }

        /// <summary>
        /// 从集合中删除不再工作的线程
        /// </summary>
        /// <param name="thread"></param>
        void ThreadIsStoped(Thread thread)
        {
            // The flag is decided inside the lock, but the event is raised after releasing it, so
            // threads waiting on the list are not held up by event handlers.
            var needSendStopEvent = false;
            lock (_threaders)
            {
                // Remove returns false for a thread that is not in the list; only the removal that
                // empties the list raises Stopped, so it fires once per run.
                if (_threaders.Remove(thread))
                {
                    //在工作线程集合中找到并删除了已经停止的线程，若已没有剩余线程则发送工作停止事件。
                    if (_threaders.Count == 0)
                    {
                        needSendStopEvent = true;
                    }
                }
            }
            if (needSendStopEvent)
            {
                SendTaskThreaderStateChangeEvent(TaskThreaderState.Stopped, "工作停止");
            }
        }

        /// <summary>
        /// 判断当前线程是否需要终止工作
        /// </summary>
        /// <param name="errCount"></param>
        /// <param name="maxError"></param>
        /// <returns></returns>
        bool ThreadNeedStop(int errCount, int maxError)
        {
            if (maxError < 0)
            {
                return false;
            }
            // For example a limit of 2 with a count of 1 continues, and a count of 2 stops.
            return errCount >= maxError;
        }

        /// <summary>
        /// 线程执行的主体
        /// </summary>
        /// <param name="parameter"></param>
        public delegate void TaskThreadFunc(TaskThreaderWorkParameter<T> parameter);
    }


    /// <summary>
    /// 任务线程状态变更事件参数
    /// </summary>
    public class TaskThreaderStateChangedEventArgs
    {
        /// <summary>
        /// Thraed状态
        /// </summary>
        public TaskThreaderState ThreadState
        {
            get;
            set;
        }

        /// <summary>
        /// 消息
        /// </summary>
        public string Message
        {
            get;
            set;
        }

        /// <summary>
        /// 创建 TaskThreaderStateChangedEventArgs 的新实例
        /// </summary>
        /// <param name="threadState"></param>
        /// <param name="message"></param>
        public TaskThreaderStateChangedEventArgs(TaskThreaderState threadState, string message)
        {
            this.ThreadState = threadState;
            this.Message = message;
        }
    }

    /// <summary>
    /// Holds the state that one TaskThreader shares among all its worker threads: the caller's
    /// input, the stop flag, the error count and the last exception; the work function receives it
    /// and should poll NeedStop to end early.
    /// </summary>
    public class TaskThreaderWorkParameter<T>
    {
        /// <summary>
        /// 是否需要停止工作
        /// </summary>
        public bool NeedStop
        {
            // Set by StartThreads and StopThreads, and read by the worker loop, WaitTime and the
            // work function.
            get;
            set;
        }

        /// <summary>
        /// 当前工作线程发生的错误数
        /// </summary>
        public int ErrorCount
        {
            get { return _errorCount; }
            // StartThreads sets this back to 0 at each start; increments go through
            // AttachException.
            set { _errorCount = value; }
        }

        private int _errorCount;

        /// <summary>
        /// 最近一次发生的异常
        /// </summary>
        public Exception LastError
        {
            get;
            set;
        }

        /// <summary>
        /// 工作参数
        /// </summary>
        public T Parameter
        {
            get;
            set;
        }

        /// <summary>
        /// 保存最近一次异常，并增加错误计数。
        /// </summary>
        /// <param name="error"></param>
        internal void AttachException(Exception error)
        {
            // LastError is a plain assignment, so when several threads fail together it holds
            // whichever write came last.
            this.LastError = error;
            // Threads that fail at the same moment share this object, so the count is raised
            // atomically.
            Interlocked.Increment(ref _errorCount);
        }
    }
}
