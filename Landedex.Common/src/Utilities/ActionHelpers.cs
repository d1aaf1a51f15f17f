using System;
using System.Threading.Tasks;

namespace Landedex.Utilities
{
    public static class ActionHelpers
    {
        /// <summary>
        /// Runs the action up to the given number of attempts, waiting between them. The failure of
        /// the last attempt is thrown to the caller.
        /// </summary>
        public static async Task RetryActionAsync(Func<Task> action, int attempts, int delayMs)
        {
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    await action();
                    return;
                }
                catch when (attempt < attempts)
                {
                    await Task.Delay(delayMs);
                }
            }
        }
    }
}
