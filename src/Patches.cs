/*
 * Installs every Harmony hook the mod uses from one entry point, ApplyAll, which the plugin calls
 * once with its Harmony instance. Each handler is wrapped by Hook and passed to TryPatch, which
 * looks up the game method by name and patches it. A missing method or a failed patch is logged
 * and skipped, so the remaining hooks still go in. The ZNetScene.Awake postfix feeds station
 * discovery, the ZNet hooks drive settings sync, and the SmokeSpawner prefixes silence smoke.
 */
using System;
using System.Reflection;
using HarmonyLib;

namespace SmolCraft
{
    internal static class Patches
    {
        internal static void ApplyAll(Harmony harmony)
        {
            // Priority 0 is Harmony's lowest, so this postfix runs after any other postfixes on
            // ZNetScene.Awake that have a higher priority.
            TryPatch(harmony, typeof(ZNetScene), "Awake", null,
                Hook(typeof(Patches), nameof(ZNetScene_Awake_Postfix), 0));

            // Config sync: register our RPC on each peer and push the server's settings when a player joins.
            TryPatch(harmony, typeof(ZNet), "OnNewConnection", null,
                Hook(typeof(ConfigSync), nameof(ConfigSync.OnNewConnection_Postfix)));
            TryPatch(harmony, typeof(ZNet), "RPC_PeerInfo", null,
                Hook(typeof(ConfigSync), nameof(ConfigSync.RPC_PeerInfo_Postfix)));
            // Drop the server's settings when leaving a world.
            TryPatch(harmony, typeof(ZNet), "OnDestroy", null,
                Hook(typeof(ConfigSync), nameof(ConfigSync.ZNet_OnDestroy_Postfix)));

            // Smoke is suppressed only for managed stations, so vanilla campfires/hearths are untouched.
            TryPatch(harmony, typeof(SmokeSpawner), "Spawn",
                Hook(typeof(SmokePatches), nameof(SmokePatches.Spawn_Prefix)), null);
            TryPatch(harmony, typeof(SmokeSpawner), "IsBlocked",
                Hook(typeof(SmokePatches), nameof(SmokePatches.IsBlocked_Prefix)), null);
        }

        private static void ZNetScene_Awake_Postfix(ZNetScene __instance)
        {
            // The exception is caught here, so a discovery failure is logged instead of escaping
            // from the game's ZNetScene.Awake.
            try { StationRegistry.OnZNetSceneAwake(__instance); }
            catch (Exception e)
            {
                SmolCraftPlugin.Log.LogError($"Station discovery failed: {e}");
            }
        }

        private static HarmonyMethod Hook(Type host, string name, int priority = -1)
        {
            var hm = new HarmonyMethod(AccessTools.Method(host, name));
            // The default of -1 means no priority was requested, so the HarmonyMethod keeps
            // Harmony's own default.
            if (priority >= 0) hm.priority = priority;
            return hm;
        }

        private static void TryPatch(Harmony harmony, Type type, string methodName,
            HarmonyMethod prefix = null, HarmonyMethod postfix = null)
        {
            MethodInfo original = AccessTools.Method(type, methodName);
            if (original == null)
            {
                SmolCraftPlugin.Log.LogWarning("Could not find " + type.Name + "." + methodName +
                    " — this part of SmolCraft is disabled (a Valheim update probably renamed it).");
                return;
            }
            try { harmony.Patch(original, prefix, postfix); }
            catch (Exception e) { SmolCraftPlugin.Log.LogError("Failed to patch " + type.Name + "." + methodName + ": " + e.Message); }
        }
    }
}
