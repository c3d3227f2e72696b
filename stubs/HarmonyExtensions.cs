// Stand-in for Harmony's UnpatchSelf, which Lib.Harmony 2.4.3 does not have: it hands on to
// UnpatchAll with the instance's own id, so only this Harmony id's patches are removed.
namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
