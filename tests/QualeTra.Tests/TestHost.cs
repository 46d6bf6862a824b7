using System;
using System.IO;
using System.Text;
using QualeTra.Host;

namespace QualeTra.Tests
{
    /// <summary>
    /// The plug-in is loaded once per test run, as the host loads it (a second Load would patch the game twice).
    /// The plug-in's log is kept so tests can read what it wrote.
    /// </summary>
    public static class TestHost
    {
        private static readonly Lazy<HostGame> s_game = new Lazy<HostGame>(() =>
        {
            Console.SetOut(new LogWriter(Console.Out));
            return HostGame.Start();
        });

        private static readonly StringBuilder s_log = new StringBuilder();

        public static HostGame Game => s_game.Value;

        public static string Log
        {
            get
            {
                lock (s_log)
                {
                    return s_log.ToString();
                }
            }
        }

        public static void ClearLog()
        {
            lock (s_log)
            {
                s_log.Clear();
            }
        }

        private sealed class LogWriter : TextWriter
        {
            private readonly TextWriter _inner;

            public LogWriter(TextWriter inner)
            {
                _inner = inner;
            }

            public override Encoding Encoding => Encoding.UTF8;

            public override void Write(char value)
            {
                lock (s_log)
                {
                    s_log.Append(value);
                }
            }

            public override void WriteLine(string value)
            {
                lock (s_log)
                {
                    s_log.AppendLine(value);
                }
            }
        }
    }
}
