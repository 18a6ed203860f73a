/*
 * Provides task continuation handlers. One reports a faulted task's exception to analytics after
 * attaching the current event log text; the other ignores the task's outcome.
 */
using System;
using System.Threading.Tasks;
using EltaTo.Managers;

namespace EltaTo.Helpers
{
    public class TaskHelper
    {
        public static void ExceptionHandler(Task task)
        {
            // Tasks that completed or were canceled pass through without any reporting.
            if (task.IsFaulted)
            {
                if (task.Exception != null)
                {
                    var exception = task.Exception;
                    try
                    {
                        // If reading the log throws, a fixed message is stored instead, so the
                        // exception is still tracked.
                        exception.Data["EventLog"] = LogManager.Current.ToString();
                    }
                    catch (Exception)
                    {
                        exception.Data["EventLog"] = "Error adding event log";
                    }

                    AnalyticsManager.TrackAppException(exception);
                }
            }
        }

        public static void EmptyExceptionHandler(Task task)
        {
            //Do nothing with the exception.
        }
    }
}
