/*
 * The user-visible diagnostic log: each line goes to the trace listeners and to the application's
 * log.
 */
using System.Diagnostics;
using Peldevio.Konfig;

namespace Peldevio
{
    public static class UserLog
    {
        public static void WriteLine(string aMessage)
        {
            Trace.WriteLine(aMessage);
            AppKonfig app = AppKonfig.Instance;
            if (app != null)
            {
                app.AppLog.Write(aMessage);
            }
        }
    }
}
