using System;
using System.Threading;

namespace TradingPlatformCommons
{
    /// <summary>
    /// Subclasses are expected to implement task-cancellation through register the task scheduled and use indexer.
    /// </summary>
    public abstract class AbstractTaskScheduler
    {
        /// <summary>
        /// An id of 0 means at the earliest time the task will run.
        /// 
        /// The task is guaranteed to run at the specified time or the nearest later moment,
        /// i.e., the OS timer does not strictly go off at the specified time, but later.
        /// </summary>
        public abstract int ScheduleTask(DateTime timeToRunTask, Action task);

        /// <summary>
        /// Schedules an ASYNCHRONOUS task at a specified time, by giving a taskAction which will be called with taskInputParam.
        /// An id of low value (eg. 0) means the earliest of existing scheduled tasks.
        /// </summary>
        /// <returns></returns>
        public int ScheduleTask(DateTime timeToRunTask, Action<object[]> taskAction, object[] taskInputParams)
        {
            // The closure holds the array reference, not a copy, so changes made to
            // taskInputParams before the task runs are seen by it.
            return ScheduleTask(timeToRunTask, () => { taskAction(taskInputParams); });
        }

        /// <summary>
        /// Schedule an ASYNCHRONOUS task after a time duration.
        /// </summary>
        public int ScheduleTask(TimeSpan timeFromNow, Action task)
        {
            // The delay becomes an absolute local time at the moment of the call.
            return ScheduleTask(System.DateTime.Now + timeFromNow, task);
        }

        /// <summary>
        /// Schedule an ASYNCHRONOUS task after a time duration.
        /// </summary>
        public int ScheduleTask(TimeSpan timeFromNow, Action<object[]> taskAction, object[] taskInputParams)
        {
            return ScheduleTask(System.DateTime.Now + timeFromNow, () => { taskAction(taskInputParams); });
        }

        #region Implementations

        int rollingID = 0;
        /// <summary>
        /// Interlocked.Increment keeps ids unique across threads; the first id handed out is 1, and
        /// after int.MaxValue the counter wraps to int.MinValue.
        /// </summary>
        protected int NextTaskID => Interlocked.Increment(ref rollingID);
        public abstract void StopAndDispose();

        #endregion
    }
}
