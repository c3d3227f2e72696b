using BepInEx.Configuration;
using UnityEngine;

namespace SmolCraft
{
    internal class StationInfo
    {
        public string PrefabName;
        public string DisplayName;
        public StationCategory Category;
        public GameObject Prefab;
        public Vector3 OriginalScale;
        public Vector3[] SmokeOffsets;
        /// <summary>
        /// The server sends this entry's value to players.
        /// </summary>
        public ConfigEntry<float> Scale;
        public float MinScale;

        /// <summary>True for pieces added through the "Extra Station Prefabs" config field.</summary>
        public bool IsCustom;

        /// <summary>True for stations that exist here only because the server sent a size for them.</summary>
        public bool IsServerOnly;

        /// <summary>
        /// False when the offsets are null or empty.
        /// </summary>
        public bool HasSmoke => SmokeOffsets != null && SmokeOffsets.Length > 0;
    }
}
