/*
 * String constants naming the X86 and X64 platforms, plus Unknown as a fallback.
 */
using JetBrains.Annotations;

namespace Oblatix.ManicTime.ServerWizard.Infrastructure.Logging.LogEntries
{
  public static class Platform
  {
    [PublicAPI]
    public const string X86 = "X86";

    [PublicAPI]
    public const string X64 = "X64";

    [PublicAPI]
    public const string Unknown = "Unknown";
  }
}
