using System;
using System.IO;
using System.Reflection;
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
        private static int s_logStart;

        public static HostGame Game => s_game.Value;

        /// <summary>
        /// Each test starts from the lobby state the last one left behind, cleaned: out of any level, the host
        /// as master, the run gate on, the plug-in's state reset as F10 resets it, no recorded packets.
        /// </summary>
        public static HostGame Fresh()
        {
            HostGame game = Game;
            SNetwork.SNet.LocalPlayer = game.HostPlayer;
            SNetwork.SNet.Master = game.HostPlayer;
            if (GameStateManager.CurrentStateName == eGameStateName.InLevel)
            {
                game.LeaveLevel();
            }

            QualeTra.Runtime.KrpFeatureGate.SetRunEnabled(true, "TestHost.Fresh");
            typeof(QualeTra.Core.RoguePlugin).GetMethod("ResetState", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(game.Plugin, new object[] { true });
            game.Frames(2);
            GTFO.API.NetworkAPI.SentPackets.Clear();
            ClearLog();
            return game;
        }

        /// <summary>What the plug-in logged since the last ClearLog.</summary>
        public static string Log
        {
            get
            {
                lock (s_log)
                {
                    return s_log.ToString(s_logStart, s_log.Length - s_logStart);
                }
            }
        }

        /// <summary>Everything the plug-in logged since it was loaded.</summary>
        public static string FullLog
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
                s_logStart = s_log.Length;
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
