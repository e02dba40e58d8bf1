/*
 * Loads the launcher's configuration: the game servers and the links the launcher shows.
 * LoadFromFile fetches remote JSON with a size cap and host-checked redirects, pads it to four
 * server slots, fills missing links and caches it on disk. If any step fails, it falls back to
 * that cache, and then to a configuration built into this class. ServerConfig, LocalClientVersion
 * and ReplaceFolderName are JSON shapes whose lowercase property names are the wire keys, so
 * renaming a property changes the file format.
 */
using Newtonsoft.Json;
using System;
using System.IO;
using System.Net.Http;
using System.Text;

namespace LauncherConfig
{
    public class LauncherConfigFile
    {
        /// <summary>
        /// A 256 KiB cap shared by the download and the cache read, so a cache file larger than any
        /// accepted download is ignored.
        /// </summary>
        private const int MaxRemoteConfigBytes = 256 * 1024;

        public string launcherVersion { get; set; }
        public string backgroundImageUrl { get; set; }
        public string logoImageUrl { get; set; }
        public string genesisTitle { get; set; }
        public string genesisText { get; set; }
        public string discordUrl { get; set; }
        public string websiteUrl { get; set; }
        public string changelogUrl { get; set; }
        public string playersOnlineUrl { get; set; }
        public string launcherUpdateUrl { get; set; }
        public string launcherUpdateSha256 { get; set; }
        public bool launcherUpdateRequired { get; set; }
        public string launcherUpdateNotes { get; set; }
        /// <summary>
        /// Nullable, so an absent value stays null instead of becoming 0.
        /// </summary>
        public long? launcherUpdateMaxBytes { get; set; }

        public ServerConfig[] servers { get; set; }

        public static LauncherConfigFile LoadFromFile(string url)
        {
            try
            {
                // The URL is validated before any request. A rejected URL throws into the catch
                // below and falls back exactly like a network error.
                if (!Uri.TryCreate(url, UriKind.Absolute, out Uri configUri) || !JalraTec.LauncherSecurity.IsAllowedConfigUri(configUri))
                {
                    throw new InvalidOperationException("Launcher configuration URL is not allowed.");
                }

                using (HttpClientHandler handler = new HttpClientHandler { AllowAutoRedirect = false })
                using (HttpClient client = new HttpClient(handler))
                {
                    client.Timeout = TimeSpan.FromSeconds(10);
                    // The no-cache headers and the AddCacheBuster query keep intermediate HTTP
                    // caches from serving a stale configuration.
                    client.DefaultRequestHeaders.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue
                    {
                        NoCache = true,
                        NoStore = true
                    };
                    client.DefaultRequestHeaders.Pragma.ParseAdd("no-cache");
                    string data = DownloadStringWithLimit(client, JalraTec.LauncherSecurity.AddCacheBuster(configUri, "launcherConfig"), MaxRemoteConfigBytes);
                    LauncherConfigFile remoteConfig = LoadFromJson(data);

                    if (remoteConfig.servers != null && remoteConfig.servers.Length > 0)
                    {
                        // Padding and defaults are applied before caching, so the cache always
                        // holds the completed form.
                        EnsureServerSlots(remoteConfig);
                        ApplyMissingDefaults(remoteConfig);
                        TrySaveConfigCache(remoteConfig);
                        return remoteConfig;
                    }
                }
            }
            catch
            {
                // Fall back below. The launcher should keep working from the last known config.
            }

            LauncherConfigFile cachedConfig = TryLoadConfigCache();
            if (cachedConfig != null)
            {
                // A cached configuration never forces an update, so a launcher that cannot reach
                // the server is not blocked by a required update recorded earlier.
                cachedConfig.launcherUpdateRequired = false;
                return cachedConfig;
            }

            // Reached only when both the remote fetch and the cache fail.
            return CreateBuiltInFallback();
        }

