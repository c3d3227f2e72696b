/*
 * Harmony prefixes that silence smoke for stations the mod manages. Spawn_Prefix skips spawning
 * and IsBlocked_Prefix reports the spawner as never blocked. Both decide through Suppress, which
 * caches a managed or unmanaged result for each spawner until ClearCache empties the cache.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SmolCraft
{
    internal static class SmokePatches
    {
        // Spawner instance id -> whether it belongs to a managed station.
        private static readonly Dictionary<int, bool> OwnerCache = new Dictionary<int, bool>();

        internal static void ClearCache() => OwnerCache.Clear();

        private static bool Suppress(SmokeSpawner spawner)
        {
            if (spawner == null) return false;
            if (!ConfigSync.EffectiveEnabled || !ConfigSync.EffectiveSmokeless) return false;

            int id = spawner.GetInstanceID();
            // The switch checks run before the cache lookup, so turning either switch off takes
            // effect even while old entries remain.
            if (OwnerCache.TryGetValue(id, out bool managed)) return managed;

            ZNetView view = spawner.GetComponentInParent<ZNetView>();
            managed = view != null && StationRegistry.IsManaged(StationRegistry.PrefabNameOf(view.gameObject));
            OwnerCache[id] = managed;
            return managed;
        }

        internal static bool Spawn_Prefix(SmokeSpawner __instance)
        {
            return !Suppress(__instance);
        }

        internal static bool IsBlocked_Prefix(SmokeSpawner __instance, ref bool __result)
        {
            if (!Suppress(__instance)) return true;
            __result = false;
            // Returning false skips the game's IsBlocked, so the forced false result stands.
            return false;
        }
    }
}
