/*
 * Builds Npgsql connection strings for a PostgreSQL server that use either a user name and
 * password or integrated Windows security. Both forms start from a shared base string that holds
 * the host, port, database and a preferred SSL mode.
 */
using Npgsql;

namespace Oblatix.ManicTime.ServerWizard.ServerWizard.PostgreSetup
{
    public static class PostgreSetupHelper
    {
        /// <summary>
        /// The host and database name are inserted verbatim; the user name and password go
        /// through the connection string builder, which quotes a value containing ';' or '='.
        /// </summary>
        public static string BuildConnectionString(
            string host,
            int port,
            string databaseName,
            string username,
            string password,
            bool useWindowsAuthentication = false)
        {
            // With Windows authentication, the username and password arguments are not used.
            if (useWindowsAuthentication)
            {
                return BuildWindowsAuthenticationConnectionString(host, port, databaseName);
            }

            return BuildUserAuthenticationConnectionString(host, port, databaseName, username, password);
        }

        /// <summary>
        /// The builder parses the base string and then adds the credentials, so its output is
        /// re-serialized in the builder's own format rather than the spaced base text.
        /// </summary>
        private static string BuildUserAuthenticationConnectionString(string host, int port, string databaseName, string username, string password)
        {
            // Example: Host=db;Port=5432;Database=mt;SSL Mode=Prefer;Username=u;Password=p
            return new NpgsqlConnectionStringBuilder(BuildBaseConnectionString(host, port, databaseName)) { Username = username, Password = password }.ConnectionString;
        }

        private static string BuildWindowsAuthenticationConnectionString(string host, int port, string databaseName)
        {
            // The base string already ends in ';', so the integrated security pair is appended
            // after only a space.
            return $"{BuildBaseConnectionString(host, port, databaseName)} Integrated Security=true;";
        }

        private static string BuildBaseConnectionString(string host, int port, string databaseName)
        {
            // Each pair ends with ';' so that callers can append further pairs directly.
            return $"Host={host}; Port={port}; Database={databaseName}; SSL Mode=Prefer;";
        }
    }
}
