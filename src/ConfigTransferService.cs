/*
 * Copies the config paths that two server directories both declare as preserved from a source root
 * into a target root, in two phases. First every shared path is copied into a staging directory
 * inside the target, within a byte budget and skipping reparse points, without touching existing
 * target data. Then each existing target entry is moved into a backup directory and the staged
 * entry is moved into its place. If anything throws after the target has been changed, the swapped
 * paths are put back from backup. Staging and backup are deleted before and after every run, and
 * target writes are checked to stay under the root and avoid filesystem links.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace JalraTec
{
    /// <summary>
    /// CopiedItems counts copied files only, and CopiedBytes sums their lengths. SharedPaths holds
    /// every shared path, including ones skipped because the source had no entry for them.
    /// </summary>
    public class ConfigTransferResult
    {
        public string[] SharedPaths { get; set; }
        public int CopiedItems { get; set; }
        public long CopiedBytes { get; set; }
    }

    public static class ConfigTransferService
    {
        /// <summary>
        /// 2 * 1024^3 = 2,147,483,648 bytes. The budget applies to the total of all files copied in
        /// one call, not to each file.
        /// </summary>
        public const long DefaultMaxTransferBytes = 2L * 1024 * 1024 * 1024;
        /// <summary>
        /// Both working directories live inside the target root, so any shared path starting with
        /// these names is refused.
        /// </summary>
        private const string TransferStagingDirectoryName = ".config-transfer-staging";
        private const string TransferBackupDirectoryName = ".config-transfer-backup";

        /// <summary>
        /// Each root's list is normalised by GetSafePreservePathSet, and then the two lists are
        /// intersected without regard to case. For example, source {"config", "mods"} and target
        /// {"CONFIG"} give ["config"], using the source spelling. The result is sorted so the copy
        /// order is stable.
        /// </summary>
        public static string[] GetSharedPreservePaths(string sourceRoot, string targetRoot, LauncherConfig.ServerConfig sourceServer, LauncherConfig.ServerConfig targetServer)
        {
            HashSet<string> sourcePaths = GetSafePreservePathSet(sourceRoot, sourceServer);
            HashSet<string> targetPaths = GetSafePreservePathSet(targetRoot, targetServer);
            return sourcePaths.Where(targetPaths.Contains)
                              .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
                              .ToArray();
        }

        public static ConfigTransferResult CopySharedPreservedData(string sourceRoot, string targetRoot, LauncherConfig.ServerConfig sourceServer, LauncherConfig.ServerConfig targetServer)
        {
            return CopySharedPreservedData(sourceRoot, targetRoot, sourceServer, targetServer, DefaultMaxTransferBytes);
        }

        public static ConfigTransferResult CopySharedPreservedData(string sourceRoot, string targetRoot, LauncherConfig.ServerConfig sourceServer, LauncherConfig.ServerConfig targetServer, long maxBytes)
        {
            string fullSource = Path.GetFullPath(sourceRoot);
            string fullTarget = Path.GetFullPath(targetRoot);
            // Trailing separators are trimmed so that "C:\srv\" and "C:\srv" count as the same
            // server.
            if (string.Equals(fullSource.TrimEnd(Path.DirectorySeparatorChar), fullTarget.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Source and target server must be different.");
            if (!Directory.Exists(fullSource))
                throw new InvalidOperationException("Source server data was not found.");
            if (!Directory.Exists(fullTarget))
                throw new InvalidOperationException("Target server data was not found.");

            string[] sharedPaths = GetSharedPreservePaths(fullSource, fullTarget, sourceServer, targetServer);
            if (sharedPaths.Length == 0)
                throw new InvalidOperationException("Selected servers do not share compatible config paths.");

            string stagingRoot = Path.Combine(fullTarget, TransferStagingDirectoryName);
            string backupRoot = Path.Combine(fullTarget, TransferBackupDirectoryName);
            // Leftovers from an interrupted earlier run are removed, so staging and backup start
            // out empty.
            CleanDirectory(stagingRoot);
            CleanDirectory(backupRoot);
            Directory.CreateDirectory(stagingRoot);
            Directory.CreateDirectory(backupRoot);

            var result = new ConfigTransferResult { SharedPaths = sharedPaths };
            bool targetMutationStarted = false;
            var changedPaths = new List<string>();
            try
            {
                // Phase one writes only into staging. A failure here, such as an exceeded budget
                // or a reserved path, leaves the target untouched and needs no restore.
                foreach (string relativePath in sharedPaths)
                {
                    RejectReservedTransferPath(relativePath);
                    string sourcePath = Path.Combine(fullSource, relativePath);
                    if (!File.Exists(sourcePath) && !Directory.Exists(sourcePath))
                        continue;
                    string stagedPath = LauncherSecurity.GetSafeZipDestination(stagingRoot, relativePath);
                    CopyFileSystemEntry(sourcePath, stagedPath, stagingRoot, result, maxBytes);
                }

                // Phase two. A path with nothing staged is skipped, which leaves the target's
                // current entry in place. This happens when the source lacked the path or was a
                // reparse point that copied nothing.
                foreach (string relativePath in sharedPaths)
                {
                    string stagedPath = LauncherSecurity.GetSafeZipDestination(stagingRoot, relativePath);
                    if (!File.Exists(stagedPath) && !Directory.Exists(stagedPath))
                        continue;
                    string targetPath = LauncherSecurity.GetSafeZipDestination(fullTarget, relativePath);
                    string backupPath = LauncherSecurity.GetSafeZipDestination(backupRoot, relativePath);
                    // The target is checked before anything is moved, so an escaping or linked
                    // target path throws before its entry is backed up.
                    EnsureTargetPathSafe(fullTarget, targetPath);
                    if (File.Exists(targetPath) || Directory.Exists(targetPath))
                    {
                        // Nested paths such as "mods/a.cfg" need their parent directory to exist
                        // under the backup root before the move.
                        Directory.CreateDirectory(Path.GetDirectoryName(backupPath));
                        MoveFileSystemEntry(targetPath, backupPath);
                    }

                    // The path is recorded once its target entry is in backup, before the staged
                    // entry moves in, so a failed move still restores it. Failures during staging
                    // do not trigger a restore.
                    changedPaths.Add(relativePath);
                    targetMutationStarted = true;
                    // The target may not yet have the parent directories of a nested path, so they
                    // are created here.
                    Directory.CreateDirectory(Path.GetDirectoryName(targetPath));
                    MoveFileSystemEntry(stagedPath, targetPath);
                }

                // The finally block still runs on success, so the backup of the replaced target
                // entries is deleted once the swap completes.
                return result;
            }
            catch
            {
                // A restore runs only if the target was already changed, and only for the paths
                // that were changed. The original exception is always rethrown afterwards.
                if (targetMutationStarted)
                    RestoreTransferBackup(fullTarget, backupRoot, changedPaths.ToArray());
                throw;
            }
            finally
            {
                CleanDirectory(stagingRoot);
                CleanDirectory(backupRoot);
            }
        }

        /// <summary>
        /// An empty set is returned for a null server or a null path list, which later makes the
        /// two-argument lookup yield no shared paths.
        /// </summary>
        private static HashSet<string> GetSafePreservePathSet(string root, LauncherConfig.ServerConfig server)
        {
            var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (server == null || server.preservePaths == null)
                return paths;
            foreach (string path in server.preservePaths)
            {
                try
                {
                    paths.Add(LauncherSecurity.GetSafeRelativePath(root, path));
                }
                catch
                {
                    // ignore invalid or path-escaping entries from config files
                }
            }
            return paths;
        }

        /// <summary>
        /// Directories are copied recursively. Anything else is treated as a file.
        /// </summary>
        private static void CopyFileSystemEntry(string sourcePath, string targetPath, string targetRoot, ConfigTransferResult result, long maxBytes)
        {
            if (Directory.Exists(sourcePath))
            {
                CopyDirectory(sourcePath, targetPath, targetRoot, result, maxBytes);
                return;
            }

            CopyFile(sourcePath, targetPath, targetRoot, result, maxBytes);
        }

        /// <summary>
        /// A source directory that is a reparse point is skipped silently together with its
        /// contents. Otherwise the files are copied first and then each subdirectory is copied
        /// recursively, with every target directory checked against the staging root.
        /// </summary>
        private static void CopyDirectory(string sourceDirectory, string targetDirectory, string targetRoot, ConfigTransferResult result, long maxBytes)
        {
            var directory = new DirectoryInfo(sourceDirectory);
            if ((directory.Attributes & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint)
                return;

            EnsureTargetPathSafe(targetRoot, targetDirectory);
            Directory.CreateDirectory(targetDirectory);
            foreach (string file in Directory.EnumerateFiles(sourceDirectory))
                CopyFile(file, Path.Combine(targetDirectory, Path.GetFileName(file)), targetRoot, result, maxBytes);
            foreach (string childDirectory in Directory.EnumerateDirectories(sourceDirectory))
                CopyDirectory(childDirectory, Path.Combine(targetDirectory, Path.GetFileName(childDirectory)), targetRoot, result, maxBytes);
        }

        /// <summary>
        /// The budget is checked before copying. With 1.5 GiB already copied, a 0.6 GiB file gives
        /// 2.1 GiB, which exceeds 2 GiB and throws. A total exactly equal to the budget is allowed.
        /// </summary>
        private static void CopyFile(string sourceFile, string targetFile, string targetRoot, ConfigTransferResult result, long maxBytes)
        {
            var fileInfo = new FileInfo(sourceFile);
            if ((fileInfo.Attributes & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint)
                return;
            if (result.CopiedBytes + fileInfo.Length > maxBytes)
                throw new InvalidOperationException("Config transfer is too large.");

            EnsureTargetPathSafe(targetRoot, targetFile);
            Directory.CreateDirectory(Path.GetDirectoryName(targetFile));
            // The read-only flag is cleared so the overwriting copy is not refused.
            if (File.Exists(targetFile))
                File.SetAttributes(targetFile, File.GetAttributes(targetFile) & ~FileAttributes.ReadOnly);
            File.Copy(sourceFile, targetFile, true);
            result.CopiedItems++;
            result.CopiedBytes += fileInfo.Length;
        }

        /// <summary>
        /// For each changed path, whatever now sits at the target is deleted first: either the
        /// moved-in staged entry or nothing. The backup is then moved back only if one exists, so a
        /// path that was new to the target ends up removed.
        /// </summary>
        private static void RestoreTransferBackup(string targetRoot, string backupRoot, string[] sharedPaths)
        {
            foreach (string relativePath in sharedPaths)
            {
                string targetPath = LauncherSecurity.GetSafeZipDestination(targetRoot, relativePath);
                string backupPath = LauncherSecurity.GetSafeZipDestination(backupRoot, relativePath);
                DeleteFileSystemEntry(targetPath);
                if (File.Exists(backupPath) || Directory.Exists(backupPath))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(targetPath));
                    MoveFileSystemEntry(backupPath, targetPath);
                }
            }
        }

        /// <summary>
        /// This is a plain prefix test, so names that only begin with a reserved name, such as
        /// ".config-transfer-staging2", are also refused.
        /// </summary>
        private static void RejectReservedTransferPath(string relativePath)
        {
            if (relativePath.StartsWith(TransferStagingDirectoryName, StringComparison.OrdinalIgnoreCase) ||
                relativePath.StartsWith(TransferBackupDirectoryName, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Reserved transfer path cannot be copied.");
        }

        /// <summary>
        /// The path must equal the root or begin with the root plus a separator. That stops
        /// "C:\srv2" from passing for root "C:\srv".
        /// </summary>
        private static void EnsureTargetPathSafe(string root, string path)
        {
            string fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string fullPath = Path.GetFullPath(path);
            if (!string.Equals(fullPath, fullRoot, StringComparison.OrdinalIgnoreCase) &&
                !fullPath.StartsWith(fullRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Target path escaped the allowed root.");
            if (LauncherSecurity.IsReparsePoint(fullPath))
                throw new InvalidOperationException("Target path contains an unsafe filesystem link.");

            // Each ancestor is walked up to the root and checked for links, so a linked directory
            // anywhere between the root and the path is caught. The walk stops at the root or once
            // it becomes shorter than the root.
            string current = Path.GetDirectoryName(fullPath);
            while (!string.IsNullOrWhiteSpace(current) && current.Length >= fullRoot.Length)
            {
                if (Directory.Exists(current) && LauncherSecurity.IsReparsePoint(current))
                    throw new InvalidOperationException("Target path contains an unsafe filesystem link.");
                if (string.Equals(current.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), fullRoot, StringComparison.OrdinalIgnoreCase))
                    break;
                current = Path.GetDirectoryName(current);
            }
        }

        /// <summary>
        /// Nothing happens if the source no longer exists. The caller frees the target beforehand
        /// by moving the existing entry to backup.
        /// </summary>
        private static void MoveFileSystemEntry(string source, string target)
        {
            if (Directory.Exists(source))
                Directory.Move(source, target);
            else if (File.Exists(source))
                File.Move(source, target);
        }

        private static void CleanDirectory(string path)
        {
            if (Directory.Exists(path))
                DeleteFileSystemEntry(path);
        }

        /// <summary>
        /// Read-only flags are cleared first so read-only files or directories do not block the
        /// delete.
        /// </summary>
        private static void DeleteFileSystemEntry(string path)
        {
            if (Directory.Exists(path))
            {
                ClearReadOnlyAttributes(path);
                Directory.Delete(path, true);
            }
            else if (File.Exists(path))
            {
                ClearReadOnlyAttributes(path);
                File.Delete(path);
            }
        }

        /// <summary>
        /// The walk uses an explicit stack instead of recursion and clears the read-only flag on
        /// the start path and every entry beneath it. It does not descend into reparse-point
        /// directories, so entries reached only through a link keep their attributes.
        /// </summary>
        private static void ClearReadOnlyAttributes(string path)
        {
            if (File.Exists(path))
            {
                File.SetAttributes(path, File.GetAttributes(path) & ~FileAttributes.ReadOnly);
                return;
            }
            if (!Directory.Exists(path))
                return;

            var stack = new Stack<string>();
            stack.Push(path);
            while (stack.Count > 0)
            {
                string current = stack.Pop();
                File.SetAttributes(current, File.GetAttributes(current) & ~FileAttributes.ReadOnly);
                if (LauncherSecurity.IsReparsePoint(current))
                    continue;
                foreach (string entry in Directory.EnumerateFileSystemEntries(current))
                {
                    File.SetAttributes(entry, File.GetAttributes(entry) & ~FileAttributes.ReadOnly);
                    if (Directory.Exists(entry) && !LauncherSecurity.IsReparsePoint(entry))
                        stack.Push(entry);
                }
            }
        }
    }
}
