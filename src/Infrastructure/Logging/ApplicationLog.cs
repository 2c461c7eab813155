using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Management;
using JetBrains.Annotations;

namespace Oblatix.ManicTime.ServerWizard.Infrastructure.Logging
{
  /// <summary>
  /// Returns a lock held until disposed.
  /// </summary>
  public interface IFileLocker
  {
    IDisposable Lock(TimeSpan timeout);
  }

  public enum LogEntryType
  {
    /// <summary>
    /// Values are shared with LoggingLevel, starting at 1.
    /// </summary>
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

  /// <summary>
  /// Platform name constants.
  /// </summary>
  public static class Platform
  {
    public const string X86 = "X86";
    public const string X64 = "X64";
    public const string Unknown = "Unknown";
  }
}
