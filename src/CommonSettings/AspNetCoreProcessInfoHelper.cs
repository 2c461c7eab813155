/*
 * Appends an ASP.NET Core configuration switch to a process's arguments. The switch sets the
 * console logger's default level to None.
 */
using System.Diagnostics;

namespace Oblatix.ManicTime.ServerWizard.CommonSettings
{
    public static class AspNetCoreProcessInfoHelper
    {
        private const string _disableConsoleLoggingParameter = "Logging:Console:LogLevel:Default=None";

        public static void AppendDisableConsoleLoggingParameter(this ProcessStartInfo processStartInfo)
        {
            processStartInfo.Arguments = AppendDisableConsoleLoggingParameter(processStartInfo.Arguments);
        }

        public static string AppendDisableConsoleLoggingParameter(string commandLine)
        {
            // A single space always precedes the switch. A null command line becomes just the
            // space and the switch, for example " Logging:Console:LogLevel:Default=None".
            return commandLine + " " + _disableConsoleLoggingParameter;
        }
    }
}
