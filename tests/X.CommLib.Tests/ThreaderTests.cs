/*
 * Exercises TaskThreader<int> and TaskWorkHelper through xUnit facts. The facts start workers,
 * give them blocking, failing or endless work functions, and then check results, the order of
 * state changes, log messages, timing windows and thrown exceptions. A Watched wrapper subscribes
 * to a threader's state and logging events, and collects them under locks because workers raise
 * them on their own threads. Facts that run a threader call Join or StopThreads before reading the
 * collected lists. The TaskWorkHelper facts cover item-based and function-based runs, retry
 * limits, progress reporting and cancellation through a stop predicate or token.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using X.CommLib.Threader;
using Xunit;

namespace X.CommLib.Tests
{
    public class ThreaderTests
    {
        /// <summary>A threader whose state and logging events are collected, in order.</summary>
        class Watched
        {
            public readonly TaskThreader<int> Threader;
            public readonly List<string> States = new List<string>();
            public readonly List<LoggingEventArgs> Logs = new List<LoggingEventArgs>();

            public Watched(TaskThreader<int>.TaskThreadFunc func, int maxError = 0)
            {
                // The name w is what Messages strips along with the digits in parentheses after
                // it, so renaming it here breaks every message assertion in the class.
                Threader = new TaskThreader<int>(func, maxError) { ThreadName = "w" };
                // Handlers are attached in the constructor, before any StartThreads call, so the
                // first Running change is recorded; each entry is the state and its message joined
                // by one space.
                Threader.OnTaskThreaderStateChangedEvent += (s, e) => { lock (States) States.Add(e.ThreadState + " " + e.Message); };
                Threader.OnLoggingEvent += (s, e) => { lock (Logs) Logs.Add(e); };
            }

            public string[] Messages
            {
                // Removes a leading w(number) prefix so assertions compare only the text; for
                // example, a message starting w(3) loses those four characters. The array is built
                // under the lock, so callers get a snapshot while workers keep logging.
                get { lock (Logs) return Logs.Select(l => System.Text.RegularExpressions.Regex.Replace(l.Message, @"^w\(\d+\)", "")).ToArray(); }
            }
        }

        [Fact]
        public void WorkersRunWithTheParameterAndReportTheirState()
        {
            int sum = 0;
            var release = new ManualResetEventSlim();
            // Every worker blocks on release, so the threader is still running while the state and
            // double-start checks run; Interlocked keeps the sum correct across workers.
            var watched = new Watched(p => { release.Wait(); Interlocked.Add(ref sum, p.Parameter); });
            var threader = watched.Threader;

            // Three workers each receive parameter 5, which is why the total after Join is 3 × 5 =
            // 15.
            threader.StartThreads(5, 3);
            Assert.True(threader.IsRunning);
            Assert.Equal(TaskThreaderState.Running, threader.ThreadState);
            // Starting again while workers are running throws instead of adding threads.
            Assert.Throws<NotSupportedException>(() => threader.StartThreads(1));
            release.Set();
            threader.Join();

            Assert.Equal(15, sum);
            Assert.False(threader.IsRunning);
            Assert.Equal(TaskThreaderState.Stopped, threader.ThreadState);
            Assert.Equal(new[] { "Running 工作启动", "Stopped 工作停止" }, watched.States);
            // Sorting by length, then by text, removes the interleaving of workers: there is one
            // start message and one finish message per worker.
            Assert.Equal(new[] { "启动", "启动", "启动", "工作完成", "工作完成", "工作完成" }, watched.Messages.OrderBy(m => m.Length).ThenBy(m => m));
            Assert.All(watched.Logs, l => Assert.Equal(LoggingType.Log, l.Type));

            // A stopped threader can be started again; one worker with parameter 1 takes the sum
            // from 15 to 16.
            threader.StartThreads(1, 1, null, false);
            threader.Join();
            Assert.Equal(16, sum);
            Assert.Throws<ArgumentException>(() => threader.StartThreads(1, 0));
            Assert.Throws<ArgumentNullException>(() => new TaskThreader<int>(null));
        }

        [Fact]
        public void ZeroErrorLimitStopsAtTheFirstError()
        {
            // An error limit of 0 means the first exception ends the run.
            var watched = new Watched(p => { throw new InvalidOperationException("boom"); }, 0);
            watched.Threader.StartThreads(0);
            watched.Threader.Join();

            // Skip(1) drops the start message; one error entry follows, then the abort text with a
            // count of 1, logged twice.
            Assert.Equal(new[] { "发生错误，boom", "因发生1次错误，被中止工作，最后一次错误原因：boom", "因发生1次错误，被中止工作，最后一次错误原因：boom" },
                watched.Messages.Skip(1));
            // Logs[1] is the error entry and carries the thrown exception itself.
            Assert.Equal("boom", watched.Logs[1].Error.Message);

            // A new run starts its count of errors afresh.
            watched.Threader.StartThreads(0);
            watched.Threader.Join();
            // The count in the last message is 1 again, not 2, so the new run does not carry over
            // the earlier error.
            Assert.Equal("因发生1次错误，被中止工作，最后一次错误原因：boom", watched.Messages.Last());
        }

        [Fact]
        public void ErrorsCountTogetherAndWaitBeforeRetrying()
        {
            int calls = 0;
            TaskThreaderWorkParameter<int> parameter = null;
            var watched = new Watched(p =>
            {
                // Keeps the parameter so the shared ErrorCount and LastError can be read after
                // Join.
                parameter = p;
                var call = Interlocked.Increment(ref calls);
                // Call 2 waits until call 1's failure is counted, then sleeps 100 ms, so the
                // failures are counted in the order e1, e2, e3.
                if (call == 2)
                {
                    SpinWait.SpinUntil(() => p.ErrorCount >= 1, 5000);
                    Thread.Sleep(100);
                }
                throw new InvalidOperationException("e" + call);
            }, 2);
            // The expected pause message below names 1 second for this 1.4 second wait; the
            // elapsed range of 0.9 to 3 seconds allows for that pause.
            watched.Threader.ErrorWaitTime = TimeSpan.FromSeconds(1.4);
            var clock = Stopwatch.StartNew();
            watched.Threader.StartThreads(0, 2);
            watched.Threader.Join();

            Assert.InRange(clock.Elapsed.TotalSeconds, 0.9, 3);
            // Both workers count into one parameter: e1 causes the pause, and e2 and e3 each
            // produce an abort message with counts 2 and 3.
            Assert.Equal(3, parameter.ErrorCount);
            Assert.Equal("e3", parameter.LastError.Message);
            var messages = watched.Messages;
            Assert.Contains("因发生错误错误进行1秒暂停，错误原因：e1", messages);
            Assert.Contains("因发生2次错误，被中止工作，最后一次错误原因：e2", messages);
            Assert.Contains("因发生3次错误，被中止工作，最后一次错误原因：e3", messages);
        }

        [Fact]
        public void NegativeLimitRetriesUntilStopped()
        {
            int calls = 0;
            // With a negative limit the worker pauses after each error instead of giving up.
            var watched = new Watched(p => { Interlocked.Increment(ref calls); throw new Exception("again"); }, -1);
            watched.Threader.StartThreads(0);
            // Waits until the 10-second pause has begun, so the stop below lands inside it.
            Assert.True(SpinWait.SpinUntil(() => watched.Messages.Any(m => m.Contains("进行10秒暂停")), 5000));
            var clock = Stopwatch.StartNew();
            watched.Threader.StopThreads();

            // The stop returns in under 2 seconds, so the pause ends early, and calls stays 1
            // because the work is not retried after the stop.
            Assert.True(clock.Elapsed.TotalSeconds < 2);
            Assert.False(watched.Threader.IsRunning);
            Assert.Equal(1, calls);
            Assert.Equal("工作完成", watched.Messages.Last());
        }

        [Fact]
        public void StopAbortsAWorkerThatDoesNotStop()
        {
            var started = new CountdownEvent(2);
            // The worker never checks NeedStop; the countdown makes sure both workers are inside
            // the loop before the stop.
            var watched = new Watched(p => { started.Signal(); while (true) Thread.Sleep(20); });
            watched.Threader.StartThreads(0, 2);
            Assert.True(started.Wait(5000));
            // The non-cooperative stop with a 200 ms timeout forces the workers to end; the count
            // of 4 means two forced-abort messages per worker.
            watched.Threader.StopThreads(false, TimeSpan.FromMilliseconds(200));
            watched.Threader.Join();

            Assert.False(watched.Threader.IsRunning);
            Assert.Equal(4, watched.Messages.Count(m => m == "被强制中止。强制中止"));
            Assert.Equal("Stopped 工作停止", watched.States.Last());

            // This worker polls NeedStop, so it returns by itself and its last log is the normal
            // finish message.
            var cooperative = new Watched(p => { while (!p.NeedStop) Thread.Sleep(20); });
            cooperative.Threader.StartThreads(0);
            cooperative.Threader.StopThreads(true);
            cooperative.Threader.Join();
            Assert.Equal("工作完成", cooperative.Messages.Last());
        }

        [Fact]
        public void WaitTimeEndsEarlyWhenStopIsAsked()
        {
            var parameter = new TaskThreaderWorkParameter<int>();
            var clock = Stopwatch.StartNew();
            // A zero wait returns at once; the two-number overload below takes at least 100 ms in
            // this fact.
            TaskThreader<int>.WaitTime(0, parameter);
            Assert.True(clock.ElapsedMilliseconds < 100);
            TaskThreader<int>.WaitTime(300, 100, parameter);
            Assert.InRange(clock.ElapsedMilliseconds, 100, 1500);

            // With NeedStop set, a 5-second wait returns within 100 ms.
            parameter.NeedStop = true;
            clock.Restart();
            TaskThreader<int>.WaitTime(TimeSpan.FromSeconds(5), parameter);
            Assert.True(clock.ElapsedMilliseconds < 100);
        }

        [Fact]
        public void RunTaskWorksReturnsEveryResultAndReportsProgress()
        {
            var helper = new TaskWorkHelper();
            var percents = new List<int>();
            helper.OnProgressChanged += (s, e) => percents.Add(e.ProgressPercentage);
            int fiveFailed = 0;
            var results = helper.RunTaskWorks<int, int>((x, token) =>
            {
                // Interlocked.Exchange makes item 5 fail only on its first call, so it is retried
                // and all ten doubled results still appear.
                if (x == 5 && Interlocked.Exchange(ref fiveFailed, 1) == 0) throw new Exception("once");
                return x * 2;
            }, Enumerable.Range(1, 10), 3, 2);

            Assert.Equal(Enumerable.Range(1, 10).Select(x => x * 2), results.OrderBy(x => x));
            // Ten items give progress in steps of 10, from 10 to 100; the values are sorted
            // because events arrive in any order.
            Assert.Equal(Enumerable.Range(1, 10).Select(x => x * 10), percents.OrderBy(x => x));

            // Two items with 5 requested yield two tasks, and each task's result is a sequence
            // that is flattened for the check.
            var tasks = helper.CreateTaskWorks<int, string>((x, token) => "r" + x, new[] { 1, 2 }, 5).ToArray();
            Assert.Equal(2, tasks.Length);
            Task.WaitAll(tasks);
            Assert.Equal(new[] { "r1", "r2" }, tasks.SelectMany(t => t.Result).OrderBy(r => r));
            Assert.Empty(helper.RunTaskWorks<int, int>((x, token) => x, new int[0]));
            Assert.Empty(helper.CreateTaskWorks<int, int>((x, token) => x, new int[0]));
        }

        [Fact]
        public void RunTaskWorksGivesUpAfterMaxErrors()
        {
            int threeCalls = 0;
            // Item 3 always fails and is called exactly twice; the aggregate holds only its last
            // exception.
            var error = Assert.Throws<AggregateException>(() => new TaskWorkHelper().RunTaskWorks<int, int>((x, token) =>
            {
                if (x == 3) { Interlocked.Increment(ref threeCalls); throw new InvalidOperationException("bad 3"); }
                return x;
            }, Enumerable.Range(1, 6), 2, 2));

            Assert.Equal(2, threeCalls);
            Assert.Equal("bad 3", Assert.IsType<InvalidOperationException>(error.InnerExceptions.Single()).Message);
            Assert.Throws<ArgumentException>(() => new TaskWorkHelper().RunTaskWorks<int, int>((x, t) => x, new[] { 1 }, 0));
        }

        [Fact]
        public void RunTaskWorksRunsFunctionsUntilTheyAreDone()
        {
            var helper = new TaskWorkHelper();
            int calls = 0;
            // Calls 1 to 3 return false and calls 4 to 6 return true; a total of 6 fits three
            // runners that each repeat until a call returns true.
            helper.RunTaskWorks(token => Interlocked.Increment(ref calls) > 3, 3);
            Assert.Equal(6, calls);

            var ran = new List<string>();
            helper.RunTaskWorks(new Func<CancellationToken, bool>[]
            {
                token => { lock (ran) ran.Add("a"); return true; },
                token => { lock (ran) ran.Add("b"); return true; },
            });
            Assert.Equal(new[] { "a", "b" }, ran.OrderBy(r => r));

            int failures = 0;
            var error = Assert.Throws<AggregateException>(() =>
                helper.RunTaskWorks(token => { throw new Exception("f" + Interlocked.Increment(ref failures)); }, 1, 3));
            Assert.Equal(new[] { "f1", "f2", "f3" }, error.InnerExceptions.Select(e => e.Message));
            Assert.Throws<ArgumentException>(() => helper.RunTaskWorks(new Func<CancellationToken, bool>[0]));
            Assert.Throws<ArgumentException>(() => helper.RunTaskWorks(token => true, 0));
        }

        [Fact]
        public void NeedStopFuncCancelsTheWork()
        {
            var helper = new TaskWorkHelper();
            var clock = Stopwatch.StartNew();
            // The work never returns true, so only the stop predicate, true after 300 ms, ends the
            // run through the token.
            helper.RunTaskWorks(token => { token.ThrowIfCancellationRequested(); Thread.Sleep(10); return false; }, 2, 1,
                () => clock.ElapsedMilliseconds > 300);
            Assert.True(clock.Elapsed.TotalSeconds < 3);

            int done = 0;
            // There are 1000 items of 20 ms each; once more than five are done the predicate stops
            // the run, leaving fewer than 1000 results.
            var results = helper.RunTaskWorks<int, int>((x, token) => { Thread.Sleep(20); Interlocked.Increment(ref done); return x; },
                Enumerable.Range(0, 1000), 2, 1, () => done > 5);
            Assert.True(results.Count() < 1000);
        }

        [Fact]
        public void TaskRunWrapperRetriesAndPassesCancellationOn()
        {
            int calls = 0;
            // The function is retried while it returns false; ++calls == 3 first becomes true on
            // the third call.
            TaskWorkHelper.TaskRunWrapper(token => ++calls == 3, CancellationToken.None);
            Assert.Equal(3, calls);

            var error = Assert.Throws<AggregateException>(() =>
                TaskWorkHelper.TaskRunWrapper(token => { throw new Exception("x"); }, CancellationToken.None, 2));
            Assert.Equal(2, error.InnerExceptions.Count);

            calls = 0;
            Assert.Throws<OperationCanceledException>(() =>
                TaskWorkHelper.TaskRunWrapper(token => { calls++; throw new OperationCanceledException(); }, CancellationToken.None));
            Assert.Equal(1, calls);
        }
    }
}
