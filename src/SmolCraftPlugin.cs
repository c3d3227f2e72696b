/*
 * BepInEx entry point. Awake binds the settings, hooks their change events, installs the Harmony
 * patches and starts watching the config file. Changes are never applied at once. They go through
 * RequestApply, which arms a countdown that Update drains on the main thread. When the countdown
 * ends, Update re-scans custom stations if needed, applies sizes with StationRegistry.ApplyAll and
 * pushes the result to connected players. The file watcher only sets a flag, which Update turns
 * into a reload followed by another apply.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace SmolCraft
{
    [BepInPlugin(ModGuid, ModName, ModVersion)]
    public class SmolCraftPlugin : BaseUnityPlugin
    {
        public const string ModGuid = "MiviTix.SmolCraft";
        public const string ModName = "SmolCraft";
        public const string ModVersion = "0.1.0";

        internal static SmolCraftPlugin Instance;
        internal static ManualLogSource Log;

        /// <summary>
        /// ConfigSync's Effective properties read the first three of these only until server
        /// settings arrive; after that the server's values win.
        /// </summary>
        internal static ConfigEntry<bool> ModEnabled;
        internal static ConfigEntry<bool> Smokeless;
        internal static ConfigEntry<bool> RaiseSmokeExit;
        internal static ConfigEntry<bool> EnforceServerConfig;

        internal static ConfigEntry<string> CustomStations;
        internal static ConfigEntry<bool> LogPieceNames;

        internal const string CustomSection = "6 - Custom Stations";

        private Harmony _harmony;
        private FileSystemWatcher _watcher;
        /// <summary>
        /// The watcher's thread writes this and Update reads it on the main thread; volatile stops
        /// the main thread from reading a stale cached value.
        /// </summary>
        private volatile bool _reloadRequested;
        private bool _applyRequested;
        /// <summary>
        /// Set only by edits to the custom list, so the re-scan in Update runs only when that list
        /// has changed.
        /// </summary>
        private bool _customListDirty;
        private float _applyTimer;

        /// <summary>
        /// Reads through Instance, so it works only after Awake has set Instance.
        /// </summary>
        internal static ConfigFile Cfg => Instance.Config;

        private void Awake()
        {
            Instance = this;
            Log = Logger;

            // ------------------------------------------------------------ General
            // Numeric prefixes keep our options together and in a deliberate order.
            ModEnabled = Config.Bind("1 - General", "Enabled", true,
                new ConfigDescription("Master switch. Turn off to put every station back to vanilla size.",
                    null, new object[] { new ConfigurationManagerAttributes { Order = 40 } }));

            Smokeless = Config.Bind("1 - General", "Smokeless Stations", false, new ConfigDescription(
                "Stations managed by SmolCraft stop producing smoke and can never be 'blocked' by smoke. " +
                "Use this if a shrunk station keeps going out indoors. Only affects SmolCraft stations " +
                "(campfires, hearths, braziers etc. are untouched).",
                null, new object[] { new ConfigurationManagerAttributes { Order = 30 } }));

            RaiseSmokeExit = Config.Bind("1 - General", "Keep Smoke Exit At Vanilla Height", true, new ConfigDescription(
                "Shrinking a smelter also shrinks its chimney, and smoke puffs are a fixed size, so they jam inside a " +
                "small flue and the station stops ('needs ventilation'). With this on, the point where smoke comes out " +
                "stays at its vanilla height so puffs spawn above the shrunk chimney and float away normally. Turn off " +
                "for a purist look (smoke from the tiny chimney).",
                null, new object[] { new ConfigurationManagerAttributes { Order = 20 } }));

            EnforceServerConfig = Config.Bind("1 - General", "Enforce Server Settings", true, new ConfigDescription(
                "SERVER ONLY. When on, the server sends its SmolCraft settings to every player that joins " +
                "and overrides theirs, so everyone sees the same sizes. Ignored on clients.",
                null, new object[] { new ConfigurationManagerAttributes { Order = 10 } }));

            // ------------------------------------------------ Custom stations
            CustomStations = Config.Bind(CustomSection, "Extra Station Prefabs", "",
                new ConfigDescription(
                "Add any piece SmolCraft didn't pick up on its own (modded or vanilla). Comma-separated " +
                "prefab names; each one gets its own size slider in this section. Optionally add a " +
                "starting size after a colon, e.g.  piece_bigbench:0.6, MyModForge:65%  . Names are " +
                "case-sensitive — use 'Log Buildable Piece Names' to find them. Removing a name puts " +
                "that piece back to vanilla size.",
                null, new object[] { new ConfigurationManagerAttributes { Order = 100 } }));

            LogPieceNames = Config.Bind(CustomSection, "Log Buildable Piece Names", false,
                new ConfigDescription(
                "When on (in a world), writes every buildable piece's prefab name, in-game name and whether " +
                "SmolCraft manages it to the BepInEx log (LogOutput.log / console). Turn on, check the log, " +
                "turn off.",
                null, new object[] { new ConfigurationManagerAttributes { Order = 90 } }));

            // Edits to this list don't need a game restart: re-scan, reconcile the slider list, re-apply.
            CustomStations.SettingChanged += (_, __) => { _customListDirty = true; RequestApply(1f); };
            // Logging happens immediately rather than through the apply countdown, and only when
            // the option is switched on, not when it is switched off.
            LogPieceNames.SettingChanged += (_, __) => { if (LogPieceNames.Value) StationRegistry.LogBuildablePieces(); };

            // These don't need a restart either: a change triggers a re-apply.
            ModEnabled.SettingChanged += OnAnySettingChanged;
            Smokeless.SettingChanged += OnAnySettingChanged;
            RaiseSmokeExit.SettingChanged += OnAnySettingChanged;
            EnforceServerConfig.SettingChanged += OnAnySettingChanged;

            _harmony = new Harmony(ModGuid);
            Patches.ApplyAll(_harmony);

            SetupConfigWatcher();

            Log.LogInfo(ModName + " " + ModVersion + " loaded.");
        }

        internal void OnAnySettingChanged(object sender, EventArgs e)
        {
            // Cached results depend on which stations are managed and on the current switches, so
            // the cache is dropped before the re-apply.
            SmokePatches.ClearCache();
            RequestApply();
        }

        /// <summary>Coalesces bursts of change events (dragging a slider fires many) into one apply.</summary>
        internal void RequestApply(float delay = 0.25f)
        {
            _applyRequested = true;
            // Taking the larger value means a request never shortens a pending one. For example,
            // 0.1 s remaining plus a new 0.25 s request gives 0.25 s, so each event in a slider
            // drag pushes the apply back until the events stop. A pending 1 s delay from a
            // custom-list edit stays at 1 s.
            _applyTimer = Math.Max(_applyTimer, delay);
        }

        private void Update()
        {
            // The file watcher fires on a background thread, so it can only set a flag; all the
            // Unity calls below must happen on the main thread.
            if (_reloadRequested)
            {
                _reloadRequested = false;
                // A failed reload is logged, and the apply still goes ahead with whatever values
                // are loaded.
                try { Config.Reload(); Log.LogInfo("Config file changed on disk, reloaded."); }
                catch (Exception e) { Log.LogWarning("Could not reload config: " + e.Message); }
                RequestApply();
            }

            if (_applyRequested)
            {
                // Unscaled time keeps the countdown running even when the game's time scale is
                // zero.
                _applyTimer -= Time.unscaledDeltaTime;
                if (_applyTimer <= 0f)
                {
                    _applyRequested = false;
                    _applyTimer = 0f;
                    if (_customListDirty)
                    {
                        _customListDirty = false;
                        // Runs before ApplyAll, so the station list matches the edited field by
                        // the time sizes are applied.
                        StationRegistry.SyncCustomStations();
                    }
                    // ApplyAll also runs on clients; the broadcast that follows does nothing
                    // unless this instance is a server with enforcement on.
                    StationRegistry.ApplyAll();

                    // Keep connected clients in sync if we happen to be hosting/dedicated.
                    ConfigSync.BroadcastIfServer();
                }
            }
        }

        private void SetupConfigWatcher()
        {
            // Covers editing the .cfg while the game runs.
            try
            {
                _watcher = new FileSystemWatcher(Paths.ConfigPath, Path.GetFileName(Config.ConfigFilePath));
                _watcher.Changed += (_, __) => _reloadRequested = true;
                _watcher.Created += (_, __) => _reloadRequested = true;
                // Created and Renamed are watched as well as Changed, so replacing the file, and
                // not only writing into it, also triggers a reload.
                _watcher.Renamed += (_, __) => _reloadRequested = true;
                _watcher.IncludeSubdirectories = false;
                _watcher.EnableRaisingEvents = true;
            }
            catch (Exception e)
            {
                // Without the watcher, in-game changes still apply through SettingChanged; only
                // outside edits to the file wait for a restart.
                Log.LogWarning("Config file watcher unavailable (" + e.Message + "); edits will apply on restart.");
            }
        }

        private void OnDestroy()
        {
            _watcher?.Dispose();
            // Removes every patch made under this plugin's Harmony id, which undoes
            // Patches.ApplyAll.
            _harmony?.UnpatchSelf();
        }
    }
}
