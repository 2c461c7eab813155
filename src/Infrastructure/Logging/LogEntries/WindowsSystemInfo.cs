using System;
using System.Runtime.InteropServices;

namespace Oblatix.ManicTime.ServerWizard.Infrastructure.Logging.LogEntries
{
  /// <summary>
  /// Reads the system facts from the running process; a null operating system or runtime name is
  /// read from the runtime.
  /// </summary>
  public class WindowsSystemInfo : SystemInfo
  {
    public WindowsSystemInfo(string operatingSystem, string runtime, Version applicationVersion)
    {
      OperatingSystem = operatingSystem ?? RuntimeInformation.OSDescription;
      Runtime = runtime ?? RuntimeInformation.FrameworkDescription;
      ApplicationVersion = applicationVersion;
    }

    public override string OperatingSystem { get; }

    public override string Platform
    {
      get
      {
        switch (RuntimeInformation.ProcessArchitecture)
        {
          case Architecture.X86:
            return LogEntries.Platform.X86;
          case Architecture.X64:
            return LogEntries.Platform.X64;
          default:
            return LogEntries.Platform.Unknown;
        }
      }
    }

    public override string Runtime { get; }

    public override Version ApplicationVersion { get; }
  }
}
