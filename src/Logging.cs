using System;
using System.Globalization;
using System.IO;
using TorrentClient;

namespace ModelDownloader;

/// <summary>
/// Where log messages go
/// </summary>
interface iLogWriter
{
	void logMessage(eLogLevel level, string message);

	bool willLogMessageOfLevel(eLogLevel lvl);
}

/// <summary>
/// A log writer that its owner disposes
/// </summary>
interface iLogWriterImpl : iLogWriter, IDisposable
{ }

/// <summary>
/// Appends timed lines to log.txt in the local data folder, from any thread
/// </summary>
sealed class LogWriter : iLogWriterImpl
{
	readonly StreamWriter writer;

	public LogWriter(string localData)
	{
		writer = new StreamWriter(Path.Combine(localData, "log.txt"), append: true) { AutoFlush = true };
	}

	public void logMessage(eLogLevel level, string message)
	{
		string time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
		lock (writer)
			writer.WriteLine($"{time} {level}: {message}");
	}

	/// <summary>
	/// Every level is logged
	/// </summary>
	public bool willLogMessageOfLevel(eLogLevel lvl) => true;

	public void Dispose()
	{
		lock (writer)
			writer.Dispose();
	}
}

/// <summary>
/// Formats messages for a log writer, only for the levels it logs
/// </summary>
static class Logger
{
	public static void info(iLogWriter logWriter, string format, params object[] args) =>
		write(logWriter, eLogLevel.Info, format, args);

	public static void warning(iLogWriter logWriter, string format, params object[] args) =>
		write(logWriter, eLogLevel.Warning, format, args);

	public static void error(iLogWriter logWriter, string format, params object[] args) =>
		write(logWriter, eLogLevel.Error, format, args);

	/// <summary>
	/// An exception, with where it was caught
	/// </summary>
	public static void error(iLogWriter logWriter, Exception ex, string where) =>
		write(logWriter, eLogLevel.Error, "{0}: {1}", where, ex);

	static void write(iLogWriter logWriter, eLogLevel level, string format, params object[] args)
	{
		if (logWriter.willLogMessageOfLevel(level))
			logWriter.logMessage(level, string.Format(CultureInfo.InvariantCulture, format, args));
	}
}

static class CrashDumpSetup
{
	/// <summary>
	/// Log the exceptions that nothing catches, before the process ends
	/// </summary>
	public static void setupCrashDumpHandler(iLogWriter logWriter)
	{
		AppDomain.CurrentDomain.UnhandledException += (sender, e) =>
			Logger.error(logWriter, "Unhandled exception: {0}", e.ExceptionObject);
	}
}
