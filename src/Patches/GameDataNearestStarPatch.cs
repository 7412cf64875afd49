/*
 * Filters the result of GetNearestStarPlanet. A station picked by vanilla is dropped when the
 * player is outside its airspace. Then every loaded station of the same star is scanned, and the
 * closest one whose surface distance is within ±900 and whose airspace contains the player is
 * taken. The whole patch is skipped while warping or when there is no nearest star.
 */
using HarmonyLib;

namespace PelleRex.Starport.Patches;

/// <summary>
/// Excludes stations from natural nearest-planet (world discovery, mission distance matching),
/// while still allowing proximity to a station within its hover airspace.
/// </summary>
[HarmonyPatch(typeof(GameData), nameof(GameData.GetNearestStarPlanet))]
internal static class GameDataGetNearestStarPlanetPatch {
    private static void Postfix(ref StarData nearestStar, ref PlanetData nearestPlanet) {
        Player player = GameMain.mainPlayer;
        if (player == null || player.warping || nearestStar == null) return;

        StarportPlanet current = nearestPlanet != null ? StarportManager.Find(nearestPlanet) : null;
        if (current != null && !StarportManager.IsInStationAirspace(current, player)) {
            nearestPlanet = null;
        }

        // Distance is measured to the surface: centre distance minus realRadius. With no candidate
        // it starts at 900, so a station can only win below that. Example: a centre distance of
        // 1000 with realRadius 200 gives 800, which is accepted if the airspace check also passes.
        double nearestDist = nearestPlanet != null
            ? (player.uPosition - nearestPlanet.uPosition).magnitude - nearestPlanet.realRadius
            : 900d;

        for (int i = 0; i < StarportManager.Starports.Count; i++) {
            StarportPlanet station = StarportManager.Starports[i];
            PlanetData planet = station.Planet;
            if (planet == null || planet.star != nearestStar || !planet.factoryLoaded) continue;
            double dist = (player.uPosition - planet.uPosition).magnitude - planet.realRadius;
            if (dist < nearestDist && dist < 900d
                                   && dist > -900d
                                   && StarportManager.IsInStationAirspace(station, player)) {
                nearestDist = dist;
                nearestPlanet = planet;
            }
        }
    }
}

/// <summary>
/// 站点 localPlanet 由脚本设置；站点空域内禁止自然巡航重建 localPlanet。
/// </summary>
[HarmonyPatch(typeof(GameData), nameof(GameData.DetermineLocalPlanet))]
internal static class GameDataDetermineLocalPlanetPatch {
    private static bool Prefix() {
        GameData gd = GameMain.data;
        if (gd == null || gd.localPlanet == null) {
            // With no local planet, vanilla determination runs unless the manager instance exists
            // and reports a gate transit. It also runs when there is no instance.
            return StarportManager.Instance == null || !StarportManager.Instance.IsGateTransiting;
        }

        StarportPlanet station = StarportManager.Find(gd.localPlanet);
        if (station == null) return true;

        // A station local planet is kept while the player stays inside its airspace. Once outside,
        // vanilla may choose a new one.
        return !StarportManager.IsInStationAirspace(station, GameMain.mainPlayer);
    }
}
