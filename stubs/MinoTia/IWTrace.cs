// Stand-in for the maker's tracing library, which cannot be had here: the members DB<T> calls.
using System;
using System.Diagnostics;
using System.Reflection;
namespace MinoTia.Tracing
{
    /// <summary>
    /// Writes through System.Diagnostics.Trace while the .config file's "IWTrace" switch is on
    /// </summary>
    public static class IWTrace
    {
        private static readonly BooleanSwitch Switch = new BooleanSwitch("IWTrace", "Entry/exit tracing");

        public static bool IsEntryEnabled => Switch.Enabled;
        public static bool IsExitEnabled => Switch.Enabled;

        public static void Entry(MethodBase method, DateTime start)
        {
            Trace.WriteLine(string.Format("Entry {0}.{1}", method.DeclaringType, method.Name));
        }

        public static void Exit(MethodBase method, DateTime end, DateTime start)
        {
            Trace.WriteLine(string.Format("Exit {0}.{1} {2} ms", method.DeclaringType, method.Name, (end - start).TotalMilliseconds));
        }
    }
}
