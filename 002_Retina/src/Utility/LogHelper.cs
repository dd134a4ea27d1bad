/*
 * Sends Retina's log lines to Trace under the category "Retina". Publish prefixes the entry type,
 * and GetLogger returns a logger named after the type's full name whose Error appends the
 * exception. Level parses configured level names.
 */
using System;
using System.Diagnostics;

namespace Retina.Utility
{
	/// <summary>
	/// Retina's logging: messages go to System.Diagnostics.Trace under the category "Retina".
	/// </summary>
	public static class LogHelper
	{
		public enum LogEntryType
		{
			Warning
		}

		public static ILog GetLogger(Type type)
		{
			return new TraceLog(type.FullName);
		}

		public static void Publish(string message, LogEntryType entryType)
		{
			Trace.WriteLine(string.Format("{0}: {1}", entryType, message), "Retina");
		}

		private sealed class TraceLog : ILog
		{
			private readonly string _name;

			internal TraceLog(string name)
			{
				_name = name;
			}

			public void Error(string message, Exception exception)
			{
				Trace.WriteLine(string.Format("Error in {0}: {1} {2}", _name, message, exception), "Retina");
			}
		}
	}
}

namespace Retina
{
	using System;

	public interface ILog
	{
		void Error(string message, Exception exception);
	}

	/// <summary>
	/// A logging level named in the Diagnostics part of the configuration.
	/// </summary>
	public sealed class Level
	{
		public static readonly Level OFF = new Level("OFF");

		private readonly string _name;

		private Level(string name)
		{
			_name = name;
		}

		public static Level FromString(string name)
		{
			// "off" in any case returns the shared OFF instance, so comparing against Level.OFF by
			// reference works; any other name gives a new uppercased Level, "debug" giving DEBUG.
			return string.Equals(name, OFF._name, StringComparison.OrdinalIgnoreCase) ? OFF : new Level(name.ToUpperInvariant());
		}

		public override string ToString()
		{
			return _name;
		}
	}
}