        internal static string GetConfigCachePath()
        {
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return Path.Combine(appData, "JalraTec", "launcher_config_cache.json");
        }

        private static LauncherConfigFile TryLoadConfigCache()
        {
            try
            {
                string cachePath = GetConfigCachePath();
                if (!File.Exists(cachePath) || new FileInfo(cachePath).Length > MaxRemoteConfigBytes)
                {
                    return null;
                }

                LauncherConfigFile config = LoadFromJson(File.ReadAllText(cachePath));
                if (config.servers == null || config.servers.Length == 0)
                {
                    return null;
                }

                EnsureServerSlots(config);
                ApplyMissingDefaults(config);
                return config;
            }
            catch
            {
                return null;
            }
        }

        private static void TrySaveConfigCache(LauncherConfigFile config)
        {
            try
            {
                string cachePath = GetConfigCachePath();
                Directory.CreateDirectory(Path.GetDirectoryName(cachePath));
                // The new cache is written to a .tmp sibling first, so a failed serialization
                // leaves the previous cache intact. The delete is needed because the two-argument
                // File.Move will not overwrite an existing file.
                string tempPath = cachePath + ".tmp";
                File.WriteAllText(tempPath, JsonConvert.SerializeObject(config, Formatting.Indented));
                if (File.Exists(cachePath))
                {
                    File.Delete(cachePath);
                }
                File.Move(tempPath, cachePath);
            }
            catch
            {
                // Cache writes are best-effort; the launcher can still work from memory and remote config.
            }
        }

        /// <summary>
        /// Guarantees at least four slots. Missing slots get hidden placeholders, and the fourth is
        /// always the test server. For example, two remote servers gain "Server 3" at index 2 and
        /// the test server at index 3, while five servers are left untouched.
        /// </summary>
        private static void EnsureServerSlots(LauncherConfigFile config)
        {
            if (config.servers == null)
            {
                config.servers = new ServerConfig[0];
            }

            if (config.servers.Length >= 4)
            {
                return;
            }

            ServerConfig[] expanded = new ServerConfig[4];
            // Existing entries keep their positions, so the remote server order is preserved.
            Array.Copy(config.servers, expanded, config.servers.Length);

            for (int index = config.servers.Length; index < expanded.Length; index++)
            {
                expanded[index] = index == 3
                    ? CreateFallbackTestServer()
                    : CreateFallbackServer("Server " + (index + 1), "0.0.0", "Server" + (index + 1), "https://gameserver.example/launcher/client.zip", "", false, false);
            }

            config.servers = expanded;
        }

        /// <summary>
        /// Only blank link fields are filled. Images, texts and servers stay exactly as received.
        /// </summary>
        private static void ApplyMissingDefaults(LauncherConfigFile config)
        {
            if (string.IsNullOrWhiteSpace(config.discordUrl))
            {
                config.discordUrl = "https://discord.gg/example";
            }

            if (string.IsNullOrWhiteSpace(config.websiteUrl))
            {
                config.websiteUrl = "https://gameserver.example";
            }

            if (string.IsNullOrWhiteSpace(config.changelogUrl))
            {
                config.changelogUrl = "https://gameserver.example/api/changelog.php";
            }

            if (string.IsNullOrWhiteSpace(config.playersOnlineUrl))
            {
                config.playersOnlineUrl = "https://gameserver.example/api/players-online.php";
            }
        }

