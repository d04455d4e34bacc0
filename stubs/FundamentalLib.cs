// Stand-in for the host's utility library FundamentalLib, which no registry serves. It holds only
// the members this plug-in calls: toasts and logs go to the console.
using System;
using System.Collections.Concurrent;

namespace FundamentalLib
{
    public static class Zalsazo
    {
        private static readonly ConcurrentDictionary<string, string> shown = new ConcurrentDictionary<string, string>();

        /// <summary>Shows a toast; a toast with the same key replaces the earlier one.</summary>
        public static void ToastText(string text, string key)
        {
            if (shown.TryGetValue(key ?? "", out var last) && last == text) return;
            shown[key ?? ""] = text;
            Console.WriteLine("[toast] " + text);
        }
    }

    public static class DLog
    {
        public static void Log(string text) => Console.WriteLine("[log] " + text);
    }
}

namespace FundamentalLib.Utilities
{
    public static class ExceptionExtension
    {
        /// <summary>Type, message and stack of an exception and its inner ones.</summary>
        public static string FormatEx(this Exception e)
        {
            var text = e.GetType().Name + ": " + e.Message + "\n" + e.StackTrace;
            return e.InnerException == null ? text : text + "\n---> " + FormatEx(e.InnerException);
        }
    }
}
