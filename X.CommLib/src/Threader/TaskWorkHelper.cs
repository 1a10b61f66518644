/*
 * Runs caller-supplied work on several Tasks that share one CancellationTokenSource, retries each
 * failing call up to an error limit, and collects the failures into one flattened
 * AggregateException. The input-driven form starts up to taskNumber tasks that take inputs from
 * one locked queue, report progress, and each return their own result list; RunTaskWorks waits for
 * them and merges the lists. The function-driven form starts one task per function, each calling
 * it again until it returns true. In both forms a continuation cancels the token once all tasks
 * have ended, a faulted task makes the waiter cancel it, and an optional background thread polls
 * needStopFunc to cancel from outside.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using X.CommLib.Logs;

namespace X.CommLib.Threader
{
    public class TaskWorkHelper:NormalLogginger
    {
        /// <summary>
        /// Calls func until it returns true; false calls it again at once. Errors are counted over
        /// the whole call, not in a row, so with maxError 5 the fifth exception throws an
        /// AggregateException holding all five, and a value of 1 or less throws on the first.
        /// </summary>
        public static void TaskRunWrapper(Func<CancellationToken, bool> func, CancellationToken cancellationToken, int maxError = 5)
        {
            List<Exception> exceptionList = new List<Exception>();
            while (true)
            {
                try
                {
                    if (func(cancellationToken))
                    {
                        break;
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is passed on uncounted, so the task ends rather than retrying.
                    throw;
                }
                catch (Exception e)
                {
                    exceptionList.Add(e);
                    if (exceptionList.Count >= maxError)
                    {
                        throw new AggregateException(exceptionList);
                    }
                }
            }
        }

        /// <summary>
        /// 创建多个任务进行工作
        /// </summary>
        /// <typeparam name="TInput"></typeparam>
        /// <typeparam name="TResult"></typeparam>
        /// <param name="func"></param>
        /// <param name="sources"></param>
        /// <param name="taskNumber"></param>
        /// <param name="maxError"></param>
        /// <param name="needStopFunc"></param>
        /// <returns></returns>
        public IEnumerable<Task<IEnumerable<TResult>>> CreateTaskWorks<TInput, TResult>(Func<TInput, CancellationToken, TResult> func,
                                                                                            IEnumerable<TInput> sources,
                                                                                            int taskNumber = 5, int maxError = 4,
                                                                                            Func<bool> needStopFunc = null)
        {
            // A new source is made per call and not returned, so outside cancellation goes through
            // needStopFunc.
            var tokenSource = new CancellationTokenSource();

            // The tasks are already running when returned; the caller waits on them and reads
            // their per-task result lists itself.
            return this.CreateTaskWorksCore(func, sources, tokenSource, taskNumber, maxError, needStopFunc);
        }

        /// <summary>
        /// 创建并运行多个任务
        /// </summary>
        /// <typeparam name="TInput"></typeparam>
        /// <typeparam name="TResult"></typeparam>
        /// <param name="func">使用参数，包含 输入参数 及 CancellationToken；返回结果</param>
        /// <param name="sources">输入参数集合</param>
        /// <param name="taskNumber"></param>
        /// <param name="maxError"></param>
        /// <param name="needStopFunc"></param>
        /// <returns></returns>
        public IEnumerable<TResult> RunTaskWorks<TInput, TResult>(Func<TInput, CancellationToken, TResult> func,
                                                                    IEnumerable<TInput> sources,
                                                                    int taskNumber = 5, int maxError = 4,
                                                                    Func<bool> needStopFunc = null)
        {
            var tokenSource = new CancellationTokenSource();

            // Results are gathered only after every task has ended; the list still holds all tasks
            // afterwards because the waiter works on a copy.
            var taskList = this.CreateTaskWorksCore(func, sources, tokenSource, taskNumber, maxError, needStopFunc);

            var total = this.WaitTaskFinished<TResult>(taskList, tokenSource);
            taskList.ForEach(task =>
            {
                task.Dispose();
            });
            return total;
        }
        

        /// <summary>
        /// 创建并运行多个任务
        /// </summary>
        /// <param name="func"></param>
        /// <param name="taskNumber"></param>
        /// <param name="maxError"></param>
        /// <param name="needStopFunc"></param>
        public void RunTaskWorks(Func<CancellationToken, bool> func,  
                                    int taskNumber = 5, int maxError = 4,
                                    Func<bool> needStopFunc = null)
        {
            if (taskNumber <= 0)
            {
                throw new ArgumentException(string.Format("指定了错误的工作线程数：{0}", taskNumber), "taskNumber");
            }
            // The same delegate is repeated, so taskNumber tasks call one function in parallel and
            // it must allow concurrent calls; 3 gives three tasks.
            var funcList = Enumerable.Repeat(func, taskNumber);
            RunTaskWorks(funcList, maxError, needStopFunc);
        }

        /// <summary>
        /// 创建并运行多个任务
        /// </summary>
        /// <param name="funcs">方法集合，每个方法都会占用一个任务线程</param>
        /// <param name="maxError"></param>
        /// <param name="needStopFunc"></param>
        public void RunTaskWorks(IEnumerable<Func<CancellationToken, bool>> funcs,
                                    int maxError = 4,
                                    Func<bool> needStopFunc = null)
        {
            // An empty set of functions is rejected, since there would be no task to start or wait
            // for.
            if (!(funcs.Any()))
            {
                throw new ArgumentException("没有指定需要工作的函数", "funcs");
            }

            var tokenSource = new CancellationTokenSource();
            var cancellationToken = tokenSource.Token;
            // Tasks from this factory carry the token, so a task not yet started when it is
            // cancelled never runs and ends Canceled.
            var factory = new TaskFactory(cancellationToken);

            List<Task> taskList = funcs.ToList().ConvertAll(func =>
            {
                return factory.StartNew(() =>
                {
                    // Each task keeps its own error count inside TaskRunWrapper.
                    TaskRunWrapper(func, cancellationToken, maxError);
                }, cancellationToken);
            });

            // Cancelling the token once all tasks have ended also ends the monitor thread; the
            // continuation carries the same token, so it does not run if cancellation came first.
            factory.ContinueWhenAll(taskList.ToArray(), (finishedTasks) =>
            {
                tokenSource.Cancel();
            }, cancellationToken);
            // Does nothing when needStopFunc is null.
            StartTaskMonitor(needStopFunc, taskList, cancellationToken, tokenSource);
            // WaitTaskFinished empties the list it is given, so it gets a copy: the monitor reads
            // this list, and every task in it is disposed below.
            WaitTaskFinished(taskList.ToList(), tokenSource);
            taskList.ForEach(task =>
            {
                task.Dispose();
            });
        }

        /// <summary>
        /// 等待任务结束，并检查是否执行成功
        /// </summary>
        /// <param name="taskList"></param>
        /// <param name="tokenSource"></param>
        /// <exception cref="AggregateException"></exception>
        public void WaitTaskFinished(List<Task> taskList, CancellationTokenSource tokenSource)
        {
            // Waits for tasks one at a time and removes each from the given list, which is empty
            // afterwards. For example, a task whose TaskRunWrapper threw an AggregateException of
            // 5 errors has an Exception wrapping that one, and ArrangeException flattens it back
            // into the 5 errors.
            List<Exception> exceptionList = new List<Exception>();
            while (taskList.Count > 0)
            {
                var tasks = taskList.ToArray();
                // WaitAny returns an index into the array passed to it, so the same snapshot is
                // used to find the finished task.
                var index = Task.WaitAny(tasks);
                var finishedTask = tasks[index];
                if (finishedTask.IsFaulted)
                {
                    var flatTaskException = finishedTask.Exception;
                    if (flatTaskException != null)
                    {
                        exceptionList.AddRange(flatTaskException.InnerExceptions);
                    }
                    else
                    {
                        exceptionList.Add(flatTaskException);
                    }

                    // Cancellation lets the other tasks stop at their next token check instead of
                    // running to the end; canceled tasks are simply removed.
                    tokenSource.Cancel();
                }
                taskList.Remove(finishedTask);
            }
            var taskException = this.ArrangeException(exceptionList);
            if (taskException != null)
            {
                throw taskException;
            }
        }

        /// <summary>
        /// Flattens one level only: the inner exceptions of each AggregateException are lifted out,
        /// and deeper nesting stays wrapped; an empty list yields null.
        /// </summary>
        private AggregateException ArrangeException(ICollection<Exception> exceptionList)
        {
            if (exceptionList.Count == 0)
            {
                return null;
            }
            List<Exception> newExceptionList = new List<Exception>();

            //对异常进行扁平化
            foreach (var exception in exceptionList)
            {
                var ae = exception as AggregateException;
                if (ae != null)
                {
                    newExceptionList.AddRange(ae.InnerExceptions);
                }
                else
                {
                    newExceptionList.Add(exception);
                }
            }


            if (newExceptionList.Count == 0)
            {
                return null;
            }
            return new AggregateException(newExceptionList.ToArray());
        }

        List<Task<IEnumerable<TResult>>> CreateTaskWorksCore<TInput, TResult>(Func<TInput, CancellationToken, TResult> func,
                                                                                IEnumerable<TInput> sources,
                                                                                CancellationTokenSource tokenSource,
                                                                                int taskNumber = 5, int maxError = 4,
                                                                                Func<bool> needStopFunc = null)
        {
            if (taskNumber <= 0)
            {
                throw new ArgumentException(string.Format("指定了错误的工作线程数：{0}", taskNumber), "taskNumber");
            }
            // No more tasks are started than there are inputs. With an empty source, no tasks are
            // created at all, and there is nothing to wait for.
            taskNumber = Math.Min(sources.Count(), taskNumber);
            // The indexes only set how many tasks are made.
            int[] taskIndex = Enumerable.Range(0, taskNumber).ToArray();
            Queue<TInput> inputSource = new Queue<TInput>(sources);
            var cancellationToken = tokenSource.Token;
            // The total input count is kept for progress reports.
            int amount = inputSource.Count();
            var factory = new TaskFactory(cancellationToken);

            // All tasks share the queue, the function and the token; each returns only the results
            // it produced, so results are grouped by task and follow dequeue timing, not input
            // order.
            Task<IEnumerable<TResult>>[] taskArray = Array.ConvertAll(taskIndex, index =>
                                                                {
                                                                    return factory.StartNew(() => TaskWorkCore(func,
                                                                                                                inputSource,
                                                                                                                amount,
                                                                                                                maxError,
                                                                                                                cancellationToken),
                                                                                            cancellationToken);
                                                                });

            var taskList = new List<Task<IEnumerable<TResult>>>(taskArray);
            // With an empty source there are no tasks, and ContinueWhenAll would reject an empty
            // array, so the continuation is skipped.
            if (taskList.Count > 0)
            {
                factory.ContinueWhenAll(taskList.ToArray(),
                                                (stopTasks) =>
                                                {
                                                    tokenSource.Cancel();
                                                },
                                                cancellationToken);
            }
            var tasks = taskList.ConvertAll(task => (Task)task);
            StartTaskMonitor(needStopFunc, tasks, cancellationToken, tokenSource);
            return taskList;
        }

        /// <summary>
        /// 执行指定的工作函数
        /// </summary>
        /// <typeparam name="TInput"></typeparam>
        /// <typeparam name="TResult"></typeparam>
        /// <param name="func"></param>
        /// <param name="input"></param>
        /// <param name="maxError"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        TResult ExecutTaskWorkFunc<TInput, TResult>(Func<TInput, CancellationToken, TResult> func, TInput input, int maxError, CancellationToken cancellationToken)
        {
            // Retries the same input at once. With maxError 4, three failures are retried and the
            // fourth throws an AggregateException wrapping only that last exception; 0 throws on
            // the first failure, and a negative value makes the List constructor throw before any
            // call.
            var errorList = new List<Exception>(maxError);
            while (true)
            {
                try
                {
                    return func(input, cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception exception)
                {
                    errorList.Add(exception);
                    if (errorList.Count >= maxError)
                    {
                        throw new AggregateException(exception);
                    }
                    continue;
                }
            }
        }

        /// <summary>
        /// A public delegate field rather than an event; it is raised from worker tasks while they
        /// hold the queue lock.
        /// </summary>
        public EventHandler<ProgressChangedEventArgs> OnProgressChanged;

        void SendProgressChangedEvent(int current, int amount)
        {
            var newEvent = OnProgressChanged;
            if (newEvent == null)
            {
                return;
            }
            // For example amount 8 and current 3 give 37.5, reported as 38 after rounding to even;
            // amount 0, or a current outside 0 to amount, reports 100.
            double percent = 100;

            if (amount > 0)
            {
                if (current >= 0 && current <= amount)
                {
                    percent = 100d * current / amount;
                }
            }
            // UserState carries the unrounded percentage.
            var eventArgs = new ProgressChangedEventArgs(Convert.ToInt32(percent), percent);

            newEvent(this, eventArgs);
        }

        /// <summary>
        /// Polls on a background thread every 300 ms and stops when needStopFunc returns true
        /// (cancelling the token), when the token is already cancelled, or when all tasks have
        /// finished; exceptions are logged and polling goes on.
        /// </summary>
        void StartTaskMonitor(Func<bool> needStopFunc, List<Task> taskList, CancellationToken cancellationToken, CancellationTokenSource tokenSource)
        {
            if (needStopFunc == null)
            {
                return;
            }
            var thread = new Thread(() =>
            {
                while (true)
                {
                    try
                    {
                        if (needStopFunc())
                        {
                            tokenSource.Cancel();
                            break;
                        }

                        if (cancellationToken.IsCancellationRequested)
                        {
                            break;
                        }

                        // A zero timeout checks completion without blocking; if every task has
                        // ended and one faulted or was canceled, WaitAll throws instead, the catch
                        // logs it, and a later pass exits once the ContinueWhenAll continuation
                        // has cancelled the token.
                        if (Task.WaitAll(taskList.ToArray(), 0))
                        {
                            break;
                        }
                        Thread.Sleep(300);
                        continue;
                    }
                    catch (Exception err)
                    {
                        this.PostLoggingMessage("后台监视线程发生错误，" + err.Message, err);
                    }
                }
            });
            // As a background thread, the monitor does not keep the process alive.
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// 工作任务的主体
        /// </summary>
        /// <typeparam name="TInput"></typeparam>
        /// <typeparam name="TResult"></typeparam>
        /// <param name="func"></param>
        /// <param name="inputSource"></param>
        /// <returns></returns>
        IEnumerable<TResult> TaskWorkCore<TInput, TResult>(Func<TInput, CancellationToken, TResult> func,
                                                            Queue<TInput> inputSource,
                                                            int amount,
                                                            int maxError,
                                                            CancellationToken cancellationToken)
        {
            // Dequeuing, reading the remaining count and reporting progress share one critical
            // section so progress values follow the order of dequeues; the work function runs
            // outside the lock, so tasks process inputs in parallel. An empty queue ends the loop
            // and returns this task's list.
            var result = new List<TResult>();
            while (true)
            {
                TInput input;
                int remainCount;
                var lockTaken = false;
                try
                {
                    Monitor.Enter(inputSource, ref lockTaken);
                    if (inputSource.Count == 0)
                    {
                        break;
                    }
                    input = inputSource.Dequeue();
                    remainCount = inputSource.Count;
                    // Progress counts inputs taken, not finished; amount 10 with 6 left reports 4,
                    // that is 40%.
                    SendProgressChangedEvent(amount - remainCount, amount);
                }
                finally
                {
                    //离开临界区
                    if (lockTaken)
                    {
                        Monitor.Exit(inputSource);
                    }
                }
                // Checked after taking an input, so on cancellation that input is dropped
                // unprocessed and the task ends Canceled.
                cancellationToken.ThrowIfCancellationRequested();
                var oneResult = ExecutTaskWorkFunc(func, input, maxError, cancellationToken);

                result.Add(oneResult);

                // A cancellation noticed after a success ends the task Canceled, and its whole
                // result list is then skipped by WaitTaskFinished.
                cancellationToken.ThrowIfCancellationRequested();
            }
            return result;
        }

        /// <summary>
        /// 等待任务结束，并检查是否执行成功
        /// </summary>
        /// <param name="taskList"></param>
        /// <param name="tokenSource"></param>
        /// <exception cref="AggregateException"></exception>
        /// <returns>任务输出结果的集合</returns>
        IEnumerable<TResult> WaitTaskFinished<TResult>(List<Task<IEnumerable<TResult>>> taskList, CancellationTokenSource tokenSource)
        {
            // The copy is emptied by the waiter, leaving taskList intact for reading results and
            // for the caller's Dispose.
            var taskArray = taskList.ToList().ConvertAll(task => (Task)task);
            WaitTaskFinished(taskArray, tokenSource);
            var total = new List<TResult>();
            foreach (var task in taskList)
            {
                // Canceled tasks are skipped because reading Result would throw; faulted tasks
                // never get here, since the wait above has already thrown. Lists are appended in
                // task order.
                if (!task.IsCanceled)
                {
                    total.AddRange(task.Result);
                }
            }
            return total;
        }
    }
}
