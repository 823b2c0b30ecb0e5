/*
 * The user-visible diagnostic log: each line goes to the trace listeners, which the application
 * points at its log.
 */
using System.Diagnostics;

namespace Peldevio
{
    public static class UserLog
    {
        public static void WriteLine(string aMessage)
        {
            Trace.WriteLine(aMessage);
        }
    }
}
