/*
 * Both PlatformSystem constructors run with a station planet's radius temporarily set to 2000. The
 * prefix saves the original radius in __state, and the postfix writes it back, so the larger value
 * is only seen during construction. For non-station planets the same radius is written back
 * unchanged.
 */
using HarmonyLib;

namespace PelleRex.Starport.Patches;

/// <summary>
/// PlatformSystem 构造时站点临时使用 <see cref="StationRadiusOverride.StationRadius"/> 作为行星半径。
/// </summary>
[HarmonyPatch(typeof(PlatformSystem), MethodType.Constructor, typeof(PlanetData))]
internal static class PlatformSystemCtorPatch {
    private static void Prefix(PlanetData _planet, out float __state) {
        __state = StationRadiusOverride.Enter(_planet);
    }

    private static void Postfix(PlanetData _planet, float __state) {
        StationRadiusOverride.Exit(_planet, __state);
    }
}

[HarmonyPatch(typeof(PlatformSystem), MethodType.Constructor, typeof(PlanetData), typeof(bool))]
internal static class PlatformSystemCtorBoolPatch {
    private static void Prefix(PlanetData _planet, out float __state) {
        __state = StationRadiusOverride.Enter(_planet);
    }

    private static void Postfix(PlanetData _planet, float __state) {
        StationRadiusOverride.Exit(_planet, __state);
    }
}

/// <summary>
/// Each Enter must be paired with Exit on the same planet using the returned value. Otherwise a
/// station would keep the radius of 2000.
/// </summary>
internal static class StationRadiusOverride {
    internal const float StationRadius = 2000f;

    internal static float Enter(PlanetData planet) {
        float savedRadius = planet.radius;
        if (StarportManager.IsStation(planet)) {
            planet.radius = StationRadius;
        }
        return savedRadius;
    }

    internal static void Exit(PlanetData planet, float radius) {
        planet.radius = radius;
    }
}
