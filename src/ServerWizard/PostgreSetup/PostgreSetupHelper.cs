using Npgsql;

namespace Oblatix.ManicTime.ServerWizard.ServerWizard.PostgreSetup
{
    public static class PostgreSetupHelper
    {
        /// <summary>
        /// Values are inserted verberim, so a value containing ';' or '=' ends its key early and
        /// can add or override keys.
        /// </summary>
        public static string BuildConnectionString(
            string host,
            int port,
            string databaseName,
            string username,
            string password,
            bool useWindowsAuthentication = false)
        {
            // With Windows authentication the username and password arguments are ignored
            // entirely.
            if (useWindowsAuthentication)
            {
                return BuildWindowsAuthenticationConnectionString(host, port, databaseName);
            }

            return BuildUserAuthenticationConnectionString(host, port, databaseName, username, password);
        }

        private static string BuildUserAuthenticationConnectionString(string host, int port, string databaseName, string username, string password)
        {
            var securityPart = $"User Id={username}; Password={password};";
            // Example: Host=db; Port=5432; Database=mt; SSL Mode=Prefer; User Id=u; Password=p;
            return $"{BuildBaseConnectionString(host, port, databaseName)} {securityPart}";
        }

        private static string BuildWindowsAuthenticationConnectionString(string host, int port, string databaseName)
        {
            var securityPart = $"Integrated Security=true;";
            return $"{BuildBaseConnectionString(host, port, databaseName)} {securityPart}";
        }

        private static string BuildBaseConnectionString(string host, int port, string databaseName)
        {
            // SSL Mode=Prefer uses TLS when the server offers it and otherwise falls back to an
            // unencrypted connection.
            return $"Host={host}; Port={port}; Database={databaseName}; SSL Mode=Prefer;";
        }
    }
}
