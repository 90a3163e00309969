// Replacement for the BepInEx logging: named log sources whose lines go to every listener; the
// default listeners write to the console and to LogOutput.log under the loader's root folder.
using System;
using System.Collections.Generic;
using System.IO;

namespace BepInEx.Logging
{
	[Flags]
	public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

	public class LogEventArgs : EventArgs
	{
		public object Data { get; }
		public LogLevel Level { get; }
		public ILogSource Source { get; }
		public LogEventArgs(object data, LogLevel level, ILogSource source) { Data = data; Level = level; Source = source; }
		public override string ToString() => $"[{Level,-7}:{Source.SourceName,10}] {Data}";
	}

	public interface ILogSource { string SourceName { get; } }

	public interface ILogListener { void LogEvent(object sender, LogEventArgs eventArgs); }

	public class ManualLogSource : ILogSource
	{
		public string SourceName { get; }
		public ManualLogSource(string sourceName) => SourceName = sourceName;
		public void Log(LogLevel level, object data)
		{
			var args = new LogEventArgs(data, level, this);
			// Every level, Debug included, goes to every listener here; BepInEx filters its
			// console and disk listeners by the levels set in its own config, which by default
			// leave Debug out.
			foreach (ILogListener listener in Logger.Listeners.ToArray()) listener.LogEvent(this, args);
		}
		public void LogError(object data) => Log(LogLevel.Error, data);
		public void LogWarning(object data) => Log(LogLevel.Warning, data);
		public void LogInfo(object data) => Log(LogLevel.Info, data);
		public void LogDebug(object data) => Log(LogLevel.Debug, data);
	}

	/// <summary>Writes each line to the console.</summary>
	public class ConsoleLogListener : ILogListener
	{
		public void LogEvent(object sender, LogEventArgs eventArgs) => Console.WriteLine(eventArgs.ToString());
	}

	/// <summary>Appends each line to a file.</summary>
	public class DiskLogListener : ILogListener
	{
		private readonly string m_path;
		public DiskLogListener(string path) => m_path = path;
		public void LogEvent(object sender, LogEventArgs eventArgs)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(m_path)!);
			lock (this) File.AppendAllText(m_path, eventArgs + Environment.NewLine);
		}
	}

	public static class Logger
	{
		public static List<ILogListener> Listeners { get; } = new()
		{
			new ConsoleLogListener(),
			new DiskLogListener(Path.Combine(Paths.BepInExRootPath, "LogOutput.log")),
		};
		public static ManualLogSource LogSource { get; } = new("BepInEx");
		public static ManualLogSource CreateLogSource(string sourceName) => new(sourceName);
	}
}
