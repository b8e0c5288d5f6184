using System;
using System.Diagnostics;

namespace GARVOTOR
{
    /// <summary>
    /// The library's log: each line goes out time-stamped through Trace, where the application's
    /// listener shows it.
    /// </summary>
    public static class Log
    {
        public static void AddLine(string line)
        {
            Trace.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff ") + line);
        }
    }
}
