// Stand-in for BepInEx's logging: log sources whose lines go to every listener, the console by default.
using System;
using System.Collections.Generic;

namespace BepInEx.Logging
{
    /// <summary>
    /// BepInEx's LogLevel is a flags enum that also has Fatal, Message, Debug and more; this stub
    /// has only these three levels.
    /// </summary>
    public enum LogLevel { Error, Warning, Info }

    public interface ILogListener
    {
        void LogEvent(object sender, LogEventArgs eventArgs);
    }

    public class LogEventArgs : EventArgs
    {
        public LogEventArgs(object data, LogLevel level, ManualLogSource source) { Data = data; Level = level; Source = source; }

        public object Data { get; }
        public LogLevel Level { get; }
        public ManualLogSource Source { get; }

        public override string ToString() => $"{Source.SourceName} {Level}: {Data}";
    }

    public static class Logger
    {
        class ConsoleListener : ILogListener
        {
            public void LogEvent(object sender, LogEventArgs e) => Console.WriteLine(e);
        }

        public static ICollection<ILogListener> Listeners { get; } = new List<ILogListener> { new ConsoleListener() };
    }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }

        public void Log(LogLevel level, object data)
        {
            var e = new LogEventArgs(data, level, this);
            foreach (var l in new List<ILogListener>(Logger.Listeners)) l.LogEvent(this, e);
        }

        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }
}
