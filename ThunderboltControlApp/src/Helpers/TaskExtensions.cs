using System;
using System.Threading.Tasks;

namespace ThunderboltControlApp.Helpers
{
    internal static class TaskExtensions
    {
        /// <summary>
        /// Lets a task run on without awaiting it; a failure is logged instead of being lost.
        /// </summary>
        public static async void FireAndForget(this Task task)
        {
            try
            {
                await task;
            }
            catch (Exception e)
            {
                Logger.LogErr("A task that was not awaited failed: " + e.Message);
            }
        }
    }
}
