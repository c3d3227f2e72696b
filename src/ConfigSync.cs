using System;
using System.Collections.Generic;
using BepInEx.Configuration;

namespace SmolCraft
{
    /// <summary>
    /// Optional "send the server's settings to connecting players" feature.
    ///
    /// How it works:
    ///  - Every new connection: register the SmolCraft RPC on that peer.
    ///  - Server, per join : ZNet.RPC_PeerInfo postfix → push our config to the joining peer.
    ///  - Server, runtime  : every time we apply changes (BroadcastIfServer) we push to all peers.
    ///  - Client           : RPC handler overrides the three master switches and the per-prefab sizes.
    ///                       Stations this client has not registered are created so the published size
    ///                       can reach them.
    ///  - Client, leaving  : when ZNet is destroyed we drop back to local settings.
    ///
    /// The package starts with an int version; clients refuse anything they don't understand.
    /// </summary>
    internal static class ConfigSync
    {
        /// <summary>
        /// Both ends register and invoke the RPC under this exact name, so a renamed string stops
        /// sync in both directions.
        /// </summary>
        private const string RpcName = "SmolCraft_SyncConfig";
        private const int PackageVersion = 1;

        // Server-published per-prefab scale and the master switches. Cleared on disconnect.
        private static readonly Dictionary<string, float> SrvScales = new Dictionary<string, float>();
        private static bool _srvEnabled, _srvSmokeless, _srvRaiseSmoke;

        internal static bool HasServerConfig { get; private set; }

        /// <summary>
        /// These fall back to the local config entries until a server package has been fully read.
        /// </summary>
        internal static bool EffectiveEnabled =>
            HasServerConfig ? _srvEnabled : SmolCraftPlugin.ModEnabled.Value;
        internal static bool EffectiveSmokeless =>
            HasServerConfig ? _srvSmokeless : SmolCraftPlugin.Smokeless.Value;
        internal static bool EffectiveRaiseSmokeExit =>
            HasServerConfig ? _srvRaiseSmoke : SmolCraftPlugin.RaiseSmokeExit.Value;

        /// <summary>Every prefab the server sent a size for.</summary>
        internal static IEnumerable<string> ServerStationNames => SrvScales.Keys;

        internal static bool TryGetServerScale(string prefab, out float scale)
        {
            // On a miss TryGetValue resets scale to 0, so callers may only use scale when this
            // returns true.
            scale = 1f;
            return HasServerConfig && SrvScales.TryGetValue(prefab, out scale);
        }

        // ---------------------------------------------------------------- server

        internal static void OnNewConnection_Postfix(ZNetPeer peer)
        {
            try
            {
                // Runs on server and client alike, so both sides can receive; RPC_ReceiveConfig
                // itself ignores calls on a server.
                if (peer == null || peer.m_rpc == null) return;
                peer.m_rpc.Register<ZPackage>(RpcName, RPC_ReceiveConfig);
            }
            catch (Exception e)
            {
                SmolCraftPlugin.Log.LogWarning("Could not register sync RPC: " + e.Message);
            }
        }

        internal static void RPC_PeerInfo_Postfix(ZNet __instance, ZRpc rpc)
        {
            if (__instance == null || rpc == null) return;
            // Only a hosting server with enforcement on pushes settings; a client never sends its
            // own.
            if (!__instance.IsServer() || !SmolCraftPlugin.EnforceServerConfig.Value) return;
            try
            {
                rpc.Invoke(RpcName, BuildPackage());
                SmolCraftPlugin.Log.LogInfo("Sent SmolCraft settings to joining player.");
            }
            catch (Exception e)
            {
                SmolCraftPlugin.Log.LogWarning("Could not send settings to joining player: " + e.Message);
            }
        }

        /// <summary>This runs whenever ZNet is destroyed — i.e. the client has left a world and gone
        /// back to local settings. We drop the server overlay and re-impose our local sizes so the
        /// player is back in a consistent state without restarting the game.</summary>
        internal static void ZNet_OnDestroy_Postfix()
        {
            // Hosts and clients that never got a package skip the re-apply when a world closes.
            if (!HasServerConfig) return;
            // The overlay is cleared before ApplyAll so that TryGetServerScale and the Effective
            // switches already return local values during the re-apply.
            HasServerConfig = false;
            SrvScales.Clear();
            StationRegistry.ForgetServerOnly();
            SmokePatches.ClearCache();
            StationRegistry.ApplyAll();
            SmolCraftPlugin.Log.LogInfo("Left server; using local SmolCraft settings again.");
        }