        private static string DownloadStringWithLimit(HttpClient client, Uri initialUri, int maxBytes)
        {
            Uri currentUri = initialUri;

            // Mirrors the installer download: redirects are followed by hand and each hop is
            // checked against IsAllowedConfigUri. At most four requests are made in total.
            for (int redirects = 0; redirects < 4; redirects++)
            {
                using (HttpResponseMessage response = client.GetAsync(currentUri, HttpCompletionOption.ResponseHeadersRead).Result)
                {
                    if ((int)response.StatusCode == 301 || (int)response.StatusCode == 302 || (int)response.StatusCode == 303 || (int)response.StatusCode == 307 || (int)response.StatusCode == 308)
                    {
                        Uri location = response.Headers.Location;
                        if (location == null)
                        {
                            throw new InvalidOperationException("Launcher configuration redirect did not include a target.");
                        }

                        // A relative Location header is resolved against the URI just requested.
                        currentUri = location.IsAbsoluteUri ? location : new Uri(currentUri, location);
                        if (!JalraTec.LauncherSecurity.IsAllowedConfigUri(currentUri))
                        {
                            throw new InvalidOperationException("Launcher configuration redirect host is not allowed.");
                        }

                        continue;
                    }

                    response.EnsureSuccessStatusCode();

                    long? contentLength = response.Content.Headers.ContentLength;
                    // A declared length over the cap is rejected early. The read loop enforces the
                    // cap again because Content-Length can be missing.
                    if (contentLength.HasValue && contentLength.Value > maxBytes)
                    {
                        throw new InvalidOperationException("Launcher configuration is too large.");
                    }

                    using (Stream stream = response.Content.ReadAsStreamAsync().Result)
                    using (MemoryStream memory = new MemoryStream())
                    {
                        byte[] buffer = new byte[81920];
                        int read;
                        while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            // The check runs before writing, so the buffer never exceeds maxBytes.
                            // Any chunk that would pass the cap aborts the whole load.
                            if (memory.Length + read > maxBytes)
                            {
                                throw new InvalidOperationException("Launcher configuration is too large.");
                            }

                            memory.Write(buffer, 0, read);
                        }

                        // The body is always decoded as UTF-8, whatever charset the response
                        // declares.
                        return Encoding.UTF8.GetString(memory.ToArray());
                    }
                }
            }

            throw new InvalidOperationException("Too many launcher configuration redirects.");
        }

        /// <summary>
        /// Accepts either a full launcher config or a single bare server object. A full config with
        /// an empty or missing servers array is not read as a server object: it names no server.
        /// </summary>
        private static LauncherConfigFile LoadFromJson(string jsonString)
        {
            LauncherConfigFile parsed = JsonConvert.DeserializeObject<LauncherConfigFile>(jsonString);
            if (parsed != null && parsed.servers != null && parsed.servers.Length > 0)
            {
                return parsed;
            }

            ServerConfig server = JsonConvert.DeserializeObject<ServerConfig>(jsonString);
            // For example, {"name":"S1","clientVersion":"15.30"} has no servers key, so
            // parsed.servers is null and it becomes a one-server configuration. {"servers":[]} has
            // a non-null empty array and throws.
            if (server == null || (parsed != null && parsed.servers != null) || (string.IsNullOrWhiteSpace(server.name) && string.IsNullOrWhiteSpace(server.clientFolder)))
            {
                throw new InvalidOperationException("Launcher configuration is invalid.");
            }

            // The bare server's own launcherVersion is lifted to the top level. All link fields
            // stay null here and are filled later by ApplyMissingDefaults.
            return new LauncherConfigFile
            {
                launcherVersion = server.launcherVersion,
                servers = new[] { server }
            };
        }

