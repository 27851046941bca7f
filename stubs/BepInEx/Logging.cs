// Stand-in for BepInEx.Logging: named log sources whose lines go to standard output in BepInEx's
// console form, "[Level  :Source] message", and to any listener the host adds.
using System;
using System.Collections.Generic;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel
    {
        None = 0,
        Fatal = 1,
        Error = 2,
        Warning = 4,
        Message = 8,
        Info = 16,
        Debug = 32,
        All = Fatal | Error | Warning | Message | Info | Debug,
    }

    public interface ILogSource : IDisposable
    {
        string SourceName { get; }
        event EventHandler<LogEventArgs> LogEvent;
    }

    /// <summary>One logged line: what, at which level, from which source.</summary>
    public class LogEventArgs : EventArgs
    {
        public LogEventArgs(object data, LogLevel level, ILogSource source)
        {
            Data = data;
            Level = level;
            Source = source;
        }

        public object Data { get; }
        public LogLevel Level { get; }
        public ILogSource Source { get; }

        /// <summary>The console form: "[Info   :Galdr Magic] text".</summary>
        public override string ToString() => $"[{Level,-7}:{Source.SourceName,10}] {Data}";
    }

    /// <summary>A log source the owner writes to by hand.</summary>
    public class ManualLogSource : ILogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public event EventHandler<LogEventArgs> LogEvent;

        public void Log(LogLevel level, object data)
        {
            var args = new LogEventArgs(data, level, this);
            LogEvent?.Invoke(this, args);
            Logger.Write(args);
        }

        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);

        public void Dispose() => Logger.Sources.Remove(this);
    }

    /// <summary>
    /// The log hub: makes sources, writes every line of every source to standard output (unless
    /// ConsoleLevels leaves its level out) and raises LineWritten for listeners such as tests.
    /// </summary>
    public static class Logger
    {
        private static readonly object Lock = new object();
        private static ManualLogSource _internal;

        public static List<ILogSource> Sources { get; } = new List<ILogSource>();

        /// <summary>Levels printed to standard output; all by default.</summary>
        public static LogLevel ConsoleLevels { get; set; } = LogLevel.All;

        /// <summary>Raised for every line of every source, after it is printed.</summary>
        public static event EventHandler<LogEventArgs> LineWritten;

        /// <summary>BepInEx's own source, for messages of the stand-in itself.</summary>
        public static ManualLogSource Internal => _internal ??= CreateLogSource("BepInEx");

        public static ManualLogSource CreateLogSource(string sourceName)
        {
            var source = new ManualLogSource(sourceName);
            lock (Lock)
            {
                Sources.Add(source);
            }
            return source;
        }

        public static void Log(LogLevel level, object data) => Internal.Log(level, data);

        internal static void Write(LogEventArgs args)
        {
            if ((ConsoleLevels & args.Level) != 0)
            {
                lock (Lock)
                {
                    Console.Out.WriteLine(args.ToString());
                    Console.Out.Flush();
                }
            }
            LineWritten?.Invoke(args.Source, args);
        }
    }
}
