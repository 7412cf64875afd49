using HarmonyLib;

namespace PelleRex.Starport.Patches;

/// <summary>
/// Visual refresh only after station arrival. DetermineLocalPlanet Prefix still blocks the
/// vanilla cruise rebuild that would destroy script-owned station localPlanet.
/// </summary>
[HarmonyPatch(typeof(GameData), nameof(GameData.ArrivePlanet))]
internal static class GameDataArrivePlanetPatch {
    /// <summary>
    /// Only renderers are refreshed here. The station's localPlanet is left to the station scripts.
    /// </summary>
    private static void Postfix(PlanetData planet) {
        if (StarportManager.IsStation(planet))
            StarportManager.RefreshStationRenderers(planet);
    }
}

/// <summary>
/// Leaving a station clears the local planet directly. non-station 路径不变。
/// </summary>
[HarmonyPatch(typeof(GameData), nameof(GameData.LeavePlanet))]
internal static class GameDataLeavePlanetPatch {
    /// <summary>
    /// Vanilla LeavePlanet never runs for stations. planetId is reset to 0 so the player is no
    /// longer tied to the station id.
    /// </summary>
    private static bool Prefix(GameData __instance) {
        if (!StarportManager.IsStation(__instance.localPlanet)) return true;
        StarportManager.ClearLocalPlanet();
        if (GameMain.mainPlayer != null)
            GameMain.mainPlayer.planetId = 0;
        return false;
    }
}
