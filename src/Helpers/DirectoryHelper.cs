/*
 * Static folder utilities on System.IO: creating a folder, recreating it empty, comparing two
 * paths by their full form, and copying or moving a whole tree. CopyDirectory and MoveDirectory
 * walk the tree depth-first. Each recurses into every subfolder with the target path extended by
 * that subfolder's name, so the target layout mirrors the source.
 */
using System;
using System.IO;

namespace Oblatix.ManicTime.ServerWizard.Helpers
{
    public static class DirectoryHelper
    {
        public static void EnsureDirectoryExist(string path)
        {
            // CreateDirectory does nothing when the folder already exists and also creates any
            // missing parent folders.
            Directory.CreateDirectory(path);
        }

        /// <summary>
        /// The folder exists and is empty afterwards.
        /// </summary>
        public static void EnsureCleanDirectoryExist(string path)
        {
            // The recursive delete removes every file and subfolder, so recreating the folder
            // afterwards leaves it empty.
            if (Directory.Exists(path))
            {
                Directory.Delete(path, true);
            }
            Directory.CreateDirectory(path);
        }

        /// <summary>
        /// True where both paths name the same folder, ignoring case and trailing separators.
        /// </summary>
        public static bool PathEquals(string path, string otherPath)
        {
            return string.Equals(Normalize(path), Normalize(otherPath), StringComparison.OrdinalIgnoreCase);
        }

        private static string Normalize(string path)
        {
            // GetFullPath resolves relative paths against the current directory. With C:\work
            // current, "logs\" becomes C:\work\logs, which then equals "C:\Work\Logs" under the
            // case-insensitive compare.
            return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

        public static void CopyDirectory(string source, string target, bool recursive, bool overwrite)
        {
            Directory.CreateDirectory(target);
            foreach (var file in Directory.GetFiles(source))
            {
                // When overwrite is false, File.Copy throws if a file of that name is already in
                // the target.
                File.Copy(file, Path.Combine(target, Path.GetFileName(file)), overwrite);
            }
            // Without recursion only the top-level files are copied, and no subfolders are
            // created.
            if (!recursive) return;

            foreach (var directory in Directory.GetDirectories(source))
            {
                // Inner calls always pass true, since recursion was already chosen at the top
                // level.
                CopyDirectory(directory, Path.Combine(target, Path.GetFileName(directory)), true, overwrite);
            }
        }

        /// <summary>
        /// Moves the folder's content into the target, which may already exist; the source folder
        /// is removed.
        /// </summary>
        public static void MoveDirectory(string source, string target)
        {
            Directory.CreateDirectory(target);
            foreach (var file in Directory.GetFiles(source))
            {
                // The true argument overwrites a same-named file already in the target, which is
                // what allows the target folder to exist beforehand.
                File.Move(file, Path.Combine(target, Path.GetFileName(file)), true);
            }
            foreach (var directory in Directory.GetDirectories(source))
            {
                MoveDirectory(directory, Path.Combine(target, Path.GetFileName(directory)));
            }
            // A non-recursive Delete needs an empty folder, and by now every file and subfolder
            // has been moved out.
            Directory.Delete(source);
        }
    }
}
