using HarmonyLib;

namespace WeeklyHermit;

/// <summary>
/// Lib.Harmony 2.4.3 has no UnpatchSelf, which OnDestroy calls: it removes only this instance's patches.
/// </summary>
internal static class HarmonyExtensions
{
	internal static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
}
