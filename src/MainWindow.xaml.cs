/*
 * Runs the launcher's main window. It reads a remote launcher configuration once per process,
 * shows up to four server slots, and for each slot either downloads and installs the client
 * package or starts the installed client. Installation is staged: the zip is downloaded with
 * redirect, host and size checks, then verified and extracted to a staging folder. The current
 * files are moved to a backup while preserved paths stay in place, the staged files are moved in,
 * and a marker file lets an interrupted update be rolled back on the next run. The window also
 * shows a players-online count and a changelog fetched over HTTPS, and copies shared character
 * data between clients. It checks and installs the Visual C++ runtime, and replaces itself through
 * a generated batch script when a launcher update is offered, while a required update blocks play
 * and navigation.
 */
namespace JalraTec {
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Collections.Generic;
    using System.Net;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Runtime.InteropServices;
    using System.Security.Cryptography;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Media;
    using System.Windows.Navigation;
    using System.Windows.Media.Animation;
    using System.Windows.Media.Effects;
    using System.Windows.Threading;
    using System.Linq;
    using System.Media;
    using System.Text;
    using System.Threading.Tasks;
    using System.Reflection;
    using Ionic.Zip;
    using Newtonsoft.Json;
    using Microsoft.CSharp.RuntimeBinder;

    public partial class MainWindow : Window {
        /// <summary>
        /// Static fields are initialised in text order, so this address must stay above
        /// launcherConfig, and launcherConfig above every static that reads it. The configuration
        /// is loaded once when the class is first touched, and every window instance shares it.
        /// </summary>
        private static string launcherConfigUrl = "https://gameserver.example/launcher/launcher_config.json";
        private static LauncherConfig.LauncherConfigFile launcherConfig = LauncherConfig.LauncherConfigFile.LoadFromFile(launcherConfigUrl);
        /// <summary>
        /// Computed from the running assembly before any instance exists, so the instance field
        /// launcherUpdateInfo can use it during construction.
        /// </summary>
        private static string programVersion = GetCurrentLauncherVersion();
        /// <summary>
        /// Indexed by the power of 1024 that SizeSuffix picks: 0 is bytes, 1 is KB, and so on up to
        /// 8 for YB.
        /// </summary>
        private static readonly string[] SizeSuffixes = new[] { "bytes", "KB", "MB", "GB", "TB", "PB", "EB", "ZB", "YB" };
        /// <summary>
        /// Starts empty. It is replaced whole when LoadChangelogAsync succeeds and emptied by
        /// RenderChangelogUnavailable. Only the first three entries are drawn, but every entry
        /// counts for read tracking.
        /// </summary>
        private List<LauncherChangelogEntry> changelogEntries = new List<LauncherChangelogEntry>();
        /// <summary>
        /// Ids of entries already seen, loaded from disk at construction;
        /// MarkVisibleChangelogEntriesRead adds to it and writes it back.
        /// </summary>
        private HashSet<int> readChangelogIds = ChangelogService.LoadReadIds(ChangelogService.GetReadStatePath());
        /// <summary>
        /// First computed at construction and refreshed by ApplyLauncherUpdateState. Its IsRequired
        /// and IsAvailable flags gate play, navigation and both update buttons.
        /// </summary>
        private LauncherUpdateInfo launcherUpdateInfo = LauncherUpdateService.GetUpdateInfo(programVersion, launcherConfig);
        private readonly object activeUpdateLock = new object();
        /// <summary>
        /// Full paths of server folders with an update in progress, compared ignoring case.
        /// TryBeginUpdate and EndUpdate touch it only under activeUpdateLock, so a second update of
        /// the same folder is refused while the first runs.
        /// </summary>
        private readonly HashSet<string> activeUpdatePaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// One entry per server slot, filled in the constructor. Slot index i matches
        /// launcherConfig.servers[i] and also the Tag of that slot's button, which GetServerIndex
        /// parses.
        /// </summary>
        private ServerButtonState[] serverStates;

        /// <summary>
        /// The named controls exist only after InitializeComponent, so the slot array must be built
        /// after it. Each slot binds the panel, name, button, icon, progress bar, status, tooltip
        /// and badge that share its numeric suffix.
        /// </summary>
        public MainWindow() {
            InitializeComponent();
            serverStates = new[] {
                new ServerButtonState(serverPanel0, serverName0, serverButton0, serverButtonIcon0, serverProgress0, serverStatus0, serverTooltip0, serverNewBadge0),
                new ServerButtonState(serverPanel1, serverName1, serverButton1, serverButtonIcon1, serverProgress1, serverStatus1, serverTooltip1, serverNewBadge1),
                new ServerButtonState(serverPanel2, serverName2, serverButton2, serverButtonIcon2, serverProgress2, serverStatus2, serverTooltip2, serverNewBadge2),
                new ServerButtonState(serverPanel3, serverName3, serverButton3, serverButtonIcon3, serverProgress3, serverStatus3, serverTooltip3, serverNewBadge3)
            };
        }

        /// <summary>
        /// Order matters here. Visuals and update state come first, and the players-online and
        /// changelog loaders start without being awaited. Then every slot is prepared. The
        /// required-update panel is shown last, so it replaces whatever main content the earlier
        /// steps made visible.
        /// </summary>
        private void JalraTec_Load(object sender, RoutedEventArgs e) {
            ApplyRemoteVisuals();
            labelVersion.Text = "v" + programVersion;
            ApplyLauncherUpdateState();
            LoadPlayersOnlineAsync();
            LoadChangelogAsync();
            TryRemoveLegacyServerShortcuts();

            // Counts the slots that ended up visible; if none did, slot 0 is reused as a disabled
            // "no servers" notice.
            int visibleServers = 0;
            for (int i = 0; i < serverStates.Length; i++) {
                if (PrepareServer(i)) {
                    visibleServers++;
                }
            }
            if (visibleServers == 0) {
                ShowNoServersAvailable();
            }
            // The transfer combos are filled here once and refreshed again whenever the settings
            // panel or its config tab opens.
            PopulateTransferServerLists();
            UpdateTransferCompatibility();

            if (launcherUpdateInfo.IsRequired) {
                ShowRequiredUpdatePanel();
            }
        }


        private static string GetCurrentLauncherVersion() {
            Version executingAssemblyVersion = Assembly.GetExecutingAssembly().GetName().Version;
            if (executingAssemblyVersion != null) {
                return executingAssemblyVersion.Major.ToString() + "."
                    + executingAssemblyVersion.Minor.ToString() + "."
                    + executingAssemblyVersion.Build.ToString();
            }

            return "0.0.0";
        }

        /// <summary>
        /// Bundled assets are applied synchronously so the window never appears without a
        /// background or logo, and LoadRemoteVisualsAsync later swaps in remote images if they
        /// arrive. Configured texts are passed through SanitizeDisplayText with caps of 40 and 220
        /// characters. Each link or feature element is collapsed when its URL is blank, and the
        /// unread badge starts hidden until changelog entries are loaded.
        /// </summary>
        private void ApplyRemoteVisuals() {
            mainGrid.Background = new ImageBrush(LoadBitmap("background.png")) { Stretch = Stretch.UniformToFill, Opacity = 100 };
            ImageLogoServer.Source = LoadBitmap("logo.png");
            LoadRemoteVisualsAsync();
            if (!string.IsNullOrWhiteSpace(launcherConfig.genesisTitle)) {
                genesisTitle.Text = LauncherSecurity.SanitizeDisplayText(launcherConfig.genesisTitle, 40);
            }
            if (!string.IsNullOrWhiteSpace(launcherConfig.genesisText)) {
                hintsBox.Text = LauncherSecurity.SanitizeDisplayText(launcherConfig.genesisText, 220);
            }

            discordButton.Visibility = string.IsNullOrWhiteSpace(launcherConfig.discordUrl)
                ? Visibility.Collapsed
                : Visibility.Visible;
            websiteButton.Visibility = string.IsNullOrWhiteSpace(launcherConfig.websiteUrl)
                ? Visibility.Collapsed
                : Visibility.Visible;
            changelogButtonHost.Visibility = string.IsNullOrWhiteSpace(launcherConfig.changelogUrl)
                ? Visibility.Collapsed
                : Visibility.Visible;
            changelogUnreadBadge.Visibility = Visibility.Collapsed;
            playersOnlinePanel.Visibility = string.IsNullOrWhiteSpace(launcherConfig.playersOnlineUrl)
                ? Visibility.Collapsed
                : Visibility.Visible;
        }

        /// <summary>
        /// Refreshes launcherUpdateInfo and redraws the update tab for three cases: required but
        /// not downloadable, not available, and available (optional or required). In the first case
        /// the settings badge is forced visible and the blocked reason or a default sentence is
        /// shown. Only an available update enables the buttons. ShowRequiredUpdatePanel calls this
        /// method, so this method must not open that panel itself.
        /// </summary>
        private void ApplyLauncherUpdateState() {
            launcherUpdateInfo = LauncherUpdateService.GetUpdateInfo(programVersion, launcherConfig);
            settingsUpdateBadge.Visibility = launcherUpdateInfo.IsAvailable
                ? Visibility.Visible
                : Visibility.Collapsed;
            updateLauncherButton.IsEnabled = launcherUpdateInfo.IsAvailable;
            if (requiredUpdateButton != null) {
                requiredUpdateButton.IsEnabled = launcherUpdateInfo.IsAvailable;
            }

            // A required update that cannot be fetched still shows the badge and the required
            // panel text, but leaves both update buttons disabled.
            if (launcherUpdateInfo.IsRequired && !launcherUpdateInfo.IsAvailable) {
                settingsUpdateBadge.Visibility = Visibility.Visible;
                launcherUpdateTitle.Text = "REQUIRED LAUNCHER UPDATE";
                launcherUpdateStatusText.Text = string.IsNullOrWhiteSpace(launcherUpdateInfo.BlockedReason)
                    ? "Required launcher update is temporarily unavailable."
                    : launcherUpdateInfo.BlockedReason;
                updateLauncherButton.Content = "UPDATE";
                UpdateRequiredUpdatePanelText(launcherUpdateStatusText.Text);
                return;
            }

            if (!launcherUpdateInfo.IsAvailable) {
                launcherUpdateTitle.Text = "LAUNCHER UPDATE";
                launcherUpdateStatusText.Text = "Launcher is up to date.";
                updateLauncherButton.Content = "UPDATE";
                return;
            }

            launcherUpdateTitle.Text = launcherUpdateInfo.IsRequired
                ? "REQUIRED LAUNCHER UPDATE"
                : "LAUNCHER UPDATE AVAILABLE";
            // With release notes the status reads, for example, "v2.1.0: notes text". Without them
            // it is a required or optional default sentence built from LatestVersion.
            if (!string.IsNullOrWhiteSpace(launcherUpdateInfo.ReleaseNotes)) {
                launcherUpdateStatusText.Text = "v" + launcherUpdateInfo.LatestVersion + ": " + launcherUpdateInfo.ReleaseNotes;
            } else {
                launcherUpdateStatusText.Text = launcherUpdateInfo.IsRequired
                    ? "Update to v" + launcherUpdateInfo.LatestVersion + " is required before playing."
                    : "Version " + launcherUpdateInfo.LatestVersion + " is ready to install.";
            }
            updateLauncherButton.Content = launcherUpdateInfo.IsRequired ? "UPDATE NOW" : "UPDATE";
            if (launcherUpdateInfo.IsRequired) {
                UpdateRequiredUpdatePanelText(launcherUpdateStatusText.Text);
            }
        }

        /// <summary>
        /// Runs detached from the Load handler as async void. The background is fetched before the
        /// logo, one after the other, and each replaces the bundled image only when
        /// TryLoadRemoteBitmapAsync returns an image rather than null.
        /// </summary>
        private async void LoadRemoteVisualsAsync() {
            System.Windows.Media.Imaging.BitmapImage remoteBackgroundImage = await TryLoadRemoteBitmapAsync(launcherConfig.backgroundImageUrl, "background.png");
            if (remoteBackgroundImage != null) {
                mainGrid.Background = new ImageBrush(remoteBackgroundImage) { Stretch = Stretch.UniformToFill, Opacity = 100 };
            }

            System.Windows.Media.Imaging.BitmapImage remoteLogoImage = await TryLoadRemoteBitmapAsync(launcherConfig.logoImageUrl, "logo.png");
            if (remoteLogoImage != null) {
                ImageLogoServer.Source = remoteLogoImage;
            }
        }

        /// <summary>
        /// The URL must parse as HTTPS and pass the API allow check before any request is made. A
        /// payload that parses shows the count with group separators in the current culture, e.g.
        /// 12345 as "12,345". A payload that does not parse leaves "--" in place, and any exception
        /// switches the tooltip to the unavailable text.
        /// </summary>
        private async void LoadPlayersOnlineAsync() {
            if (string.IsNullOrWhiteSpace(launcherConfig.playersOnlineUrl)) {
                return;
            }

            // Placeholder shown while the request is running and kept if nothing valid comes back.
            playersOnlineValue.Text = "--";
            try {
                Uri apiUri;
                if (!LauncherSecurity.TryCreateHttpsUri(launcherConfig.playersOnlineUrl, out apiUri) ||
                    !LauncherSecurity.IsAllowedApiUri(apiUri)) {
                    ShowPlayersOnlineUnavailable();
                    return;
                }

                string responseJson = await DownloadTextWithLimitAsync(apiUri, LauncherSecurity.MaxStatusPayloadBytes);
                int playersOnline;
                if (LauncherSecurity.TryReadPlayersOnline(responseJson, out playersOnline)) {
                    playersOnlineValue.Text = playersOnline.ToString("N0");
                    playersOnlinePanel.ToolTip = "Players online on all visible servers";
                }
            } catch {
                ShowPlayersOnlineUnavailable();
            }
        }

