/*
 * Gathers the launcher's checks on untrusted input: path helpers that keep client folders, ZIP
 * entry destinations and preserved or executable paths inside a root, URI checks that accept only
 * HTTPS (or HTTP) on fixed host and path lists, size limits, and parsers and sanitizers for
 * server-provided JSON and text. Every path helper goes through EnsureChildPath, which resolves
 * both paths with Path.GetFullPath and throws InvalidOperationException when the candidate lands
 * outside the root. GetSafeRelativePath then strips the root back off with ToRelativePath. The
 * executable-path helpers catch that exception and fall back to "client.exe". All members are
 * static and keep no state, so call order does not matter.
 */
using Newtonsoft.Json;
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace JalraTec
{
    public static class LauncherSecurity
    {
        /// <summary>
        /// Byte caps for downloaded images, status payloads, changelog payloads and local state
        /// files: 10 MiB, 64 KiB, 128 KiB and 128 KiB.
        /// </summary>
        public const int MaxRemoteImageBytes = 10 * 1024 * 1024;
        public const int MaxStatusPayloadBytes = 64 * 1024;
        public const int MaxChangelogPayloadBytes = 128 * 1024;
        public const int MaxLocalStateBytes = 128 * 1024;
        /// <summary>
        /// Defaults of 2 GiB for the archive, 8 GiB for all extracted data and 2 GiB per extracted
        /// file, suited as fallbacks for SafePositiveLimit when a configured limit is unset or not
        /// positive.
        /// </summary>
        public const long DefaultMaxClientZipBytes = 2147483648L;
        public const long DefaultMaxExtractedClientBytes = 8589934592L;
        public const long DefaultMaxExtractedFileBytes = 2147483648L;
        /// <summary>
        /// No method in this class reads these entry-count and name-length caps.
        /// </summary>
        public const int MaxZipEntries = 200000;
        public const int MaxZipEntryNameLength = 260;
        /// <summary>
        /// Counts above this make TryReadPlayersOnline report failure.
        /// </summary>
        private const int MaxPlayersOnline = 100000;

        public static string GetDefaultClientsRoot()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JalraTec", "Clients");
        }

        public static string GetDefaultCacheRoot()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JalraTec", "Cache");
        }

        /// <summary>
        /// The folder name is sanitized before combining, so "My/Server" becomes "My_Server" and
        /// ".." becomes "Server". EnsureChildPath then returns the full path and still throws if
        /// the result leaves clientsRoot.
        /// </summary>
        public static string GetClientRoot(string clientsRoot, string folderName)
        {
            string fullClientsRoot = Path.GetFullPath(clientsRoot);
            string safeFolderName = SanitizePathPart(folderName);
            return EnsureChildPath(fullClientsRoot, Path.Combine(fullClientsRoot, safeFolderName));
        }

        /// <summary>
        /// EnsureChildPath returns the fully qualified form of the combined path, not the raw
        /// combination.
        /// </summary>
        public static string GetStagingRoot(string serverRoot)
        {
            return EnsureChildPath(serverRoot, Path.Combine(serverRoot, ".update-staging"));
        }

        public static string GetBackupRoot(string serverRoot)
        {
            return EnsureChildPath(serverRoot, Path.Combine(serverRoot, ".update-backup"));
        }

        /// <summary>
        /// Forward slashes are normalized and rooted names rejected. The full destination is then
        /// resolved so ".." segments collapse before the containment check. Example: root C:\x and
        /// entry "a/../../evil.dll" resolve to C:\evil.dll, which fails EnsureChildPath and throws.
        /// </summary>
        public static string GetSafeZipDestination(string extractionRoot, string zipEntryName)
        {
            if (string.IsNullOrWhiteSpace(zipEntryName))
            {
                throw new InvalidOperationException("ZIP contains an empty entry name.");
            }

            string normalizedName = zipEntryName.Replace('/', Path.DirectorySeparatorChar);
            if (Path.IsPathRooted(normalizedName))
            {
                throw new InvalidOperationException("ZIP contains an absolute path entry: " + zipEntryName);
            }

            string fullRoot = Path.GetFullPath(extractionRoot);
            string destination = Path.GetFullPath(Path.Combine(fullRoot, normalizedName));
            return EnsureChildPath(fullRoot, destination);
        }

        /// <summary>
        /// Returns a path relative to rootPath, not a full path, after confirming that it stays
        /// inside. With root C:\c, "mods/../config\" maps both slash kinds, drops the trailing
        /// separator, resolves to C:\c\config and returns "config".
        /// </summary>
        public static string GetSafeRelativePath(string rootPath, string relativePath)
        {
            if (string.IsNullOrWhiteSpace(relativePath))
            {
                throw new InvalidOperationException("Preserved path cannot be empty.");
            }

            string normalized = relativePath
                .Replace('/', Path.DirectorySeparatorChar)
                .Replace('\\', Path.DirectorySeparatorChar)
                .Trim();

            if (string.IsNullOrWhiteSpace(normalized) || Path.IsPathRooted(normalized))
            {
                throw new InvalidOperationException("Preserved path must be relative.");
            }

            // Trailing separators are dropped so "saves\" and "saves" give the same result.
            normalized = normalized.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (string.IsNullOrWhiteSpace(normalized))
            {
                throw new InvalidOperationException("Preserved path cannot point at the client root.");
            }

            string fullRoot = Path.GetFullPath(rootPath);
            string target = EnsureChildPath(fullRoot, Path.Combine(fullRoot, normalized));
            // Input such as "a\.." passes EnsureChildPath because it resolves to the root itself,
            // but ToRelativePath then yields "", which the next check rejects.
            string relative = ToRelativePath(fullRoot, target);
            if (string.IsNullOrWhiteSpace(relative))
            {
                throw new InvalidOperationException("Preserved path cannot point at the client root.");
            }

            return relative;
        }

        /// <summary>
        /// The scheme comparison ignores case. Relative strings fail because TryCreate is called
        /// with UriKind.Absolute.
        /// </summary>
        public static bool TryCreateHttpsUri(string value, out Uri uri)
        {
            return Uri.TryCreate(value, UriKind.Absolute, out uri)
                && string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase);
        }

        public static bool TryCreateHttpUri(string value, out Uri uri)
        {
            return Uri.TryCreate(value, UriKind.Absolute, out uri)
                && (string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Only HTTPS links to the two site hosts or the Discord invite host pass. uri stays null
        /// on every failure.
        /// </summary>
        public static bool TryCreateExternalLinkUri(string value, out Uri uri)
        {
            uri = null;
            if (!TryCreateHttpsUri(value, out var parsed))
            {
                return false;
            }

            var host = parsed.Host.ToLowerInvariant();
            if (host == "gameserver.example" || host == "www.gameserver.example" || host == "discord.gg")
            {
                uri = parsed;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Paths on the site hosts must start with /launcher/ and end in .zip, compared in lower
        /// case. github.com links must sit under the repository's release download prefix. Any path
        /// on release-assets.githubusercontent.com is accepted.
        /// </summary>
        public static bool IsAllowedPackageUri(Uri uri)
        {
            if (uri == null || !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            var host = uri.Host.ToLowerInvariant();
            var path = uri.AbsolutePath.ToLowerInvariant();

            // Manifest can point at the main website mirror or the public GitHub release asset.
            if ((host == "gameserver.example" || host == "www.gameserver.example") && path.StartsWith("/launcher/") && path.EndsWith(".zip"))
            {
                return true;
            }

            if (host == "github.com" && uri.AbsolutePath.StartsWith("/example-owner/game-launcher/releases/download/", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return host == "release-assets.githubusercontent.com";
        }

        /// <summary>
        /// Same rules as IsAllowedPackageUri, except that a github.com release download must also
        /// end in .zip.
        /// </summary>
        public static bool IsAllowedLauncherUpdateUri(Uri uri)
        {
            if (uri == null || !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            var host = uri.Host.ToLowerInvariant();
            var path = uri.AbsolutePath.ToLowerInvariant();

            if ((host == "gameserver.example" || host == "www.gameserver.example") && path.StartsWith("/launcher/") && path.EndsWith(".zip"))
            {
                return true;
            }

            if (host == "github.com" && uri.AbsolutePath.StartsWith("/example-owner/game-launcher/releases/download/", StringComparison.OrdinalIgnoreCase) && path.EndsWith(".zip"))
            {
                return true;
            }

            return host == "release-assets.githubusercontent.com";
        }

        public static Uri AddCacheBuster(Uri uri, string parameterName)
        {
            if (uri == null)
            {
                throw new ArgumentNullException(nameof(uri));
            }

            // A blank name falls back to "cb". Otherwise SanitizePathPart swaps separators and
            // invalid file-name characters for '_', and EscapeDataString percent-encodes the rest.
            var safeName = string.IsNullOrWhiteSpace(parameterName) ? "cb" : SanitizePathPart(parameterName);
            var token = DateTime.UtcNow.Ticks.ToString() + "-" + Guid.NewGuid().ToString("N");
            var builder = new UriBuilder(uri);
            var existingQuery = builder.Query;
            if (!string.IsNullOrEmpty(existingQuery) && existingQuery.StartsWith("?", StringComparison.Ordinal))
            {
                existingQuery = existingQuery.Substring(1);
            }

            var appendedQuery = Uri.EscapeDataString(safeName) + "=" + Uri.EscapeDataString(token);
            builder.Query = string.IsNullOrEmpty(existingQuery)
                ? appendedQuery
                : existingQuery + "&" + appendedQuery;
            return builder.Uri;
        }

        /// <summary>
        /// Only the host is checked, so any path on the two site hosts or raw.githubusercontent.com
        /// passes.
        /// </summary>
        public static bool IsAllowedConfigUri(Uri uri)
        {
            if (uri == null || !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            var host = uri.Host.ToLowerInvariant();
            return host == "gameserver.example" || host == "www.gameserver.example" || host == "raw.githubusercontent.com";
        }

        /// <summary>
        /// The lowercased path must exactly equal one of the two API scripts. The query string is
        /// not part of AbsolutePath and is not examined.
        /// </summary>
        public static bool IsAllowedApiUri(Uri uri)
        {
            if (uri == null || !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            var host = uri.Host.ToLowerInvariant();
            var path = uri.AbsolutePath.ToLowerInvariant();
            return (host == "gameserver.example" || host == "www.gameserver.example")
                && (path == "/api/players-online.php" || path == "/api/changelog.php");
        }

        /// <summary>
        /// Returns true for every input, null included, without looking at the uri.
        /// </summary>
        public static bool RequiresPackageHash(Uri uri)
        {
            return true;
        }

        /// <summary>
        /// Null or relative URIs become a null string, which TryCreateHttpsUri rejects. The
        /// extension comes from AbsolutePath, so a query such as ?f=.png does not count.
        /// </summary>
        public static bool IsAllowedRemoteImageUri(Uri uri)
        {
            Uri parsed;
            if (!TryCreateHttpsUri(uri == null || !uri.IsAbsoluteUri ? null : uri.AbsoluteUri, out parsed))
            {
                return false;
            }

            var host = parsed.Host.ToLowerInvariant();
            if (host != "gameserver.example" && host != "www.gameserver.example" && host != "raw.githubusercontent.com")
            {
                return false;
            }

            var path = parsed.AbsolutePath;
            var extension = Path.GetExtension(path);
            return string.Equals(extension, ".png", StringComparison.OrdinalIgnoreCase)
                || string.Equals(extension, ".jpg", StringComparison.OrdinalIgnoreCase)
                || string.Equals(extension, ".jpeg", StringComparison.OrdinalIgnoreCase)
                || string.Equals(extension, ".webp", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Reduces the validated relative path to its last segment: "bin/game.exe" gives
        /// "game.exe". Rejected input has already become "client.exe".
        /// </summary>
        public static string GetSafeExecutableFileName(string executableName)
        {
            var relativePath = GetSafeExecutableRelativePath("", executableName);
            var safeFileName = Path.GetFileName(relativePath);
            return string.IsNullOrWhiteSpace(safeFileName) ? "client.exe" : safeFileName;
        }

        /// <summary>
        /// Every rejection returns "client.exe" instead of throwing. Rejected input includes blank
        /// input, invalid path characters, a rooted value, empty, "." or ".." segments, invalid
        /// file-name characters in a segment, and a non-.exe extension.
        /// </summary>
        public static string GetSafeExecutableRelativePath(string clientRoot, string executablePath)
        {
            if (string.IsNullOrWhiteSpace(executablePath))
            {
                return "client.exe";
            }

            var value = executablePath.Trim();
            if (value.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
            {
                return "client.exe";
            }

            var normalized = value
                .Replace('/', Path.DirectorySeparatorChar)
                .Replace('\\', Path.DirectorySeparatorChar)
                .TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

            // IsPathRooted runs on the trimmed original value, so a leading slash is still caught
            // even though TrimStart removed it from normalized.
            if (string.IsNullOrWhiteSpace(normalized)
                || Path.IsPathRooted(value)
                || normalized.Split(Path.DirectorySeparatorChar).Any(IsUnsafeExecutablePathSegment)
                || !string.Equals(Path.GetExtension(normalized), ".exe", StringComparison.OrdinalIgnoreCase))
            {
                return "client.exe";
            }

            // With no client root, the temp folder serves as the root so GetSafeRelativePath can
            // still run its containment check. Only the relative result is returned.
            var rootForValidation = string.IsNullOrWhiteSpace(clientRoot) ? Path.GetTempPath() : clientRoot;
            try
            {
                return GetSafeRelativePath(rootForValidation, normalized);
            }
            catch
            {
                return "client.exe";
            }
        }

        /// <summary>
        /// Blank segments arise from doubled separators such as "a//b.exe".
        /// </summary>
        private static bool IsUnsafeExecutablePathSegment(string segment)
        {
            if (string.IsNullOrWhiteSpace(segment) || segment == "." || segment == "..")
            {
                return true;
            }

            return segment.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0;
        }

        /// <summary>
        /// hidden overrides visible, and a missing visible flag counts as visible.
        /// </summary>
        public static bool IsServerVisible(bool? visible, bool hidden)
        {
            if (hidden)
            {
                return false;
            }

            return visible == null || visible.Value;
        }

        /// <summary>
        /// Reads the first present property among playersOnline, total and online. Each is cast to
        /// int, so a non-numeric value throws and is caught as failure. Values below zero or above
        /// MaxPlayersOnline also fail, and playersOnline stays 0 on every failure.
        /// </summary>
        public static bool TryReadPlayersOnline(string json, out int playersOnline)
        {
            playersOnline = 0;
            if (string.IsNullOrWhiteSpace(json))
            {
                return false;
            }

            try
            {
                dynamic data = JsonConvert.DeserializeObject(json);
                if (data == null)
                {
                    return false;
                }

                int value = data.playersOnline != null
                    ? (int)data.playersOnline
                    : data.total != null
                        ? (int)data.total
                        : data.online != null
                            ? (int)data.online
                            : -1;
                if (value < 0 || value > MaxPlayersOnline)
                {
                    return false;
                }

                playersOnline = value;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Null, zero or negative configuration falls back. For example, null with a 2 GiB fallback
        /// gives 2 GiB.
        /// </summary>
        public static long SafePositiveLimit(long? configuredLimit, long fallbackLimit)
        {
            if (configuredLimit == null || configuredLimit.Value <= 0)
            {
                return fallbackLimit;
            }

            return configuredLimit.Value;
        }

        /// <summary>
        /// Clamping happens after the choice, so the fallback is capped too. A configured 10 GiB
        /// with an 8 GiB max yields 8 GiB.
        /// </summary>
        public static long SafePositiveLimit(long? configuredLimit, long fallbackLimit, long maxLimit)
        {
            return Math.Min(SafePositiveLimit(configuredLimit, fallbackLimit), maxLimit);
        }

        /// <summary>
        /// After trimming surrounding whitespace, the value must be exactly 64 hex digits in either
        /// case, so a "0x" prefix or separators fail.
        /// </summary>
        public static bool IsValidSha256(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            value = value.Trim();
            return value.Length == 64 && value.All(IsHexCharacter);
        }

        /// <summary>
        /// Converts CRLF and lone CR to \n, then trims. It drops control characters except newline
        /// and tab, then cuts the result to at most maxLength characters.
        /// </summary>
        public static string SanitizeDisplayText(string value, int maxLength)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "";
            }

            var normalized = value.Replace("\r\n", "\n").Replace('\r', '\n').Trim();
            var output = new StringBuilder(normalized.Length);
            foreach (var character in normalized)
            {
                if (!char.IsControl(character) || character == '\n' || character == '\t')
                {
                    output.Append(character);
                }
            }

            var sanitized = output.ToString();
            return sanitized.Length <= maxLength ? sanitized : sanitized.Substring(0, maxLength);
        }

        /// <summary>
        /// Replaces invalid file-name characters and both separators with '_', then trims spaces
        /// and dots from both ends. Example: " ../x " becomes " .._x " and then "_x". Blank or
        /// all-dot input becomes "Server".
        /// </summary>
        public static string SanitizePathPart(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "Server";
            }

            var invalid = Path.GetInvalidFileNameChars();
            var invalidPathChars = new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };
            foreach (var character in invalid.Concat(invalidPathChars).Distinct().ToArray())
            {
                value = value.Replace(character, '_');
            }

            value = value.Trim(' ', '.');
            return string.IsNullOrWhiteSpace(value) ? "Server" : value;
        }

        /// <summary>
        /// Returns false when the path does not exist or its attributes cannot be read, because any
        /// exception is swallowed.
        /// </summary>
        public static bool IsReparsePoint(string path)
        {
            try
            {
                if (File.Exists(path) || Directory.Exists(path))
                {
                    return (File.GetAttributes(path) & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint;
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Trims trailing separators from the root and compares against the root plus one
        /// separator, ignoring case. So C:\a\b matches root C:\a but C:\ab does not. The root
        /// itself is also accepted.
        /// </summary>
        private static string EnsureChildPath(string root, string candidate)
        {
            var fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var fullCandidate = Path.GetFullPath(candidate);
            var rootWithSeparator = fullRoot + Path.DirectorySeparatorChar;

            if (string.Equals(fullCandidate, fullRoot, StringComparison.OrdinalIgnoreCase) ||
                fullCandidate.StartsWith(rootWithSeparator, StringComparison.OrdinalIgnoreCase))
            {
                return fullCandidate;
            }

            throw new InvalidOperationException("Path escaped the allowed root.");
        }

        /// <summary>
        /// Returns "" for the root itself or any path outside it, which GetSafeRelativePath treats
        /// as a rejection.
        /// </summary>
        private static string ToRelativePath(string root, string target)
        {
            var fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var rootWithSeparator = fullRoot + Path.DirectorySeparatorChar;
            var fullTarget = Path.GetFullPath(target);
            if (!fullTarget.StartsWith(rootWithSeparator, StringComparison.OrdinalIgnoreCase))
            {
                return "";
            }

            return fullTarget.Substring(rootWithSeparator.Length).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

        /// <summary>
        /// Only ASCII hex digits count; other Unicode digits are rejected.
        /// </summary>
        private static bool IsHexCharacter(char character)
        {
            return (character >= '0' && character <= '9')
                || (character >= 'a' && character <= 'f')
                || (character >= 'A' && character <= 'F');
        }

    }
}
