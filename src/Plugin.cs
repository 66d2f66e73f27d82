/*
 * Filters the game's lobby browser by lobby metadata flags, host kick and ban counts and fullness,
 * and adds the host's leaderboard rank and score to lobby names and tooltips. Harmony patches hook
 * the lobby list manager: a prefix on displaying a lobby asks PassesFilter whether to skip it, and
 * postfixes sort the list, write rank text after each entry renders, reset the auto-refresh timer
 * on every list fetch and rebuild tooltips. Rank lookups share three static collections: cached
 * results per host Steam ID, hosts whose request is still awaiting its callback, and lobby entries
 * waiting for text until that callback arrives. Update retries queued lookups once the leaderboard
 * is valid and drives auto-refresh while the browser is open. Config entries are bound in Awake
 * before patching, and a settings-change handler re-sorts or re-fetches the list.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using UnityEngine;

namespace MatchFilter
{
    /// <summary>
    /// The same GUID constant also serves as the Harmony instance id in Awake, so UnpatchSelf in
    /// OnDestroy removes only the patches applied here.
    /// </summary>
    [BepInPlugin(PLUGIN_GUID, PLUGIN_NAME, PLUGIN_VERSION)]
    public class Plugin : BaseUnityPlugin
    {
        public const string PLUGIN_GUID = "com.pellato.straftat.matchfilter";
        public const string PLUGIN_NAME = "MatchFilter";
        public const string PLUGIN_VERSION = "1.2.0";

        /// <summary>
        /// Set in Awake; the static patch classes reach instance methods through it and check for
        /// null, so a patch that fires before Awake leaves the game's behaviour unchanged.
        /// </summary>
        internal static Plugin Instance;
        internal static ManualLogSource Log;

        private Harmony _harmony;

        // Configuration Entries
        public static ConfigEntry<bool> ModEnabled;
        /// <summary>
        /// When true, PassesFilter returns early for a friend-hosted lobby, so none of the filters
        /// below apply to it.
        /// </summary>
        public static ConfigEntry<bool> AlwaysShowFriendsLobbies;

        /// <summary>
        /// Each FilterOption entry is matched by MatchesOption against a lobby's boolean metadata
        /// key, and the default Any lets every lobby through.
        /// </summary>
        public static ConfigEntry<FilterOption> FilterMidMatch;
        public static ConfigEntry<FilterOption> FilterSwapper;
        public static ConfigEntry<FilterOption> FilterRandomizer;
        public static ConfigEntry<FilterOption> FilterOutlines;
        public static ConfigEntry<FilterOption> FilterFriendlyFire;

        /// <summary>
        /// Any negative value turns the limit off, because PassesFilter compares counts only when
        /// the limit is zero or more; 0 hides every lobby whose host has kicked anyone.
        /// </summary>
        public static ConfigEntry<int> MaxHostKicks;
        public static ConfigEntry<int> MaxHostBans;
        public static ConfigEntry<bool> HideFullLobbies;

        public static ConfigEntry<bool> AutoRefreshEnabled;
        public static ConfigEntry<bool> AutoRefreshOnlyWhenEmpty;
        /// <summary>
        /// BepInEx holds this to the 1–60 range given at binding, and Update also floors it at 1
        /// second.
        /// </summary>
        public static ConfigEntry<float> AutoRefreshInterval;
        
        public static ConfigEntry<bool> FormatTooltipYesNo;
        
        public static ConfigEntry<bool> ShowRankInTooltip;
        public static ConfigEntry<bool> ShowHostRankInLobbyName;
        public static ConfigEntry<bool> SortByScore;
        /// <summary>
        /// Plain text substitution in FormatRankName; a placeholder left out of the format simply
        /// never appears, and unknown braces are kept literally.
        /// </summary>
        public static ConfigEntry<string> LobbyNameRankFormat;
        public static ConfigEntry<string> LobbyNameUnrankedFormat;

        /// <summary>
        /// Seconds of unscaled time gathered while the browser stays open; zeroed whenever
        /// refreshing is off, paused, or a fetch has just happened.
        /// </summary>
        private float _refreshTimer = 0f;
        /// <summary>
        /// Lets Update notice the frame on which the browser becomes visible, so the first
        /// auto-refresh waits a full interval instead of firing at once.
        /// </summary>
        private bool _wasBrowserActive = false;

        private void Awake()
        {
            Instance = this;
            Log = Logger;

            // Config must be bound before PatchAll, because the patches read these static entries
            // and would otherwise see null fields.
            InitConfig();

            _harmony = new Harmony(PLUGIN_GUID);
            _harmony.PatchAll();

            Log.LogInfo($"[MatchFilter] Plugin initialized successfully (version {PLUGIN_VERSION})!");
        }

        /// <summary>
        /// Binds every setting into the plugin's config file and subscribes to changes; the
        /// sections are keyed by their full names, numeric prefixes included, so renaming a section
        /// starts it over with defaults.
        /// </summary>
        private void InitConfig()
        {
            ModEnabled = Config.Bind("1. General", 
                "Enabled", 
                true, 
                "Enable or disable the MatchFilter mod completely.");

            AlwaysShowFriendsLobbies = Config.Bind("2. Lobby Filters",
                "AlwaysShowFriends",
                true,
                "Always show lobbies hosted by Steam friends, bypassing all active filter criteria.");

            FilterMidMatch = Config.Bind("2. Lobby Filters", 
                "MidMatch", 
                FilterOption.Any, 
                "Filter lobbies by Mid Match status.\nAny = Allow all lobbies\nYes = Only show lobbies with match in progress\nNo = Only show lobbies waiting in lobby / match not started");

            FilterSwapper = Config.Bind("2. Lobby Filters", 
                "UsingSwapper", 
                FilterOption.Any, 
                "Filter lobbies by Weapon Swapper usage.\nAny = Allow all lobbies\nYes = Only show lobbies with custom swapper enabled\nNo = Only show lobbies without custom swapper");

            FilterRandomizer = Config.Bind("2. Lobby Filters", 
                "UsingRandomizer", 
                FilterOption.Any, 
                "Filter lobbies by Weapon Randomizer usage.\nAny = Allow all lobbies\nYes = Only show lobbies with randomizer enabled\nNo = Only show lobbies without randomizer");

            FilterOutlines = Config.Bind("2. Lobby Filters", 
                "UsingOutlines", 
                FilterOption.Any, 
                "Filter lobbies by Player Outlines setting.\nAny = Allow all lobbies\nYes = Only show lobbies with player outlines enabled\nNo = Only show lobbies without player outlines");

            FilterFriendlyFire = Config.Bind("2. Lobby Filters", 
                "FriendlyFire", 
                FilterOption.Any, 
                "Filter lobbies by Friendly Fire setting.\nAny = Allow all lobbies\nYes = Only show lobbies with friendly fire enabled\nNo = Only show lobbies without friendly fire");

            // Default -1 leaves the kick filter off.
            MaxHostKicks = Config.Bind("2. Lobby Filters",
                "MaxHostKicks",
                -1,
                "Maximum allowed host kicks count. Lobbies where the host has kicked more players than this will be hidden. Set to -1 to allow any amount.");

            MaxHostBans = Config.Bind("2. Lobby Filters",
                "MaxHostBans",
                -1,
                "Maximum allowed banned players count by host. Lobbies where the host has banned more players than this will be hidden. Set to -1 to allow any amount.");

            HideFullLobbies = Config.Bind("2. Lobby Filters",
                "HideFullLobbies",
                false,
                "Hide lobbies that are currently full (e.g. 2/2 or 4/4 players).");

            AutoRefreshEnabled = Config.Bind("3. Auto Refresh",
                "Enabled",
                true,
                "Automatically refresh the browse lobbies list at regular intervals while the browser is open.");

            AutoRefreshOnlyWhenEmpty = Config.Bind("3. Auto Refresh",
                "OnlyWhenEmpty",
                true,
                "Only auto-refresh when there are no lobbies in the browse list that match your filter criteria. Once matching lobbies are found, auto-refresh pauses to keep the list stable.");

            // The ConfigDescription overload is used only to attach the accepted range.
            AutoRefreshInterval = Config.Bind("3. Auto Refresh",
                "IntervalSeconds",
                5.0f,
                new ConfigDescription("Interval in seconds between automatic lobby list refreshes. Recommended minimum is 2-3 seconds to prevent Steam rate limits.", new AcceptableValueRange<float>(1.0f, 60.0f)));

            FormatTooltipYesNo = Config.Bind("4. Lobby Tooltip",
                "FormatTooltipYesNo",
                true,
                "Format hover tooltip on lobbies to show 'Yes / No' and 'Host Bans: n' instead of 'true / false' and 'Banned Players: n'.");

            ShowRankInTooltip = Config.Bind("4. Lobby Tooltip",
                "ShowRankInTooltip",
                true,
                "Include host's leaderboard rank and score in the lobby hover tooltip.");

            ShowHostRankInLobbyName = Config.Bind("5. Host Rank & Score",
                "ShowHostRankInLobbyName",
                true,
                "Append host's leaderboard rank and score to the lobby name in the browse lobby list.");

            SortByScore = Config.Bind("5. Host Rank & Score",
                "SortByScore",
                true,
                "Sort lobbies in Browse Lobbies from highest to lowest host score (highest score at the top).");

            LobbyNameRankFormat = Config.Bind("5. Host Rank & Score",
                "LobbyNameRankFormat",
                "{name} #{rank} ({score})",
                "Format for displaying rank and score in the lobby name. Available placeholders: {name}, {rank}, {score}.");

            LobbyNameUnrankedFormat = Config.Bind("5. Host Rank & Score",
                "LobbyNameUnrankedFormat",
                "{name} (Unranked)",
                "Format for displaying the lobby name when the host has no leaderboard entry. Available placeholders: {name}.");

            // Subscribed last, so binding the entries above does not trigger the handler;
            // OnDestroy removes it again.
            Config.SettingChanged += OnSettingChanged;
        }

        /// <summary>
        /// Only the key is compared, not the section, so any setting named SortByScore re-sorts the
        /// current list without a new fetch. Every other change re-queries the browser, but only
        /// when the list is visible and the player is neither in a lobby nor searching for a quick
        /// match, the same conditions under which Update auto-refreshes.
        /// </summary>
        private void OnSettingChanged(object sender, SettingChangedEventArgs e)
        {
            if (e.ChangedSetting.Definition.Key == "SortByScore")
            {
                SortLobbiesByScore();
            }
            else if (LobbiesListManager.Instance != null && 
                     LobbiesListManager.Instance.lobbyListContent != null && 
                     LobbiesListManager.Instance.lobbyListContent.activeInHierarchy &&
                     SteamLobby.Instance != null &&
                     !SteamLobby.Instance.inSteamLobby &&
                     !SteamLobby.Instance.findingQuickMatchLobby)
            {
                Log.LogDebug($"[MatchFilter] Setting changed ({e.ChangedSetting.Definition.Key}), refreshing lobby browser...");
                // Reset before the fetch so an auto-refresh does not follow closely after this
                // manual one; the GetListOfLobbies postfix resets it as well.
                ResetRefreshTimer();
                LobbiesListManager.Instance.GetListOfLobbies();
            }
        }

        private void Update()
        {
            // Lookup retry runs before the enabled checks below, so queued entries are served even
            // with auto-refresh off; hosts queued while the leaderboard was not yet valid get
            // their request here.
            if (PendingUiUpdates.Count > 0)
            {
                var lbManager = GetLeaderboardManager();
                if (lbManager != null && lbManager.leaderboard != null && lbManager.leaderboard.Valid)
                {
                    // The keys are copied first because a request's callback may remove from
                    // PendingUiUpdates, and a dictionary cannot change while it is being
                    // enumerated.
                    var pendingIds = new System.Collections.Generic.List<ulong>(PendingUiUpdates.Keys);
                    foreach (var id in pendingIds)
                    {
                        // Skips hosts already requested or already cached, so each host gets at
                        // most one request in flight.
                        if (!InFlightRankFetches.Contains(id) && !CachedHostRanks.ContainsKey(id))
                        {
                            TriggerFetchHostRank(id, lbManager);
                        }
                    }
                }
            }

            if (!ModEnabled.Value || !AutoRefreshEnabled.Value)
            {
                _wasBrowserActive = false;
                _refreshTimer = 0f;
                return;
            }

            if (LobbiesListManager.Instance == null || LobbiesListManager.Instance.lobbyListContent == null)
            {
                _wasBrowserActive = false;
                _refreshTimer = 0f;
                return;
            }

            // activeInHierarchy is false when the list or any parent is hidden, which is how a
            // closed browser is detected.
            bool isBrowserActive = LobbiesListManager.Instance.lobbyListContent.activeInHierarchy;

            // Do not auto-refresh while hosting or searching for a quick match lobby
            if (SteamLobby.Instance != null && (SteamLobby.Instance.inSteamLobby || SteamLobby.Instance.findingQuickMatchLobby))
            {
                isBrowserActive = false;
            }

            if (!isBrowserActive)
            {
                _wasBrowserActive = false;
                _refreshTimer = 0f;
                return;
            }

            if (!_wasBrowserActive)
            {
                // Just opened the browser
                _wasBrowserActive = true;
                _refreshTimer = 0f; // Wait for a full interval before performing the first auto-refresh
                return;
            }

            // Check if we should pause auto-refresh because matching lobbies were found
            if (AutoRefreshOnlyWhenEmpty.Value && GetVisibleLobbyCount() > 0)
            {
                _refreshTimer = 0f; // Keep timer reset so it starts freshly when lobby list empties again
                return;
            }

            // The floor repeats the config's lower bound so a zero or negative interval cannot
            // refresh every frame.
            float interval = Mathf.Max(1f, AutoRefreshInterval.Value);
            // Unscaled time keeps the countdown running at real speed even when the game's time
            // scale is changed or zero. Example: at 60 fps with a 5-second interval, the fetch
            // fires after about 300 frames of an open browser.
            _refreshTimer += Time.unscaledDeltaTime;

            if (_refreshTimer >= interval)
            {
                _refreshTimer = 0f;
                Log.LogDebug($"[MatchFilter] Auto-refreshing browse lobby list (visible lobbies: {GetVisibleLobbyCount()}, interval {interval:F1}s)...");
                LobbiesListManager.Instance.GetListOfLobbies();
            }
        }

        /// <summary>
        /// Called by the GetListOfLobbies postfix, so any fetch, automatic or not, starts a fresh
        /// interval.
        /// </summary>
        public void ResetRefreshTimer()
        {
            _refreshTimer = 0f;
        }

        /// <summary>
        /// Null entries in the game's list are skipped rather than counted, and a missing manager
        /// or list reads as zero, which lets auto-refresh run.
        /// </summary>
        public static int GetVisibleLobbyCount()
        {
            if (LobbiesListManager.Instance == null || LobbiesListManager.Instance.listOfLobbies == null)
                return 0;

            int count = 0;
            for (int i = 0; i < LobbiesListManager.Instance.listOfLobbies.Count; i++)
            {
                var go = LobbiesListManager.Instance.listOfLobbies[i];
                if (go != null && go.activeInHierarchy)
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// A missing key comes back as an empty string, which counts as false, so a Yes filter
        /// hides lobbies that never set the key and a No filter keeps them. Case is ignored, so
        /// "True" also matches.
        /// </summary>
        public static bool IsLobbyFlagEnabled(Steamworks.CSteamID lobbyID, string key)
        {
            string val = Steamworks.SteamMatchmaking.GetLobbyData(lobbyID, key);
            return string.Equals(val, "true", System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Empty, non-numeric or negative values all read as 0. Example: "3" gives 3, "abc" gives
        /// 0, "-2" gives 0.
        /// </summary>
        public static int GetLobbyCount(Steamworks.CSteamID lobbyID, string key)
        {
            string val = Steamworks.SteamMatchmaking.GetLobbyData(lobbyID, key);
            if (!int.TryParse(val, out int count) || count < 0)
            {
                return 0;
            }
            return count;
        }

        /// <summary>
        /// Any exception from the Steam call is logged and treated as not a friend, so filtering
        /// and tooltips carry on.
        /// </summary>
        public static bool IsSteamFriend(ulong steamId)
        {
            try
            {
                if (steamId == 0) return false;
                
                // Only the exact friend relationship counts; pending requests, blocked users and
                // other states return false.
                var relationship = Steamworks.SteamFriends.GetFriendRelationship((Steamworks.CSteamID)steamId);
                return relationship == Steamworks.EFriendRelationship.k_EFriendRelationshipFriend;
            }
            catch (Exception ex)
            {
                Log.LogError($"[MatchFilter] Error checking friend status for {steamId}: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Compiled once: a by-reference accessor to the game's private leaderboardManager field on
        /// Settings, avoiding reflection lookups on every call.
        /// </summary>
        private static readonly AccessTools.FieldRef<Settings, HeathenEngineering.SteamworksIntegration.LeaderboardManager> GetLeaderboardManagerRef =
            AccessTools.FieldRefAccess<Settings, HeathenEngineering.SteamworksIntegration.LeaderboardManager>("leaderboardManager");

        /// <summary>
        /// Tries the private field first and falls back to searching Settings' children for the
        /// component when the field is null or reading it throws; returns null only when
        /// Settings.Instance is missing or neither route finds one.
        /// </summary>
        public static HeathenEngineering.SteamworksIntegration.LeaderboardManager GetLeaderboardManager()
        {
            if (Settings.Instance == null) return null;
            try
            {
                var lbManager = GetLeaderboardManagerRef(Settings.Instance);
                if (lbManager != null) return lbManager;
            }
            catch
            {
                // Fallback to component search
            }
            return Settings.Instance.GetComponentInChildren<HeathenEngineering.SteamworksIntegration.LeaderboardManager>();
        }

        /// <summary>
        /// Writes the host's rank into the entry's name text when the result is cached; otherwise
        /// queues the entry under the host's Steam ID and starts a request if none is in flight and
        /// the leaderboard is usable. Queued entries are filled in later by the request's callback,
        /// or by Update's retry if the leaderboard was not ready yet.
        /// </summary>
        public void ApplyHostRankToLobbyEntry(LobbyDataEntry entry)
        {
            if (!ModEnabled.Value || !ShowHostRankInLobbyName.Value) return;
            if (entry == null || entry.lobbyNameText == null) return;

            // The host's Steam ID is read from the lobby's HostAddress metadata; lobbies without a
            // parseable non-zero value keep the game's own name text.
            string hostAddress = Steamworks.SteamMatchmaking.GetLobbyData(entry.lobbyID, "HostAddress");
            if (!ulong.TryParse(hostAddress, out ulong hostSteamId) || hostSteamId == 0)
                return;

            // The game's name is used as the base, so repeated calls never stack rank suffixes
            // onto already-decorated text.
            string baseName = string.IsNullOrEmpty(entry.lobbyName) ? "Empty" : entry.lobbyName;

            if (CachedHostRanks.TryGetValue(hostSteamId, out var info))
            {
                entry.lobbyNameText.text = FormatRankName(baseName, info);
                return;
            }

            if (!PendingUiUpdates.TryGetValue(hostSteamId, out var list))
            {
                list = new System.Collections.Generic.List<LobbyDataEntry>();
                PendingUiUpdates[hostSteamId] = list;
            }
            // The check keeps one entry from being listed twice when RenderLobby runs again before
            // the result arrives.
            if (!list.Contains(entry))
            {
                list.Add(entry);
            }

            if (InFlightRankFetches.Contains(hostSteamId))
            {
                return;
            }

            var lbManager = GetLeaderboardManager();
            if (lbManager == null || lbManager.leaderboard == null || !lbManager.leaderboard.Valid)
            {
                return;
            }

            TriggerFetchHostRank(hostSteamId, lbManager);
        }

        /// <summary>
        /// Marks the host as in flight before asking the leaderboard for that single user, so other
        /// callers and Update do not send a duplicate request. The callback clears the mark first,
        /// caches a result even on error, fills every queued entry and then re-sorts, so ranked
        /// lobbies move into place as results come in.
        /// </summary>
        private void TriggerFetchHostRank(ulong hostSteamId, HeathenEngineering.SteamworksIntegration.LeaderboardManager lbManager)
        {
            InFlightRankFetches.Add(hostSteamId);
            var userData = HeathenEngineering.SteamworksIntegration.UserData.Get(hostSteamId);
            lbManager.leaderboard.GetEntries(
                new[] { userData },
                (results, error) =>
                {
                    InFlightRankFetches.Remove(hostSteamId);
                    try
                    {
                        // An error or empty result is cached as no entry, so that host shows as
                        // unranked and is not asked for again while the cached value remains.
                        bool hasEntry = !error && results != null && results.Length > 0;
                        var info = new HostRankInfo
                        {
                            HasEntry = hasEntry,
                            Rank = hasEntry ? results[0].Rank : 0,
                            Score = hasEntry ? results[0].Score : 0
                        };

                        CachedHostRanks[hostSteamId] = info;

                        if (PendingUiUpdates.TryGetValue(hostSteamId, out var list))
                        {
                            foreach (var entry in list)
                            {
                                // Unity's overloaded null check also catches entries whose objects
                                // were destroyed while the request was pending, for example after
                                // the list was rebuilt.
                                if (entry != null && entry.lobbyNameText != null)
                                {
                                    string baseName = string.IsNullOrEmpty(entry.lobbyName) ? "Empty" : entry.lobbyName;
                                    entry.lobbyNameText.text = FormatRankName(baseName, info);
                                }
                            }
                            // Removing the list after writing lets later renders of new entries
                            // for this host go straight through the cache path.
                            PendingUiUpdates.Remove(hostSteamId);
                        }

                        SortLobbiesByScore();
                    }
                    catch (Exception ex)
                    {
                        Log.LogError($"[MatchFilter] Error processing leaderboard callback for host {hostSteamId}: {ex}");
                    }
                });
        }

        /// <summary>
        /// Sort key for descending order with fixed sentinels: a ranked host's score, -1 for cached
        /// unranked hosts, -2 for hosts not yet fetched, and int.MinValue when the object,
        /// component or host ID is missing. For ordinary non-negative scores, ranked lobbies lead,
        /// then unranked, then pending, then unreadable ones.
        /// </summary>
        public static int GetLobbyScore(GameObject lobbyGo)
        {
            if (lobbyGo == null) return int.MinValue;
            var entry = lobbyGo.GetComponent<LobbyDataEntry>();
            if (entry == null) return int.MinValue;

            string hostAddress = Steamworks.SteamMatchmaking.GetLobbyData(entry.lobbyID, "HostAddress");
            if (!ulong.TryParse(hostAddress, out ulong hostSteamId) || hostSteamId == 0)
                return int.MinValue;

            if (CachedHostRanks.TryGetValue(hostSteamId, out var info))
            {
                if (info.HasEntry)
                {
                    return info.Score;
                }
                return -1; // Unranked
            }
            return -2; // Not fetched
        }

        /// <summary>
        /// Tie-breaker for equal scores, where lower ranks come first; every case without a
        /// positive cached rank returns int.MaxValue so it sorts last among its equals.
        /// </summary>
        public static int GetLobbyRank(GameObject lobbyGo)
        {
            if (lobbyGo == null) return int.MaxValue;
            var entry = lobbyGo.GetComponent<LobbyDataEntry>();
            if (entry == null) return int.MaxValue;

            string hostAddress = Steamworks.SteamMatchmaking.GetLobbyData(entry.lobbyID, "HostAddress");
            if (!ulong.TryParse(hostAddress, out ulong hostSteamId) || hostSteamId == 0)
                return int.MaxValue;

            if (CachedHostRanks.TryGetValue(hostSteamId, out var info))
            {
                if (info.HasEntry && info.Rank > 0)
                {
                    return info.Rank;
                }
            }
            return int.MaxValue;
        }

        /// <summary>
        /// Reorders the game's own lobby list in place and then moves each entry's transform to its
        /// matching sibling index, so the on-screen order under the layout parent follows the
        /// sorted list. Returns early when sorting is off or the plugin is not yet running.
        /// </summary>
        public static void SortLobbiesByScore()
        {
            if (Instance == null || !SortByScore.Value) return;
            if (LobbiesListManager.Instance == null || LobbiesListManager.Instance.listOfLobbies == null) return;

            var list = LobbiesListManager.Instance.listOfLobbies;
            
            // Destroyed entries are dropped first so they neither take part in the comparison nor
            // receive a sibling index.
            list.RemoveAll(go => go == null);

            if (list.Count <= 1) return;

            // Comparing B to A gives descending scores. Example: scores 1200 and 900 put 1200
            // first; two hosts both at 900 with ranks 4 and 7 put rank 4 first.
            list.Sort((a, b) =>
            {
                int scoreA = GetLobbyScore(a);
                int scoreB = GetLobbyScore(b);

                int cmp = scoreB.CompareTo(scoreA);
                if (cmp != 0) return cmp;

                int rankA = GetLobbyRank(a);
                int rankB = GetLobbyRank(b);
                return rankA.CompareTo(rankB);
            });

            for (int i = 0; i < list.Count; i++)
            {
                if (list[i] != null)
                {
                    // Index i assumes the list entries are the only children of their parent, so
                    // list position and sibling order stay aligned.
                    list[i].transform.SetSiblingIndex(i);
                }
            }
        }

        /// <summary>
        /// Example with the default formats: base "Duel", rank 3, score 1500 gives "Duel #3
        /// (1500)"; a host with no entry gives "Duel (Unranked)".
        /// </summary>
        private string FormatRankName(string baseName, HostRankInfo info)
        {
            if (info.HasEntry)
            {
                return LobbyNameRankFormat.Value
                    .Replace("{name}", baseName)
                    .Replace("{rank}", info.Rank.ToString())
                    .Replace("{score}", info.Score.ToString());
            }
            else
            {
                return LobbyNameUnrankedFormat.Value
                    .Replace("{name}", baseName);
            }
        }

        /// <summary>
        /// The discard branch makes any value outside the three options act as Any, so a bad config
        /// value never hides lobbies.
        /// </summary>
        private static bool MatchesOption(bool actualValue, FilterOption option)
        {
            return option switch
            {
                FilterOption.Any => true,
                FilterOption.Yes => actualValue,
                FilterOption.No => !actualValue,
                _ => true
            };
        }

        /// <summary>
        /// Returns true to show the lobby. Checks run in a fixed order: friend bypass, the five
        /// boolean flags, then kick and ban limits, then fullness, with the first failing check
        /// hiding the lobby.
        /// </summary>
        public bool PassesFilter(Steamworks.CSteamID lobbyID)
        {
            if (!ModEnabled.Value) return true;

            try
            {
                // Always show friend's lobbies
                if (AlwaysShowFriendsLobbies.Value)
                {
                    string hostAddress = Steamworks.SteamMatchmaking.GetLobbyData(lobbyID, "HostAddress");
                    if (ulong.TryParse(hostAddress, out ulong hostSteamId) && hostSteamId != 0)
                    {
                        if (IsSteamFriend(hostSteamId))
                        {
                            return true;
                        }
                    }
                }

                // Custom Boolean Filters
                bool midMatch = IsLobbyFlagEnabled(lobbyID, "MidMatch");
                // Example: with MidMatch set to No, a lobby whose MidMatch key reads "true" is
                // hidden here.
                if (!MatchesOption(midMatch, FilterMidMatch.Value)) return false;

                bool swapper = IsLobbyFlagEnabled(lobbyID, "UsingCustomSwapper");
                if (!MatchesOption(swapper, FilterSwapper.Value)) return false;

                bool randomizer = IsLobbyFlagEnabled(lobbyID, "UsingRandomizer");
                if (!MatchesOption(randomizer, FilterRandomizer.Value)) return false;

                bool outlines = IsLobbyFlagEnabled(lobbyID, "UsingOutlines");
                if (!MatchesOption(outlines, FilterOutlines.Value)) return false;

                bool friendlyFire = IsLobbyFlagEnabled(lobbyID, "UsingFriendlyFire");
                if (!MatchesOption(friendlyFire, FilterFriendlyFire.Value)) return false;

                // Kicked/Banned Player Count Filters
                int maxKicks = MaxHostKicks.Value;
                // Example: a limit of 2 hides a lobby reporting HostKickCount 3 and keeps one
                // reporting 2 or an unreadable value.
                if (maxKicks >= 0)
                {
                    int kicks = GetLobbyCount(lobbyID, "HostKickCount");
                    if (kicks > maxKicks) return false;
                }

                int maxBans = MaxHostBans.Value;
                if (maxBans >= 0)
                {
                    int bans = GetLobbyCount(lobbyID, "BannedPlayerCount");
                    if (bans > maxBans) return false;
                }

                // Player count filter
                if (HideFullLobbies.Value)
                {
                    int maxMembers = Steamworks.SteamMatchmaking.GetLobbyMemberLimit(lobbyID);
                    int curMembers = Steamworks.SteamMatchmaking.GetNumLobbyMembers(lobbyID);
                    // A member limit of 0 or less is treated as unknown, so such lobbies are never
                    // hidden as full. Example: 4 of 4 members is hidden, 3 of 4 is kept.
                    if (maxMembers > 0 && curMembers >= maxMembers) return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                Log.LogError($"[MatchFilter] Error evaluating lobby {lobbyID}: {ex}");
                return true; // Show lobby on error to avoid hiding active games
            }
        }

        /// <summary>
        /// Unpatching with this Harmony id leaves other plugins' patches on the same methods in
        /// place.
        /// </summary>
        private void OnDestroy()
        {
            Config.SettingChanged -= OnSettingChanged;
            _harmony?.UnpatchSelf();
        }

        /// <summary>
        /// Rank lookup results per host Steam ID, read by sorting, name formatting and tooltips;
        /// entries are added only by the request callback and this class never removes them.
        /// </summary>
        public static readonly System.Collections.Generic.Dictionary<ulong, HostRankInfo> CachedHostRanks = new System.Collections.Generic.Dictionary<ulong, HostRankInfo>();
        /// <summary>
        /// Hosts whose leaderboard request has been sent but whose callback has not yet run.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<ulong> InFlightRankFetches = new System.Collections.Generic.HashSet<ulong>();
        /// <summary>
        /// Lobby entries waiting for a host's rank text, keyed by host Steam ID; each list is
        /// removed once its result has been written.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<ulong, System.Collections.Generic.List<LobbyDataEntry>> PendingUiUpdates = new System.Collections.Generic.Dictionary<ulong, System.Collections.Generic.List<LobbyDataEntry>>();
    }

    /// <summary>
    /// Intercepts each lobby before the game builds its list entry, so filtered lobbies are never
    /// created at all.
    /// </summary>
    [HarmonyPatch(typeof(LobbiesListManager), "DisplayLobbyWithData")]
    public static class LobbiesListManager_DisplayLobbyWithData_Patch
    {
        [HarmonyPrefix]
        public static bool Prefix(Steamworks.CSteamID lobbyID)
        {
            if (Plugin.Instance != null && !Plugin.Instance.PassesFilter(lobbyID))
            {
                return false;
            }
            return true;
        }

        [HarmonyPostfix]
        public static void Postfix()
        {
            Plugin.SortLobbiesByScore();
        }
    }

    [HarmonyPatch(typeof(LobbyDataEntry), "RenderLobby")]
    public static class LobbyDataEntry_RenderLobby_Patch
    {
        [HarmonyPostfix]
        public static void Postfix(LobbyDataEntry __instance)
        {
            if (__instance == null || __instance.gameObject == null || __instance.lobbyNameText == null)
                return;

            Plugin.Instance?.ApplyHostRankToLobbyEntry(__instance);
        }
    }

    [HarmonyPatch(typeof(LobbiesListManager), "GetListOfLobbies")]
    public static class LobbiesListManager_GetListOfLobbies_Patch
    {
        [HarmonyPostfix]
        public static void Postfix()
        {
            Plugin.Instance?.ResetRefreshTimer();
        }
    }

    [HarmonyPatch(typeof(LobbiesListManager), "GetTooltipText")]
    public static class LobbiesListManager_GetTooltipText_Patch
    {
        [HarmonyPostfix]
        public static void Postfix(Steamworks.CSteamID lobbyID, ref string __result)
        {
            if (Plugin.FormatTooltipYesNo == null || !Plugin.FormatTooltipYesNo.Value)
            {
                return;
            }

            var sb = new System.Text.StringBuilder();

            sb.Append("Mid Match: ").AppendLine(Plugin.IsLobbyFlagEnabled(lobbyID, "MidMatch") ? "Yes" : "No");
            sb.Append("Using Swapper: ").AppendLine(Plugin.IsLobbyFlagEnabled(lobbyID, "UsingCustomSwapper") ? "Yes" : "No");
            sb.Append("Using Randomizer: ").AppendLine(Plugin.IsLobbyFlagEnabled(lobbyID, "UsingRandomizer") ? "Yes" : "No");
            sb.Append("Using Outlines: ").AppendLine(Plugin.IsLobbyFlagEnabled(lobbyID, "UsingOutlines") ? "Yes" : "No");
            sb.Append("Friendly Fire: ").AppendLine(Plugin.IsLobbyFlagEnabled(lobbyID, "UsingFriendlyFire") ? "Yes" : "No");

            sb.Append("Host Kicks: ").AppendLine(Plugin.GetLobbyCount(lobbyID, "HostKickCount").ToString());
            // Counts use the same parsing as the filters, so a missing or invalid value shows as
            // 0.
            sb.Append("Host Bans: ").AppendLine(Plugin.GetLobbyCount(lobbyID, "BannedPlayerCount").ToString());

            // Check if host is a Steam Friend
            string hostAddress = Steamworks.SteamMatchmaking.GetLobbyData(lobbyID, "HostAddress");
            if (ulong.TryParse(hostAddress, out ulong hostSteamId) && hostSteamId != 0)
            {
                if (Plugin.IsSteamFriend(hostSteamId))
                {
                    sb.AppendLine("Steam Friend: Yes");
                }

                // Check if we should append host rank and score
                if (Plugin.ShowRankInTooltip != null && Plugin.ShowRankInTooltip.Value)
                {
                    // Rank lines appear only for hosts already cached; showing a tooltip never
                    // starts a leaderboard request.
                    if (Plugin.CachedHostRanks.TryGetValue(hostSteamId, out var info))
                    {
                        if (info.HasEntry)
                        {
                            sb.Append("Host Rank: #").AppendLine(info.Rank.ToString());
                            sb.Append("Host Score: ").AppendLine(info.Score.ToString());
                        }
                        else
                        {
                            sb.AppendLine("Host Rank: Unranked");
                        }
                    }
                }
            }

            __result = sb.ToString();
        }
    }

    /// <summary>
    /// Declaration order gives Any the value 0, so a default-initialised option passes every lobby.
    /// </summary>
    public enum FilterOption
    {
        Any,
        Yes,
        No
    }

    /// <summary>
    /// A default value has HasEntry false, and Rank and Score stay 0 when a host has no leaderboard
    /// entry.
    /// </summary>
    public struct HostRankInfo
    {
        public int Rank;
        public int Score;
        public bool HasEntry;
    }
}
