/*
 * Blocks the calling thread by polling the clock every 10 ms until a deadline passes. The wait
 * ends at the first poll after the span has elapsed.
 */
using System;
using System.Threading;


namespace AutoMate.Interpreter
{
    public class InterpreterUtilities
    {
        public static void WaitForMilliseconds(int ms)
        {
            TimeSpan MsToWait = new TimeSpan(0, 0, 0, 0, ms);
            WaitForTimeSpan(MsToWait);
        }


        public static void WaitForTimeSpan(TimeSpan SpanToWait)
        {
            // The deadline uses local clock time, so a change to the system clock shortens or
            // lengthens the wait.
            DateTime Waiting = DateTime.Now + SpanToWait;

            while (DateTime.Now < Waiting)
            {
                Thread.Sleep(10);
            }
        }
    }
}
