using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace EventMonitorConfigTool.Utils
{
    public static class FuncExtensions
    {
        /// <summary>
        /// Checks the condition every 100 ms until it holds or the timeout has passed; returns
        /// its last value.
        /// </summary>
        public static async Task<bool> WaitForTruth(this Func<bool> condition, TimeSpan timeout)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.Elapsed >= timeout)
                {
                    return false;
                }

                await Task.Delay(100);
            }

            return true;
        }
    }
}