        internal static void BroadcastIfServer()
        {
            ZNet inst = ZNet.instance;
            if (inst == null || !inst.IsServer() || !SmolCraftPlugin.EnforceServerConfig.Value) return;
            int n = 0;
            foreach (ZNetPeer peer in inst.GetPeers())
            {
                if (peer == null || peer.m_rpc == null) continue;
                // A fresh package for each peer; a failure on one peer is logged and the rest
                // still get theirs.
                try { peer.m_rpc.Invoke(RpcName, BuildPackage()); n++; }
                catch (Exception e) { SmolCraftPlugin.Log.LogWarning("Sync to a peer failed: " + e.Message); }
            }
            if (n > 0) SmolCraftPlugin.Log.LogInfo($"Pushed updated SmolCraft settings to {n} player(s).");
        }

        private static ZPackage BuildPackage()
        {
            var pkg = new ZPackage();
            // Wire layout: version, three bools, count, then count pairs of name and size.
            // RPC_ReceiveConfig reads in this exact order, so any change here needs a new
            // PackageVersion.
            pkg.Write(PackageVersion);
            pkg.Write(SmolCraftPlugin.ModEnabled.Value);
            pkg.Write(SmolCraftPlugin.Smokeless.Value);
            pkg.Write(SmolCraftPlugin.RaiseSmokeExit.Value);
            // Copied once so the count written always matches the entries that follow.
            var stations = new List<StationInfo>(StationRegistry.Local);
            pkg.Write(stations.Count);
            foreach (StationInfo s in stations)
            {
                pkg.Write(s.PrefabName);
                pkg.Write(s.Scale.Value);
            }
            return pkg;
        }

        // ---------------------------------------------------------------- client

        private static void RPC_ReceiveConfig(ZRpc rpc, ZPackage pkg)
        {
            // A server, or a call with no ZNet, keeps its own settings.
            if (ZNet.instance == null || ZNet.instance.IsServer()) return;
            try
            {
                int version = pkg.ReadInt();
                if (version != PackageVersion)
                {
                    // Server is running a different SmolCraft package layout. We keep our local settings
                    // and warn so the player can update.
                    SmolCraftPlugin.Log.LogWarning($"Server SmolCraft settings format v{version} (expected v{PackageVersion}). " +
                        "Update SmolCraft so it matches the server. Using local settings.");
                    // Returns before any field is touched, so the current state stays as it was.
                    return;
                }
                // If a read throws part way, the values read so far stay here, but HasServerConfig
                // is only set after the whole package is read.
                _srvEnabled = pkg.ReadBool();
                _srvSmokeless = pkg.ReadBool();
                _srvRaiseSmoke = pkg.ReadBool();
                // Cleared so a station missing from the new package stops using an older server
                // size.
                SrvScales.Clear();
                int n = pkg.ReadInt();
                for (int k = 0; k < n; k++)
                {
                    string prefab = pkg.ReadString();
                    float scale = pkg.ReadSingle();
                    // If a name appears twice, the later size wins.
                    SrvScales[prefab] = scale;
                }
                // Set before EnsureServerStations and ApplyAll, which read sizes through
                // TryGetServerScale.
                HasServerConfig = true;

                // Sizes for stations we have never seen on this client get a real entry before ApplyAll.
                StationRegistry.EnsureServerStations();

                // The smoke switches and the managed set may have changed, so cached owner lookups
                // are dropped.
                SmokePatches.ClearCache();
                StationRegistry.ApplyAll();

                SmolCraftPlugin.Log.LogInfo($"Using server SmolCraft settings ({n} stations). Local slider changes are ignored while connected.");
            }
            catch (Exception e)
            {
                SmolCraftPlugin.Log.LogWarning("Bad SmolCraft settings package from server: " + e.Message);
            }
        }
    }
}
