/*
 * Runs tasks without awaiting them and sends any exception they throw to Logger instead of leaving
 * it unobserved. WaitAsync attaches a continuation that runs only when the task faults. That
 * continuation calls Wait, which rethrows the failure as an AggregateException, and logs the
 * message, inner exception and stack trace at eERROR.
 */
using System;
using System.Threading.Tasks;

namespace DradeRix
{
    /// <summary>
    ///     https://social.msdn.microsoft.com/Forums/vstudio/en-US/31c9f9c3-832c-4a60-8156-97182ee5f1b3/task-whenall-task-waityieldtask-and-exception-handling?forum=tpltask
    /// </summary>
    public static class HiTaskExtension
    {
        public static Task StartWaitAsync(this Task task)
        {
            // Task.Start throws InvalidOperationException unless the task is still unstarted, as
            // one made with new Task.
            task.Start();
            return task.WaitAsync();
        }

        public static Task WaitAsync(this Task task)
        {
            if (task == null)
            {
                Logger.Log(new LogMessage("Task = null", Enum.eLogLvl.eERROR, "WaitAsync"));
            }
     
            Action<object> delWait = _ =>
            {
                if (task.Exception == null) return;
                try
                {
                    task.Wait();
                    
                }
                catch (Exception exception)
                {
                    Logger.Log(new LogMessage($"Message {exception.Message} InnerExcetion: {exception.InnerException} StackTrace: {exception.StackTrace}", Enum.eLogLvl.eERROR, exception.Source));
                }
            };
            return task.ContinueWith(delWait, TaskContinuationOptions.OnlyOnFaulted);
        }
    }
}
