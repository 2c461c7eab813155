/*
 * Writes timestamped log lines to a file through a static logger, and declares the level enums and
 * platform name constants that go with it. Write compares the entry type's number with the level
 * set in Initialize. So Error (1) passes at any level, while Debug (3) passes only at Debug.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Management;
using JetBrains.Annotations;
using Oblatix.ManicTime.ServerWizard.Infrastructure.Logging.LogEntries;

namespace Oblatix.ManicTime.ServerWizard.Infrastructure.Logging
{
  /// <summary>
  /// Appends timestamped lines to one log file; safe from several threads. Nothing is written
  /// before Initialize, and entries above the chosen level are dropped.
  /// </summary>
  public static class ApplicationLog
  {
    /// <summary>
    /// Both Initialize and Write lock this, so lines from different threads do not interleave and
    /// no write sees a half-set path and level.
    /// </summary>
    private static readonly object Sync = new object();
    private static string _path;
    private static LogEntryType _level;

    public static void Initialize(string path, LogEntryType level)
    {
      lock (Sync)
      {
        // GetDirectoryName gives an empty string for a bare file name, and CreateDirectory then
        // throws before path or level is set.
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        _path = path;
        _level = level;
      }
    }

    public static void WriteInfo(string message)
    {
      Write(LogEntryType.Info, message);
    }

    public static void WriteError(string message)
    {
      Write(LogEntryType.Error, message);
    }

    public static void WriteError(Exception exception)
    {
      Write(LogEntryType.Error, exception.ToString());
    }

    public static void WriteStartupInfo()
    {
      var info = SystemInfo.Current;
      WriteInfo($"Startup: application {info.ApplicationVersion}, OS {info.OperatingSystem}, platform {info.Platform}, runtime {info.Runtime}");
    }

    public static void WriteShutdownInfo()
    {
      WriteInfo("Shutdown");
    }

    private static void Write(LogEntryType type, string message)
    {
      lock (Sync)
      {
        if (_path == null || type > _level) return;

        // Each call opens, appends and closes the file, so the line is on disk when Write returns.
        File.AppendAllText(_path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {type} {message}{Environment.NewLine}");
      }
    }
  }

  public interface IFileLocker
  {
    IDisposable Lock(TimeSpan timeout);
  }

  public enum LogEntryType
  {
    Error = 1,
    Info = 2,
    Debug = 3
  }

  public enum LoggingLevel
  {
    Error = 1,
    Info = 2,
    Debug = 3
  }

  public static class Platform
  {
    public const string X86 = "X86";
    public const string X64 = "X64";
    public const string Unknown = "Unknown";
  }
}
