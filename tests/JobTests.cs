/*
 * Runs one xUnit test per launcher job against real temporary folders, a redirected per-user data
 * folder and the 64-bit local-machine registry view. Most tests build their input on disk or in
 * memory, drive one service call or a short chain of calls, and check both the returned objects
 * and the files left behind. Tests that change process-wide state (the XDG_DATA_HOME variable or a
 * registry key) restore it in a finally block, so later tests start from the same place.
 */
using Ionic.Zip;
using LauncherConfig;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace JalraTec.Tests
{
    /// <summary>
    /// One test a job, calling the classes the way MainWindow calls them.
    /// </summary>
    public class JobTests
    {
        // Plain HTTP is refused before any request, so the remote config cannot be had and no
        // network is touched.
        private const string UnreachableConfigUrl = "http://gameserver.example/launcher/launcher_config.json";

        [Fact]
        public void LoadFromFileFallsBackToTheCacheThenToTheBuiltInList()
        {
            // The old value is kept so the finally block can restore it, because environment
            // variables are shared by every test in the process.
            string savedDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            using (var temp = new TempFolder())
            {
                // Under Mono, LocalApplicationData follows XDG_DATA_HOME.
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", temp.Path);
                try
                {
                    // The cached config sets launcherUpdateRequired to true and names one server.
                    // The assertions below show which of those values LoadFromFile keeps and which
                    // it replaces.
                    string cachePath = temp.Write(Path.Combine("JalraTec", "launcher_config_cache.json"),
                        "{\"launcherVersion\":\"9.0\",\"launcherUpdateRequired\":true,\"servers\":[{\"name\":\"Cached\",\"clientFolder\":\"Cached\"}]}");

                    // With the remote fetch refused, the only source left is the cache file
                    // written above.
                    LauncherConfigFile cached = LauncherConfigFile.LoadFromFile(UnreachableConfigUrl);
                    Assert.Equal("9.0", cached.launcherVersion);
                    // The cache says true, yet the loaded value is expected to be false, so a
                    // cached copy cannot force a launcher update.
                    Assert.False(cached.launcherUpdateRequired);
                    // Only "Cached" comes from the cache text. The other three names are not in
                    // it, so the loaded list is expected to hold four servers.
                    Assert.Equal(new[] { "Cached", "Server 2", "Server 3", "Test Server" }, cached.servers.Select(server => server.name));
                    // The second entry, "Server 2", is expected to come back hidden.
                    Assert.False(LauncherSecurity.IsServerVisible(cached.servers[1].visible, cached.servers[1].hidden));
                    // The cache text gives no changelog or players-online address, so these values
                    // are expected to come from the launcher itself.
                    Assert.Equal("https://gameserver.example/api/changelog.php", cached.changelogUrl);
                    Assert.Equal("https://gameserver.example/api/players-online.php", cached.playersOnlineUrl);

                    // A full config whose servers array is empty or missing is not read as one server.
                    foreach (string noServers in new[] { "{\"launcherVersion\":\"9.1\",\"servers\":[]}", "{\"launcherVersion\":\"9.1\",\"websiteUrl\":\"https://gameserver.example\"}" })
                    {
                        // Each variant replaces the cache file. An empty servers array and a
                        // missing servers key must both give the built-in first server rather than
                        // an empty or one-entry list.
                        File.WriteAllText(cachePath, noServers);
                        // "S1 LONG TERM" is the first built-in server, so seeing it here shows the
                        // cache's server list was not used.
                        Assert.Equal("S1 LONG TERM", LauncherConfigFile.LoadFromFile(UnreachableConfigUrl).servers[0].name);
                    }

                    // With no cache left, the only remaining source is the built-in list checked
                    // next.
                    File.Delete(cachePath);
                    LauncherConfigFile builtIn = LauncherConfigFile.LoadFromFile(UnreachableConfigUrl);
                    Assert.Equal(new[] { "S1 LONG TERM", "S2 RPG", "S3 SEASON 3", "Test Server" }, builtIn.servers.Select(server => server.name));
                    // Falling back to the built-in list must not write a new cache file.
                    Assert.False(File.Exists(cachePath));

                    // Every address the launcher supplies itself passes the check its caller applies.
                    foreach (LauncherConfigFile config in new[] { cached, builtIn })
                    {
                        // These are the same allow-list checks that callers apply before
                        // requesting these addresses, so a default the launcher supplies itself is
                        // never refused by its own rules.
                        Assert.True(LauncherSecurity.IsAllowedApiUri(new Uri(config.changelogUrl)));
                        Assert.True(LauncherSecurity.IsAllowedApiUri(new Uri(config.playersOnlineUrl)));
                        Assert.True(LauncherSecurity.TryCreateExternalLinkUri(config.websiteUrl, out _));
                        Assert.True(LauncherSecurity.TryCreateExternalLinkUri(config.discordUrl, out _));
                        // The first cached server came from the cache text, which gives no
                        // newClientUrl. It is skipped, and only the servers not taken from the
                        // cache are checked.
                        foreach (ServerConfig server in config.servers.Skip(config == cached ? 1 : 0))
                        {
                            Assert.True(LauncherSecurity.IsAllowedPackageUri(new Uri(server.newClientUrl)), server.newClientUrl);
                        }
                    }
                }
                finally
                {
                    // Runs even when an assertion fails, so later tests see the original data
                    // folder.
                    Environment.SetEnvironmentVariable("XDG_DATA_HOME", savedDataHome);
                }
            }
        }

        [Fact]
        public void GetUpdateInfoOffersANewerVerifiedPackageAndExplainsABlockedRequiredOne()
        {
            // The hash is padded with spaces, the notes use CRLF, and the size cap is 10 GiB. Each
            // is checked below after GetUpdateInfo has cleaned it.
            var config = new LauncherConfigFile
            {
                launcherVersion = "1.3.0",
                launcherUpdateUrl = "https://gameserver.example/launcher/JalraTec-1.3.0.zip",
                launcherUpdateSha256 = " " + new string('A', 64) + " ",
                launcherUpdateNotes = "Faster\r\ndownloads",
                launcherUpdateMaxBytes = 10L * 1024 * 1024 * 1024
            };

            // Version "1.3.0" is newer than the running "1.2.9", so an update is offered.
            LauncherUpdateInfo info = LauncherUpdateService.GetUpdateInfo("1.2.9", config);
            Assert.True(info.IsAvailable);
            Assert.False(info.IsRequired);
            Assert.Equal("1.3.0", info.LatestVersion);
            Assert.Equal(new Uri(config.launcherUpdateUrl), info.PackageUri);
            // The surrounding spaces are expected to be trimmed, leaving the 64 hex characters.
            Assert.Equal(new string('A', 64), info.PackageSha256);
            // CRLF in the notes is expected to become a single LF.
            Assert.Equal("Faster\ndownloads", info.ReleaseNotes);
            // The configured 10 GiB is not kept: the service default is expected instead.
            Assert.Equal(LauncherUpdateService.DefaultMaxLauncherUpdateBytes, info.MaxPackageBytes);

            config.launcherUpdateRequired = true;
            // A host outside the launcher-update allow list makes the package unusable. Because
            // the update is now required, the result explains why instead of silently dropping it.
            config.launcherUpdateUrl = "https://elsewhere.example/launcher/JalraTec-1.3.0.zip";
            LauncherUpdateInfo blocked = LauncherUpdateService.GetUpdateInfo("1.2.9", config);
            Assert.True(blocked.IsRequired);
            Assert.False(blocked.IsAvailable);
            // No package address is handed back for a refused host, so a caller cannot download it
            // by mistake.
            Assert.Null(blocked.PackageUri);
            Assert.Equal("Required launcher update is misconfigured.", blocked.BlockedReason);
        }

        [Fact]
        public void ExtractToDirectoryStripsTheSingleRootFolder()
        {
            using (var temp = new TempFolder())
            {
                string zipPath = Path.Combine(temp.Path, "client.zip");
                using (var zip = new ZipFile())
                {
                    // Every entry sits under the single top folder "package". That folder is
                    // expected to be removed from the extracted paths.
                    zip.AddDirectoryByName("package");
                    zip.AddEntry("package/bin/client.exe", new byte[] { 1, 2, 3 });
                    zip.AddEntry("package/conf/settings.ini", "volume=5");
                    zip.Save(zipPath);
                }

                string staging = Path.Combine(temp.Path, "staging");
                // The byte cap of 1024 is well above the few bytes packed here, so only the folder
                // handling is under test.
                SafeZipExtractor.ExtractToDirectory(zipPath, staging, 1024, true);

                Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(staging, "bin", "client.exe")));
                Assert.Equal("volume=5", File.ReadAllText(Path.Combine(staging, "conf", "settings.ini")));
                // The root folder name must not appear inside the staging folder.
                Assert.False(Directory.Exists(Path.Combine(staging, "package")));
            }
        }

        [Fact]
        public void RecoverExistingClientInstallMovesTheLegacyFolderAndWritesItsVersion()
        {
            using (var temp = new TempFolder())
            {
                var server = new ServerConfig
                {
                    name = "S1 LONG TERM",
                    clientFolder = "S1Evnevex",
                    clientVersion = "15.30",
                    clientExecutable = "bin/client_evnevex.exe"
                };
                // The client exists only in the legacy folder "S1LongTerm". The configured folder
                // "S1Evnevex" exists but is empty, so recovery must move files into a folder that
                // is already there.
                temp.Write(Path.Combine("S1LongTerm", "bin", "client_evnevex.exe"), "exe");
                Directory.CreateDirectory(Path.Combine(temp.Path, "S1Evnevex"));

                // After this call, the legacy folder is expected to be gone, its files to sit
                // under the configured folder, and a version file to record the configured client
                // version.
                ClientInstallRecoveryService.RecoverExistingClientInstall(temp.Path, server);

                string serverPath = ClientInstallRecoveryService.GetServerPath(temp.Path, server);
                Assert.Equal(Path.Combine(temp.Path, "S1Evnevex"), serverPath);
                Assert.False(Directory.Exists(Path.Combine(temp.Path, "S1LongTerm")));
                Assert.True(File.Exists(Path.Combine(serverPath, "bin", "client_evnevex.exe")));
                // The written launcher_config.json is read back as LocalClientVersion, so its
                // shape must match that type.
                var local = JsonConvert.DeserializeObject<LocalClientVersion>(File.ReadAllText(Path.Combine(serverPath, "launcher_config.json")));
                Assert.Equal("15.30", local.clientVersion);
            }
        }

        [Fact]
        public void CopySharedPreservedDataCopiesOnlyTheSharedPaths()
        {
            using (var temp = new TempFolder())
            {
                string source = Path.Combine(temp.Path, "S1");
                string target = Path.Combine(temp.Path, "S3");
                // The source has three preserved areas and the target already has an older
                // keys.json, so both copying and overwriting are exercised.
                temp.Write(Path.Combine("S1", "conf", "keys.json"), "abc");
                temp.Write(Path.Combine("S1", "characterdata", "hero", "bag.dat"), "12345");
                temp.Write(Path.Combine("S1", "screenshots", "shot.png"), "png");
                temp.Write(Path.Combine("S3", "conf", "keys.json"), "old-target-keys");
                // Only "conf" and "characterdata" are in both lists. The trailing slash in
                // "characterdata/" must still match "characterdata", and "screenshots" is not
                // shared.
                var sourceServer = new ServerConfig { preservePaths = new[] { "conf", "characterdata/", "screenshots" } };
                var targetServer = new ServerConfig { preservePaths = new[] { "characterdata", "conf" } };

                ConfigTransferResult result = ConfigTransferService.CopySharedPreservedData(source, target, sourceServer, targetServer);

                // Shared paths are expected in sorted order, whatever order each list uses.
                Assert.Equal(new[] { "characterdata", "conf" }, result.SharedPaths);
                Assert.Equal(2, result.CopiedItems);
                // 8 bytes is the 3 of "abc" plus the 5 of "12345", the only two files under the
                // shared paths.
                Assert.Equal(8, result.CopiedBytes);
                Assert.Equal("abc", File.ReadAllText(Path.Combine(target, "conf", "keys.json")));
                Assert.Equal("12345", File.ReadAllText(Path.Combine(target, "characterdata", "hero", "bag.dat")));
                Assert.False(Directory.Exists(Path.Combine(target, "screenshots")));
                // Only the two shared folders may exist in the target afterwards, so no path
                // outside the shared set is created.
                Assert.Equal(new[] { "characterdata", "conf" }, Directory.GetDirectories(target).Select(Path.GetFileName).OrderBy(name => name));

                // When a later entry fails, the entry already replaced gets its backup back and an
                // entry the source lacks stays.
                string failing = Path.Combine(temp.Path, "S4");
                temp.Write(Path.Combine("S4", "characterdata", "hero", "bag.dat"), "old");
                // "conf" is a file here, so copying "conf/keys.json" into it must fail.
                // "characterdata" comes earlier in the list, so it has already been replaced by
                // then.
                temp.Write(Path.Combine("S4", "conf"), "a file where a folder is needed");
                string kept = temp.Write(Path.Combine("S4", "settings.ini"), "target-only");
                // The same config is used on both sides, so all three paths are shared.
                // "settings.ini" exists only in the target.
                var server = new ServerConfig { preservePaths = new[] { "characterdata", "conf/keys.json", "settings.ini" } };
                // The failure surfaces as IOException after part of the work is done, which is
                // what makes the rollback checks below meaningful.
                Assert.Throws<IOException>(() => ConfigTransferService.CopySharedPreservedData(source, failing, server, server));
                Assert.Equal("old", File.ReadAllText(Path.Combine(failing, "characterdata", "hero", "bag.dat")));
                Assert.Equal("target-only", File.ReadAllText(kept));
            }
        }

        [Fact]
        public void ChangelogEntriesAreReadAndTheirReadStateIsKept()
        {
            // Entry 7 has a newline in its title and its own category, entry 6 has no category but
            // a creation date, and entry 5 has neither. Entry 4 is expected to be left out of the
            // result.
            string json = "{\"entries\":["
                + "{\"id\":7,\"title\":\"New\\nserver\",\"body\":\"Season 3 opens.\",\"category\":\"Event\",\"display_date\":\"Dec 1\"},"
                + "{\"id\":6,\"title\":\"Fixes\",\"body\":\"Smaller fixes.\",\"createdAt\":\"2026-11-30\"},"
                + "{\"id\":5,\"title\":\"Patch\",\"body\":\"Patch notes.\"},"
                + "{\"id\":4,\"title\":\"Old\",\"body\":\"Not shown.\"}]}";

            List<LauncherChangelogEntry> entries;
            Assert.True(ChangelogService.TryReadEntries(json, out entries));
            // Only the first three entries are kept, in the order they were given.
            Assert.Equal(new[] { 7, 6, 5 }, entries.Select(entry => entry.Id));
            // The newline inside the title is expected to become a single space.
            Assert.Equal("New server", entries[0].Title);
            Assert.Equal("Event", entries[0].Category);
            Assert.Equal("Dec 1", entries[0].DisplayDate);
            // An entry with no category is expected to get "Update".
            Assert.Equal("Update", entries[1].Category);
            // createdAt is kept as the given text, not parsed into a date.
            Assert.Equal("2026-11-30", entries[1].CreatedAt);

            using (var temp = new TempFolder())
            {
                // The state file sits in a subfolder that does not exist yet, so loading must cope
                // with a missing path and saving must create it.
                string statePath = Path.Combine(temp.Path, "JalraTec", "changelog-read.json");
                // A missing state file is expected to give an empty set, not an exception.
                HashSet<int> readIds = ChangelogService.LoadReadIds(statePath);
                Assert.Empty(readIds);
                Assert.True(ChangelogService.HasUnread(entries, readIds));

                foreach (LauncherChangelogEntry entry in entries)
                {
                    readIds.Add(entry.Id);
                }
                ChangelogService.SaveReadIds(statePath, readIds);

                HashSet<int> reloaded = ChangelogService.LoadReadIds(statePath);
                // All three IDs must survive the round trip. Sorting is needed because a HashSet
                // has no defined order.
                Assert.Equal(new[] { 5, 6, 7 }, reloaded.OrderBy(id => id));
                Assert.False(ChangelogService.HasUnread(entries, reloaded));
            }
        }

        [Fact]
        public void TryReadPlayersOnlineReadsTheCountFromItsKeys()
        {
            int players;
            // When several keys are present, "playersOnline" is expected to win over "total": 42,
            // not 7.
            Assert.True(LauncherSecurity.TryReadPlayersOnline("{\"playersOnline\":42,\"total\":7}", out players));
            Assert.Equal(42, players);
            Assert.True(LauncherSecurity.TryReadPlayersOnline("{\"total\":7}", out players));
            Assert.Equal(7, players);
            Assert.True(LauncherSecurity.TryReadPlayersOnline("{\"online\":3}", out players));
            Assert.Equal(3, players);

            // "players" is not one of the keys read, so the call fails.
            Assert.False(LauncherSecurity.TryReadPlayersOnline("{\"players\":3}", out players));
            // 100001 is over the accepted range, so it is refused.
            Assert.False(LauncherSecurity.TryReadPlayersOnline("{\"total\":100001}", out players));
            // A string value is refused even under a recognised key.
            Assert.False(LauncherSecurity.TryReadPlayersOnline("{\"total\":\"many\"}", out players));
            Assert.False(LauncherSecurity.TryReadPlayersOnline("null", out players));
            Assert.False(LauncherSecurity.TryReadPlayersOnline("not json", out players));
            // After a failed read the out value is 0, so a caller never shows a stale count.
            Assert.Equal(0, players);
        }

        [Fact]
        public void GetStatusReportsTheVisualCppRuntimeFromItsRegistryKey()
        {
            const string runtimeKey = @"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\x64";
            // The 64-bit registry view is opened so the runtime key is read from the same place
            // GetStatus is expected to check.
            using (RegistryKey machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            {
                // The first key of the path that is not there yet is the one removed afterwards.
                string[] parts = runtimeKey.Split('\\');
                // Walks the key path from its shortest prefix upward and keeps the first one that
                // is missing. Deleting that prefix later removes exactly what this test creates
                // and nothing that existed before.
                string createdRoot = Enumerable.Range(1, parts.Length)
                    .Select(count => string.Join("\\", parts.Take(count)))
                    .FirstOrDefault(path => { using (RegistryKey key = machine.OpenSubKey(path)) return key == null; });
                // If the whole key already exists, nothing would be created, and the cleanup must
                // not delete a real runtime entry, so the test stops here.
                Assert.NotNull(createdRoot);
                try
                {
                    // Before the key is created, the runtime must be reported as not installed.
                    Assert.False(ClientRequirementsService.GetStatus().IsVisualCppInstalled);

                    using (RegistryKey key = machine.CreateSubKey(runtimeKey))
                    {
                        // Installed is stored as the integer 1, which is expected to count as
                        // installed.
                        key.SetValue("Installed", 1);
                        key.SetValue("Version", "v14.40.33810.00");
                    }
                    ClientRequirementsStatus status = ClientRequirementsService.GetStatus();
                    Assert.True(status.IsVisualCppInstalled);
                    Assert.Equal("v14.40.33810.00", status.VisualCppVersion);

                    using (RegistryKey key = machine.CreateSubKey(runtimeKey))
                    {
                        // A string "yes" under Installed is expected not to count as installed.
                        // The version is then reported as "" even though the Version value is
                        // still in the key.
                        key.SetValue("Installed", "yes");
                    }
                    status = ClientRequirementsService.GetStatus();
                    Assert.False(status.IsVisualCppInstalled);
                    Assert.Equal("", status.VisualCppVersion);
                }
                finally
                {
                    // The false argument keeps cleanup from throwing if the key was never created.
                    machine.DeleteSubKeyTree(createdRoot, false);
                }
            }
        }
    }
}
