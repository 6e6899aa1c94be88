/*
 * Polls a condition until it turns false or a time limit passes, running a caller-supplied step
 * between checks.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace UploadTask
{
    public static class TimeoutLoop
    {
        //checks if timeout has been reached, returns true on success, false on timeout
        public static bool WhileTimeout(Func<bool> Condition, TimeSpan Timeout, Action Operation, int Sleep = 50)
        {
            // The timeout is checked only after each Operation, so a slow Operation can run past
            // it. With 50 s and Sleep 100, roughly 500 passes fit.
            Stopwatch sw = Stopwatch.StartNew();
            while (Condition())
            {
                Operation();

                if (sw.ElapsedMilliseconds > Timeout.TotalMilliseconds)
                {
                    sw.Stop();
                    return false;
                }
                else if (Condition())
                {
                    Thread.Sleep(Sleep);
                }
                else
                {
                    sw.Stop();
                    return true;
                }
            }
            sw.Stop();
            return true;
        }
    }
}