        private void ShowPlayersOnlineUnavailable() {
            playersOnlineValue.Text = "--";
            playersOnlinePanel.ToolTip = "Players online is temporarily unavailable";
        }

        /// <summary>
        /// Loaded entries replace the list only when ChangelogService.TryReadEntries accepts the
        /// payload; otherwise the existing text stays. If the changelog panel is already open when
        /// the data arrives, the entries are marked read at once. Otherwise only the badge is
        /// recomputed. Bad URLs and request errors show the unavailable text.
        /// </summary>
        private async void LoadChangelogAsync() {
            if (string.IsNullOrWhiteSpace(launcherConfig.changelogUrl)) {
                return;
            }

            try {
                Uri changelogUri;
                if (!LauncherSecurity.TryCreateHttpsUri(launcherConfig.changelogUrl, out changelogUri) ||
                    !LauncherSecurity.IsAllowedApiUri(changelogUri)) {
                    RenderChangelogUnavailable();
                    return;
                }

                string responseJson = await DownloadTextWithLimitAsync(changelogUri, LauncherSecurity.MaxChangelogPayloadBytes);
                List<LauncherChangelogEntry> loadedEntries;
                if (ChangelogService.TryReadEntries(responseJson, out loadedEntries)) {
                    changelogEntries = loadedEntries;
                    RenderChangelogEntries();
                    if (changelogPanel.Visibility == Visibility.Visible) {
                        MarkVisibleChangelogEntriesRead();
                    } else {
                        UpdateChangelogUnreadBadge();
                    }
                }
            } catch {
                RenderChangelogUnavailable();
            }
        }

        /// <summary>
        /// Fills three fixed slots from the first three entries. With two entries the third slot is
        /// blanked, and with none slot 0 shows a placeholder. The date slot uses DisplayDate and
        /// falls back to CreatedAt when DisplayDate is blank.
        /// </summary>
        private void RenderChangelogEntries() {
            TextBlock[] categoryBlocks = new[] { changelogCategory0, changelogCategory1, changelogCategory2 };
            TextBlock[] dateBlocks = new[] { changelogDate0, changelogDate1, changelogDate2 };
            TextBlock[] titleBlocks = new[] { changelogTitle0, changelogTitle1, changelogTitle2 };
            TextBlock[] bodyBlocks = new[] { changelogBody0, changelogBody1, changelogBody2 };

            if (changelogEntries.Count == 0) {
                changelogCategory0.Text = "INFO";
                changelogDate0.Text = "--";
                changelogTitle0.Text = "No changelog entries yet";
                changelogBody0.Text = "Check back later.";
                changelogCategory1.Text = "";
                changelogDate1.Text = "";
                changelogTitle1.Text = "";
                changelogBody1.Text = "";
                changelogCategory2.Text = "";
                changelogDate2.Text = "";
                changelogTitle2.Text = "";
                changelogBody2.Text = "";
                return;
            }

            for (int i = 0; i < categoryBlocks.Length; i++) {
                if (i < changelogEntries.Count) {
                    LauncherChangelogEntry entry = changelogEntries[i];
                    categoryBlocks[i].Text = entry.Category.ToUpperInvariant();
                    dateBlocks[i].Text = string.IsNullOrWhiteSpace(entry.DisplayDate) ? entry.CreatedAt : entry.DisplayDate;
                    titleBlocks[i].Text = entry.Title;
                    bodyBlocks[i].Text = entry.Body;
                } else {
                    categoryBlocks[i].Text = "";
                    dateBlocks[i].Text = "";
                    titleBlocks[i].Text = "";
                    bodyBlocks[i].Text = "";
                }
            }
        }

