/*
 * Lets synchronous code start a task without awaiting it, passing its result or any exception to
 * callbacks.
 */
using System;
using System.Threading.Tasks;

namespace GateKeeper.Client.Windows.Extensions
{
    public static class TaskExtension
    {
        /// <summary>
        /// As async void, this returns to the caller at the first await. An exception thrown by
        /// completedCallBack is also caught and sent to errorCallBack.
        /// </summary>
        public static async void Await<T>(this Task<T> task, Action<T> completedCallBack, Action<Exception> errorCallBack)
        {
            try
            {
                var result = await task;
                completedCallBack?.Invoke(result);
            }
            catch (Exception ex)
            {
                errorCallBack?.Invoke(ex);
            }
        }
    }
}
