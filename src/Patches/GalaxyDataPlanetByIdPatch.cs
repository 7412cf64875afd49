/*
 * Redirects the galaxy's planet lookups, by planet id and by astro id, so that ids belonging to
 * persistence placeholders or stations return their PlanetData and skip the vanilla search.
 * Placeholders are checked first. Ids matching neither fall through to the vanilla method.
 */
using PelleRex.Starport.Persistence;
using HarmonyLib;

namespace PelleRex.Starport.Patches;

[HarmonyPatch(typeof(GalaxyData), nameof(GalaxyData.PlanetById))]
internal static class GalaxyDataPlanetByIdPatch {
    private static bool Prefix(int planetId, ref PlanetData __result) {
        // A placeholder registered under this id takes precedence over a live station with the
        // same id.
        if (StarportPersistence.TryGetPlaceholder(planetId, out PlanetData placeholder)) {
            __result = placeholder;
            return false;
        }

        // Both lookups pass the received id to FindByAstroId, so a planet id and an astro id
        // resolve the same way here.
        StarportPlanet station = StarportManager.FindByAstroId(planetId);
        if (station == null) return true;
        __result = station.Planet;
        return false;
    }
}

[HarmonyPatch(typeof(GalaxyData), nameof(GalaxyData.PlanetByAstroId))]
internal static class GalaxyDataPlanetByAstroIdPatch {
    private static bool Prefix(int astroId, ref PlanetData __result) {
        if (StarportPersistence.TryGetPlaceholder(astroId, out PlanetData placeholder)) {
            __result = placeholder;
            return false;
        }

        StarportPlanet station = StarportManager.FindByAstroId(astroId);
        if (station == null) return true;
        __result = station.Planet;
        return false;
    }
}
