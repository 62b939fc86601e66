/*
 * Runs actions on dedicated new threads, optionally after a delay, with a completion callback, or
 * with retries. Each thread is named after the method it runs. Every overload starts its thread
 * and returns it at once, so callers may Join it or ignore it. Only TryStart catches exceptions
 * thrown by the action.
 */
using ProfileUnity.Public.Interfaces.Logger;
using System;
using System.Reflection;
using System.Text;
using System.Threading;

namespace ProfileUnity.Public.Utility
{
    public class ThreadUtility
    {
        /// <summary>
        /// Produces TypeFullName-&gt;MethodName, for example Ns.Worker-&gt;Run. A null method gives
        /// an empty string, and a method with no ReflectedType gives just its name.
        /// </summary>
        public static string GetThreadName(MethodInfo methodInfo)
        {
            var sb = new StringBuilder();

            if (methodInfo == null)
            {
                return sb.ToString();
            }


            if (methodInfo.ReflectedType != null)
            {
                sb.Append(methodInfo.ReflectedType.FullName + "->");
            }

            sb.Append(methodInfo.Name);
            return sb.ToString();
        }

        public static Thread Start(Action action, long delayInMs = 0)
        {
            // New threads are foreground by default, so the process does not exit while this one
            // sleeps or runs.
            var thread = new Thread(() =>
            {
                // A delay of zero or less starts the action at once.
                if (delayInMs > 0)
                    Thread.Sleep(TimeSpan.FromMilliseconds(delayInMs));

                action();


            })

            { Name = GetThreadName(action.Method) };


            thread.Start();
            return thread;
        }

        public static Thread Start<T>(Action<T> action, T t)
        {
            var thread = new Thread(() =>
                    {
                        action(t);
                    })
            { Name = GetThreadName(action.Method) };


            thread.Start();
            return thread;
        }

        /// <summary>
        /// The unnamed outer thread starts a named inner thread, joins it, and then calls
        /// onComplete. Joining the returned thread therefore waits for both the action and the
        /// callback.
        /// </summary>
        public static Thread Start<T>(Action<T> action, T t, Action onComplete)
        {
            var thread = new Thread(() =>
            {
                var innerThread = new Thread(() =>
                {
                    action(t);


                })
                { Name = GetThreadName(action.Method) };

                innerThread.Start();
                innerThread.Join();

                onComplete?.Invoke();

            });

            thread.Start();
            return thread;
        }
        /// <summary>
        /// Same two-thread shape as the single-argument overload with onComplete.
        /// </summary>
        public static Thread Start<T1, T2>(Action<T1, T2> action, T1 t1, T2 t2, Action onComplete)
        {
            var thread = new Thread(() =>
            {
                var innerThread = new Thread(() =>
                {
                    action(t1, t2);


                })
                { Name = GetThreadName(action.Method) };

                innerThread.Start();
                innerThread.Join();

                onComplete?.Invoke();

            });

            thread.Start();
            return thread;
        }

        public static Thread Start<T>(Action<T> action, T t, long delayInMs)
        {
            var thread = new Thread(() =>
            {
                if (delayInMs > 0)
                    Thread.Sleep(TimeSpan.FromMilliseconds(delayInMs));


                action(t);

            })
            { Name = GetThreadName(action.Method) };


            thread.Start();
            return thread;
        }

        public static Thread Start<T1, T2>(Action<T1, T2> action, T1 t1, T2 t2)
        {
            var thread = new Thread(() =>
            {
                action(t1, t2);


            })
            { Name = GetThreadName(action.Method) };


            thread.Start();
            return thread;
        }

        public static Thread Start<T1, T2, T3>(Action<T1, T2, T3> action, T1 t1, T2 t2, T3 t3)
        {
            var thread = new Thread(() =>
            {
                action(t1, t2, t3);


            })
            { Name = GetThreadName(action.Method) };


            thread.Start();
            return thread;
        }

        public static Thread Start<T1, T2, T3, T4>(Action<T1, T2, T3, T4> action, T1 t1, T2 t2, T3 t3, T4 t4)
        {
            var thread = new Thread(() =>
            {
                action(t1, t2, t3, t4);


            })
            { Name = GetThreadName(action.Method) };


            thread.Start();
            return thread;
        }


        /// <summary>
        /// Runs the action up to maxRetries + 1 times on one thread. Example with maxRetries 2:
        /// failures set attempt to 1 and then 2, with a sleep after each; the third failure sets it
        /// to 3 and ends the loop. A maxRetries of 0 gives one try, and a negative value runs
        /// nothing.
        /// </summary>
        public static Thread TryStart(Action action, int maxRetries, TimeSpan waitPeriod, ILogManager logManager = null, bool throwException = false)
        {
            var attempt = 0;

            var thread = new Thread(() =>
            {
                while (attempt <= maxRetries)
                {
                    try
                    {
                        action();
                        break;
                    }
                    catch (Exception ex)
                    {
                        logManager?.Info("RETRY THREAD EXCEPTION: " + ex.Message);
                        // Once retries are used up, the exception is rethrown only when
                        // throwException is set, and then on the worker thread, not to the caller
                        // of TryStart.
                        if (++attempt <= maxRetries)
                        {
                            logManager?.Info($"RETRY {attempt} of {maxRetries} IN: {waitPeriod.TotalSeconds} second(s)");
                            Thread.Sleep(waitPeriod);
                        }
                        else if (throwException)
                            throw;
                    }
                }
            })
            { Name = GetThreadName(action.Method) };

            thread.Start();
            return thread;
        }
    }
}
