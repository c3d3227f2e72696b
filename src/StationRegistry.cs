/*
 * Keeps a registry of resizable station prefabs, keyed by prefab name. OnZNetSceneAwake classifies
 * each piece prefab by keyword and by component, registers matches with a per-prefab BepInEx
 * slider, then merges the user's extra list and the names the server announced. ApplyAll then
 * works out each record's effective scale and writes it to the prefab and to every placed
 * instance, moving smoke spawners so their height is kept. The Stations dictionary and
 * UsedDisplayNames are shared by all these paths. Forget resets a station to its original scale
 * before it drops the record, because placed instances are found through that same dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace SmolCraft
{
    /// <summary>
    /// Categories of scalable stations; each has its own settings section.
    /// </summary>
    internal enum StationCategory
    {
        /// <summary>
        /// Classify returns None for prefabs that are not stations, and the scene scan skips them.
        /// </summary>
        None = 0,
        SmeltersAndKilns = 1,
        CraftingStations = 2,
        StationUpgrades = 3,
        Production = 4,
        Custom = 5
    }

    /// <summary>
    /// Tracks every scalable station prefab: finds them when the game loads, keeps their
    /// (possibly localised) names, applies scales, and re-applies to stations already
    /// built in the world. Detection is based on keyword matching first and the station
    /// components second.
    /// </summary>
    internal static class StationRegistry
    {
        // Smelters, kilns and refineries (and custom stations that make smoke) may shrink
        // further than other stations.
        private const float SmelterMinScale = 0.4f;
        /// <summary>
        /// Lower limit for every category except smelters, and except custom stations that have
        /// smoke spawners.
        /// </summary>
        private const float OtherMinScale = 0.3f;
        /// <summary>
        /// Starting slider value for prefabs that match a shrink keyword; Register clamps it into
        /// [MinScale, 1].
        /// </summary>
        private const float DefaultShrunk = 0.7f;
        private const float DefaultVanilla = 1.0f;

        /// <summary>
        /// Matched as substrings of the lowercased "prefabname piece-name" text, so a prefab called
        /// "piece_smelter" matches "smelter".
        /// </summary>
        private static readonly string[] DefaultShrinkKeywords =
        {
            "smelter", "blastfurnace", "blast_furnace", "kiln", "eitrrefinery",
            "eitr_refinery", "refinery", "foundry", "frigid"
        };

        /// <summary>
        /// One record per exact, case-sensitive prefab name. The record objects also serve as keys
        /// in ApplyAll's per-pass scale map.
        /// </summary>
        private static readonly Dictionary<string, StationInfo> Stations =
            new Dictionary<string, StationInfo>(StringComparer.Ordinal);

        /// <summary>
        /// Holds the display names already given out. A clash gets the prefab name appended in
        /// Register, and Forget frees the name again.
        /// </summary>
        private static readonly HashSet<string> UsedDisplayNames = new HashSet<string>();

        /// <summary>
        /// Reflection handles for the game's localisation, looked up on the first Localized call
        /// that has a non-empty key.
        /// </summary>
        private static PropertyInfo _locInstance;
        private static MethodInfo _localize;

        internal static bool IsManaged(string prefabName) =>
            prefabName != null && Stations.ContainsKey(prefabName);

        /// <summary>
        /// Leaves out server-only records, because those never get a config entry.
        /// </summary>
        internal static IEnumerable<StationInfo> Local => Stations.Values.Where(s => s.Scale != null);

        // --- scene ready ---------------------------------------------------------------

        internal static void OnZNetSceneAwake(ZNetScene scene)
        {
            if (scene == null || scene.m_prefabs == null) return;

            var newFinds = 0;
            foreach (var prefab in scene.m_prefabs)
            {
                if (prefab == null) continue;

                // Already known: just keep the prefab reference fresh.
                if (Stations.TryGetValue(prefab.name, out var known))
                {
                    // A known prefab is not registered again, so its config entry is not bound
                    // twice and OriginalScale stays as first recorded. Only the reference is
                    // updated, so ApplyAll writes to the object in the current list.
                    known.Prefab = prefab;
                    continue;
                }

                var piece = prefab.GetComponent<Piece>();
                if (piece == null) continue;

                var category = Classify(prefab, piece);
                if (category == StationCategory.None) continue;

                // Keyword matches start shrunk at 0.7. Component-only matches start at 1.0.
                var shrink = MatchesShrinkKeyword(IdOf(prefab, piece));
                Register(prefab, piece, category, shrink ? DefaultShrunk : DefaultVanilla,
                         custom: false, serverOnly: false);
                newFinds++;
            }

            if (newFinds > 0)
                SmolCraftPlugin.Log.LogInfo($"Found {newFinds} new station(s) automatically.");

            // Runs before EnsureServerStations, so a server name that is already in the user's
            // extra list keeps its custom record. EnsureServerStations skips names that are
            // already registered.
            SyncCustomStations();
            EnsureServerStations();

            if (SmolCraftPlugin.LogPieceNames.Value) LogBuildablePieces();

            SmokePatches.ClearCache();
            // Runs last so that every record added above is scaled, both as a prefab and on placed
            // instances.
            ApplyAll();
        }

        /// <summary>
        /// For example, prefab "piece_workbench" with m_name "$piece_workbench" gives
        /// "piece_workbench $piece_workbench". A null piece gives the prefab name followed by a
        /// space.
        /// </summary>
        private static string IdOf(GameObject prefab, Piece piece) =>
            (prefab.name + " " + (piece != null ? piece.m_name ?? "" : "")).ToLowerInvariant();

        private static bool MatchesShrinkKeyword(string text)
        {
            foreach (var kw in DefaultShrinkKeywords)
                if (text.Contains(kw)) return true;
            return false;
        }

        /// <summary>
        /// The first match wins. A prefab with a shrink keyword or a Smelter component is a smelter
        /// even if it also has a CraftingStation.
        /// </summary>
        private static StationCategory Classify(GameObject prefab, Piece piece)
        {
            if (MatchesShrinkKeyword(IdOf(prefab, piece)) ||
                prefab.GetComponent<Smelter>() != null)
                return StationCategory.SmeltersAndKilns;
            if (prefab.GetComponent<CraftingStation>() != null) return StationCategory.CraftingStations;
            if (prefab.GetComponent<StationExtension>() != null) return StationCategory.StationUpgrades;
            if (prefab.GetComponent<CookingStation>() != null ||
                prefab.GetComponent<Fermenter>() != null)
                return StationCategory.Production;
            return StationCategory.None;
        }

        private static string SectionName(StationCategory c)
        {
            switch (c)
            {
                case StationCategory.SmeltersAndKilns: return "2 - Smelters, Kilns & Refineries";
                case StationCategory.CraftingStations: return "3 - Crafting Stations";
                case StationCategory.StationUpgrades: return "4 - Station Upgrades";
                case StationCategory.Production: return "5 - Cooking & Fermenting";
                case StationCategory.Custom: return SmolCraftPlugin.CustomSection;
                // Used for None, which registered records never have because the scan skips that
                // category.
                default: return "9 - Other";
            }
        }

        /// <summary>Current language name of a piece, falling back to the technical name.</summary>
        private static string Localized(Piece piece, string fallback)
        {
            if (piece == null) return fallback;
            var key = piece.m_name;
            if (string.IsNullOrEmpty(key)) return fallback;
            try
            {
                // If the Localization type is not found, both handles stay null and the lookup
                // runs again on the next call.
                if (_localize == null)
                {
                    var t = AccessTools.TypeByName("Localization");
                    _locInstance = t == null ? null : AccessTools.Property(t, "instance");
                    _localize = t == null ? null : AccessTools.Method(t, "Localize", new[] { typeof(string) });
                }
                var inst = _locInstance?.GetValue(null, null);
                if (inst != null && _localize != null)
                {
                    var s = _localize.Invoke(inst, new object[] { key }) as string;
                    // Results that are empty or start with "$" or "[" are treated as unresolved,
                    // and the prefab name is used instead.
                    if (!string.IsNullOrEmpty(s) && !s.StartsWith("$") && !s.StartsWith("[")) return s;
                }
            }
            catch { /* not ready yet, or no localization */ }
            return fallback;
        }

        private static string SafeKey(string s)
        {
            // Replaces characters that cannot safely appear in a config key; for example "a=b"
            // becomes "a_b".
            foreach (var c in new[] { '=', '\n', '\t', '\\', '"', '\'', '[', ']' })
                s = s.Replace(c, '_');
            return s;
        }

        /// <summary>
        /// Adds a station: records its original scale, the offsets of its smoke spawners,
        /// and (for non-server-only entries) creates its config entry.
        /// </summary>
        private static StationInfo Register(GameObject prefab, Piece piece, StationCategory category,
            float defaultScale, bool custom, bool serverOnly)
        {
            var root = prefab.transform;
            // Passing true includes inactive children, so smoke spawners on disabled sub-objects
            // are recorded as well.
            var spawners = prefab.GetComponentsInChildren<SmokeSpawner>(true);

            var info = new StationInfo
            {
                PrefabName = prefab.name,
                Category = category,
                Prefab = prefab,
                OriginalScale = root.localScale,
                SmokeOffsets = spawners.Select(s => root.InverseTransformPoint(s.transform.position)).ToArray(),
                IsCustom = custom,
                IsServerOnly = serverOnly
            };

            // HasSmoke is read after the initializer has filled in SmokeOffsets.
            var allowDeeper = category == StationCategory.SmeltersAndKilns ||
                              (category == StationCategory.Custom && info.HasSmoke);
            info.MinScale = allowDeeper ? SmelterMinScale : OtherMinScale;

            var display = Localized(piece, prefab.name);
            // For example, a second prefab that localises to "Workbench" is shown as "Workbench
            // (its prefab name)".
            if (!UsedDisplayNames.Add(display))
                display = display + " (" + prefab.name + ")";
            info.DisplayName = display;

            // Server-only records leave Scale null, so EffectiveScale uses the server's value or
            // 1.
            if (!serverOnly)
            {
                var desc = $"{display} [{prefab.name}] — size multiplier. 1.0 = vanilla, " +
                           $"{info.MinScale:0.0} = smallest allowed.";
                if (info.HasSmoke)
                    desc += " This station makes smoke: if it keeps stopping indoors, " +
                            "leave 'Keep Smoke Exit At Vanilla Height' on or enable 'Smokeless Stations'.";

                // The default is clamped into the allowed range. A custom entry "x:0.2" on a
                // station without smoke starts at 0.3. A value already saved for this key takes
                // precedence over the default.
                info.Scale = SmolCraftPlugin.Cfg.Bind(SectionName(category), SafeKey(prefab.name),
                    Mathf.Clamp(defaultScale, info.MinScale, MaxScale),
                    new ConfigDescription(desc,
                        new AcceptableValueRange<float>(info.MinScale, MaxScale),
                        new ConfigurationManagerAttributes { DispName = display, ShowRangeAsPercent = true }));
                info.Scale.SettingChanged += SmolCraftPlugin.Instance.OnAnySettingChanged;
            }

            // The indexer assigns, so a record for the same name is replaced.
            Stations[prefab.name] = info;
            return info;
        }

        private const float MaxScale = 1f;

        // --- custom stations -----------------------------------------------------------

        private static Dictionary<string, float> ParseCustomList()
        {
            var result = new Dictionary<string, float>(StringComparer.Ordinal);
            // A null setting is treated as an empty list.
            var raw = SmolCraftPlugin.CustomStations.Value ?? "";
            foreach (var entry in raw.Split(new[] { ',', ';', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var item = entry.Trim();
                if (item.Length == 0) continue;
                float scale = DefaultVanilla;
                var colon = item.IndexOf(':');
                if (colon >= 0)
                {
                    // Example: "forge:60%" becomes "60", which is above 1.5 and so turns into 0.6;
                    // "forge:0.6" stays 0.6. A number that cannot be parsed leaves the scale at
                    // 1.0.
                    var num = item.Substring(colon + 1).Trim().TrimEnd('%');
                    item = item.Substring(0, colon).Trim();
                    if (float.TryParse(num, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out var v))
                        scale = v > 1.5f ? v / 100f : v;   // treat "60" as 60% as well as 0.6
                }
                // For duplicate names the later entry wins.
                if (item.Length > 0) result[item] = scale;
            }
            return result;
        }

        private static GameObject FindPrefab(ZNetScene scene, string name)
        {
            // Linear, case-sensitive scan of the scene's prefab list.
            if (scene?.m_prefabs == null) return null;
            foreach (var p in scene.m_prefabs)
                if (p != null && p.name == name) return p;
            return null;
        }

        /// <summary>Applies the 'Extra Station Prefabs' list.</summary>
        internal static void SyncCustomStations()
        {
            var wanted = ParseCustomList();

            // Forget entries the list no longer contains (back to vanilla too).
            foreach (var info in Stations.Values.Where(i => i.IsCustom && !wanted.ContainsKey(i.PrefabName)).ToList())
            {
                Forget(info, removeConfig: true);
                SmolCraftPlugin.Log.LogInfo($"Removed custom station '{info.PrefabName}' (back to vanilla size).");
            }

            var scene = ZNetScene.instance;
            // Removals above still happen with no scene loaded; additions need the prefab list.
            if (scene == null) return; // ApplyAll() runs again once a world loads

            foreach (var kv in wanted)
            {
                if (Stations.TryGetValue(kv.Key, out var existing))
                {
                    // A server-only record is replaced by a custom one with its own slider.
                    // Control falls through to the registration below.
                    if (existing.IsServerOnly) Forget(existing, removeConfig: false);
                    else
                    {
                        // Automatic and already-custom records keep their existing entry; only
                        // automatic ones are logged.
                        if (!existing.IsCustom)
                            SmolCraftPlugin.Log.LogInfo($"'{kv.Key}' is already handled automatically — its slider is in " +
                                                       $"\"{SectionName(existing.Category)}\".");
                        continue;
                    }
                }

                var prefab = FindPrefab(scene, kv.Key);
                if (prefab == null)
                {
                    SmolCraftPlugin.Log.LogWarning($"Custom station '{kv.Key}' not found. Prefab names are case-sensitive — " +
                                                  "turn on 'Log Buildable Piece Names' to see the exact names.");
                    continue;
                }
                // GetComponent may return null here; Localized then uses the prefab name.
                Register(prefab, prefab.GetComponent<Piece>(), StationCategory.Custom, kv.Value,
                    custom: true, serverOnly: false);
                SmolCraftPlugin.Log.LogInfo($"Added custom station '{kv.Key}'.");
            }

            SmokePatches.ClearCache();
        }

        /// <summary>
        /// Adds server-only records for the stations the server announced that are not
        /// known locally, so they are scaled with the server's values.
        /// </summary>
        internal static void EnsureServerStations()
        {
            var scene = ZNetScene.instance;
            // Runs only when a world is loaded and the server has sent its config.
            if (scene == null || !ConfigSync.HasServerConfig) return;

            foreach (var name in ConfigSync.ServerStationNames)
            {
                if (Stations.ContainsKey(name)) continue;
                var prefab = FindPrefab(scene, name);
                if (prefab == null) continue; // mod not installed
                // Registered as Custom with no config entry, so the scale comes from the server.
                // MinScale still depends on whether the prefab has smoke spawners.
                Register(prefab, prefab.GetComponent<Piece>(), StationCategory.Custom, DefaultVanilla,
                    custom: false, serverOnly: true);
            }

            SmokePatches.ClearCache();
        }

        /// <summary>Drops server-only records.</summary>
        internal static void ForgetServerOnly()
        {
            foreach (var info in Stations.Values.Where(i => i.IsServerOnly).ToList())
                Forget(info, removeConfig: false);
        }

        private static void Forget(StationInfo info, bool removeConfig)
        {
            // The reset must come before removal, because ForEachPlaced finds placed instances by
            // looking them up in Stations.
            ResetToVanilla(info);
            Stations.Remove(info.PrefabName);
            UsedDisplayNames.Remove(info.DisplayName);
            // Server-only records pass false and have no entry anyway. Custom entries are unbound,
            // removed and saved, so the key leaves the config file.
            if (removeConfig && info.Scale != null)
            {
                info.Scale.SettingChanged -= SmolCraftPlugin.Instance.OnAnySettingChanged;
                SmolCraftPlugin.Cfg.Remove(info.Scale.Definition);
                SmolCraftPlugin.Cfg.Save();
            }
            SmokePatches.ClearCache();
        }

        private static void ResetToVanilla(StationInfo info)
        {
            if (info.Prefab != null) ApplyToRoot(info.Prefab.transform, info, 1f);
            // Compares by reference, so only instances of this exact record are reset.
            ForEachPlaced((nview, i) => { if (i == info) ApplyToRoot(nview.transform, info, 1f); });
        }

        /// <summary>Logs every piece in the game, marking which ones we manage.</summary>
        internal static void LogBuildablePieces()
        {
            var scene = ZNetScene.instance;
            if (scene?.m_prefabs == null)
            {
                SmolCraftPlugin.Log.LogInfo("Load into a world to list piece names.");
                return;
            }

            var lines = new List<string>();
            foreach (var prefab in scene.m_prefabs)
            {
                if (prefab == null) continue;
                var piece = prefab.GetComponent<Piece>();
                if (piece == null) continue;
                string tag;
                if (Stations.TryGetValue(prefab.name, out var info))
                    tag = "managed → " + SectionName(info.Category);
                else
                    tag = "not managed";
                // Pads the prefab name to 40 columns and the localised name to 30; "?" stands in
                // when no name resolves.
                lines.Add($"  {prefab.name,-40} {Localized(piece, "?"),-30} {tag}");
            }
            // Every line starts with two spaces, so the sort follows the prefab-name column.
            lines.Sort(StringComparer.OrdinalIgnoreCase);
            SmolCraftPlugin.Log.LogInfo(
                $"Buildable pieces ({lines.Count}). Copy the first column into 'Extra Station Prefabs':\n" +
                string.Join("\n", lines));
        }

        // --- applying ------------------------------------------------------------------

        internal static float EffectiveScale(StationInfo info)
        {
            // When scaling is disabled, everything goes back to its recorded original scale.
            if (!ConfigSync.EffectiveEnabled) return 1f;
            float raw;
            // A server value takes precedence over the local slider. Example: a server value of
            // 0.2 for a smelter is clamped to 0.4.
            if (ConfigSync.TryGetServerScale(info.PrefabName, out var server))
                raw = server;
            else
                raw = info.Scale != null ? info.Scale.Value : 1f;
            return Mathf.Clamp(raw, info.MinScale, MaxScale);
        }

        internal static void ApplyAll()
        {
            if (Stations.Count == 0) return;

            // Each scale is computed once per record, not once per placed instance.
            var scales = new Dictionary<StationInfo, float>(Stations.Count);
            foreach (var info in Stations.Values)
            {
                var s = EffectiveScale(info);
                scales[info] = s;
                if (info.Prefab != null) ApplyToRoot(info.Prefab.transform, info, s);
            }

            var count = 0;
            ForEachPlaced((nview, info) =>
            {
                // ForEachPlaced only passes records taken from Stations, so every record has a key
                // here.
                ApplyToRoot(nview.transform, info, scales[info]);
                count++;
            });
            if (count > 0) SmolCraftPlugin.Log.LogDebug($"Rescaled {count} placed station(s).");
        }

        private static void ForEachPlaced(Action<ZNetView, StationInfo> action)
        {
            if (ZNetScene.instance == null) return;
            // Scans every active ZNetView in the scene on each call.
            foreach (var nview in UnityEngine.Object.FindObjectsByType<ZNetView>(
                         FindObjectsSortMode.None))
            {
                if (nview == null) continue;
                var name = PrefabNameOf(nview.gameObject);
                if (name != null && Stations.TryGetValue(name, out var info))
                    action(nview, info);
            }
        }

        private static void ApplyToRoot(Transform root, StationInfo info, float s)
        {
            // Multiplies the original scale, not the current one, so repeated applies do not
            // compound. For example, scale 0.7 then 0.5 gives 0.5, not 0.35.
            root.localScale = info.OriginalScale * s;
            if (!info.HasSmoke) return;

            var raise = ConfigSync.EffectiveRaiseSmokeExit;
            var spawners = root.GetComponentsInChildren<SmokeSpawner>(true);
            // Spawners are paired with the stored offsets by index, and any extra ones on either
            // side are ignored.
            var n = Math.Min(spawners.Length, info.SmokeOffsets.Length);
            for (var i = 0; i < n; i++)
            {
                var marker = spawners[i].transform;
                // A spawner on the root itself is skipped, because moving it would move the whole
                // station.
                if (marker == root) continue;
                var orig = info.SmokeOffsets[i];
                // Dividing the vertical offset by the scale cancels out the shrink,
                // so the smoke point keeps (more or less) vanilla height in the world.
                var local = raise && s > 0.01f
                    ? new Vector3(orig.x, orig.y / s, orig.z)
                    : orig;
                marker.position = root.TransformPoint(local);
            }
        }

        /// <summary>The prefab name of an instance: "X(Clone)" → "X".</summary>
        internal static string PrefabNameOf(GameObject go)
        {
            // For example, "piece_workbench(Clone)" becomes "piece_workbench". A name without
            // "(Clone)" is returned unchanged.
            if (go == null) return null;
            var name = go.name;
            var i = name.IndexOf("(Clone)", StringComparison.Ordinal);
            return i >= 0 ? name.Substring(0, i).Trim() : name;
        }
    }
}
