using System;

namespace Oblatix.ManicTime.ServerWizard.Infrastructure.Logging.LogEntries
{
  /// <summary>
  /// What the startup log entry says about the machine and the application.
  /// </summary>
  public abstract class SystemInfo
  {
    public static SystemInfo Current { get; set; }

    public abstract string OperatingSystem { get; }

    /// <summary>
    /// One of the Platform constants.
    /// </summary>
    public abstract string Platform { get; }

    public abstract string Runtime { get; }

    public abstract Version ApplicationVersion { get; }
  }
}
