/*
 * Holds a service's name, executable path, command-line parameters and version, and compares its
 * path with another path as it exists on disk. Both paths are turned into upper-case full local
 * paths with trailing separators removed. If either path is a folder, any file on the other side
 * is reduced to its containing folder before comparing.
 */
using System;
using System.IO;

namespace Oblatix.ManicTime.ServerWizard.Helpers
{
    public class WindowsServiceInfo
    {
        public string Name { get; }
        public string Path { get; }
        public string CommandLineParams { get; }
        public Version Version { get; }

        public WindowsServiceInfo(string name, string path, string commandLineParams, Version version)
        {
            Name = name;
            Path = path;
            CommandLineParams = commandLineParams;
            Version = version;
        }

        public bool PathEquals(string otherPath)
        {
            return PathEquals(Path, otherPath);
        }

        private static bool PathEquals(string path, string otherPath)
        {
            // Two null paths count as equal, and a null never equals a non-null path.
            if (path == null || otherPath == null)
            {
                return path == otherPath;
            }

            // Both paths must exist on disk, as files or folders; any missing one makes the result
            // false even for identical strings.
            if (!System.IO.Path.Exists(path) || !System.IO.Path.Exists(otherPath))
            {
                return false;
            }

            // Here C:\svc\app.exe matches C:\svc when C:\svc is a folder, because the file side is
            // reduced to C:\svc.
            var compareDirs = (File.GetAttributes(path).HasFlag(FileAttributes.Directory)
                               || File.GetAttributes(otherPath).HasFlag(FileAttributes.Directory));

            return NormalizePath(path, compareDirs).Equals(NormalizePath(otherPath, compareDirs));
        }

        private static string NormalizePath(string path, bool compareDirs)
        {
            // Uri accepts both file: URIs and plain local paths. Upper-casing makes the comparison
            // case-insensitive.
            string result = System.IO.Path.GetFullPath(new Uri(path).LocalPath)
                .TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar)
                .ToUpperInvariant();

            // The attribute check uses the original path, not the normalized result.
            if (compareDirs && !File.GetAttributes(path).HasFlag(FileAttributes.Directory))
            {
                return System.IO.Path.GetDirectoryName(result);
            }

            return result;
        }
    }
}
