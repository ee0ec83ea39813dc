/*
 * Runs work on one dedicated background thread that owns a WPF Dispatcher, so all work given to it
 * executes on that same thread in queue order. The static constructor starts the thread, and both
 * entry points wait on the event until the thread has published its dispatcher.
 */
using System;
using System.Threading;
using System.Windows.Threading;

namespace Lanverel.Trader.Dbms.Dao
{
    public static class XpoSessionThread
    {
        private static readonly Thread workerThread;
        private static Dispatcher workQueue;
        private static ManualResetEventSlim mres;
        static XpoSessionThread()
        {
            mres = new ManualResetEventSlim(false);
            workerThread = new Thread(() =>
            {
                workQueue = Dispatcher.CurrentDispatcher;
                // The event is set only after workQueue is assigned, so a caller that passes Wait
                // never sees a null dispatcher.
                mres.Set();
                Dispatcher.Run();
            })
            {
                IsBackground = true
            };
            workerThread.Start();
        }

        /// <summary>
        /// Queues work asynchronously and returns at once; jumpQueue uses Send priority, which runs
        /// ahead of items queued at normal priority.
        /// </summary>
        public static void QueueWork(Action work,bool jumpQueue = false)
        {
            mres.Wait();
            if (jumpQueue)
            {
                workQueue.BeginInvoke(work, DispatcherPriority.Send);
            }else
            {
                workQueue.BeginInvoke(work);
            }
        }

        /// <summary>
        /// Runs work synchronously: inline when already on the worker thread, otherwise through
        /// Invoke, which blocks the caller until the worker has run it and rethrows any exception
        /// it raised.
        /// </summary>
        public static void DoWork(Action work, bool jumpQueue = false)
        {
            mres.Wait();
            
            if (workQueue.CheckAccess())
            {
                work();
            }
            else
            {
                if (jumpQueue)
                {
                    workQueue.Invoke(work, DispatcherPriority.Send);
                }
                else
                {
                    workQueue.Invoke(work);
                }     
            }
        }
    }
}
