using System;
using System.Threading.Tasks;

namespace Scout.Core.Extension
{
    public static class TaskExtensions
    {
        /// <summary>
        /// async void: the caller cannot await this, so exceptions must be handled here.
        /// </summary>
        public static async void SafeFireAndForget(this Task task,
            bool returnToCallingContext,
            Action<Exception> onException = null)
        {
            try
            {
                // Passing false resumes off the calling context, so onException may run on a
                // thread-pool thread.
                await task.ConfigureAwait(returnToCallingContext);
            }
            // catch the thrown exception and pass it
            // to the provided action, if any
            catch (Exception ex)
            {
                onException?.Invoke(ex);
            }
        }
    }
}
