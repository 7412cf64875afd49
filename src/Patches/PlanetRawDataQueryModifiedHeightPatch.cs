using HarmonyLib;
using UnityEngine;

namespace PelleRex.Starport.Patches;

/// <summary>
/// 背景 PlanetModel 基于 planet.data.QueryModifiedHeight 计算距球心路径长度。
/// 站点的数据高度改为按甲板方向计算。
/// </summary>
[HarmonyPatch(typeof(PlanetRawData), nameof(PlanetRawData.QueryModifiedHeight))]
internal static class PlanetRawDataQueryModifiedHeightPatch {
    /// <summary>
    /// Only raw data owned by a station is replaced. rayDir points from the deck toward the
    /// station's body: the deck's -x axis, or world right when there is no deck.
    /// </summary>
    private static bool Prefix(PlanetRawData __instance, Vector3 vpos, ref float __result) {
        foreach (StarportPlanet starport in StarportManager.Starports) {
            PlanetData planet = starport.Planet;
            if (planet == null || planet.data != __instance) continue;

            Vector3 rayDir = Vector3.right;
            StarportPlanet station = StarportManager.Find(planet);
            if (station != null && station.Deck != null)
                rayDir = -(station.Deck.transform.rotation * Vector3.right);

            float horiDist = Vector3.Dot(vpos, rayDir);
            float vposLen = vpos.magnitude;
            // Points at the origin or on the positive side get realRadius + 0.2. Otherwise the
            // result is the distance along vpos to the plane at -realRadius. For example,
            // realRadius 100 with horiDist -0.5 per unit length gives 200.
            if (vposLen < 0.0001f || horiDist > -0.0001f)
                __result = planet.realRadius + 0.2f;
            else
                __result = -planet.realRadius * vposLen / horiDist;

            return false;
        }

        return true;
    }
}