        /// <summary>
        /// Last-resort configuration used when neither the network nor the cache yields servers.
        /// Its four servers match the slot layout EnsureServerSlots produces, with the test server
        /// fourth and hidden.
        /// </summary>
        private static LauncherConfigFile CreateBuiltInFallback()
        {
            // The second server is also hidden. It launches a different executable and passes an
            // explicit empty preserve list instead of the default three folders.
            return new LauncherConfigFile
            {
                launcherVersion = "1.0",
                backgroundImageUrl = "",
                logoImageUrl = "",
                genesisTitle = "Genesis",
                genesisText = "EVNEVEX.NET is a hobby Tibia server project for returning players,\nor those who do not have enough time and do not want to spend a\nfortune on Global Tibia. Just a chill alternative!",
                discordUrl = "https://discord.gg/example",
                websiteUrl = "https://gameserver.example",
                changelogUrl = "https://gameserver.example/api/changelog.php",
                playersOnlineUrl = "https://gameserver.example/api/players-online.php",
                servers = new[]
                {
                    CreateFallbackServer("S1 LONG TERM", "15.30", "S1Evnevex", "https://gameserver.example/launcher/S1Evnevex.zip", "5248D7888A3621ECF1C99201372F3EDB898AC98F1C8C7B0E697BBAE135F68063", true),
                    CreateFallbackServer("S2 RPG", "10.98", "S2RPGEvnevex", "https://gameserver.example/launcher/S2RPGEvnevex.zip", "1A7B9911CC5406E7D6817013F32F3606C30A65605FAA6AF8B9AAB2D80646FB0C", false, false, false, "EvnevexRPG.exe", new string[] { }),
                    CreateFallbackServer("S3 SEASON 3", "15.30", "S3Evnevex", "https://gameserver.example/launcher/S3Evnevex.zip", "C0C2BD0720E7945F4374768E07CA249FBE9830B2CF481C9E2DDE19757F44B664", false),
                    CreateFallbackTestServer()
                }
            };
        }

        private static ServerConfig CreateFallbackTestServer()
        {
            return CreateFallbackServer("Test Server", "15.30-test", "TestServer", "https://gameserver.example/launcher/TestEvnevex.zip", "642D300A3044852F3D0EAB3F148F27E56C3C314DC686D6C1353093698AC62020", false, false);
        }

        /// <summary>
        /// Every server built here requires a SHA-256 match and takes its size limits from
        /// LauncherSecurity. A null preservePaths gets the default conf, characterdata and
        /// screenshots folders, while an explicit empty array stays empty.
        /// </summary>
        private static ServerConfig CreateFallbackServer(string name, string version, string folder, string url, string sha256, bool highlight, bool visible = true, bool isNew = false, string executable = "bin/client_evnevex.exe", string[] preservePaths = null)
        {
            return new ServerConfig
            {
                name = name,
                clientVersion = version,
                clientFolder = folder,
                newClientUrl = url,
                clientExecutable = executable,
                expectedClientSha256 = sha256,
                requireClientSha256 = true,
                maxClientZipBytes = JalraTec.LauncherSecurity.DefaultMaxClientZipBytes,
                maxExtractedBytes = JalraTec.LauncherSecurity.DefaultMaxExtractedClientBytes,
                preservePaths = preservePaths ?? new[] { "conf", "characterdata", "screenshots" },
                visible = visible,
                highlight = highlight,
                isNew = isNew
            };
        }
    }

    /// <summary>
    /// Deserialized straight from JSON. visible and the two byte limits are nullable, so a missing
    /// key stays null instead of becoming false or 0.
    /// </summary>
    public class ServerConfig
    {
        public string name { get; set; }
        public string clientVersion { get; set; }
        public string launcherVersion { get; set; }
        public bool replaceFolders { get; set; }
        public ReplaceFolderName[] replaceFolderName { get; set; }
        public string clientFolder { get; set; }
        public string newClientUrl { get; set; }
        public string clientExecutable { get; set; }
        public string expectedClientSha256 { get; set; }
        public bool requireClientSha256 { get; set; }
        public long? maxClientZipBytes { get; set; }
        public long? maxExtractedBytes { get; set; }
        public string[] preservePaths { get; set; }
        public bool? visible { get; set; }
        public bool hidden { get; set; }
        public bool highlight { get; set; }
        public bool isNew { get; set; }
        public bool newBadge { get; set; }
    }

    /// <summary>
    /// The shape of each client folder's launcher_config.json, which records the installed client
    /// version.
    /// </summary>
    public class LocalClientVersion
    {
        public string clientVersion { get; set; }
    }

    public class ReplaceFolderName
    {
        public string name { get; set; }
    }
}
