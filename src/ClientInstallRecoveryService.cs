/*
 * Brings an already installed game client in line with the current server configuration without
 * downloading anything. First, a client found under an older folder name is moved into the current
 * folder. Then, if that folder holds files and the executable but no readable local version, a
 * launcher_config.json recording the configured clientVersion is written. Both steps resolve
 * folders through GetServerPath, so the second step sees a client the first step just moved.
 * Probing errors count as "no client", but directory moves and file writes can still throw.
 */
using LauncherConfig;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace JalraTec
{
    public static class ClientInstallRecoveryService
    {
        public static void RecoverExistingClientInstall(string clientsRoot, ServerConfig server)
        {
            if (server == null)
            {
                return;
            }

            // Migration must run first, because the version repair only looks at the current
            // folder.
            MigrateLegacyClientFolder(clientsRoot, server);
            RepairMissingLocalClientVersion(clientsRoot, server);
        }

        public static string GetServerPath(string clientsRoot, ServerConfig server)
        {
            // An explicit clientFolder wins; otherwise the sanitized server name is the folder
            // name. The server must be non-null here.
            string folderName = string.IsNullOrWhiteSpace(server.clientFolder)
                ? LauncherSecurity.SanitizePathPart(server.name)
                : server.clientFolder;
            return LauncherSecurity.GetClientRoot(clientsRoot, folderName);
        }

        private static void MigrateLegacyClientFolder(string clientsRoot, ServerConfig server)
        {
            string currentPath = GetServerPath(clientsRoot, server);
            // A current folder that already holds anything is never replaced, even if a legacy
            // folder also contains a client.
            if (HasClientFiles(currentPath))
            {
                return;
            }

            foreach (string legacyPath in GetLegacyServerPaths(clientsRoot, server))
            {
                // A legacy folder qualifies only if it is non-empty and contains the configured
                // executable. The first qualifying folder, in GetLegacyClientFolders order, is
                // moved and the rest are left in place.
                if (!HasClientFiles(legacyPath) || !ClientExecutableExists(server, legacyPath))
                {
                    continue;
                }

                if (Directory.Exists(currentPath) && !HasClientFiles(currentPath))
                {
                    // An existing empty target would make Directory.Move fail, so it is removed
                    // first. The non-recursive delete throws rather than removing files that
                    // appeared in the meantime.
                    Directory.Delete(currentPath, false);
                }

                // Directory.Move needs the target's parent directory to exist.
                Directory.CreateDirectory(Path.GetDirectoryName(currentPath));
                Directory.Move(legacyPath, currentPath);
                return;
            }
        }

        private static void RepairMissingLocalClientVersion(string clientsRoot, ServerConfig server)
        {
            if (string.IsNullOrWhiteSpace(server.clientVersion))
            {
                return;
            }

            string serverPath = GetServerPath(clientsRoot, server);
            string localConfigPath = GetLocalConfigPath(clientsRoot, server);
            string currentVersion = ReadLocalClientVersion(localConfigPath);

            // Writes only when no version is recorded and the folder holds files plus the
            // executable. An existing recorded version is therefore never replaced, and a folder
            // without the executable is never stamped with the configured version.
            if (!string.IsNullOrWhiteSpace(currentVersion) || !HasClientFiles(serverPath) || !ClientExecutableExists(server, serverPath))
            {
                return;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(localConfigPath));
            File.WriteAllText(localConfigPath, JsonConvert.SerializeObject(new LocalClientVersion
            {
                clientVersion = server.clientVersion
            }, Formatting.Indented));
        }

        private static string GetLocalConfigPath(string clientsRoot, ServerConfig server)
        {
            return Path.Combine(GetServerPath(clientsRoot, server), "launcher_config.json");
        }

        private static string ReadLocalClientVersion(string localConfigPath)
        {
            try
            {
                // A missing, oversized, unreadable or malformed file reads as the empty string,
                // which the caller treats as no recorded version.
                if (!File.Exists(localConfigPath) || new FileInfo(localConfigPath).Length > LauncherSecurity.MaxLocalStateBytes)
                {
                    return "";
                }

                LocalClientVersion local = JsonConvert.DeserializeObject<LocalClientVersion>(File.ReadAllText(localConfigPath));
                return local != null ? LauncherSecurity.SanitizeDisplayText(local.clientVersion, 32) : "";
            }
            catch
            {
                return "";
            }
        }

        private static IEnumerable<string> GetLegacyServerPaths(string clientsRoot, ServerConfig server)
        {
            string currentPath = GetServerPath(clientsRoot, server);
            string currentFolder = Path.GetFileName(currentPath);

            foreach (string legacyFolder in GetLegacyClientFolders(server))
            {
                // Skips blank names and the folder already in use, compared case-insensitively, so
                // the current folder is never moved onto itself.
                if (string.IsNullOrWhiteSpace(legacyFolder) || string.Equals(legacyFolder, currentFolder, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                yield return LauncherSecurity.GetClientRoot(clientsRoot, legacyFolder);
            }
        }

        /// <summary>
        /// Each season tag matches either the exact configured folder or a substring of the name,
        /// so one server can yield several candidates. For example, clientFolder "S1Evnevex" yields
        /// "S1LongTerm" followed by whatever SanitizePathPart makes of the name.
        /// </summary>
        public static string[] GetLegacyClientFolders(ServerConfig server)
        {
            string folder = server.clientFolder ?? "";
            string name = server.name ?? "";
            List<string> legacyFolders = new List<string>();

            if (folder.Equals("S1Evnevex", StringComparison.OrdinalIgnoreCase) || name.IndexOf("S1", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                legacyFolders.Add("S1LongTerm");
            }

            if (folder.Equals("S2RPGEvnevex", StringComparison.OrdinalIgnoreCase) || name.IndexOf("S2", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                legacyFolders.Add("S2RPG");
            }

            if (folder.Equals("S3Evnevex", StringComparison.OrdinalIgnoreCase) || name.IndexOf("S3", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                legacyFolders.Add("S3Season3");
            }

            string safeName = LauncherSecurity.SanitizePathPart(name);
            if (!string.IsNullOrWhiteSpace(safeName))
            {
                legacyFolders.Add(safeName);
            }

            // Distinct keeps the first occurrence and its order, which is the order in which
            // migration tries the folders.
            return legacyFolders.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        }

        private static bool HasClientFiles(string serverPath)
        {
            try
            {
                // Any entry, file or subfolder, counts as client files. Access errors count as
                // none.
                return Directory.Exists(serverPath) && Directory.EnumerateFileSystemEntries(serverPath).Any();
            }
            catch
            {
                return false;
            }
        }

        private static bool ClientExecutableExists(ServerConfig server, string serverPath)
        {
            try
            {
                // Any exception while resolving the executable path or checking it on disk means
                // the executable is treated as absent.
                string executable = LauncherSecurity.GetSafeExecutableRelativePath(serverPath, server.clientExecutable);
                return File.Exists(Path.Combine(serverPath, executable));
            }
            catch
            {
                return false;
            }
        }
    }
}
