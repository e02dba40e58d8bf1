/*
 * Decides whether a launcher self-update should be offered, based on the config's version, URL and
 * checksum, and returns the decision as a LauncherUpdateInfo. Versions are compared only after
 * dropping any '-' or '+' suffix and padding them to four parts. The URL and checksum checks are
 * left to LauncherSecurity. Each failed check returns early with IsAvailable still false. Only a
 * required update records a BlockedReason. Separate helpers check that client data lies outside
 * the install directory and escape values for cmd set.
 */
using System;
using System.IO;

namespace JalraTec
{
    /// <summary>
    /// Validates launcher self-update metadata before any package is downloaded.
    /// Only allowed update locations with a valid SHA-256 checksum are accepted.
    /// </summary>
    public static class LauncherUpdateService
    {
        /// <summary>
        /// 256 * 1024 * 1024 = 268,435,456 bytes, passed to SafePositiveLimit both as the fallback
        /// and as the upper bound.
        /// </summary>
        public const long DefaultMaxLauncherUpdateBytes = 256 * 1024 * 1024;

        public static LauncherUpdateInfo GetUpdateInfo(string currentVersion, LauncherConfig.LauncherConfigFile config)
        {
            var info = new LauncherUpdateInfo
            {
                CurrentVersion = NormalizeVersionText(currentVersion),
                LatestVersion = NormalizeVersionText(config?.launcherVersion),
                IsRequired = false
            };

            // A null config, or a latest version that is not strictly newer or cannot be parsed,
            // returns info with IsRequired false and nothing available.
            if (config == null || !IsNewerVersion(config.launcherVersion, currentVersion))
                return info;

            info.IsRequired = config.launcherUpdateRequired;

            Uri packageUri;
            if (!Uri.TryCreate(config.launcherUpdateUrl, UriKind.Absolute, out packageUri) ||
                !LauncherSecurity.IsAllowedLauncherUpdateUri(packageUri))
            {
                // An optional update with a bad or disallowed URI is skipped silently, while a
                // required one gets a BlockedReason for the caller.
                if (info.IsRequired)
                    info.BlockedReason = "Required launcher update is misconfigured.";
                return info;
            }

            if (!LauncherSecurity.IsValidSha256(config.launcherUpdateSha256))
            {
                if (info.IsRequired)
                    info.BlockedReason = "Required launcher update checksum is missing.";
                return info;
            }

            info.IsAvailable = true;
            info.PackageUri = packageUri;
            info.PackageSha256 = config.launcherUpdateSha256.Trim();
            info.ReleaseNotes = LauncherSecurity.SanitizeDisplayText(config.launcherUpdateNotes, 160);
            info.MaxPackageBytes = LauncherSecurity.SafePositiveLimit(
                config.launcherUpdateMaxBytes,
                DefaultMaxLauncherUpdateBytes,
                DefaultMaxLauncherUpdateBytes);
            return info;
        }

        public static bool IsNewerVersion(string candidateVersion, string currentVersion)
        {
            Version candidate;
            Version current;
            // Either version failing to parse yields false, so a malformed version never triggers
            // an update.
            if (!TryParseVersion(candidateVersion, out candidate) ||
                !TryParseVersion(currentVersion, out current))
            {
                return false;
            }

            return candidate > current;
        }

        public static bool IsInstallDirectorySeparatedFromClientData(string installDirectory, string clientsRoot)
        {
            if (string.IsNullOrWhiteSpace(installDirectory) || string.IsNullOrWhiteSpace(clientsRoot))
                return false;

            string normalizedInstall = NormalizeDirectory(installDirectory);
            string normalizedClients = NormalizeDirectory(clientsRoot);

            // Returns false when both paths are the same or the clients root lies inside the
            // install directory, ignoring case. Appending the separator keeps "C:\App" from
            // matching "C:\Apps".
            return !string.Equals(normalizedInstall, normalizedClients, StringComparison.OrdinalIgnoreCase) &&
                   !normalizedClients.StartsWith(
                        normalizedInstall + Path.DirectorySeparatorChar,
                        StringComparison.OrdinalIgnoreCase);
        }

        public static string EscapeCmdSetValue(string value)
        {
            // In a batch file, %% is a literal percent, so values are not expanded as variables.
            // Null becomes an empty string.
            return (value ?? "").Replace("%", "%%");
        }

        private static bool TryParseVersion(string value, out Version version)
        {
            version = null;
            string normalized = NormalizeVersionText(value);
            if (string.IsNullOrWhiteSpace(normalized))
                return false;

            string[] parts = normalized.Split('.');
            // A single part such as "5" is rejected, as are more than four parts.
            if (parts.Length < 2 || parts.Length > 4)
                return false;

            while (parts.Length < 4)
            {
                Array.Resize(ref parts, parts.Length + 1);
                parts[parts.Length - 1] = "0";
            }

            return Version.TryParse(string.Join(".", parts), out version);
        }

        private static string NormalizeVersionText(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return "";

            string trimmed = value.Trim();
            // "1.4.0+build7" becomes "1.4.0".
            int suffix = trimmed.IndexOfAny(new[] { '-', '+' });
            return suffix < 0 ? trimmed : trimmed.Substring(0, suffix);
        }

        private static string NormalizeDirectory(string path)
        {
            // Trailing separators are removed so "C:\Data\" and "C:\Data" compare equal.
            // GetFullPath resolves relative paths against the current directory.
            return Path.GetFullPath(path).TrimEnd(
                Path.DirectorySeparatorChar,
                Path.AltDirectorySeparatorChar);
        }
    }

    public class LauncherUpdateInfo
    {
        public bool IsAvailable { get; set; }
        public bool IsRequired { get; set; }
        public string CurrentVersion { get; set; }
        public string LatestVersion { get; set; }
        public Uri PackageUri { get; set; }
        public string PackageSha256 { get; set; }
        public string ReleaseNotes { get; set; }
        public string BlockedReason { get; set; }
        public long MaxPackageBytes { get; set; }
    }
}
