using System;
using System.Threading;

namespace Vallalin
{
    /// <summary>
    /// Runs work on a background thread and never lets an exception escape.
    /// Unhandled exceptions on worker threads kill the whole process.
    /// </summary>
    public static class Safe
    {
        public static void Run(Action work)
        {
            // Returns at once; work runs later on a pool thread, so callers get no result or
            // completion signal.
            ThreadPool.QueueUserWorkItem(delegate(object param)
            {
                try { work(); }
                catch (Exception ex) { Installer.LogError(ex); }
            });
        }
    }
}
