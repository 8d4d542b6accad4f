/*
 * Writes console trace lines, each with a timestamp and an indent of two spaces per level of
 * traced-method nesting on the current thread. A line is dropped when its mode is above Level.
 * EnterMethod2 writes its line before it raises the depth, and ExitMethod2 lowers the depth before
 * it writes, so a method's enter and exit lines share the same indent while the lines traced
 * between them sit one level deeper. ModGeneral gives number text that does not depend on the
 * culture.
 */
using System;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace GaldeLio.Common5
{
    public enum DebugMode { Normal, Maximum }

    public enum DebugIndent { None }

    /// <summary>
    /// Console tracing: time-stamped lines, indented by the depth of the traced methods on this
    /// thread, written when their mode is at or below <see cref="Level"/>.
    /// </summary>
    public static class ___BRDebug
    {
        public static DebugMode Level { get; set; } = DebugMode.Normal;

        [ThreadStatic]
        private static int _Depth;

        public static void Append(ref string text, DebugMode mode, DebugIndent indent)
        {
            // Normal comes before Maximum, so with Level at Normal only Normal lines are written,
            // while Maximum lets both through.
            if (mode <= Level)
            {
                Console.WriteLine("{0:yyyy-MM-dd HH:mm:ss.fff} {1}{2}", DateTime.Now, new string(' ', 2 * _Depth), text);
            }
        }

        public static void EnterMethod([CallerMemberName] string method = "")
        {
            DebugMode mode = DebugMode.Normal;
            EnterMethod2(ref mode, "", method);
        }

        public static void EnterMethod2(ref DebugMode mode, string text, [CallerMemberName] string method = "")
        {
            string line = "> " + method + " " + text;
            Append(ref line, mode, DebugIndent.None);
            _Depth++;
        }

        public static void ExitMethod([CallerMemberName] string method = "")
        {
            ExitMethod2(DebugMode.Normal, "", method);
        }

        public static void ExitMethod(ref string text, [CallerMemberName] string method = "")
        {
            ExitMethod2(DebugMode.Normal, text, method);
        }

        public static void ExitMethod2(DebugMode mode, string text, [CallerMemberName] string method = "")
        {
            // Clamped at zero, so an exit without a matching enter leaves the depth at zero
            // instead of going negative and shrinking later indents.
            _Depth = Math.Max(0, _Depth - 1);
            string line = "< " + method + " " + text;
            Append(ref line, mode, DebugIndent.None);
        }
    }

    public static class ModGeneral
    {
        public static string ToInvariantString(int value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }
    }
}

namespace GaldeLio.Common5.Metrics
{
    /// <summary>The type of HardwareServer's metrics field; nothing in the service calls it.</summary>
    public class ObjectWatcher
    {
    }
}
