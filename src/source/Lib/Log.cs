/*
 * Collects a program's log lines through one static writer: Initialize stores the writer, a prefix
 * and an on switch, and each later WriteLine sends every line of its message to that writer with
 * the prefix in front.
 */
using System;

namespace Intel.Deployment.Branding
{
    public static class Log
    {
        private static Action<string> _Writer;
        private static string _Prefix;
        private static bool _Enabled;

        public static void Initialize(Action<string> writer, string prefix, bool enabled)
        {
            _Writer = writer;
            _Prefix = prefix;
            _Enabled = enabled;
        }

        public static void WriteLine(string message)
        {
            // Before Initialize runs, _Enabled keeps its default of false, so every call returns
            // here and does nothing.
            if (!_Enabled)
            {
                return;
            }
            // A null message becomes one empty line. With prefix "> ", the message "a\r\nb" gives
            // two writer calls: "> a" and "> b".
            foreach (string line in (message ?? string.Empty).Split(new[] { "\r\n", "\n" }, StringSplitOptions.None))
            {
                _Writer(_Prefix + line);
            }
        }

        public static void WriteLine(string format, params object[] args)
        {
            WriteLine(string.Format(format, args));
        }

        public static void WriteException(Exception ex)
        {
            WriteLine(ex.ToString());
        }
    }
}
