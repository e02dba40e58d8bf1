/*
 * Pins down the rules the launcher's jobs rest on: which addresses each allow list accepts, how
 * paths, names and display text are cleaned, how limits, versions and cache busters are computed,
 * and how the services fail on bad input. Most tests are tables of paired assertions, where an
 * accepted case sits beside a near miss that must be refused, such as a changed scheme, a host
 * suffix, a path prefix or a file extension. Only the zip, path and transfer tests touch the disk,
 * each inside its own TempFolder.
 */
using Ionic.Zip;
using LauncherConfig;
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace JalraTec.Tests
{
    /// <summary>
    /// The rules and error paths the jobs rest on.
    /// </summary>
    public class RuleTests
    {
        /// <summary>
        /// Expected relative paths are built with the platform separator, because the path helpers
        /// return native separators even when the input uses "/" or "\\".
        /// </summary>
        private static readonly char Sep = Path.DirectorySeparatorChar;

        [Fact]
        public void PackageAndLauncherUpdateAllowLists()
        {
            Assert.True(LauncherSecurity.IsAllowedPackageUri(new Uri("https://www.gameserver.example/launcher/S1.ZIP")));
            // On the release host, a download under the expected owner and repository is accepted
            // even without a zip extension. The same path under another owner is refused further
            // down.
            Assert.True(LauncherSecurity.IsAllowedPackageUri(new Uri("https://github.com/example-owner/game-launcher/releases/download/v1/client")));
            Assert.True(LauncherSecurity.IsAllowedPackageUri(new Uri("https://release-assets.githubusercontent.com/any")));
            Assert.False(LauncherSecurity.IsAllowedPackageUri(new Uri("http://gameserver.example/launcher/S1.zip")));
            Assert.False(LauncherSecurity.IsAllowedPackageUri(new Uri("https://gameserver.example/files/S1.zip")));
            Assert.False(LauncherSecurity.IsAllowedPackageUri(new Uri("https://gameserver.example/launcher/S1.exe")));
            // A host that merely starts with the game host name followed by another suffix is
            // refused, so matching is on the whole host.
            Assert.False(LauncherSecurity.IsAllowedPackageUri(new Uri("https://gameserver.example.evil/launcher/S1.zip")));
            Assert.False(LauncherSecurity.IsAllowedPackageUri(new Uri("https://github.com/other/game-launcher/releases/download/v1/client.zip")));
            // A null address is refused rather than throwing.
            Assert.False(LauncherSecurity.IsAllowedPackageUri(null));

            Assert.True(LauncherSecurity.IsAllowedLauncherUpdateUri(new Uri("https://gameserver.example/launcher/JalraTec.zip")));
            // The owner segment is matched without regard to case, like the extension.
            Assert.True(LauncherSecurity.IsAllowedLauncherUpdateUri(new Uri("https://github.com/Example-Owner/game-launcher/releases/download/v2/JalraTec.ZIP")));
            // Unlike package downloads, launcher updates must be zip files even on the release
            // host.
            Assert.False(LauncherSecurity.IsAllowedLauncherUpdateUri(new Uri("https://github.com/example-owner/game-launcher/releases/download/v2/JalraTec.exe")));
            Assert.False(LauncherSecurity.IsAllowedLauncherUpdateUri(new Uri("http://gameserver.example/launcher/JalraTec.zip")));
            Assert.False(LauncherSecurity.IsAllowedLauncherUpdateUri(new Uri("https://discord.gg/launcher/JalraTec.zip")));
        }

        [Fact]
        public void ConfigApiAndImageAllowLists()
        {
            Assert.True(LauncherSecurity.IsAllowedConfigUri(new Uri("https://gameserver.example/launcher/launcher_config.json")));
            // Config may also come from the raw file host of the release service, which packages
            // and API calls do not allow.
            Assert.True(LauncherSecurity.IsAllowedConfigUri(new Uri("https://raw.githubusercontent.com/o/r/main/config.json")));
            Assert.False(LauncherSecurity.IsAllowedConfigUri(new Uri("http://gameserver.example/launcher/launcher_config.json")));
            Assert.False(LauncherSecurity.IsAllowedConfigUri(new Uri("https://evil.example/launcher/launcher_config.json")));

            // Path matching ignores case and the query string. Only named endpoints pass, so
            // admin.php on the same host is refused.
            Assert.True(LauncherSecurity.IsAllowedApiUri(new Uri("https://gameserver.example/API/Changelog.php?x=1")));
            Assert.True(LauncherSecurity.IsAllowedApiUri(new Uri("https://www.gameserver.example/api/players-online.php")));
            Assert.False(LauncherSecurity.IsAllowedApiUri(new Uri("https://gameserver.example/api/admin.php")));
            // The raw file host is allowed for config and images but not for API calls.
            Assert.False(LauncherSecurity.IsAllowedApiUri(new Uri("https://raw.githubusercontent.com/api/changelog.php")));
            Assert.False(LauncherSecurity.IsAllowedApiUri(null));

            Assert.True(LauncherSecurity.IsAllowedRemoteImageUri(new Uri("https://gameserver.example/img/background.PNG")));
            Assert.True(LauncherSecurity.IsAllowedRemoteImageUri(new Uri("https://raw.githubusercontent.com/o/r/logo.webp")));
            // The extension is taken from the path, not the query, so ".png" in the query does not
            // make an .exe pass.
            Assert.False(LauncherSecurity.IsAllowedRemoteImageUri(new Uri("https://gameserver.example/img/a.exe?x=.png")));
            Assert.False(LauncherSecurity.IsAllowedRemoteImageUri(new Uri("http://gameserver.example/img/a.png")));
            Assert.False(LauncherSecurity.IsAllowedRemoteImageUri(new Uri("https://discord.gg/a.png")));
            Assert.False(LauncherSecurity.IsAllowedRemoteImageUri(null));
        }

        [Fact]
        public void ExternalLinkAndVisualCppDownloadAllowLists()
        {
            Uri link;
            Assert.True(LauncherSecurity.TryCreateExternalLinkUri("https://discord.gg/invite", out link));
            Assert.Equal("discord.gg", link.Host);
            Assert.True(LauncherSecurity.TryCreateExternalLinkUri("https://www.gameserver.example/news", out link));
            Assert.False(LauncherSecurity.TryCreateExternalLinkUri("http://gameserver.example", out link));
            // On failure the out value is null, so a refused link cannot be opened by mistake.
            Assert.Null(link);
            Assert.False(LauncherSecurity.TryCreateExternalLinkUri("https://evil.example", out link));
            // Non-web schemes are refused along with other hosts and plain HTTP.
            Assert.False(LauncherSecurity.TryCreateExternalLinkUri("file:///etc/passwd", out link));
            Assert.False(LauncherSecurity.TryCreateExternalLinkUri("", out link));

            // The service's own download address must pass its own check.
            Assert.True(ClientRequirementsService.IsAllowedVisualCppDownloadUri(new Uri(ClientRequirementsService.VisualCppDownloadUrl)));
            // The x64 installer on the download host passes even with different letter case in its
            // file name, while the x86 installer is refused below.
            Assert.True(ClientRequirementsService.IsAllowedVisualCppDownloadUri(new Uri("https://download.visualstudio.microsoft.com/download/pr/1/VC_redist.x64.exe")));
            Assert.False(ClientRequirementsService.IsAllowedVisualCppDownloadUri(new Uri("https://aka.ms/other")));
            Assert.False(ClientRequirementsService.IsAllowedVisualCppDownloadUri(new Uri("https://download.visualstudio.microsoft.com/download/pr/1/vc_redist.x86.exe")));
            Assert.False(ClientRequirementsService.IsAllowedVisualCppDownloadUri(new Uri("http://aka.ms/vs/17/release/vc_redist.x64.exe")));
            Assert.False(ClientRequirementsService.IsAllowedVisualCppDownloadUri(null));
        }

        [Fact]
        public void SafePathsRefuseEscapes()
        {
            using (var temp = new TempFolder())
            {
                // A relative entry name is joined under the target folder using native separators.
                Assert.Equal(Path.Combine(temp.Path, "bin", "a.dll"), LauncherSecurity.GetSafeZipDestination(temp.Path, "bin/a.dll"));
                Assert.Throws<InvalidOperationException>(() => LauncherSecurity.GetSafeZipDestination(temp.Path, "../outside.txt"));
                // The entry starts inside "bin" but resolves two levels up, so the check must act
                // on the resolved path, not the first segment.
                Assert.Throws<InvalidOperationException>(() => LauncherSecurity.GetSafeZipDestination(temp.Path, "bin/../../outside.txt"));
                Assert.Throws<InvalidOperationException>(() => LauncherSecurity.GetSafeZipDestination(temp.Path, "/etc/passwd"));
                // A name of only whitespace has nothing to extract to and throws.
                Assert.Throws<InvalidOperationException>(() => LauncherSecurity.GetSafeZipDestination(temp.Path, " "));

                // Surrounding spaces and a trailing slash are dropped: " saves/ " becomes "saves".
                Assert.Equal("saves", LauncherSecurity.GetSafeRelativePath(temp.Path, " saves/ "));
                Assert.Equal("conf" + Sep + "keys", LauncherSecurity.GetSafeRelativePath(temp.Path, "conf\\keys"));
                Assert.Throws<InvalidOperationException>(() => LauncherSecurity.GetSafeRelativePath(temp.Path, "a/../../x"));
                // "sub/.." stays inside the folder but resolves to the folder itself, and is still
                // refused.
                Assert.Throws<InvalidOperationException>(() => LauncherSecurity.GetSafeRelativePath(temp.Path, "sub/.."));
                Assert.Throws<InvalidOperationException>(() => LauncherSecurity.GetSafeRelativePath(temp.Path, "/abs"));
                Assert.Throws<InvalidOperationException>(() => LauncherSecurity.GetSafeRelativePath(temp.Path, "//"));
                Assert.Throws<InvalidOperationException>(() => LauncherSecurity.GetSafeRelativePath(temp.Path, ""));

                // A slash in the client name becomes "_", so "S1/x" yields one folder "S1_x"
                // rather than a nested path.
                Assert.Equal(Path.Combine(temp.Path, "Clients", "S1_x"), LauncherSecurity.GetClientRoot(Path.Combine(temp.Path, "Clients"), "S1/x"));
            }
        }

        [Fact]
        public void GetSafeExecutableRelativePathFallsBackToClientExe()
        {
            using (var temp = new TempFolder())
            {
                // The backslash is converted to the native separator, and a well-formed .exe path
                // is kept.
                Assert.Equal("bin" + Sep + "client_evnevex.exe", LauncherSecurity.GetSafeExecutableRelativePath(temp.Path, "bin\\client_evnevex.exe"));
                // Spaces are trimmed, but the name keeps its original letter case, including the
                // upper-case extension.
                Assert.Equal("Game.EXE", LauncherSecurity.GetSafeExecutableRelativePath(temp.Path, " Game.EXE "));
                Assert.Equal("client.exe", LauncherSecurity.GetSafeExecutableRelativePath(temp.Path, "../game.exe"));
                // A "." segment is enough to reject the path, even though it does not leave the
                // folder.
                Assert.Equal("client.exe", LauncherSecurity.GetSafeExecutableRelativePath(temp.Path, "bin/./game.exe"));
                Assert.Equal("client.exe", LauncherSecurity.GetSafeExecutableRelativePath(temp.Path, "/usr/bin/game.exe"));
                // A name that does not end in .exe falls back to "client.exe", just like an
                // escape, an absolute path or null.
                Assert.Equal("client.exe", LauncherSecurity.GetSafeExecutableRelativePath(temp.Path, "bin/game.dll"));
                Assert.Equal("client.exe", LauncherSecurity.GetSafeExecutableRelativePath(temp.Path, null));
            }
        }

        [Fact]
        public void SanitizePathPartAndDisplayText()
        {
            Assert.Equal("a_b", LauncherSecurity.SanitizePathPart("a/b"));
            // Both spaces and dots are trimmed from each end: " .name. " becomes "name".
            Assert.Equal("name", LauncherSecurity.SanitizePathPart(" .name. "));
            // A name left empty after trimming, or a null name, gives "Server".
            Assert.Equal("Server", LauncherSecurity.SanitizePathPart(".."));
            Assert.Equal("Server", LauncherSecurity.SanitizePathPart(null));

            // CRLF and a bare CR both become LF, the bell character is dropped, the tab is kept,
            // and outer spaces are trimmed.
            Assert.Equal("one\ntwo\nthree\tend", LauncherSecurity.SanitizeDisplayText("  one\r\ntwo\rthree\u0007\tend  ", 100));
            // The NUL is removed before the 3-character limit is applied. "a\0bcdef" becomes
            // "abcdef" and then "abc", whereas cutting first would have left "ab".
            Assert.Equal("abc", LauncherSecurity.SanitizeDisplayText("a\u0000bcdef", 3));
            Assert.Equal("", LauncherSecurity.SanitizeDisplayText(null, 10));
        }

        [Fact]
        public void LimitsVisibilityAndCacheBuster()
        {
            // Null, zero and negative values fall back to the default, here 5.
            Assert.Equal(5, LauncherSecurity.SafePositiveLimit(null, 5));
            Assert.Equal(5, LauncherSecurity.SafePositiveLimit(0, 5));
            Assert.Equal(5, LauncherSecurity.SafePositiveLimit(-1, 5));
            Assert.Equal(7, LauncherSecurity.SafePositiveLimit(7, 5));
            Assert.Equal(8, LauncherSecurity.SafePositiveLimit(10, 5, 8));
            Assert.Equal(8, LauncherSecurity.SafePositiveLimit(null, 20, 8));

            // No visibility value counts as visible, and hidden = true wins even when visible is
            // true.
            Assert.True(LauncherSecurity.IsServerVisible(null, false));
            Assert.True(LauncherSecurity.IsServerVisible(true, false));
            Assert.False(LauncherSecurity.IsServerVisible(false, false));
            Assert.False(LauncherSecurity.IsServerVisible(true, true));

            // The name "launcher/Config" is sanitised to "launcher_Config" and appended after the
            // existing query with "&".
            Uri first = LauncherSecurity.AddCacheBuster(new Uri("https://gameserver.example/launcher/a.json?v=1"), "launcher/Config");
            Uri second = LauncherSecurity.AddCacheBuster(new Uri("https://gameserver.example/launcher/a.json?v=1"), "launcher/Config");
            Assert.StartsWith("?v=1&launcher_Config=", first.Query);
            Assert.DoesNotContain("??", first.AbsoluteUri);
            // Two calls on the same address must differ, so each request gets a fresh value.
            Assert.NotEqual(first, second);
            Assert.Equal("/launcher/a.json", first.AbsolutePath);
            // An empty name falls back to the parameter name "cb".
            Assert.StartsWith("?cb=", LauncherSecurity.AddCacheBuster(new Uri("https://gameserver.example/a"), "").Query);
            Assert.Throws<ArgumentNullException>(() => LauncherSecurity.AddCacheBuster(null, "cb"));
        }

        [Fact]
        public void VersionsInstallFolderAndCmdValues()
        {
            // Versions are compared part by part as numbers: 1.10 beats 1.9.9 because 10 > 9, and
            // 1.2.1 beats 1.2 because the missing part counts as 0.
            Assert.True(LauncherUpdateService.IsNewerVersion("1.2.1", "1.2"));
            Assert.True(LauncherUpdateService.IsNewerVersion("1.10", "1.9.9"));
            // The "-beta" suffix does not stop 2.0.0 from counting as newer than 1.9.
            Assert.True(LauncherUpdateService.IsNewerVersion("2.0.0-beta", "1.9"));
            Assert.False(LauncherUpdateService.IsNewerVersion("1.2", "1.2.0.0"));
            Assert.False(LauncherUpdateService.IsNewerVersion("1.2.0+build5", "1.2.0"));
            // A single part, five parts or non-numeric text are all treated as not newer, so a
            // malformed version never triggers an update.
            Assert.False(LauncherUpdateService.IsNewerVersion("5", "1.0"));
            Assert.False(LauncherUpdateService.IsNewerVersion("1.2.3.4.5", "1.0"));
            Assert.False(LauncherUpdateService.IsNewerVersion("next", "1.0"));

            using (var temp = new TempFolder())
            {
                string app = Path.Combine(temp.Path, "App");
                // "App2" starts with the letters of "App" but is a sibling folder, so the
                // comparison must go by path segments.
                Assert.True(LauncherUpdateService.IsInstallDirectorySeparatedFromClientData(app, Path.Combine(temp.Path, "App2", "Clients")));
                Assert.False(LauncherUpdateService.IsInstallDirectorySeparatedFromClientData(app, Path.Combine(app, "Clients")));
                // A trailing separator still names the same folder and must not make it look
                // separate.
                Assert.False(LauncherUpdateService.IsInstallDirectorySeparatedFromClientData(app + Sep, app));
                Assert.False(LauncherUpdateService.IsInstallDirectorySeparatedFromClientData("", app));
            }

            // Each % is doubled for a cmd set value: "100%" becomes "100%%" and "%PATH%" becomes
            // "%%PATH%%", so no variable is expanded.
            Assert.Equal("C:\\100%%\\%%PATH%%", LauncherUpdateService.EscapeCmdSetValue("C:\\100%\\%PATH%"));
            Assert.Equal("", LauncherUpdateService.EscapeCmdSetValue(null));
        }

        [Fact]
        public void GetUpdateInfoSkipsOptionalBadUpdatesAndExplainsRequiredOnes()
        {
            var config = new LauncherConfigFile
            {
                launcherVersion = "2.0",
                launcherUpdateUrl = "https://gameserver.example/launcher/JalraTec.zip",
                launcherUpdateSha256 = "not-a-hash"
            };
            // An optional update with a malformed hash is simply not offered and gives no reason.
            LauncherUpdateInfo optional = LauncherUpdateService.GetUpdateInfo("1.0", config);
            Assert.False(optional.IsAvailable);
            Assert.Null(optional.BlockedReason);

            config.launcherUpdateRequired = true;
            // Once the update is required, the same bad hash gives an explanation instead of
            // silence.
            Assert.Equal("Required launcher update checksum is missing.", LauncherUpdateService.GetUpdateInfo("1.0", config).BlockedReason);

            // "2.0.0" equals "2.0", so there is nothing to update, and the required flag alone
            // does not make the result required.
            LauncherUpdateInfo current = LauncherUpdateService.GetUpdateInfo("2.0.0", config);
            Assert.False(current.IsRequired);
            Assert.Null(current.BlockedReason);
            // A null config gives no update rather than throwing.
            Assert.False(LauncherUpdateService.GetUpdateInfo("1.0", null).IsAvailable);
        }

        [Fact]
        public void VisualCppRestartIsRequiredOnlyForItsExitCodes()
        {
            // Of the codes tested, only 3010 and 1641 ask for a restart. Success (0) and the
            // failure 1603 do not.
            Assert.True(new VisualCppInstallResult { ExitCode = 3010 }.RestartRequired);
            Assert.True(new VisualCppInstallResult { ExitCode = 1641 }.RestartRequired);
            Assert.False(new VisualCppInstallResult { ExitCode = 0 }.RestartRequired);
            Assert.False(new VisualCppInstallResult { ExitCode = 1603 }.RestartRequired);
        }

        [Fact]
        public void ExtractToDirectoryRefusesEscapesAndOversizedPackages()
        {
            using (var temp = new TempFolder())
            {
                string escaping = Path.Combine(temp.Path, "escaping.zip");
                using (var zip = new ZipFile())
                {
                    zip.AddEntry("package/ok.txt", "ok");
                    // The second entry climbs out of the target. The destination is "a/root", so
                    // an escape would land in "a".
                    zip.AddEntry("../outside.txt", "bad");
                    zip.Save(escaping);
                }
                Assert.Throws<InvalidOperationException>(() => SafeZipExtractor.ExtractToDirectory(escaping, Path.Combine(temp.Path, "a", "root"), 1024));
                // The escape must throw before anything is written outside the target.
                Assert.False(File.Exists(Path.Combine(temp.Path, "a", "outside.txt")));

                string large = Path.Combine(temp.Path, "large.zip");
                using (var zip = new ZipFile())
                {
                    // The two entries hold 60 + 50 = 110 bytes in total.
                    zip.AddEntry("first.bin", new byte[60]);
                    zip.AddEntry("second.bin", new byte[50]);
                    zip.Save(large);
                }
                // A cap of 100 is below 110, so extraction fails with this message.
                var error = Assert.Throws<InvalidOperationException>(() => SafeZipExtractor.ExtractToDirectory(large, Path.Combine(temp.Path, "b"), 100));
                Assert.Equal("Client package is too large after extraction.", error.Message);
                // A cap of exactly 110 is accepted, so the limit is inclusive.
                SafeZipExtractor.ExtractToDirectory(large, Path.Combine(temp.Path, "c"), 110, true);
                Assert.Equal(50, new FileInfo(Path.Combine(temp.Path, "c", "second.bin")).Length);
            }
        }

        [Fact]
        public void CopySharedPreservedDataRefusalsAndMissingSourceEntries()
        {
            using (var temp = new TempFolder())
            {
                string source = Path.Combine(temp.Path, "S1");
                string target = Path.Combine(temp.Path, "S2");
                temp.Write(Path.Combine("S1", "conf", "keys.json"), "new");
                string kept = temp.Write(Path.Combine("S2", "characterdata", "hero.dat"), "target-only");
                // "../escape" appears in both lists but is not expected among the shared paths,
                // and it does not make the call throw.
                var server = new ServerConfig { preservePaths = new[] { "conf", "characterdata", "../escape" } };

                // The target differs from the source only by a trailing separator and still counts
                // as the same folder.
                var same = Assert.Throws<InvalidOperationException>(() => ConfigTransferService.CopySharedPreservedData(source, source + Sep, server, server));
                Assert.Equal("Source and target server must be different.", same.Message);
                var none = Assert.Throws<InvalidOperationException>(() => ConfigTransferService.CopySharedPreservedData(source, target, server, new ServerConfig { preservePaths = new[] { "screenshots" } }));
                Assert.Equal("Selected servers do not share compatible config paths.", none.Message);
                // A target folder that does not exist is refused.
                Assert.Throws<InvalidOperationException>(() => ConfigTransferService.CopySharedPreservedData(source, Path.Combine(temp.Path, "missing"), server, server));

                ConfigTransferResult result = ConfigTransferService.CopySharedPreservedData(source, target, server, server);
                Assert.Equal(new[] { "characterdata", "conf" }, result.SharedPaths);
                // Only conf/keys.json exists in the source. characterdata is missing there, so the
                // target's own file in it is kept untouched.
                Assert.Equal(1, result.CopiedItems);
                Assert.Equal("target-only", File.ReadAllText(kept));
                Assert.Equal("new", File.ReadAllText(Path.Combine(target, "conf", "keys.json")));
            }
        }

        [Fact]
        public void TryReadEntriesRefusesIncompleteEntries()
        {
            List<LauncherChangelogEntry> entries;
            // A missing id, an id of 0, a blank title or a later entry without a body each makes
            // the whole read fail, not just that entry.
            Assert.False(ChangelogService.TryReadEntries("{\"entries\":[{\"title\":\"T\",\"body\":\"B\"}]}", out entries));
            Assert.False(ChangelogService.TryReadEntries("{\"entries\":[{\"id\":0,\"title\":\"T\",\"body\":\"B\"}]}", out entries));
            Assert.False(ChangelogService.TryReadEntries("{\"entries\":[{\"id\":1,\"title\":\" \",\"body\":\"B\"}]}", out entries));
            Assert.False(ChangelogService.TryReadEntries("{\"entries\":[{\"id\":2,\"title\":\"T\",\"body\":\"B\"},{\"id\":1,\"title\":\"T\"}]}", out entries));
            // The list must be under "entries". Another key fails, and so does truncated JSON.
            Assert.False(ChangelogService.TryReadEntries("{\"items\":[]}", out entries));
            Assert.False(ChangelogService.TryReadEntries("{\"entries\":[{\"id\":\"x\"", out entries));
            // After a failed read the out list is empty, not null.
            Assert.Empty(entries);
            Assert.True(ChangelogService.TryReadEntries("{\"entries\":[]}", out entries));
            // An empty entry list has nothing unread, even when no read set is given.
            Assert.False(ChangelogService.HasUnread(entries, null));
        }
    }
}
