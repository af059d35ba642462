/*
 * Writes each tagged, timestamped log entry to the console, to a bounded in-memory history and to
 * every registered ILogger, and errors also raise a static event. The loggers and the history are
 * static and shared by all SystemLog instances; each instance only supplies its type's name as the
 * tag.
 */
using System;
using System.Collections.Generic;

namespace _123Helpers
{
	public enum LogLevelEnum
	{
		Trace,
		Debug,
		Warning,
		Error
	}

	public interface ILogger
	{
		void Write(LogLevelEnum level, string tag, string message);
	}

	/// <summary>
	/// The application log: each entry goes to the console (the phone's log) and to every added
	/// logger. The latest entries are kept for GetApplicationTrace.
	/// </summary>
	public class SystemLog
	{
		/// <summary>
		/// Only the newest 200 entries are kept: the 201st enqueue drops the oldest.
		/// </summary>
		const int TraceLength = 200;
		static readonly List<ILogger> Loggers = new List<ILogger>();
		static readonly Queue<string> RecentEntries = new Queue<string>();
		readonly string _tag;

		public static event Action<Exception, Dictionary<string, string>> ErrorLoggedEvent;

		public SystemLog(Type type)
		{
			_tag = type.Name;
		}

		public static void AddLogger(ILogger logger)
		{
			lock (Loggers)
				Loggers.Add(logger);
		}

		public static void ClearLoggers()
		{
			lock (Loggers)
				Loggers.Clear();
		}

		public static string GetApplicationTrace(string stackTrace)
		{
			lock (RecentEntries)
				return stackTrace + Environment.NewLine + string.Join(Environment.NewLine, RecentEntries);
		}

		public void Trace(string message) => Write(LogLevelEnum.Trace, message);

		public void Debug(string message) => Write(LogLevelEnum.Debug, message);

		/// <summary>
		/// The exception's text is appended straight after the message, with no separator.
		/// </summary>
		public void Warning(string message, Exception exception) => Write(LogLevelEnum.Warning, message + exception);

		public void Error(string message) => Error(message, new Exception(message));

		public void Error(string message, Exception exception)
		{
			// When the exception only wraps the message, as Error(message) creates it, just the
			// message is written. Otherwise a space and the exception's text follow.
			Write(LogLevelEnum.Error, message + (exception.Message == message ? string.Empty : " " + exception));
			ErrorLoggedEvent?.Invoke(exception, new Dictionary<string, string> { { "Tag", _tag }, { "Message", message } });
		}

		void Write(LogLevelEnum level, string message)
		{
			var entry = $"{DateTime.Now:HH:mm:ss.fff} {level} {_tag}: {message}";
			Console.WriteLine(entry);
			lock (RecentEntries)
			{
				RecentEntries.Enqueue(entry);
				if (RecentEntries.Count > TraceLength)
					RecentEntries.Dequeue();
			}

			ILogger[] loggers;
			// The loggers are copied under the lock and called outside it. A concurrent AddLogger
			// or ClearLoggers therefore never changes the list being iterated.
			lock (Loggers)
				loggers = Loggers.ToArray();
			foreach (var logger in loggers)
				logger.Write(level, _tag, message);
		}
	}
}