        /// <summary>
        /// Also empties changelogEntries, so a later MarkVisibleChangelogEntriesRead has nothing to
        /// mark, and the unread badge is hidden.
        /// </summary>
        private void RenderChangelogUnavailable() {
            changelogEntries = new List<LauncherChangelogEntry>();
            changelogCategory0.Text = "INFO";
            changelogDate0.Text = "--";
            changelogTitle0.Text = "Changelog unavailable";
            changelogBody0.Text = "Try again later.";
            changelogCategory1.Text = "";
            changelogDate1.Text = "";
            changelogTitle1.Text = "";
            changelogBody1.Text = "";
            changelogCategory2.Text = "";
            changelogDate2.Text = "";
            changelogTitle2.Text = "";
            changelogBody2.Text = "";
            changelogUnreadBadge.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// The badge is visible only when ChangelogService.HasUnread reports unread entries among
        /// the loaded list, given the stored read ids.
        /// </summary>
        private void UpdateChangelogUnreadBadge() {
            changelogUnreadBadge.Visibility = ChangelogService.HasUnread(changelogEntries, readChangelogIds)
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        /// <summary>
        /// Returns whether slot serverIndex is shown. A missing config collapses and disables the
        /// slot, and a hidden server collapses it. For a shown slot the button mode comes from the
        /// local version. No version or an empty folder means Download, a version differing from
        /// server.clientVersion means update labelled with the new version, and an exact match
        /// means play labelled with the local version.
        /// </summary>
        private bool PrepareServer(int serverIndex) {
            ServerButtonState state = serverStates[serverIndex];
            LauncherConfig.ServerConfig server = GetServerConfig(serverIndex);
            if (server == null) {
                state.Panel.Visibility = Visibility.Collapsed;
                state.Name.Text = "NOT SET";
                state.Status.Content = "Config";
                state.Tooltip.Text = "Server not configured";
                state.Button.IsEnabled = false;
                return false;
            }

            // Config is stored before the visibility test, so hidden slots still carry their
            // server config.
            state.Config = server;
            if (!LauncherSecurity.IsServerVisible(server.visible, server.hidden)) {
                state.Panel.Visibility = Visibility.Collapsed;
                return false;
            }
            state.Panel.Visibility = Visibility.Visible;
            // The name falls back from name to clientFolder to "Server", is capped at 32
            // characters and upper-cased.
            state.Name.Text = LauncherSecurity.SanitizeDisplayText(server.name ?? server.clientFolder ?? "Server", 32).ToUpperInvariant();
            state.Downloaded = false;
            state.Progress.Visibility = Visibility.Collapsed;
            state.Button.Visibility = Visibility.Visible;
            ApplyServerHighlight(state, server.highlight);
            ApplyServerNewBadge(state, server.isNew || server.newBadge);

            // Recovery runs before the version read, so whatever it restores is seen by
            // GetLocalClientVersion and IsClientFolderMissing.
            TryRecoverExistingClientInstall(server);
            string localVersion = GetLocalClientVersion(server);
            bool clientMissing = string.IsNullOrEmpty(localVersion) || IsClientFolderMissing(server);
            // Plain ordinal string comparison. Local "1.2.0" against configured "1.2.1" marks the
            // slot for update, and so does any other difference, including an older configured
            // version.
            state.NeedUpdate = clientMissing || localVersion != server.clientVersion;
            if (clientMissing) {
                SetServerButtonState(state, "Download", true);
            } else if (state.NeedUpdate) {
                SetServerButtonState(state, server.clientVersion, true);
                state.Tooltip.Text = "Update";
            } else {
                SetServerButtonState(state, localVersion, false);
            }

            return true;
        }

        /// <summary>
        /// Reuses slot 0 as a disabled notice. Its button is dimmed to 45% opacity, and the
        /// highlight and new badge are cleared.
        /// </summary>
        private void ShowNoServersAvailable() {
            ServerButtonState state = serverStates[0];
            state.Panel.Visibility = Visibility.Visible;
            state.Name.Text = "NO SERVERS";
            state.Status.Content = "Unavailable";
            state.Tooltip.Text = "No servers are currently available.";
            state.Button.IsEnabled = false;
            state.Button.Opacity = 0.45;
            state.Progress.Visibility = Visibility.Collapsed;
            ApplyServerHighlight(state, false);
            ApplyServerNewBadge(state, false);
        }

        /// <summary>
        /// Highlighted slots get an amber glow with zero shadow depth and gold name text. Other
        /// slots drop the effect and get grey text. Both branches set the foreground, so a slot
        /// that loses its highlight is fully reset.
        /// </summary>
        private void ApplyServerHighlight(ServerButtonState state, bool highlight) {
            if (highlight) {
                state.Panel.Effect = new DropShadowEffect {
                    Color = Color.FromRgb(221, 147, 35),
                    BlurRadius = 18,
                    ShadowDepth = 0,
                    Opacity = 0.72
                };
                state.Name.Foreground = new SolidColorBrush(Color.FromRgb(242, 208, 109));
            } else {
                state.Panel.Effect = null;
                state.Name.Foreground = new SolidColorBrush(Color.FromRgb(144, 144, 144));
            }
        }

        private void ApplyServerNewBadge(ServerButtonState state, bool isNew) {
            state.NewBadge.Visibility = isNew
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        /// <summary>
        /// Returns null for a missing servers array or an out-of-range index, which PrepareServer
        /// shows as not set. Configured servers beyond the fourth slot are never reached, because
        /// every caller loops over serverStates.
        /// </summary>
        private LauncherConfig.ServerConfig GetServerConfig(int index) {
            if (launcherConfig.servers == null || index < 0 || index >= launcherConfig.servers.Length) {
                return null;
            }

            return launcherConfig.servers[index];
        }

        /// <summary>
        /// Every client path below starts here; the folder layout under the clients root is decided
        /// by ClientInstallRecoveryService.GetServerPath.
        /// </summary>
        private string GetServerPath(LauncherConfig.ServerConfig server) {
            return ClientInstallRecoveryService.GetServerPath(LauncherSecurity.GetDefaultClientsRoot(), server);
        }

        /// <summary>
        /// The installed version lives in a launcher_config.json inside the client folder, written
        /// by SaveLocalClientVersion after a successful install.
        /// </summary>
        private string GetLocalConfigPath(LauncherConfig.ServerConfig server) {
            return Path.Combine(GetServerPath(server), "launcher_config.json");
        }

        /// <summary>
        /// The package zip is saved inside the client folder itself. The backup and restore loops
        /// skip it by comparing with GetZipPathForRoot, which must build the same path.
        /// </summary>
        private string GetZipPath(LauncherConfig.ServerConfig server) {
            return Path.Combine(GetServerPath(server), "client.zip");
        }

        /// <summary>
        /// The configured executable is reduced to a relative path by
        /// LauncherSecurity.GetSafeExecutableRelativePath before being joined to the folder.
        /// IsClientRunning and the play branch both use this result.
        /// </summary>
        private string GetClientExecutablePath(LauncherConfig.ServerConfig server) {
            string serverPath = GetServerPath(server);
            string relativeExecutablePath = LauncherSecurity.GetSafeExecutableRelativePath(serverPath, server.clientExecutable);
            return Path.Combine(serverPath, relativeExecutablePath);
        }

        private bool IsClientFolderMissing(LauncherConfig.ServerConfig server) {
            string serverPath = GetServerPath(server);
            return !HasClientFiles(serverPath);
        }

        /// <summary>
        /// A folder counts as installed only if it exists and has at least one entry. I/O errors
        /// count as missing, which leads to a Download button instead of an exception.
        /// </summary>
        private bool HasClientFiles(string serverPath) {
            try {
                return Directory.Exists(serverPath) && Directory.EnumerateFileSystemEntries(serverPath).Any();
            } catch {
                return false;
            }
        }

        /// <summary>
        /// Returns "" for a missing file, a file over MaxLocalStateBytes, unreadable or malformed
        /// JSON, or a null object, and callers treat "" as no client installed. The size check
        /// happens before the read, so an oversized file is never loaded.
        /// </summary>
        private string GetLocalClientVersion(LauncherConfig.ServerConfig server) {
            string localConfigPath = GetLocalConfigPath(server);
            if (!File.Exists(localConfigPath)) {
                return "";
            }

            try {
                FileInfo configInfo = new FileInfo(localConfigPath);
                if (configInfo.Length > LauncherSecurity.MaxLocalStateBytes) {
                    return "";
                }

                LauncherConfig.LocalClientVersion localConfig = JsonConvert.DeserializeObject<LauncherConfig.LocalClientVersion>(File.ReadAllText(localConfigPath));
                return localConfig != null ? LauncherSecurity.SanitizeDisplayText(localConfig.clientVersion, 32) : "";
            } catch {
                return "";
            }
        }

        /// <summary>
        /// Creates the folder first because WriteAllText needs it, then writes only clientVersion,
        /// indented. It is the last step of a successful install, so the version read by
        /// PrepareServer changes only after the new files are in place.
        /// </summary>
        private void SaveLocalClientVersion(LauncherConfig.ServerConfig server) {
            string localConfigPath = GetLocalConfigPath(server);
            Directory.CreateDirectory(Path.GetDirectoryName(localConfigPath));
            LauncherConfig.LocalClientVersion localConfig = new LauncherConfig.LocalClientVersion {
                clientVersion = server.clientVersion
            };
            File.WriteAllText(localConfigPath, JsonConvert.SerializeObject(localConfig, Formatting.Indented));
        }

        /// <summary>
        /// Errors from recovery are swallowed so one broken folder cannot stop its slot from being
        /// prepared.
        /// </summary>
        private void TryRecoverExistingClientInstall(LauncherConfig.ServerConfig server) {
            try {
                ClientInstallRecoveryService.RecoverExistingClientInstall(LauncherSecurity.GetDefaultClientsRoot(), server);
            } catch {
            }
        }

        /// <summary>
        /// updateMode picks the update or play button image, icon and tooltip. The status text is
        /// capped at 32 characters through SanitizeDisplayText.
        /// </summary>
        private void SetServerButtonState(ServerButtonState state, string status, bool updateMode) {
            state.Button.Background = LoadImageBrush(updateMode ? "button_update.png" : "button_play.png");
            state.Icon.Source = LoadBitmap(updateMode ? "icon_update.png" : "icon_play.png");
            state.Status.Content = LauncherSecurity.SanitizeDisplayText(status, 32);
            state.Status.Visibility = Visibility.Visible;
            state.Tooltip.Text = updateMode ? "Update" : "Play Game";
        }

        private ImageBrush LoadImageBrush(string assetName) {
            return new ImageBrush(LoadBitmap(assetName));
        }

        /// <summary>
        /// Loads a bundled image from the application's Assets folder. Because the second argument
        /// is an absolute pack URI, the base URI does not change the result.
        /// </summary>
        private System.Windows.Media.Imaging.BitmapImage LoadBitmap(string assetName) {
            return new System.Windows.Media.Imaging.BitmapImage(new Uri(BaseUriHelper.GetBaseUri(this), "pack://application:,,,/Assets/" + assetName));
        }

        /// <summary>
        /// Synchronous variant. A configured HTTPS URL is downloaded into the cache and loaded
        /// fully into memory. A non-HTTPS URL, a host rejected inside DownloadRemoteImage, or any
        /// download or decode failure falls back to the bundled asset.
        /// </summary>
        private System.Windows.Media.Imaging.BitmapImage LoadBitmapFromConfig(string configuredUrl, string fallbackAssetName) {
            if (!string.IsNullOrWhiteSpace(configuredUrl)) {
                try {
                    Uri remoteImageUri;
                    if (!LauncherSecurity.TryCreateHttpsUri(configuredUrl, out remoteImageUri)) {
                        return LoadBitmap(fallbackAssetName);
                    }
                    string localPath = DownloadRemoteImage(remoteImageUri, fallbackAssetName);
                    System.Windows.Media.Imaging.BitmapImage image = new System.Windows.Media.Imaging.BitmapImage();
                    image.BeginInit();
                    image.UriSource = new Uri(localPath, UriKind.Absolute);
                    image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                    image.CreateOptions = System.Windows.Media.Imaging.BitmapCreateOptions.IgnoreImageCache;
                    image.EndInit();
                    image.Freeze();
                    return image;
                } catch {
                }
            }

            return LoadBitmap(fallbackAssetName);
        }

        /// <summary>
        /// Returns null rather than a fallback, so the caller keeps the image it already shows. The
        /// download and decode run on a pool thread. OnLoad caching reads the whole file during
        /// EndInit, and Freeze makes the image usable from the UI thread.
        /// </summary>
        private async Task<System.Windows.Media.Imaging.BitmapImage> TryLoadRemoteBitmapAsync(string configuredUrl, string fallbackAssetName) {
            Uri remoteImageUri;
            if (!LauncherSecurity.TryCreateHttpsUri(configuredUrl, out remoteImageUri) ||
                !LauncherSecurity.IsAllowedRemoteImageUri(remoteImageUri)) {
                return null;
            }

            try {
                return await Task.Run(() => {
                    string localPath = DownloadRemoteImage(remoteImageUri, fallbackAssetName);
                    System.Windows.Media.Imaging.BitmapImage image = new System.Windows.Media.Imaging.BitmapImage();
                    image.BeginInit();
                    image.UriSource = new Uri(localPath, UriKind.Absolute);
                    image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                    image.CreateOptions = System.Windows.Media.Imaging.BitmapCreateOptions.IgnoreImageCache;
                    image.EndInit();
                    // Rejects images above 20,000,000 pixels: 5000 by 4000 passes, 5000 by 4001
                    // does not. The product is computed as long so large dimensions cannot
                    // overflow int.
                    if ((long)image.PixelWidth * image.PixelHeight > 20000000L) {
                        return null;
                    }
                    image.Freeze();
                    return image;
                });
            } catch {
                return null;
            }
        }

        /// <summary>
        /// Downloads a remote image into the cache folder and returns the local path. The file name
        /// is the fallback asset name plus the URL's extension, or the asset's own extension when
        /// the URL has none, so each asset has one cache file that each download overwrites. The
        /// method blocks on .Result, so it must run off the UI thread, as TryLoadRemoteBitmapAsync
        /// does.
        /// </summary>
        private string DownloadRemoteImage(Uri remoteImageUri, string fallbackAssetName) {
            if (!LauncherSecurity.IsAllowedRemoteImageUri(remoteImageUri)) {
                throw new InvalidOperationException("Remote image URL is not allowed.");
            }

            string cacheRoot = LauncherSecurity.GetDefaultCacheRoot();
            Directory.CreateDirectory(cacheRoot);
            string extension = Path.GetExtension(remoteImageUri.AbsolutePath);
            if (string.IsNullOrWhiteSpace(extension)) {
                extension = Path.GetExtension(fallbackAssetName);
            }
            string localPath = Path.Combine(cacheRoot, LauncherSecurity.SanitizePathPart(fallbackAssetName) + extension);

            // Automatic redirects are off so each hop can be checked against the image allow list.
            // The loop makes at most four requests, so up to three redirects are followed. A
            // relative Location is resolved against the current URI.
            using (HttpClientHandler handler = new HttpClientHandler()) {
                handler.AllowAutoRedirect = false;
                using (HttpClient client = new HttpClient(handler)) {
                    client.Timeout = TimeSpan.FromSeconds(10);
                    Uri currentUri = remoteImageUri;
                    for (int redirectCount = 0; redirectCount < 4; redirectCount++) {
                        using (HttpResponseMessage response = client.GetAsync(currentUri, HttpCompletionOption.ResponseHeadersRead).Result) {
                            if (IsRedirect(response)) {
                                Uri location = response.Headers.Location;
                                if (location == null) {
                                    throw new InvalidOperationException("Remote image redirect did not include a target.");
                                }
                                currentUri = location.IsAbsoluteUri ? location : new Uri(currentUri, location);
                                if (!LauncherSecurity.IsAllowedRemoteImageUri(currentUri)) {
                                    throw new InvalidOperationException("Remote image redirect host is not allowed.");
                                }
                                continue;
                            }

                            // Non-success statuses throw here. The declared length is checked
                            // first to fail early, and CopyWithLimit enforces the same cap on the
                            // bytes actually read, because the header may be absent.
                            response.EnsureSuccessStatusCode();
                            long? contentLength = response.Content.Headers.ContentLength;
                            if (contentLength.HasValue && contentLength.Value > LauncherSecurity.MaxRemoteImageBytes) {
                                throw new InvalidOperationException("Remote image is too large.");
                            }
                            using (Stream input = response.Content.ReadAsStreamAsync().Result)
                            using (FileStream output = new FileStream(localPath, FileMode.Create, FileAccess.Write, FileShare.None)) {
                                CopyWithLimit(input, output, LauncherSecurity.MaxRemoteImageBytes);
                            }
                            return localPath;
                        }
                    }
                }
            }

            throw new InvalidOperationException("Too many remote image redirects.");
        }

        /// <summary>
        /// Copies in 80 KB chunks and throws as soon as the running total passes maxBytes. The
        /// chunk that crosses the limit is not written, but earlier chunks are, so a file target
        /// may hold a partial copy. With maxBytes 100000, the second 81920-byte read brings the
        /// total to 163840 and throws.
        /// </summary>
        private void CopyWithLimit(Stream source, Stream target, long maxBytes) {
            byte[] buffer = new byte[81920];
            long totalRead = 0;
            int read;
            while ((read = source.Read(buffer, 0, buffer.Length)) > 0) {
                totalRead += read;
                if (totalRead > maxBytes) {
                    throw new InvalidOperationException("Downloaded file exceeded the allowed size.");
                }
                target.Write(buffer, 0, read);
            }
        }

        /// <summary>
        /// Follows the same redirect and size rules as DownloadRemoteImage, but asynchronously,
        /// with a 5-second timeout and the API allow list. The body is buffered in memory up to
        /// maxBytes and decoded as UTF-8.
        /// </summary>
        private async Task<string> DownloadTextWithLimitAsync(Uri uri, long maxBytes) {
            if (!LauncherSecurity.IsAllowedApiUri(uri)) {
                throw new InvalidOperationException("API URL is not allowed.");
            }

            using (HttpClientHandler handler = new HttpClientHandler()) {
                handler.AllowAutoRedirect = false;
                using (HttpClient client = new HttpClient(handler)) {
                    client.Timeout = TimeSpan.FromSeconds(5);
                    Uri currentUri = uri;
                    for (int redirectCount = 0; redirectCount < 4; redirectCount++) {
                        using (HttpResponseMessage response = await client.GetAsync(currentUri, HttpCompletionOption.ResponseHeadersRead)) {
                            if (IsRedirect(response)) {
                                Uri location = response.Headers.Location;
                                if (location == null) {
                                    throw new InvalidOperationException("API redirect did not include a target.");
                                }
                                currentUri = location.IsAbsoluteUri ? location : new Uri(currentUri, location);
                                if (!LauncherSecurity.IsAllowedApiUri(currentUri)) {
                                    throw new InvalidOperationException("API redirect host is not allowed.");
                                }
                                continue;
                            }

                            response.EnsureSuccessStatusCode();
                            long? contentLength = response.Content.Headers.ContentLength;
                            if (contentLength.HasValue && contentLength.Value > maxBytes) {
                                throw new InvalidOperationException("Status payload is too large.");
                            }
                            using (Stream input = await response.Content.ReadAsStreamAsync())
                            using (MemoryStream output = new MemoryStream()) {
                                CopyWithLimit(input, output, maxBytes);
                                return Encoding.UTF8.GetString(output.ToArray());
                            }
                        }
                    }
                }
            }

            throw new InvalidOperationException("Too many API redirects.");
        }

        /// <summary>
        /// After an install, three JSON files in the client's cache folder are marked read-only,
        /// and missing ones are skipped. The delete helpers clear this flag before deleting, so
        /// later updates can still remove them.
        /// </summary>
        private void AddReadOnly(LauncherConfig.ServerConfig server) {
            string cachePath = Path.Combine(GetServerPath(server), "cache");
            SetReadOnly(Path.Combine(cachePath, "eventschedule.json"));
            SetReadOnly(Path.Combine(cachePath, "boostedcreature.json"));
            SetReadOnly(Path.Combine(cachePath, "onlinenumbers.json"));
        }

        private void SetReadOnly(string path) {
            if (File.Exists(path)) {
                File.SetAttributes(path, File.GetAttributes(path) | FileAttributes.ReadOnly);
            }
        }

        /// <summary>
        /// Failures are ignored so an attribute error never fails an install that has already
        /// finished.
        /// </summary>
        private void TryAddReadOnly(LauncherConfig.ServerConfig server) {
            try {
                AddReadOnly(server);
            } catch {
            }
        }

        private void TryRemoveLegacyServerShortcuts() {
            try {
                RemoveLegacyServerShortcuts();
            } catch {
            }
        }

        /// <summary>
        /// Deletes desktop shortcuts that point at this launcher's own executable. Candidate names
        /// are a fixed set plus each configured server's clientFolder, or its name when the folder
        /// is blank, held in a set that ignores case. Each existing .lnk is opened through the
        /// WScript.Shell COM object to read its target, and it is deleted only when that target
        /// equals the launcher path.
        /// </summary>
        private void RemoveLegacyServerShortcuts() {
            string desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            if (string.IsNullOrWhiteSpace(desktopPath) || !Directory.Exists(desktopPath)) {
                return;
            }

            string launcherPath = Path.GetFullPath(Assembly.GetExecutingAssembly().Location.Replace(".dll", ".exe"));
            HashSet<string> allowedShortcutNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
                "S1Evnevex",
                "S2RPGEvnevex",
                "S3Evnevex",
                "TestServer",
                "S1LongTerm",
                "S2RPG",
                "S3Season3"
            };
            if (launcherConfig.servers != null) {
                foreach (LauncherConfig.ServerConfig server in launcherConfig.servers) {
                    if (server == null) {
                        continue;
                    }

                    string shortcutName = LauncherSecurity.SanitizePathPart(string.IsNullOrWhiteSpace(server.clientFolder) ? server.name : server.clientFolder);
                    if (!string.IsNullOrWhiteSpace(shortcutName)) {
                        allowedShortcutNames.Add(shortcutName);
                    }
                }
            }
            // Without the WScript.Shell ProgID registered, nothing is removed.
            Type shellType = Type.GetTypeFromProgID("WScript.Shell");
            if (shellType == null) {
                return;
            }

            dynamic shell = Activator.CreateInstance(shellType);
            try {
                foreach (string shortcutName in allowedShortcutNames) {
                    // The shortcut path is built through GetSafeZipDestination with the desktop
                    // folder as root.
                    string shortcutPath = LauncherSecurity.GetSafeZipDestination(desktopPath, shortcutName + ".lnk");
                    if (!File.Exists(shortcutPath)) {
                        continue;
                    }

                    bool shouldDelete = false;
                    dynamic shortcut = shell.CreateShortcut(shortcutPath);
                    try {
                        shouldDelete = IsSamePath(Convert.ToString(shortcut.TargetPath), launcherPath);
                    } finally {
                        // Both COM objects are released in finally blocks, so reading a broken
                        // shortcut does not leak them.
                        Marshal.FinalReleaseComObject(shortcut);
                    }

                    if (shouldDelete) {
                        File.Delete(shortcutPath);
                    }
                }
            } finally {
                Marshal.FinalReleaseComObject(shell);
            }
        }

        /// <summary>
        /// Compares two paths after GetFullPath, ignoring case. A blank or unparsable path counts
        /// as different, so a shortcut with an unreadable target is kept.
        /// </summary>
        private static bool IsSamePath(string firstPath, string secondPath) {
            if (string.IsNullOrWhiteSpace(firstPath) || string.IsNullOrWhiteSpace(secondPath)) {
                return false;
            }

            try {
                return string.Equals(Path.GetFullPath(firstPath), Path.GetFullPath(secondPath), StringComparison.OrdinalIgnoreCase);
            } catch {
                return false;
            }
        }

        /// <summary>
        /// Downloads and installs one slot's client and leaves it in play mode, or throws. The full
        /// server path is the busy key, so two slots that resolve to the same folder cannot update
        /// at once. A checksum error deletes the zip and triggers exactly one more attempt with
        /// caches bypassed. Any other failure deletes the zip and rethrows to ServerButton_Click.
        /// The finally block always releases the key and restores the button.
        /// </summary>
        private async Task UpdateClientAsync(int serverIndex) {
            ServerButtonState state = serverStates[serverIndex];
            LauncherConfig.ServerConfig server = state.Config;
            string serverPath = Path.GetFullPath(GetServerPath(server));
            // A second click during a download ends here. ServerButton_Click shows the message on
            // the slot.
            if (!TryBeginUpdate(serverPath)) {
                throw new InvalidOperationException("This client is already updating.");
            }

            try {
                if (!Directory.Exists(serverPath)) {
                    Directory.CreateDirectory(serverPath);
                }
                // Checked before downloading and again in InstallClientPackage after extraction,
                // because the game can be started while the download runs.
                if (IsClientRunning(server)) {
                    throw new InvalidOperationException("Close the game client before updating.");
                }

                state.Progress.Value = 0;
                state.Progress.Visibility = Visibility.Visible;
                state.Status.Content = "Starting...";
                state.Button.Visibility = Visibility.Collapsed;
                state.DownloadCancelledByLimit = false;
                Uri downloadUri;
                if (!LauncherSecurity.TryCreateHttpsUri(server.newClientUrl, out downloadUri)) {
                    throw new InvalidOperationException("Client download URL must use HTTPS.");
                }
                if (!LauncherSecurity.IsAllowedPackageUri(downloadUri)) {
                    throw new InvalidOperationException("Client download host is not allowed.");
                }

                try {
                    await DownloadAndInstallClientPackageAsync(server, state, downloadUri, false);
                } catch (Exception ex) when (IsClientPackageChecksumError(ex)) {
                    DeleteFileIfExists(GetZipPath(server));
                    state.Status.Content = "Retrying...";
                    state.Tooltip.Text = "Package verification failed. Downloading a fresh copy...";
                    await DownloadAndInstallClientPackageAsync(server, state, downloadUri, true);
                }
                TryAddReadOnly(server);
                state.NeedUpdate = false;
                state.Downloaded = true;
                // The copy loop caps the bar at 99, so 100 appears only here after the install
                // succeeds, just before the finally hides the bar.
                state.Progress.Value = 100;
                SetServerButtonState(state, server.clientVersion, false);
            } catch {
                DeleteFileIfExists(GetZipPath(server));
                throw;
            } finally {
                EndUpdate(serverPath);
                state.Progress.Visibility = Visibility.Collapsed;
                state.Button.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// HashSet.Add returns false for a path already present, which is the refusal signal. The
        /// lock makes the check and the add one step.
        /// </summary>
        private bool TryBeginUpdate(string serverPath) {
            lock (activeUpdateLock) {
                return activeUpdatePaths.Add(serverPath);
            }
        }

        private void EndUpdate(string serverPath) {
            lock (activeUpdateLock) {
                activeUpdatePaths.Remove(serverPath);
            }
        }

        /// <summary>
        /// Looks up processes by the executable's file name and compares each main module path,
        /// ignoring case, so a program with the same name elsewhere does not count. Processes whose
        /// module cannot be read are skipped, and each Process object is disposed. A missing
        /// executable means not running.
        /// </summary>
        private bool IsClientRunning(LauncherConfig.ServerConfig server) {
            string executablePath = GetClientExecutablePath(server);
            if (!File.Exists(executablePath)) {
                return false;
            }

            foreach (Process process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(executablePath))) {
                try {
                    if (String.Equals(process.MainModule.FileName, executablePath, StringComparison.OrdinalIgnoreCase)) {
                        return true;
                    }
                } catch {
                } finally {
                    process.Dispose();
                }
            }

            return false;
        }

        /// <summary>
        /// A required launcher update blocks everything and shows its panel with either the blocked
        /// reason or the version to install. Otherwise a slot that needs an update, or whose folder
        /// has become empty, downloads. A ready slot starts the client and closes the launcher.
        /// </summary>
        private async void ServerButton_Click(object sender, RoutedEventArgs e) {
            int serverIndex = GetServerIndex(sender);
            ServerButtonState state = serverStates[serverIndex];
            LauncherConfig.ServerConfig server = state.Config;
            if (server == null) {
                return;
            }

            if (launcherUpdateInfo.IsRequired) {
                ShowRequiredUpdatePanel();
                if (!launcherUpdateInfo.IsAvailable) {
                    requiredUpdateStatusText.Text = string.IsNullOrWhiteSpace(launcherUpdateInfo.BlockedReason)
                        ? "Required launcher update is temporarily unavailable."
                        : launcherUpdateInfo.BlockedReason;
                } else {
                    requiredUpdateStatusText.Text = "Update to v" + launcherUpdateInfo.LatestVersion + " is required before playing.";
                }
                return;
            }

            if (state.NeedUpdate || IsClientFolderMissing(server)) {
                try {
                    await UpdateClientAsync(serverIndex);
                } catch (Exception ex) {
                    ShowClientActionError(state, ex);
                    state.Button.Visibility = Visibility.Visible;
                    state.Progress.Visibility = Visibility.Collapsed;
                }
            } else {
                string executablePath = GetClientExecutablePath(server);
                if (File.Exists(executablePath)) {
                    try {
                        // The client starts with its own folder as working directory. The launcher
                        // closes only if the start call returns without throwing.
                        Process.Start(new ProcessStartInfo(executablePath) { WorkingDirectory = Path.GetDirectoryName(executablePath), UseShellExecute = true });
                        Close();
                    } catch (Exception ex) {
                        state.Status.Content = "Launch error";
                        state.Tooltip.Text = ex.Message;
                    }
                } else {
                    // The executable vanished since preparation, so the slot flips to Download,
                    // and the next click downloads instead of launching.
                    state.NeedUpdate = true;
                    SetServerButtonState(state, "Download", true);
                }
            }
        }

        /// <summary>
        /// Two stages in fixed order. The download resumes on the UI context so progress can update
        /// controls. Extraction and file moves then run on a pool thread, where
        /// InstallClientPackage must not touch any control.
        /// </summary>
        private async Task DownloadAndInstallClientPackageAsync(LauncherConfig.ServerConfig server, ServerButtonState state, Uri downloadUri, bool bypassCache) {
            await DownloadClientPackageAsync(server, state, downloadUri, GetZipPath(server), bypassCache);
            await Task.Run(() => InstallClientPackage(server));
        }

        private async Task DownloadClientPackageAsync(LauncherConfig.ServerConfig server, ServerButtonState state, Uri initialUri, string targetPath, bool bypassCache) {
            long maxZipBytes = LauncherSecurity.SafePositiveLimit(server.maxClientZipBytes, LauncherSecurity.DefaultMaxClientZipBytes, LauncherSecurity.DefaultMaxClientZipBytes);
            Uri currentUri = bypassCache ? LauncherSecurity.AddCacheBuster(initialUri, "clientPackage") : initialUri;
            using (HttpClientHandler handler = new HttpClientHandler()) {
                handler.AllowAutoRedirect = false;
                using (HttpClient client = new HttpClient(handler)) {
                    client.Timeout = TimeSpan.FromMinutes(30);
                    if (bypassCache) {
                        client.DefaultRequestHeaders.CacheControl = new CacheControlHeaderValue {
                            NoCache = true,
                            NoStore = true,
                            MaxAge = TimeSpan.Zero
                        };
                        client.DefaultRequestHeaders.Pragma.ParseAdd("no-cache");
                    }

                    for (int redirectCount = 0; redirectCount < 6; redirectCount++) {
                        using (HttpResponseMessage response = await client.GetAsync(currentUri, HttpCompletionOption.ResponseHeadersRead)) {
                            if (IsRedirect(response)) {
                                Uri location = response.Headers.Location;
                                if (location == null) {
                                    throw new InvalidOperationException("Download redirect did not include a target.");
                                }
                                currentUri = location.IsAbsoluteUri ? location : new Uri(currentUri, location);
                                if (!LauncherSecurity.IsAllowedPackageUri(currentUri)) {
                                    throw new InvalidOperationException("Download redirect host is not allowed.");
                                }
                                continue;
                            }

                            response.EnsureSuccessStatusCode();

                            long? contentLength = response.Content.Headers.ContentLength;
                            if (contentLength.HasValue && contentLength.Value > maxZipBytes) {
                                throw new InvalidOperationException("Client package is too large.");
                            }

                            // FileMode.Create truncates any zip left by an earlier attempt.
                            Directory.CreateDirectory(Path.GetDirectoryName(targetPath));
                            using (Stream source = await response.Content.ReadAsStreamAsync())
                            using (FileStream target = new FileStream(targetPath, FileMode.Create, FileAccess.Write, FileShare.None)) {
                                await CopyPackageWithProgressAsync(source, target, maxZipBytes, contentLength, state);
                            }
                            return;
                        }
                    }
                }
            }

            throw new InvalidOperationException("Too many download redirects.");
        }

        /// <summary>
        /// Walks the exception and all inner exceptions and matches on message text. The messages
        /// thrown by VerifyClientPackage must keep the phrase "Client package checksum" for the
        /// retry and the checksum error display to keep working.
        /// </summary>
        private bool IsClientPackageChecksumError(Exception ex) {
            for (Exception current = ex; current != null; current = current.InnerException) {
                if (current.Message.IndexOf("Client package checksum", StringComparison.OrdinalIgnoreCase) >= 0) {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Checksum failures get a fixed short status and a hint in the tooltip. Other errors show
        /// up to 24 characters of the message as status and the full message as tooltip.
        /// </summary>
        private void ShowClientActionError(ServerButtonState state, Exception ex) {
            string detail = GetMostHelpfulExceptionMessage(ex);
            if (IsClientPackageChecksumError(ex)) {
                state.Status.Content = "Checksum error";
                state.Tooltip.Text = detail + " Try again in a moment if the update was just published.";
            } else {
                state.Status.Content = LauncherSecurity.SanitizeDisplayText(detail, 24);
                state.Tooltip.Text = detail;
            }
        }

        /// <summary>
        /// Returns the innermost exception's message, or a generic text when that message is blank.
        /// For the rollback failure thrown by InstallClientPackage, the innermost exception comes
        /// from the original install error, so that is what the slot shows.
        /// </summary>
        private string GetMostHelpfulExceptionMessage(Exception ex) {
            Exception current = ex;
            while (current != null && current.InnerException != null) {
                current = current.InnerException;
            }

            if (current != null && !string.IsNullOrWhiteSpace(current.Message)) {
                return current.Message;
            }

            return "Operation failed.";
        }

        /// <summary>
        /// Counts 301, 302, 303, 307 and 308 as redirects, with 308 compared as a plain number. Any
        /// other 3xx status falls through to EnsureSuccessStatusCode and throws.
        /// </summary>
        private bool IsRedirect(HttpResponseMessage response) {
            int statusCode = (int)response.StatusCode;
            return statusCode == (int)HttpStatusCode.Moved
                || statusCode == (int)HttpStatusCode.Redirect
                || statusCode == (int)HttpStatusCode.RedirectMethod
                || statusCode == (int)HttpStatusCode.TemporaryRedirect
                || statusCode == 308;
        }

        /// <summary>
        /// Each chunk is written before the slot is updated. With a known length of 80 MB, 40 MB
        /// read shows 50% and "40.0 MB / 80.0 MB". Without a length only the running size is shown.
        /// The bar never passes 99 here.
        /// </summary>
        private async Task CopyPackageWithProgressAsync(Stream source, Stream target, long maxBytes, long? totalBytes, ServerButtonState state) {
            byte[] buffer = new byte[81920];
            long totalRead = 0;
            int read;
            while ((read = await source.ReadAsync(buffer, 0, buffer.Length)) > 0) {
                totalRead += read;
                if (totalRead > maxBytes) {
                    throw new InvalidOperationException("Client package is too large.");
                }
                await target.WriteAsync(buffer, 0, read);
                if (totalBytes.HasValue && totalBytes.Value > 0) {
                    state.Progress.Value = Math.Min(99, (double)totalRead / totalBytes.Value * 100);
                    state.Status.Content = SizeSuffix(totalRead) + " / " + SizeSuffix(totalBytes.Value);
                } else {
                    state.Status.Content = SizeSuffix(totalRead) + " / unknown";
                }
            }
            state.Status.Content = "Finishing...";
        }

        /// <summary>
        /// Install sequence: repair a previously interrupted update, recreate empty staging and
        /// backup folders, verify the zip, extract it into staging, check that the game is closed,
        /// and write the marker. Then the current non-preserved files move into backup, staging
        /// moves into place, and the version is recorded. backupCreated is set before the backup
        /// starts, so even a half-finished backup is restored on failure.
        /// </summary>
        private void InstallClientPackage(LauncherConfig.ServerConfig server) {
            string serverPath = GetServerPath(server);
            string stagingPath = LauncherSecurity.GetStagingRoot(serverPath);
            string backupPath = LauncherSecurity.GetBackupRoot(serverPath);
            string updateMarkerPath = GetUpdateMarkerPath(serverPath);
            HashSet<string> preservedPaths = GetPreservedPaths(serverPath, server);
            bool installSucceeded = false;
            bool backupCreated = false;
            bool restoreSucceeded = false;

            Directory.CreateDirectory(serverPath);
            RepairInterruptedUpdate(serverPath, stagingPath, backupPath, updateMarkerPath, preservedPaths);
            CleanDirectory(stagingPath);
            CleanDirectory(backupPath);
            Directory.CreateDirectory(stagingPath);
            Directory.CreateDirectory(backupPath);

            try {
                VerifyClientPackage(server);
                SafeZipExtractor.ExtractToDirectory(
                    GetZipPath(server),
                    stagingPath,
                    LauncherSecurity.SafePositiveLimit(server.maxExtractedBytes, LauncherSecurity.DefaultMaxExtractedClientBytes, LauncherSecurity.DefaultMaxExtractedClientBytes),
                    true);
                // Checked after the possibly long extraction and before anything in the live
                // folder moves.
                if (IsClientRunning(server)) {
                    throw new InvalidOperationException("Close the game client before updating.");
                }

                // Written before any live file moves. While it exists the folder may be half
                // updated, and RepairInterruptedUpdate uses it on the next install to restore the
                // backup.
                File.WriteAllText(updateMarkerPath, DateTime.UtcNow.ToString("O"));
                backupCreated = true;
                BackupCurrentInstall(serverPath, stagingPath, backupPath, preservedPaths);

                MoveDirectoryContents(stagingPath, serverPath, serverPath, preservedPaths);
                SaveLocalClientVersion(server);
                installSucceeded = true;
            } catch (Exception ex) {
                if (backupCreated) {
                    try {
                        RestoreBackup(serverPath, stagingPath, backupPath, preservedPaths);
                        restoreSucceeded = true;
                    } catch (Exception restoreEx) {
                        // A failed rollback is wrapped with the original error as inner exception,
                        // and the backup and marker stay on disk for the next attempt.
                        throw new InvalidOperationException("Update failed and rollback could not complete: " + restoreEx.Message, ex);
                    }
                }
                throw;
            } finally {
                // Staging is always discarded, but the backup only after success, since after a
                // failed restore it holds the only copy of the old files. The zip is deleted in
                // every case.
                SafeCleanDirectory(stagingPath);
                if (installSucceeded) {
                    SafeCleanDirectory(backupPath);
                }
                DeleteFileIfExists(GetZipPath(server));
                // The marker stays only when a backup was started and neither the install nor the
                // restore completed, which is the state RepairInterruptedUpdate restores from.
                if (installSucceeded || restoreSucceeded || !backupCreated) {
                    DeleteFileIfExists(updateMarkerPath);
                }
            }
        }

        private string GetUpdateMarkerPath(string serverPath) {
            return Path.Combine(serverPath, ".update-in-progress");
        }

        /// <summary>
        /// Acts only when the marker survived an earlier install. Staging is dropped, a non-empty
        /// backup is moved back over the folder, and the marker is removed. If the restore throws,
        /// the marker stays and the new install does not start.
        /// </summary>
        private void RepairInterruptedUpdate(string serverPath, string stagingPath, string backupPath, string updateMarkerPath, HashSet<string> preservedPaths) {
            if (!File.Exists(updateMarkerPath)) {
                return;
            }

            SafeCleanDirectory(stagingPath);
            if (Directory.Exists(backupPath) && Directory.EnumerateFileSystemEntries(backupPath).Any()) {
                RestoreBackup(serverPath, stagingPath, backupPath, preservedPaths);
            }

            DeleteFileIfExists(updateMarkerPath);
        }

        /// <summary>
        /// Rejects a missing or empty zip and one over the size limit, then decides on hashing. A
        /// valid expected SHA-256 is always compared, trimmed and ignoring case. Without a valid
        /// one, the package passes only when neither requireClientSha256 nor RequiresPackageHash
        /// asks for a hash. Otherwise "checksum is required" is thrown, which UpdateClientAsync
        /// treats like a mismatch.
        /// </summary>
        private void VerifyClientPackage(LauncherConfig.ServerConfig server) {
            string zipPath = GetZipPath(server);
            FileInfo packageInfo = new FileInfo(zipPath);
            if (!packageInfo.Exists || packageInfo.Length == 0) {
                throw new InvalidOperationException("Client package was not downloaded.");
            }

            long maxZipBytes = LauncherSecurity.SafePositiveLimit(server.maxClientZipBytes, LauncherSecurity.DefaultMaxClientZipBytes, LauncherSecurity.DefaultMaxClientZipBytes);
            if (packageInfo.Length > maxZipBytes) {
                throw new InvalidOperationException("Client package is too large.");
            }

            Uri packageUri;
            // A URL that fails to parse leaves packageUri null when it is passed to
            // RequiresPackageHash.
            Uri.TryCreate(server.newClientUrl, UriKind.Absolute, out packageUri);
            bool shouldVerify = server.requireClientSha256 || LauncherSecurity.RequiresPackageHash(packageUri);
            if (!LauncherSecurity.IsValidSha256(server.expectedClientSha256)) {
                if (shouldVerify) {
                    throw new InvalidOperationException("Client package checksum is required.");
                }
                return;
            }

            string actualHash = CalculateSha256(zipPath);
            if (!String.Equals(actualHash, server.expectedClientSha256.Trim(), StringComparison.OrdinalIgnoreCase)) {
                throw new InvalidOperationException("Client package checksum does not match.");
            }
        }

        /// <summary>
        /// Streams the file through SHA-256 and returns 64 lowercase hex characters, two for each
        /// of the 32 hash bytes.
        /// </summary>
        private string CalculateSha256(string path) {
            using (SHA256 sha256 = SHA256.Create())
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                byte[] hash = sha256.ComputeHash(stream);
                StringBuilder builder = new StringBuilder(hash.Length * 2);
                foreach (byte value in hash) {
                    builder.Append(value.ToString("x2"));
                }
                return builder.ToString();
            }
        }

        /// <summary>
        /// Each configured preserve path becomes a relative path through GetSafeRelativePath, and
        /// entries that make it throw are dropped silently. The set ignores case, matching how
        /// IsPreservedPath compares.
        /// </summary>
        private HashSet<string> GetPreservedPaths(string serverPath, LauncherConfig.ServerConfig server) {
            HashSet<string> preservedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (server.preservePaths == null) {
                return preservedPaths;
            }

            foreach (string path in server.preservePaths) {
                try {
                    preservedPaths.Add(LauncherSecurity.GetSafeRelativePath(serverPath, path));
                } catch {
                }
            }

            return preservedPaths;
        }

        private void BackupCurrentInstall(string serverPath, string stagingPath, string backupPath, HashSet<string> preservedPaths) {
            // The entry list is copied with ToArray before any moves, because the loop moves
            // entries out of the directory it enumerates. Staging, backup, the update marker and
            // the downloaded client.zip stay in place, since the install still needs them.
            foreach (string entry in Directory.EnumerateFileSystemEntries(serverPath).ToArray()) {
                if (IsReservedUpdatePath(entry, stagingPath, backupPath) || String.Equals(entry, GetZipPathForRoot(serverPath), StringComparison.OrdinalIgnoreCase)) {
                    continue;
                }
                // Each top-level entry goes to the same name under backup. Preserved parts are
                // filtered inside BackupFileSystemEntry.
                BackupFileSystemEntry(entry, Path.Combine(backupPath, Path.GetFileName(entry)), serverPath, preservedPaths);
            }
        }

        /// <summary>
        /// Rollback first deletes everything non-preserved in the server folder except staging,
        /// backup, the update marker and the downloaded client.zip, then moves the backup contents
        /// back in. Preserved paths are skipped by DeleteFileSystemEntry, so player data survives a
        /// rollback as well.
        /// </summary>
        private void RestoreBackup(string serverPath, string stagingPath, string backupPath, HashSet<string> preservedPaths) {
            foreach (string entry in Directory.EnumerateFileSystemEntries(serverPath).ToArray()) {
                if (IsReservedUpdatePath(entry, stagingPath, backupPath) || String.Equals(entry, GetZipPathForRoot(serverPath), StringComparison.OrdinalIgnoreCase)) {
                    continue;
                }
                DeleteFileSystemEntry(entry, serverPath, preservedPaths);
            }

            // Without a backup folder, the server folder keeps only preserved content and reserved
            // items after the deletions above.
            if (Directory.Exists(backupPath)) {
                MoveDirectoryContents(backupPath, serverPath, serverPath, preservedPaths);
            }
        }

        /// <summary>
        /// Preserved entries stay in the live folder, and reparse points are moved as they are
        /// without being entered. A directory holding preserved paths is split: its other children
        /// move one by one into a matching backup directory, then each side is removed if empty.
        /// Anything else moves whole. Example: with conf\chars preserved, conf\options.ini goes to
        /// backup while conf\chars stays.
        /// </summary>
        private void BackupFileSystemEntry(string source, string target, string serverPath, HashSet<string> preservedPaths) {
            string relativePath = GetRelativePath(serverPath, source);
            if (IsPreservedPath(relativePath, preservedPaths)) {
                return;
            }
            if (LauncherSecurity.IsReparsePoint(source)) {
                MoveFileSystemEntry(source, target);
                return;
            }

            if (Directory.Exists(source) && HasPreservedChild(relativePath, preservedPaths)) {
                Directory.CreateDirectory(target);
                foreach (string child in Directory.EnumerateFileSystemEntries(source).ToArray()) {
                    BackupFileSystemEntry(child, Path.Combine(target, Path.GetFileName(child)), serverPath, preservedPaths);
                }
                DeleteDirectoryIfEmpty(source);
                DeleteDirectoryIfEmpty(target);
                return;
            }

            MoveFileSystemEntry(source, target);
        }

        /// <summary>
        /// Moves entries from sourceDirectory into targetDirectory, judging preserved paths by
        /// their place under serverPath. An existing preserved target is kept and the incoming copy
        /// is left in the source. A preserved path that does not exist yet is moved in, so a
        /// package can supply defaults. Directories holding preserved paths are merged recursively,
        /// and everything else replaces the target.
        /// </summary>
        private void MoveDirectoryContents(string sourceDirectory, string targetDirectory, string serverPath, HashSet<string> preservedPaths) {
            Directory.CreateDirectory(targetDirectory);

            foreach (string entry in Directory.EnumerateFileSystemEntries(sourceDirectory).ToArray()) {
                string targetEntry = Path.Combine(targetDirectory, Path.GetFileName(entry));
                string relativeTarget = GetRelativePath(serverPath, targetEntry);
                if (IsPreservedPath(relativeTarget, preservedPaths) && (File.Exists(targetEntry) || Directory.Exists(targetEntry))) {
                    continue;
                }

                // A reparse point replaces whatever is at the target and is moved as a link, never
                // merged into.
                if (LauncherSecurity.IsReparsePoint(entry)) {
                    if (File.Exists(targetEntry) || Directory.Exists(targetEntry)) {
                        DeleteFileSystemEntry(targetEntry, serverPath, preservedPaths);
                    }
                    MoveFileSystemEntry(entry, targetEntry);
                    continue;
                }

                if (Directory.Exists(entry) && HasPreservedChild(relativeTarget, preservedPaths)) {
                    Directory.CreateDirectory(targetEntry);
                    MoveDirectoryContents(entry, targetEntry, serverPath, preservedPaths);
                    continue;
                }

                if (File.Exists(targetEntry) || Directory.Exists(targetEntry)) {
                    DeleteFileSystemEntry(targetEntry, serverPath, preservedPaths);
                }

                MoveFileSystemEntry(entry, targetEntry);
            }
        }

        /// <summary>
        /// Picks the directory or file move. Both throw when the target already exists, which is
        /// why callers delete the target first.
        /// </summary>
        private void MoveFileSystemEntry(string source, string target) {
            if (Directory.Exists(source)) {
                Directory.Move(source, target);
            } else {
                File.Move(source, target);
            }
        }

        /// <summary>
        /// Deletes an entry unless it is preserved. A directory holding preserved paths is emptied
        /// child by child and removed only if nothing is left in it. Reparse points are removed
        /// without walking into them. Read-only flags are cleared first because deleting a
        /// read-only file throws.
        /// </summary>
        private void DeleteFileSystemEntry(string path, string serverPath, HashSet<string> preservedPaths) {
            string relativePath = GetRelativePath(serverPath, path);
            if (IsPreservedPath(relativePath, preservedPaths)) {
                return;
            }
            if (LauncherSecurity.IsReparsePoint(path)) {
                ClearReadOnlyAttributes(path);
                DeleteFileSystemEntry(path);
                return;
            }

            if (Directory.Exists(path) && HasPreservedChild(relativePath, preservedPaths)) {
                foreach (string child in Directory.EnumerateFileSystemEntries(path).ToArray()) {
                    DeleteFileSystemEntry(child, serverPath, preservedPaths);
                }
                DeleteDirectoryIfEmpty(path);
                return;
            }

            if (Directory.Exists(path)) {
                ClearReadOnlyAttributes(path);
                Directory.Delete(path, true);
            } else if (File.Exists(path)) {
                ClearReadOnlyAttributes(path);
                File.Delete(path);
            }
        }

        /// <summary>
        /// Has no preserved-path checks; used for reparse points found by the overload above.
        /// </summary>
        private void DeleteFileSystemEntry(string path) {
            if (Directory.Exists(path)) {
                ClearReadOnlyAttributes(path);
                Directory.Delete(path, true);
            } else if (File.Exists(path)) {
                ClearReadOnlyAttributes(path);
                File.Delete(path);
            }
        }

        /// <summary>
        /// Throws on failure, so a staging or backup folder that cannot be cleared stops the
        /// install before it begins. SafeCleanDirectory is the variant that swallows errors for
        /// cleanup afterwards.
        /// </summary>
        private void CleanDirectory(string path) {
            if (Directory.Exists(path)) {
                ClearReadOnlyAttributes(path);
                Directory.Delete(path, true);
            }
        }

        private void SafeCleanDirectory(string path) {
            try {
                CleanDirectory(path);
            } catch {
            }
        }

        private void DeleteFileIfExists(string path) {
            try {
                if (File.Exists(path)) {
                    ClearReadOnlyAttributes(path);
                    File.Delete(path);
                }
            } catch {
            }
        }

        /// <summary>
        /// Clears read-only on a file, or on a directory and everything below it, using an explicit
        /// stack instead of recursion. Reparse points get their own flag cleared but are never
        /// entered, so nothing outside the tree is touched.
        /// </summary>
        private void ClearReadOnlyAttributes(string path) {
            if (File.Exists(path)) {
                File.SetAttributes(path, File.GetAttributes(path) & ~FileAttributes.ReadOnly);
                return;
            }

            if (Directory.Exists(path)) {
                Stack<string> pending = new Stack<string>();
                pending.Push(path);
                while (pending.Count > 0) {
                    string current = pending.Pop();
                    if (!Directory.Exists(current)) {
                        continue;
                    }
                    File.SetAttributes(current, File.GetAttributes(current) & ~FileAttributes.ReadOnly);
                    if (!LauncherSecurity.IsReparsePoint(current)) {
                        foreach (string child in Directory.EnumerateFileSystemEntries(current)) {
                            File.SetAttributes(child, File.GetAttributes(child) & ~FileAttributes.ReadOnly);
                            if (Directory.Exists(child) && !LauncherSecurity.IsReparsePoint(child)) {
                                pending.Push(child);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The marker path is built from the staging folder's parent directory, and all three
        /// comparisons ignore case.
        /// </summary>
        private bool IsReservedUpdatePath(string path, string stagingPath, string backupPath) {
            return String.Equals(path, stagingPath, StringComparison.OrdinalIgnoreCase)
                || String.Equals(path, backupPath, StringComparison.OrdinalIgnoreCase)
                || String.Equals(path, GetUpdateMarkerPath(Path.GetDirectoryName(stagingPath)), StringComparison.OrdinalIgnoreCase);
        }

        private string GetZipPathForRoot(string serverPath) {
            return Path.Combine(serverPath, "client.zip");
        }

        /// <summary>
        /// Returns path relative to root, or "" for root itself and for anything outside it,
        /// comparing while ignoring case. Root C:\Clients\S1 with path C:\Clients\S1\conf\a.ini
        /// gives conf\a.ini. C:\Clients\S10\x gives "", because the prefix includes the trailing
        /// separator.
        /// </summary>
        private string GetRelativePath(string root, string path) {
            string normalizedRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string prefix = normalizedRoot + Path.DirectorySeparatorChar;
            string normalizedPath = Path.GetFullPath(path);
            if (!normalizedPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) {
                return "";
            }
            return normalizedPath.Substring(prefix.Length).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

        /// <summary>
        /// True when relativePath equals a preserved path or lies under one. The separator in the
        /// prefix test means preserved conf covers conf\a.ini but not config. Blank paths, such as
        /// the root, are never preserved.
        /// </summary>
        private bool IsPreservedPath(string relativePath, HashSet<string> preservedPaths) {
            if (String.IsNullOrWhiteSpace(relativePath)) {
                return false;
            }

            foreach (string preservedPath in preservedPaths) {
                if (String.Equals(relativePath, preservedPath, StringComparison.OrdinalIgnoreCase) ||
                    relativePath.StartsWith(preservedPath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// True when some preserved path lies strictly under relativePath, which tells callers to
        /// walk into a directory rather than move or delete it whole. A blank path stands for the
        /// root, which contains every preserved path.
        /// </summary>
        private bool HasPreservedChild(string relativePath, HashSet<string> preservedPaths) {
            if (String.IsNullOrWhiteSpace(relativePath)) {
                return preservedPaths.Count > 0;
            }

            foreach (string preservedPath in preservedPaths) {
                if (preservedPath.StartsWith(relativePath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Non-recursive delete that runs only when the folder exists and has no entries left.
        /// </summary>
        private void DeleteDirectoryIfEmpty(string path) {
            if (Directory.Exists(path) && !Directory.EnumerateFileSystemEntries(path).Any()) {
                Directory.Delete(path);
            }
        }

        /// <summary>
        /// Formats a byte count with one decimal by default. The magnitude is the floor of the
        /// base-1024 logarithm, and the value is divided by 2 to the power 10·mag. If the rounded
        /// value would print as 1000 or more, the next unit is used. Example: 1,048,000 bytes gives
        /// 1023.4 KB, so it becomes 0.999 MB and prints as "1.0 MB". Negatives get a leading minus,
        /// and zero prints as "0.0 bytes".
        /// </summary>
        private static string SizeSuffix(long value, int decimalPlaces = 1) {
            if (decimalPlaces < 0) { throw new ArgumentOutOfRangeException("decimalPlaces"); }
            if (value < 0) { return "-" + SizeSuffix(-value, decimalPlaces); }
            if (value == 0) { return string.Format("{0:n" + decimalPlaces + "} bytes", 0); }

            int mag = (int)Math.Log(value, 1024);
            decimal adjustedSize = (decimal)value / (1L << (mag * 10));

            if (Math.Round(adjustedSize, decimalPlaces) >= 1000) {
                mag += 1;
                adjustedSize /= 1024;
            }

            return string.Format("{0:n" + decimalPlaces + "} {1}",
                adjustedSize,
                SizeSuffixes[mag]);
        }

        /// <summary>
        /// The hover image follows NeedUpdate so it matches the slot's update or play mode;
        /// MouseLeave restores the plain image the same way.
        /// </summary>
        private void ServerButton_MouseEnter(object sender, MouseEventArgs e) {
            int serverIndex = GetServerIndex(sender);
            ServerButtonState state = serverStates[serverIndex];
            string assetName = state.NeedUpdate ? "button_hover_update.png" : "button_hover_play.png";
            state.Button.Background = LoadImageBrush(assetName);
        }

        private void ServerButton_MouseLeave(object sender, MouseEventArgs e) {
            int serverIndex = GetServerIndex(sender);
            ServerButtonState state = serverStates[serverIndex];
            string assetName = state.NeedUpdate ? "button_update.png" : "button_play.png";
            state.Button.Background = LoadImageBrush(assetName);
        }

        /// <summary>
        /// The button's Tag must hold the slot number 0 to 3 as text; it indexes serverStates
        /// directly.
        /// </summary>
        private int GetServerIndex(object sender) {
            return int.Parse((sender as Button).Tag.ToString());
        }

        private string SanitizePathPart(string value) {
            return LauncherSecurity.SanitizePathPart(value);
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e) {
            Close();
        }

        /// <summary>
        /// Does nothing when the window cannot be resized. Otherwise it toggles between normal and
        /// maximised, and any other state, such as minimised, becomes normal.
        /// </summary>
        private void RestoreButton_Click(object sender, RoutedEventArgs e) {
            if (ResizeMode == ResizeMode.NoResize) {
                return;
            }
            WindowState = WindowState == WindowState.Normal
                ? WindowState.Maximized
                : WindowState.Normal;
        }

        private void MinimizeButton_Click(object sender, RoutedEventArgs e) {
            WindowState = WindowState.Minimized;
        }

        /// <summary>
        /// DragMove throws InvalidOperationException when the left button is no longer down by the
        /// time it runs, and that case is ignored.
        /// </summary>
        private void WindowDragArea_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            if (e.ButtonState != MouseButtonState.Pressed) {
                return;
            }

            try {
                DragMove();
            } catch (InvalidOperationException) {
            }
        }

        private void DiscordButton_Click(object sender, RoutedEventArgs e) {
            OpenExternalUrl(launcherConfig.discordUrl);
        }

        private void WebsiteButton_Click(object sender, RoutedEventArgs e) {
            OpenExternalUrl(launcherConfig.websiteUrl);
        }

        /// <summary>
        /// Settings, changelog and back navigation all detour to the required-update panel while an
        /// update is required, so no other screen can be reached.
        /// </summary>
        private void SettingsButton_Click(object sender, RoutedEventArgs e) {
            if (launcherUpdateInfo.IsRequired) {
                ShowRequiredUpdatePanel();
                return;
            }

            ShowSettingsPanel();
        }

        private void SettingsUpdateTabButton_Click(object sender, RoutedEventArgs e) {
            ShowSettingsUpdateTab();
        }

        private void SettingsConfigTabButton_Click(object sender, RoutedEventArgs e) {
            ShowSettingsConfigTab();
        }

        private void SettingsDriversTabButton_Click(object sender, RoutedEventArgs e) {
            ShowSettingsDriversTab();
        }

        private void ChangelogButton_Click(object sender, RoutedEventArgs e) {
            if (launcherUpdateInfo.IsRequired) {
                ShowRequiredUpdatePanel();
                return;
            }

            ShowChangelogPanel();
        }

        private void BackToMainButton_Click(object sender, RoutedEventArgs e) {
            if (launcherUpdateInfo.IsRequired) {
                ShowRequiredUpdatePanel();
                return;
            }

            ShowMainPanel();
        }

        /// <summary>
        /// Hides every content panel, slides in the required panel with only the info footer, and
        /// reapplies update state so text and buttons match the latest info.
        /// </summary>
        private void ShowRequiredUpdatePanel() {
            HideMainContentPanels();
            ShowPanelAnimated(requiredUpdatePanel, 8);
            footerLinksPanel.Visibility = Visibility.Collapsed;
            ShowPanelAnimated(footerInfoPanel, 4);
            ApplyLauncherUpdateState();
        }

        /// <summary>
        /// Skips when either text block is missing. The info line depends on whether the update can
        /// be downloaded, and the status is capped at 180 characters.
        /// </summary>
        private void UpdateRequiredUpdatePanelText(string statusText) {
            if (requiredUpdateInfoText == null || requiredUpdateStatusText == null) {
                return;
            }

            requiredUpdateInfoText.Text = launcherUpdateInfo.IsAvailable
                ? "Version " + launcherUpdateInfo.LatestVersion + " is required before you can play."
                : "A required launcher update was detected, but it cannot be downloaded right now.";
            requiredUpdateStatusText.Text = LauncherSecurity.SanitizeDisplayText(statusText, 180);
        }

        /// <summary>
        /// Always opens on the update tab, and refreshes the transfer lists and compatibility text
        /// for the config tab.
        /// </summary>
        private void ShowSettingsPanel() {
            HideMainContentPanels();
            ShowPanelAnimated(settingsPanel, 8);
            footerLinksPanel.Visibility = Visibility.Collapsed;
            footerInfoPanel.Visibility = Visibility.Collapsed;
            ShowSettingsUpdateTab();
            PopulateTransferServerLists();
            UpdateTransferCompatibility();
        }

        /// <summary>
        /// Each tab handler shows its tab with the slide-in animation, collapses the other two and
        /// restyles all three buttons. Each returns early if any tab panel is null.
        /// </summary>
        private void ShowSettingsUpdateTab() {
            if (settingsUpdateTabPanel == null || settingsConfigTabPanel == null || settingsDriversTabPanel == null) {
                return;
            }

            ShowPanelAnimated(settingsUpdateTabPanel, 5);
            settingsConfigTabPanel.Visibility = Visibility.Collapsed;
            settingsDriversTabPanel.Visibility = Visibility.Collapsed;
            SetSettingsTabButtonState(settingsUpdateTabButton, true);
            SetSettingsTabButtonState(settingsConfigTabButton, false);
            SetSettingsTabButtonState(settingsDriversTabButton, false);
        }

        private void ShowSettingsConfigTab() {
            if (settingsUpdateTabPanel == null || settingsConfigTabPanel == null || settingsDriversTabPanel == null) {
                return;
            }

            settingsUpdateTabPanel.Visibility = Visibility.Collapsed;
            settingsDriversTabPanel.Visibility = Visibility.Collapsed;
            ShowPanelAnimated(settingsConfigTabPanel, 5);
            SetSettingsTabButtonState(settingsUpdateTabButton, false);
            SetSettingsTabButtonState(settingsConfigTabButton, true);
            SetSettingsTabButtonState(settingsDriversTabButton, false);
            PopulateTransferServerLists();
            UpdateTransferCompatibility();
        }

        private void ShowSettingsDriversTab() {
            if (settingsUpdateTabPanel == null || settingsConfigTabPanel == null || settingsDriversTabPanel == null) {
                return;
            }

            settingsUpdateTabPanel.Visibility = Visibility.Collapsed;
            settingsConfigTabPanel.Visibility = Visibility.Collapsed;
            ShowPanelAnimated(settingsDriversTabPanel, 5);
            SetSettingsTabButtonState(settingsUpdateTabButton, false);
            SetSettingsTabButtonState(settingsConfigTabButton, false);
            SetSettingsTabButtonState(settingsDriversTabButton, true);
            RefreshClientRequirements();
        }

        /// <summary>
        /// Reads the runtime, Windows and .NET status once and colours each line green when ready
        /// and orange otherwise. The VC++ button is labelled install or repair by current state and
        /// is enabled only on a 64-bit operating system.
        /// </summary>
        private void RefreshClientRequirements() {
            ClientRequirementsStatus status = ClientRequirementsService.GetStatus();
            SetRequirementStatus(
                visualCppStatusText,
                "Microsoft Visual C++ 2015-2022 (x64): " + (status.IsVisualCppInstalled ? "installed" + (String.IsNullOrWhiteSpace(status.VisualCppVersion) ? "." : " (" + status.VisualCppVersion + ").") : "not found."),
                status.IsVisualCppInstalled);

            string windowsVersion = status.WindowsVersion == null
                ? "unknown"
                : status.WindowsVersion.Major.ToString() + "." + status.WindowsVersion.Minor.ToString() + " build " + status.WindowsVersion.Build.ToString();
            SetRequirementStatus(
                windowsRequirementStatusText,
                "Windows " + windowsVersion + " (64-bit): " + (status.IsSupportedWindowsVersion ? "supported." : "Windows 10 1809+ is required."),
                status.IsSupportedWindowsVersion);

            SetRequirementStatus(
                dotNetRequirementStatusText,
                "Launcher .NET Framework 4.8: " + (status.IsDotNet48Installed ? "installed." : "not found."),
                status.IsDotNet48Installed);

            installVisualCppButton.Content = status.IsVisualCppInstalled ? "REPAIR / UPDATE VC++" : "INSTALL VC++";
            installVisualCppButton.IsEnabled = status.Is64BitOperatingSystem;
            clientRequirementsStatusText.Text = "The launcher installs only the official Microsoft runtime. Use Windows Update for graphics drivers.";
        }

        private void SetRequirementStatus(TextBlock textBlock, string text, bool ready) {
            if (textBlock == null) {
                return;
            }

            textBlock.Text = text;
            textBlock.Foreground = new SolidColorBrush(ready ? Color.FromRgb(151, 201, 120) : Color.FromRgb(226, 159, 90));
        }

        /// <summary>
        /// Asks for confirmation, then runs the download and installer on a pool thread with both
        /// buttons disabled. A Win32 error with native code 1223 is reported as a cancelled
        /// permission prompt, and other errors show their message capped at 180 characters.
        /// RefreshClientRequirements on every path re-enables the install button by OS bitness, and
        /// finally re-enables the Windows Update button.
        /// </summary>
        private async void InstallVisualCppButton_Click(object sender, RoutedEventArgs e) {
            if (MessageBox.Show(
                    "The official Microsoft Visual C++ 2015-2022 x64 runtime will be downloaded and installed. Windows may ask for administrator permission.",
                    "Install Microsoft Visual C++",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Information) != MessageBoxResult.Yes) {
                return;
            }

            installVisualCppButton.IsEnabled = false;
            openWindowsUpdateButton.IsEnabled = false;
            clientRequirementsStatusText.Text = "Downloading and verifying the Microsoft Visual C++ runtime...";
            try {
                VisualCppInstallResult result = await Task.Run(() => ClientRequirementsService.DownloadAndInstallVisualCppX64());
                RefreshClientRequirements();
                clientRequirementsStatusText.Text = result.RestartRequired
                    ? "Microsoft Visual C++ was installed. Restart Windows before playing."
                    : "Microsoft Visual C++ was installed successfully.";
            } catch (System.ComponentModel.Win32Exception canceled) when (canceled.NativeErrorCode == 1223) {
                RefreshClientRequirements();
                clientRequirementsStatusText.Text = "Installation was cancelled in the Windows permission prompt.";
            } catch (Exception ex) {
                RefreshClientRequirements();
                clientRequirementsStatusText.Text = LauncherSecurity.SanitizeDisplayText(ex.Message, 180);
            } finally {
                openWindowsUpdateButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Opens the Windows Update settings page through the ms-settings URI; if the shell cannot
        /// start it, a text hint is shown instead.
        /// </summary>
        private void OpenWindowsUpdateButton_Click(object sender, RoutedEventArgs e) {
            try {
                Process.Start(new ProcessStartInfo("ms-settings:windowsupdate") { UseShellExecute = true });
            } catch {
                clientRequirementsStatusText.Text = "Open Windows Settings > Windows Update to update graphics drivers.";
            }
        }

        /// <summary>
        /// Active tabs get gold text on a dark brown fill with an amber border; inactive tabs get
        /// grey text on near-black with a brown border.
        /// </summary>
        private void SetSettingsTabButtonState(Button button, bool active) {
            if (button == null) {
                return;
            }

            button.Foreground = new SolidColorBrush(active
                ? Color.FromRgb(242, 208, 109)
                : Color.FromRgb(144, 144, 144));
            button.Background = new SolidColorBrush(active
                ? Color.FromRgb(35, 26, 16)
                : Color.FromRgb(11, 12, 12));
            button.BorderBrush = new SolidColorBrush(active
                ? Color.FromRgb(221, 147, 35)
                : Color.FromRgb(47, 36, 24));
        }

        /// <summary>
        /// Opening the changelog marks every loaded entry read and saves the set, which also
        /// recomputes the unread badge.
        /// </summary>
        private void ShowChangelogPanel() {
            HideMainContentPanels();
            ShowPanelAnimated(changelogPanel, 8);
            footerLinksPanel.Visibility = Visibility.Collapsed;
            footerInfoPanel.Visibility = Visibility.Collapsed;
            MarkVisibleChangelogEntriesRead();
        }

        /// <summary>
        /// Collapses the three overlay panels and slides the main content and both footers back in.
        /// The offset of -6 makes the server list drop in from above, while the others rise from
        /// below.
        /// </summary>
        private void ShowMainPanel() {
            settingsPanel.Visibility = Visibility.Collapsed;
            changelogPanel.Visibility = Visibility.Collapsed;
            requiredUpdatePanel.Visibility = Visibility.Collapsed;
            ShowPanelAnimated(serverSelectionPanel, -6);
            ShowPanelAnimated(genesisPanel, 8);
            ShowPanelAnimated(footerLinksPanel, 4);
            ShowPanelAnimated(footerInfoPanel, 4);
        }

        private void HideMainContentPanels() {
            serverSelectionPanel.Visibility = Visibility.Collapsed;
            genesisPanel.Visibility = Visibility.Collapsed;
            settingsPanel.Visibility = Visibility.Collapsed;
            changelogPanel.Visibility = Visibility.Collapsed;
            requiredUpdatePanel.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Stops any running opacity or translate animation first, because an active or held
        /// animation would override the local values set next. The panel then fades from 0 to 1 in
        /// 150 ms and slides from offsetY to 0 in 170 ms with ease-out. An existing
        /// TranslateTransform is reused; otherwise a new one replaces RenderTransform.
        /// </summary>
        private void ShowPanelAnimated(FrameworkElement panel, double offsetY) {
            if (panel == null) {
                return;
            }

            panel.BeginAnimation(UIElement.OpacityProperty, null);
            panel.Visibility = Visibility.Visible;
            panel.Opacity = 0;
            TranslateTransform transform = panel.RenderTransform as TranslateTransform;
            if (transform == null) {
                transform = new TranslateTransform();
                panel.RenderTransform = transform;
            }
            transform.BeginAnimation(TranslateTransform.YProperty, null);
            transform.Y = offsetY;

            CubicEase easing = new CubicEase { EasingMode = EasingMode.EaseOut };
            DoubleAnimation fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(150)) { EasingFunction = easing };
            DoubleAnimation slideIn = new DoubleAnimation(offsetY, 0, TimeSpan.FromMilliseconds(170)) { EasingFunction = easing };
            panel.BeginAnimation(UIElement.OpacityProperty, fadeIn);
            transform.BeginAnimation(TranslateTransform.YProperty, slideIn);
        }

        /// <summary>
        /// Adds the id of every loaded entry, not only the three drawn, then tries to save. If
        /// saving fails, the ids stay marked in memory for this session only. An empty list returns
        /// before any save.
        /// </summary>
        private void MarkVisibleChangelogEntriesRead() {
            if (changelogEntries.Count == 0) {
                return;
            }

            foreach (LauncherChangelogEntry entry in changelogEntries) {
                readChangelogIds.Add(entry.Id);
            }

            try {
                ChangelogService.SaveReadIds(ChangelogService.GetReadStatePath(), readChangelogIds);
            } catch {
            }

            UpdateChangelogUnreadBadge();
        }

        /// <summary>
        /// Lists every configured, visible server in both combos by slot index, keeping previous
        /// selections by index. Defaults are the first visible server as source and the second as
        /// target. With a single server the target stays empty, which UpdateTransferCompatibility
        /// reports.
        /// </summary>
        private void PopulateTransferServerLists() {
            if (transferSourceCombo == null || transferTargetCombo == null) {
                return;
            }

            List<ServerTransferOption> options = new List<ServerTransferOption>();
            for (int i = 0; i < serverStates.Length; i++) {
                LauncherConfig.ServerConfig server = GetServerConfig(i);
                if (server != null && LauncherSecurity.IsServerVisible(server.visible, server.hidden)) {
                    options.Add(new ServerTransferOption(i, server));
                }
            }

            // Nothing selected yields -1, which lets the default choice below apply.
            int sourceIndex = GetSelectedTransferOption(transferSourceCombo)?.Index ?? -1;
            int targetIndex = GetSelectedTransferOption(transferTargetCombo)?.Index ?? -1;
            transferSourceCombo.ItemsSource = options;
            transferTargetCombo.ItemsSource = options.ToList();
            SelectTransferOption(transferSourceCombo, sourceIndex >= 0 ? sourceIndex : (options.Count > 0 ? options[0].Index : -1));
            SelectTransferOption(transferTargetCombo, targetIndex >= 0 ? targetIndex : (options.Count > 1 ? options[1].Index : -1));
        }

        /// <summary>
        /// Selects the option for serverIndex. A negative index or an empty list clears the
        /// selection, and an index not in the list falls back to the first item.
        /// </summary>
        private void SelectTransferOption(ComboBox comboBox, int serverIndex) {
            if (serverIndex < 0 || comboBox.Items.Count == 0) {
                comboBox.SelectedIndex = -1;
                return;
            }

            foreach (object item in comboBox.Items) {
                ServerTransferOption option = item as ServerTransferOption;
                if (option != null && option.Index == serverIndex) {
                    comboBox.SelectedItem = option;
                    return;
                }
            }

            comboBox.SelectedIndex = 0;
        }

        private ServerTransferOption GetSelectedTransferOption(ComboBox comboBox) {
            return comboBox.SelectedItem as ServerTransferOption;
        }

        private void TransferSelection_Changed(object sender, SelectionChangedEventArgs e) {
            UpdateTransferCompatibility();
        }

        /// <summary>
        /// Disables copying first and enables it only after every check passes. Two different
        /// servers must be selected, and ConfigTransferService must find shared preserve paths,
        /// which are then listed in the status.
        /// </summary>
        private void UpdateTransferCompatibility() {
            if (copyConfigButton == null || transferStatusText == null) {
                return;
            }

            ServerTransferOption source = GetSelectedTransferOption(transferSourceCombo);
            ServerTransferOption target = GetSelectedTransferOption(transferTargetCombo);
            copyConfigButton.IsEnabled = false;

            if (source == null || target == null) {
                transferStatusText.Text = "Select two servers.";
                return;
            }

            if (source.Index == target.Index) {
                transferStatusText.Text = "Choose two different servers.";
                return;
            }

            string[] compatiblePaths = ConfigTransferService.GetSharedPreservePaths(
                GetServerPath(source.Config),
                GetServerPath(target.Config),
                source.Config,
                target.Config);
            if (compatiblePaths.Length == 0) {
                transferStatusText.Text = "These servers do not share compatible character data paths.";
                return;
            }

            copyConfigButton.IsEnabled = true;
            transferStatusText.Text = "Compatible paths: " + String.Join(", ", compatiblePaths);
        }

        /// <summary>
        /// Rechecks the selection and refuses while either client is running. The copy runs on a
        /// pool thread. Afterwards, whatever the outcome, the button is re-enabled only if the pair
        /// is still compatible.
        /// </summary>
        private async void CopyConfigButton_Click(object sender, RoutedEventArgs e) {
            ServerTransferOption source = GetSelectedTransferOption(transferSourceCombo);
            ServerTransferOption target = GetSelectedTransferOption(transferTargetCombo);
            if (source == null || target == null || source.Index == target.Index) {
                UpdateTransferCompatibility();
                return;
            }
            if (IsClientRunning(source.Config) || IsClientRunning(target.Config)) {
                transferStatusText.Text = "Close both game clients before copying data.";
                return;
            }

            copyConfigButton.IsEnabled = false;
            transferStatusText.Text = "Copying character data...";
            try {
                ConfigTransferResult result = await Task.Run(() => ConfigTransferService.CopySharedPreservedData(
                    GetServerPath(source.Config),
                    GetServerPath(target.Config),
                    source.Config,
                    target.Config));
                transferStatusText.Text = result.CopiedItems == 0
                    ? "No matching files were found in the source client."
                    : "Copied " + result.CopiedItems.ToString() + " item(s), " + SizeSuffix(result.CopiedBytes) + ".";
            } catch (Exception ex) {
                transferStatusText.Text = ex.Message;
            } finally {
                copyConfigButton.IsEnabled = CanCopySelectedConfigData();
            }
        }

        /// <summary>
        /// Refreshes update info first, so a stale enabled button cannot start a download.
        /// Sequence: download and verify, extract, write the script, start it, close. Closing comes
        /// last because the script waits for this process id to exit before copying. On failure the
        /// message is shown and the buttons follow availability again.
        /// </summary>
        private async void UpdateLauncherButton_Click(object sender, RoutedEventArgs e) {
            ApplyLauncherUpdateState();
            if (!launcherUpdateInfo.IsAvailable) {
                return;
            }

            updateLauncherButton.IsEnabled = false;
            if (requiredUpdateButton != null) {
                requiredUpdateButton.IsEnabled = false;
            }
            SetLauncherUpdateStatus("Downloading launcher update...");
            try {
                string preparedPayloadPath = await DownloadAndPrepareLauncherUpdateAsync(launcherUpdateInfo);
                string scriptPath = CreateSelfUpdateScript(preparedPayloadPath);
                SetLauncherUpdateStatus("Restarting launcher...");
                StartSelfUpdateScript(scriptPath);
                Close();
            } catch (Exception ex) {
                SetLauncherUpdateStatus(LauncherSecurity.SanitizeDisplayText(ex.Message, 120));
                updateLauncherButton.IsEnabled = launcherUpdateInfo.IsAvailable;
                if (requiredUpdateButton != null) {
                    requiredUpdateButton.IsEnabled = launcherUpdateInfo.IsAvailable;
                }
            }
        }

        /// <summary>
        /// Writes the same status to the settings tab and, when present, to the required-update
        /// panel.
        /// </summary>
        private void SetLauncherUpdateStatus(string status) {
            launcherUpdateStatusText.Text = status;
            if (requiredUpdateStatusText != null) {
                requiredUpdateStatusText.Text = status;
            }
        }

        /// <summary>
        /// Clears the LauncherUpdate cache folder, downloads the package and compares its SHA-256
        /// with PackageSha256, ignoring case. A mismatch deletes it and retries once with caches
        /// bypassed, and a second mismatch fails. The package is then extracted with a limit of
        /// twice MaxPackageBytes, for example 100 MB for a 50 MB cap.
        /// </summary>
        private async Task<string> DownloadAndPrepareLauncherUpdateAsync(LauncherUpdateInfo updateInfo) {
            string updateRoot = Path.Combine(LauncherSecurity.GetDefaultCacheRoot(), "LauncherUpdate");
            string packagePath = Path.Combine(updateRoot, "launcher-update.zip");
            string payloadRoot = Path.Combine(updateRoot, "payload");

            CleanDirectory(updateRoot);
            Directory.CreateDirectory(updateRoot);

            await DownloadLauncherUpdatePackageAsync(updateInfo, packagePath, false);
            if (!string.Equals(CalculateSha256(packagePath), updateInfo.PackageSha256, StringComparison.OrdinalIgnoreCase)) {
                DeleteFileIfExists(packagePath);
                await DownloadLauncherUpdatePackageAsync(updateInfo, packagePath, true);
                if (!string.Equals(CalculateSha256(packagePath), updateInfo.PackageSha256, StringComparison.OrdinalIgnoreCase)) {
                    throw new InvalidOperationException("Launcher update checksum does not match. Please try again in a few minutes.");
                }
            }

            SetLauncherUpdateStatus("Preparing launcher update...");
            SafeZipExtractor.ExtractToDirectory(packagePath, payloadRoot, updateInfo.MaxPackageBytes * 2L);
            // The payload must contain JalraTec.exe at its root, because the script restarts the
            // launcher from the target folder after copying.
            if (!File.Exists(Path.Combine(payloadRoot, "JalraTec.exe"))) {
                throw new InvalidOperationException("Launcher update package is missing JalraTec.exe.");
            }

            return payloadRoot;
        }

        /// <summary>
        /// Uses the same redirect, size and cache-bypass pattern as the client download, with a
        /// 10-minute timeout and the launcher update allow list for redirect targets.
        /// </summary>
        private async Task DownloadLauncherUpdatePackageAsync(LauncherUpdateInfo updateInfo, string targetPath, bool bypassCache) {
            Uri currentUri = bypassCache ? LauncherSecurity.AddCacheBuster(updateInfo.PackageUri, "launcherUpdate") : updateInfo.PackageUri;
            using (HttpClientHandler handler = new HttpClientHandler()) {
                handler.AllowAutoRedirect = false;
                using (HttpClient client = new HttpClient(handler)) {
                    client.Timeout = TimeSpan.FromMinutes(10);
                    if (bypassCache) {
                        client.DefaultRequestHeaders.CacheControl = new CacheControlHeaderValue {
                            NoCache = true,
                            NoStore = true
                        };
                        client.DefaultRequestHeaders.Pragma.ParseAdd("no-cache");
                    }

                    for (int redirectCount = 0; redirectCount < 6; redirectCount++) {
                        using (HttpResponseMessage response = await client.GetAsync(currentUri, HttpCompletionOption.ResponseHeadersRead)) {
                            if (IsRedirect(response)) {
                                Uri location = response.Headers.Location;
                                if (location == null) {
                                    throw new InvalidOperationException("Launcher update redirect did not include a target.");
                                }
                                currentUri = location.IsAbsoluteUri ? location : new Uri(currentUri, location);
                                if (!LauncherSecurity.IsAllowedLauncherUpdateUri(currentUri)) {
                                    throw new InvalidOperationException("Launcher update redirect host is not allowed.");
                                }
                                continue;
                            }

                            response.EnsureSuccessStatusCode();
                            long? contentLength = response.Content.Headers.ContentLength;
                            if (contentLength.HasValue && contentLength.Value > updateInfo.MaxPackageBytes) {
                                throw new InvalidOperationException("Launcher update package is too large.");
                            }

                            Directory.CreateDirectory(Path.GetDirectoryName(targetPath));
                            using (Stream source = await response.Content.ReadAsStreamAsync())
                            using (FileStream target = new FileStream(targetPath, FileMode.Create, FileAccess.Write, FileShare.None)) {
                                await CopyLauncherUpdateWithProgressAsync(source, target, updateInfo.MaxPackageBytes, contentLength);
                            }
                            return;
                        }
                    }
                }
            }

            throw new InvalidOperationException("Too many launcher update redirects.");
        }

        /// <summary>
        /// After each chunk the status reads "Downloading x / y" with a known length, or only the
        /// running size otherwise. Both update panels get it.
        /// </summary>
        private async Task CopyLauncherUpdateWithProgressAsync(Stream source, Stream target, long maxBytes, long? totalBytes) {
            byte[] buffer = new byte[81920];
            long totalRead = 0;
            int read;
            while ((read = await source.ReadAsync(buffer, 0, buffer.Length)) > 0) {
                totalRead += read;
                if (totalRead > maxBytes) {
                    throw new InvalidOperationException("Launcher update package is too large.");
                }
                await target.WriteAsync(buffer, 0, read);
                SetLauncherUpdateStatus(totalBytes.HasValue && totalBytes.Value > 0
                    ? "Downloading " + SizeSuffix(totalRead) + " / " + SizeSuffix(totalBytes.Value)
                    : "Downloading " + SizeSuffix(totalRead));
            }
        }

        /// <summary>
        /// Writes a batch file beside the payload folder and returns its path. It refuses when
        /// IsInstallDirectorySeparatedFromClientData rejects the launcher folder against the
        /// clients root. Paths pass through EscapeCmdSetValue before going inside set statements,
        /// and the process id is a plain number.
        /// </summary>
        private string CreateSelfUpdateScript(string payloadRoot) {
            string updateRoot = Path.GetDirectoryName(payloadRoot);
            string scriptPath = Path.Combine(updateRoot, "apply-launcher-update.cmd");
            string launcherDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string launcherPath = Assembly.GetExecutingAssembly().Location.Replace(".dll", ".exe");
            string safeProcessId = Process.GetCurrentProcess().Id.ToString();
            if (!LauncherUpdateService.IsInstallDirectorySeparatedFromClientData(launcherDirectory, LauncherSecurity.GetDefaultClientsRoot())) {
                throw new InvalidOperationException("Launcher install folder must be separate from client data.");
            }
            string safeSourcePath = LauncherUpdateService.EscapeCmdSetValue(payloadRoot);
            string safeTargetPath = LauncherUpdateService.EscapeCmdSetValue(launcherDirectory);
            string safeLauncherPath = LauncherUpdateService.EscapeCmdSetValue(launcherPath);

            // The script polls tasklist every second until this process id is gone, copies the
            // install into a backup folder beside itself, then copies the payload over the
            // install. Robocopy exit codes of 8 and above mean failure. A failed backup exits
            // before touching the install, and a failed payload copy copies the backup back and
            // exits with the error code. Only success restarts the launcher.
            string script = String.Join(Environment.NewLine, new[] {
                "@echo off",
                "chcp 65001 >nul",
                "setlocal",
                "set \"EVNEVEX_PID=" + safeProcessId + "\"",
                "set \"EVNEVEX_SOURCE=" + safeSourcePath + "\"",
                "set \"EVNEVEX_TARGET=" + safeTargetPath + "\"",
                "set \"EVNEVEX_EXE=" + safeLauncherPath + "\"",
                "set \"EVNEVEX_BACKUP=%~dp0backup\"",
                ":wait_for_launcher",
                "tasklist /FI \"PID eq %EVNEVEX_PID%\" | find \"%EVNEVEX_PID%\" >nul",
                "if not errorlevel 1 (",
                "  timeout /t 1 /nobreak >nul",
                "  goto wait_for_launcher",
                ")",
                "if exist \"%EVNEVEX_BACKUP%\" rmdir /s /q \"%EVNEVEX_BACKUP%\"",
                "mkdir \"%EVNEVEX_BACKUP%\"",
                "robocopy \"%EVNEVEX_TARGET%\" \"%EVNEVEX_BACKUP%\" /E /R:2 /W:1 /NFL /NDL /NJH /NJS /NP",
                "set \"EVNEVEX_BACKUP_RC=%ERRORLEVEL%\"",
                "if %EVNEVEX_BACKUP_RC% GEQ 8 exit /b %EVNEVEX_BACKUP_RC%",
                "robocopy \"%EVNEVEX_SOURCE%\" \"%EVNEVEX_TARGET%\" /E /R:3 /W:1 /NFL /NDL /NJH /NJS /NP",
                "set \"EVNEVEX_RC=%ERRORLEVEL%\"",
                "if %EVNEVEX_RC% GEQ 8 (",
                "  robocopy \"%EVNEVEX_BACKUP%\" \"%EVNEVEX_TARGET%\" /E /R:2 /W:1 /NFL /NDL /NJH /NJS /NP",
                "  exit /b %EVNEVEX_RC%",
                ")",
                "start \"\" \"%EVNEVEX_EXE%\"",
                "exit /b 0",
                ""
            });
            // The file is written as UTF-8 without a byte-order mark, which cmd would misread.
            // "chcp 65001" makes cmd read the lines after it as UTF-8, so non-ASCII paths survive.
            File.WriteAllText(scriptPath, script, new UTF8Encoding(false));
            return scriptPath;
        }

        /// <summary>
        /// Runs the script hidden through the shell. The elevation check throws before
        /// Process.Start, so for a launcher under Program Files nothing runs, and the window stays
        /// open showing the message.
        /// </summary>
        private void StartSelfUpdateScript(string scriptPath) {
            ProcessStartInfo startInfo = new ProcessStartInfo(scriptPath);
            startInfo.UseShellExecute = true;
            startInfo.WindowStyle = ProcessWindowStyle.Hidden;
            if (InstallDirectoryNeedsElevation()) {
                throw new InvalidOperationException("Use the installer to update a protected installation folder.");
            }
            Process.Start(startInfo);
        }

        /// <summary>
        /// A launcher folder under either Program Files folder counts as needing elevation.
        /// </summary>
        private bool InstallDirectoryNeedsElevation() {
            string launcherDirectory = Path.GetFullPath(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));
            string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            string programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            return IsPathUnder(launcherDirectory, programFiles) || IsPathUnder(launcherDirectory, programFilesX86);
        }

        /// <summary>
        /// Plain prefix test with a trailing separator; the path is expected to be full already.
        /// Root C:\Program Files matches C:\Program Files\Game but not C:\Program Files (x86)\Game.
        /// </summary>
        private bool IsPathUnder(string path, string root) {
            if (String.IsNullOrWhiteSpace(path) || String.IsNullOrWhiteSpace(root)) {
                return false;
            }
            string normalizedRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return path.StartsWith(normalizedRoot, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Applies the same checks as UpdateTransferCompatibility without touching the status text;
        /// used to restore the copy button after a transfer.
        /// </summary>
        private bool CanCopySelectedConfigData() {
            ServerTransferOption source = GetSelectedTransferOption(transferSourceCombo);
            ServerTransferOption target = GetSelectedTransferOption(transferTargetCombo);
            if (source == null || target == null || source.Index == target.Index) {
                return false;
            }

            return ConfigTransferService.GetSharedPreservePaths(
                GetServerPath(source.Config),
                GetServerPath(target.Config),
                source.Config,
                target.Config).Length > 0;
        }

        /// <summary>
        /// Only URLs accepted by TryCreateExternalLinkUri are opened, through the default shell
        /// handler. Start failures are ignored.
        /// </summary>
        private void OpenExternalUrl(string url) {
            Uri externalUri;
            if (!LauncherSecurity.TryCreateExternalLinkUri(url, out externalUri)) {
                return;
            }

            try {
                Process.Start(new ProcessStartInfo(externalUri.AbsoluteUri) { UseShellExecute = true });
            } catch {
            }
        }


        /// <summary>
        /// Groups the controls of one server slot with its config and state. NeedUpdate drives the
        /// button mode and the hover images. Config stays null for unconfigured slots, which
        /// ServerButton_Click checks before doing anything.
        /// </summary>
        private class ServerButtonState {
            public ServerButtonState(FrameworkElement panel, TextBlock name, Button button, Image icon, ProgressBar progress, Label status, TextBlock tooltip, Border newBadge) {
                Panel = panel;
                Name = name;
                Button = button;
                Icon = icon;
                Progress = progress;
                Status = status;
                Tooltip = tooltip;
                NewBadge = newBadge;
            }

            public LauncherConfig.ServerConfig Config { get; set; }
            public FrameworkElement Panel { get; }
            public TextBlock Name { get; }
            public Button Button { get; }
            public Image Icon { get; }
            public ProgressBar Progress { get; }
            public Label Status { get; }
            public TextBlock Tooltip { get; }
            public Border NewBadge { get; }
            public bool Downloaded { get; set; }
            public bool NeedUpdate { get; set; }
            public bool DownloadCancelledByLimit { get; set; }
        }

        /// <summary>
        /// Item for the transfer combos. Index ties a choice back to its slot and config. ToString
        /// returns the upper-cased name, the text a combo shows for an item without a template.
        /// </summary>
        private class ServerTransferOption {
            public ServerTransferOption(int index, LauncherConfig.ServerConfig config) {
                Index = index;
                Config = config;
                DisplayName = (config.name ?? config.clientFolder ?? "Server").ToUpperInvariant();
            }

            public int Index { get; }
            public LauncherConfig.ServerConfig Config { get; }
            public string DisplayName { get; }

            public override string ToString() {
                return DisplayName;
            }
        }
    }
}
