/*
 * Replaces build snapping on station planets with deck-based snapping. Point snaps with or without
 * a grid size go to StarportManager.SnapDeck. SnapLineNonAlloc builds its own points in the deck's
 * local frame. Geodesic lines become an evenly spaced straight run. Other lines become two
 * axis-aligned legs in the deck's y/z plane, with x interpolated along the result. Both line kinds
 * set maxGridSlope to 0 and return the point count. Vanilla runs when the station or deck is
 * missing or the buffer is too small.
 */
using HarmonyLib;
using UnityEngine;

namespace PelleRex.Starport.Patches;

/// <summary>
/// 站点上的建造吸附改由甲板吸附处理。
/// </summary>
[HarmonyPatch(typeof(PlanetAuxData), nameof(PlanetAuxData.Snap), typeof(Vector3), typeof(bool))]
internal static class PlanetAuxDataSnapPatch {
    private static bool Prefix(PlanetAuxData __instance, Vector3 pos, bool onTerrain, ref Vector3 __result) {
        if (!StarportManager.IsStation(__instance.planet)) return true;
        StarportManager.SnapDeck(__instance.planet, pos, onTerrain, out __result);
        return false;
    }
}

[HarmonyPatch(typeof(PlanetAuxData), nameof(PlanetAuxData.Snap), typeof(Vector3), typeof(bool), typeof(int))]
internal static class PlanetAuxDataSnapGridPatch {
    private static bool Prefix(
        PlanetAuxData __instance,
        Vector3 pos,
        bool onTerrain,
        int gridSize,
        ref Vector3 __result) {
        if (!StarportManager.IsStation(__instance.planet)) return true;
        StarportManager.SnapDeck(__instance.planet, pos, onTerrain, gridSize, out __result);
        return false;
    }
}

[HarmonyPatch(typeof(PlanetAuxData), nameof(PlanetAuxData.SnapLineNonAlloc))]
internal static class PlanetAuxDataSnapLinePatch {
    private static bool Prefix(
        PlanetAuxData __instance,
        Vector3 begin,
        Vector3 end,
        int path,
        bool geodesic,
        Vector3[] snaps,
        ref float maxGridSlope,
        ref int __result) {
        // At most snaps.Length - 10 points are written and the last ten slots are never touched,
        // so a buffer of ten or fewer goes to vanilla.
        if (!StarportManager.IsStation(__instance.planet) || snaps == null || snaps.Length <= 10) return true;

        if (geodesic) {
            StarportPlanet geodesicStation = StarportManager.Find(__instance.planet);
            if (geodesicStation == null || geodesicStation.Deck == null) return true;

            Transform geodesicDeck = geodesicStation.Deck.transform;
            Vector3 localStart = geodesicDeck.InverseTransformPoint(begin);
            Vector3 localEnd = geodesicDeck.InverseTransformPoint(end);
            int arcCapacity = snaps.Length - 10;
            if (arcCapacity < 2) return true;

            // Example: a length of 3.5 grid steps gives ceil(3.5) + 1 = 5 points at t = 0, 0.25,
            // 0.5, 0.75 and 1. The count is clamped to between 2 and arcCapacity.
            int arcCount = Mathf.Clamp(
                Mathf.CeilToInt(Vector3.Distance(localStart, localEnd) / StarportManager.DeckGridStep) + 1,
                2,
                arcCapacity);
            for (int i = 0; i < arcCount; i++) {
                float lerpProgress = arcCount == 1 ? 0f : i / (float)(arcCount - 1);
                snaps[i] = geodesicDeck.TransformPoint(Vector3.Lerp(localStart, localEnd, lerpProgress));
            }

            maxGridSlope = 0f;
            __result = arcCount;
            return false;
        }

        StarportPlanet station = StarportManager.Find(__instance.planet);
        if (station == null || station.Deck == null) return true;

        Transform deck = station.Deck.transform;
        Vector3 localBegin = deck.InverseTransformPoint(begin);
        Vector3 localEndPoint = deck.InverseTransformPoint(end);
        int capacity = snaps.Length - 10;
        int count = 0;
        float y0 = localBegin.y;
        float z0 = localBegin.z;
        float y2 = localEndPoint.y;
        float z2 = localEndPoint.z;
        // Deck-local x becomes 0 unless it is above 0.5, in which case it is clamped to at most
        // 80. Example: 0.3 gives 0, and 120 gives 80.
        float xBegin = localBegin.x > 0.5f ? Mathf.Clamp(localBegin.x, 0f, 80f) : 0f;
        float xEnd = localEndPoint.x > 0.5f ? Mathf.Clamp(localEndPoint.x, 0f, 80f) : 0f;

        // Any path other than 2 moves along z first at height y0, then along y. Path 2 moves along
        // y at z0 first, then along z. Both legs meet at the corner point.
        if (path != 2) {
            count = FillGridLine(snaps, capacity, count, deck, y0, z0, y0, z2, StarportManager.DeckGridStep);
            count = FillGridLine(snaps, capacity, count, deck, y0, z2, y2, z2, StarportManager.DeckGridStep);
        }
        else {
            count = FillGridLine(snaps, capacity, count, deck, y0, z0, y2, z0, StarportManager.DeckGridStep);
            count = FillGridLine(snaps, capacity, count, deck, y2, z0, y2, z2, StarportManager.DeckGridStep);
        }

        if (count == 0) return true;
        for (int i = 0; i < count; i++) {
            // Points were written with local x = 0, so the inverse transform recovers their y and
            // z before x is replaced.
            Vector3 local = deck.InverseTransformPoint(snaps[i]);
            // x is interpolated by point index, not by distance. Example: 5 points from xBegin 0
            // to xEnd 8 get x = 0, 2, 4, 6 and 8.
            local.x = count == 1 ? xBegin : Mathf.Lerp(xBegin, xEnd, i / (float)(count - 1));
            snaps[i] = deck.TransformPoint(local);
        }

        maxGridSlope = 0f;
        __result = count;
        return false;
    }

    private static int FillGridLine(
        Vector3[] snaps,
        int capacity,
        int count,
        Transform deck,
        float y0,
        float z0,
        float y1,
        float z1,
        float step) {
        float dy = y1 - y0;
        float dz = z1 - z0;
        // Example: a leg 2.6 steps long rounds to 3 subdivisions, giving 4 points at t = 0, 1/3,
        // 2/3 and 1. A zero-length leg gives a single point.
        int subdivisions = Mathf.Max(0, Mathf.RoundToInt(Mathf.Sqrt(dy * dy + dz * dz) / step));
        for (int segment = 0; segment <= subdivisions && count < capacity; segment++) {
            float t = subdivisions == 0 ? 0f : segment / (float)subdivisions;
            Vector3 local = new Vector3(0f, y0 + dy * t, z0 + dz * t);
            Vector3 world = deck.TransformPoint(local);
            // A point within 0.01 of the previous one is skipped, so the corner shared by the two
            // legs is stored only once. Writing stops when capacity is reached.
            if (count == 0 || (snaps[count - 1] - world).sqrMagnitude > 0.0001f)
                snaps[count++] = world;
        }

        return count;
    }
}
