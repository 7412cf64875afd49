/*
 * Adds stations to the starmap. Each time a star is viewed, StarportStarmap.Ensure runs for it. A
 * station icon's late update runs with the station's uPosition temporarily set to its deck centre,
 * and the postfix restores it. The init and free postfixes enable the renderer of every starmap
 * planet icon, not only station icons.
 */
using PelleRex.Starport.Starmap;
using HarmonyLib;

namespace PelleRex.Starport.Patches;

/// <summary>
/// Ensures station starmap entries whenever the starmap views a star.
/// </summary>
[HarmonyPatch(typeof(UIStarmap), nameof(UIStarmap.SetViewStar))]
internal static class UIStarmapSetViewStarPatch {
    private static void Postfix(UIStarmap __instance, StarData star) {
        StarportStarmap.Ensure(__instance, star);
    }
}

/// <summary>
/// Station starmap position → deck center. The station's uPosition is swapped during
/// the late update and restored afterwards.
/// </summary>
[HarmonyPatch(typeof(UIStarmapPlanet), "_OnLateUpdate")]
internal static class UIStarmapPlanetDeckCenterPatch {
    /// <summary>
    /// A __state of zero marks that no swap was made, so Postfix leaves uPosition alone.
    /// </summary>
    private static void Prefix(UIStarmapPlanet __instance, out VectorLF3 __state) {
        __state = VectorLF3.zero;
        if (__instance == null) return;
        if (__instance.planet == null) return;

        StarportPlanet station = StarportManager.Find(__instance.planet);
        if (station == null || station.Planet == null) return;

        // The real uPosition is saved before the swap so the postfix can write it back.
        __state = __instance.planet.uPosition;
        __instance.planet.uPosition = StarportManager.StationDeckCenter(station);
    }

    private static void Postfix(UIStarmapPlanet __instance, VectorLF3 __state) {
        if (__instance != null && __instance.planet != null && __state != VectorLF3.zero)
            __instance.planet.uPosition = __state;
    }
}

/// <summary>
/// 星图行星图标初始化后渲染器保持可见。
/// </summary>
[HarmonyPatch(typeof(UIStarmapPlanet), "_OnInit")]
internal static class UIStarmapPlanetInitRendererPatch {
    private static void Postfix(UIStarmapPlanet __instance) {
        if (__instance != null && __instance.planetRenderer != null) {
            // These renderer postfixes check only for null, so they apply to every planet icon.
            __instance.planetRenderer.enabled = true;
        }
    }
}

/// <summary>
/// 星图行星图标释放后渲染器同样保持可见。
/// </summary>
[HarmonyPatch(typeof(UIStarmapPlanet), "_OnFree")]
internal static class UIStarmapPlanetFreeRendererPatch {
    private static void Postfix(UIStarmapPlanet __instance) {
        if (__instance != null && __instance.planetRenderer != null) {
            __instance.planetRenderer.enabled = true;
        }
    }
}
