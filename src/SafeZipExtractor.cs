/*
 * Extracts a ZIP archive into a destination folder under limits on entry count, name length,
 * per-file size and total extracted bytes, throwing InvalidOperationException at the first breach.
 * Each entry can have a shared top-level folder removed (GetSinglePackageRoot, StripPackageRoot),
 * and its target path goes through EnsureDestinationChainSafe, which keeps it inside the root and
 * rejects filesystem links on the way. Files are streamed through CopyEntryWithLimit, which counts
 * the bytes actually read. Entries already written stay on disk when a later check throws.
 */
using Ionic.Zip;
using System;
using System.IO;

namespace JalraTec
{
    public static class SafeZipExtractor
    {
        public static void ExtractToDirectory(string zipPath, string destinationRoot, long maxExtractedBytes)
        {
            ExtractToDirectory(zipPath, destinationRoot, maxExtractedBytes, false);
        }

        public static void ExtractToDirectory(string zipPath, string destinationRoot, long maxExtractedBytes, bool stripSingleRootFolder)
        {
            // The root is created first so the chain check can inspect it; that check also rejects
            // a root that is itself a reparse point.
            Directory.CreateDirectory(destinationRoot);
            EnsureDestinationChainSafe(destinationRoot, destinationRoot);

            using (ZipFile zip = ZipFile.Read(zipPath))
            {
                // Found in a separate full pass over the entries before extraction; an empty
                // string means nothing is stripped.
                string packageRoot = stripSingleRootFolder ? GetSinglePackageRoot(zip) : "";
                long total = 0;
                int count = 0;

                foreach (ZipEntry entry in zip)
                {
                    // The count includes directory entries and entries skipped below, so the cap
                    // applies to the raw entry list.
                    count++;
                    if (count > LauncherSecurity.MaxZipEntries)
                    {
                        throw new InvalidOperationException("Client package contains too many files.");
                    }

                    if (entry.FileName.Length > LauncherSecurity.MaxZipEntryNameLength)
                    {
                        throw new InvalidOperationException("Client package contains a path that is too long.");
                    }

                    // An entry reduced to nothing, such as the stripped root folder's own entry,
                    // is skipped.
                    string entryName = StripPackageRoot(entry.FileName, packageRoot);
                    if (string.IsNullOrWhiteSpace(entryName))
                    {
                        continue;
                    }

                    string combined = LauncherSecurity.GetSafeZipDestination(destinationRoot, entryName);
                    // Checked before any directory is created, so creation cannot run through an
                    // existing link or outside the root.
                    EnsureDestinationChainSafe(destinationRoot, combined);

                    if (LauncherSecurity.IsReparsePoint(combined))
                    {
                        throw new InvalidOperationException("Client package targets an unsafe filesystem link.");
                    }

                    if (entry.IsDirectory)
                    {
                        Directory.CreateDirectory(combined);
                        continue;
                    }

                    // Early rejection on the size the entry declares; CopyEntryWithLimit applies
                    // the same cap to real bytes.
                    if (entry.UncompressedSize > LauncherSecurity.DefaultMaxExtractedFileBytes)
                    {
                        throw new InvalidOperationException("Client package contains a file that is too large.");
                    }

                    string directory = Path.GetDirectoryName(combined);
                    if (!string.IsNullOrWhiteSpace(directory))
                    {
                        Directory.CreateDirectory(directory);
                        // Rechecked because these parent directories may not have existed at the
                        // earlier check.
                        EnsureDestinationChainSafe(destinationRoot, directory);
                    }

                    // FileMode.Create truncates an existing file, so a later duplicate entry name
                    // replaces an earlier one.
                    using (Stream source = entry.OpenReader())
                    using (FileStream target = new FileStream(combined, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        // The total is compared only after the whole entry is copied, so the entry
                        // crossing maxExtractedBytes is already on disk when this throws.
                        long written = CopyEntryWithLimit(source, target, LauncherSecurity.DefaultMaxExtractedFileBytes);
                        total += written;

                        if (total > maxExtractedBytes)
                        {
                            throw new InvalidOperationException("Client package is too large after extraction.");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Throws before writing the chunk that pushes the count past maxFileBytes. Example: limit
        /// 100,000 with full 81,920-byte reads writes the first chunk, reaches 163,840 on the
        /// second and throws, leaving 81,920 bytes.
        /// </summary>
        private static long CopyEntryWithLimit(Stream source, Stream target, long maxFileBytes)
        {
            byte[] buffer = new byte[81920];
            long total = 0;
            int read;

            while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
            {
                total += read;
                if (total > maxFileBytes)
                {
                    throw new InvalidOperationException("Client package contains a file that is too large.");
                }

                target.Write(buffer, 0, read);
            }

            return total;
        }

        /// <summary>
        /// Returns the first segment only if every non-empty entry shares it (case-insensitively)
        /// and no file sits at the top level. Example: app/ and app/bin/x.dll give app; adding
        /// readme.txt or other/y.txt gives an empty string.
        /// </summary>
        private static string GetSinglePackageRoot(ZipFile zip)
        {
            string root = "";
            bool sawEntry = false;

            foreach (ZipEntry entry in zip)
            {
                string name = NormalizeZipEntryName(entry.FileName).TrimEnd(Path.DirectorySeparatorChar);
                if (string.IsNullOrWhiteSpace(name))
                {
                    continue;
                }

                sawEntry = true;
                string firstSegment = name.Split(Path.DirectorySeparatorChar)[0];
                // A file at the top level means there is no root folder to strip.
                if (!entry.IsDirectory && string.Equals(firstSegment, name, StringComparison.Ordinal))
                {
                    return "";
                }

                if (string.IsNullOrWhiteSpace(root))
                {
                    root = firstSegment;
                }
                else if (!string.Equals(root, firstSegment, StringComparison.OrdinalIgnoreCase))
                {
                    return "";
                }
            }

            if (!sawEntry)
            {
                return "";
            }

            return root;
        }

        /// <summary>
        /// Example: with root app, app/bin/x.dll becomes bin\x.dll where the separator is a
        /// backslash, and app/ becomes empty; names lacking the root plus a separator come back
        /// normalized only.
        /// </summary>
        private static string StripPackageRoot(string entryName, string packageRoot)
        {
            string normalized = NormalizeZipEntryName(entryName);

            if (string.IsNullOrWhiteSpace(packageRoot))
            {
                return normalized;
            }

            if (string.Equals(normalized.TrimEnd(Path.DirectorySeparatorChar), packageRoot, StringComparison.OrdinalIgnoreCase))
            {
                return "";
            }

            string prefix = packageRoot + Path.DirectorySeparatorChar;
            if (!normalized.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                return normalized;
            }

            return normalized.Substring(prefix.Length);
        }

        /// <summary>
        /// Both slash styles map to the platform separator so splitting and prefix matching see one
        /// form; null becomes empty.
        /// </summary>
        private static string NormalizeZipEntryName(string entryName)
        {
            return (entryName ?? "")
                .Replace('/', Path.DirectorySeparatorChar)
                .Replace('\\', Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// Requires destinationPath to resolve to the root or below it, then walks up to and
        /// including the root, rejecting any existing reparse point. Example: root C:\game and
        /// C:\game\bin\a.dll check a.dll, bin, then C:\game.
        /// </summary>
        private static void EnsureDestinationChainSafe(string destinationRoot, string destinationPath)
        {
            string root = Path.GetFullPath(destinationRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string current = Path.GetFullPath(destinationPath);

            // The appended separator keeps a sibling such as C:\gamedata from matching root
            // C:\game.
            if (!string.Equals(current, root, StringComparison.OrdinalIgnoreCase) &&
                !current.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("ZIP destination escaped the allowed root.");
            }

            string walk = current;
            // The length guard ends the walk if GetDirectoryName climbs past the root without an
            // exact match.
            while (!string.IsNullOrWhiteSpace(walk) && walk.Length >= root.Length)
            {
                if (Directory.Exists(walk) || File.Exists(walk))
                {
                    if (LauncherSecurity.IsReparsePoint(walk))
                    {
                        throw new InvalidOperationException("ZIP destination contains an unsafe filesystem link.");
                    }
                }

                if (string.Equals(walk.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), root, StringComparison.OrdinalIgnoreCase))
                {
                    break;
                }

                walk = Path.GetDirectoryName(walk);
            }
        }
    }
}
