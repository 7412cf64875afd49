/*
 * While a station is being viewed, PlanetPoser.ResetVars and Calculate run with planetRadius
 * temporarily set to 400, and the old value is carried in __state and written back afterwards.
 * After ResetVars, the viewing distance is set from the deck size. After Calculate, the camera is
 * placed on the deck's right axis, looking at the deck centre plus ViewPan, with the deck's
 * forward as up.
 */
using HarmonyLib;
using UnityEngine;

namespace PelleRex.Starport.Patches;

/// <summary>
/// PlanetPoser 用 planetRadius 计算视角距离。
/// 查看站点时临时用 400，相机围绕甲板中心。
/// </summary>
[HarmonyPatch(typeof(PlanetPoser), nameof(PlanetPoser.ResetVars))]
internal static class PlanetPoserResetVarsPatch {
    private static void Prefix(PlanetPoser __instance, out float __state) {
        __state = PlanetRadiusOverride.Enter(__instance);
    }

    private static void Postfix(PlanetPoser __instance, float __state) {
        PlanetRadiusOverride.Exit(__instance, __state);

        StarportPlanet station = StarportManager.FindViewStation();
        if (station != null) {
            // Example: DeckHalf 100 gives 320. DeckHalf 30 gives 96, which is raised to 180.
            // DeckHalf 250 gives 800, which is capped at 640.
            float dist = Mathf.Clamp(station.DeckHalf * 3.2f, 180f, 640f);
            __instance.dist = dist;
            __instance.distWanted = dist;
        }
    }
}

[HarmonyPatch(typeof(PlanetPoser), nameof(PlanetPoser.Calculate))]
internal static class PlanetPoserCalculatePatch {
    private static void Prefix(PlanetPoser __instance, out float __state) {
        __state = PlanetRadiusOverride.Enter(__instance);
    }

    private static void Postfix(PlanetPoser __instance, float __state) {
        PlanetRadiusOverride.Exit(__instance, __state);

        StarportPlanet station = StarportManager.FindViewStation();
        if (station == null || station.Deck == null) return;

        Transform deck = station.Deck.transform;
        Vector3 center = deck.position + station.ViewPan;
        // The zoom distance is clamped only for this placement; __instance.dist itself is left
        // unchanged.
        float dist = Mathf.Clamp(__instance.dist, 40f, 1280f);
        Vector3 camPos = center + deck.right * dist;

        __instance.transform.position = camPos;
        __instance.transform.rotation = Quaternion.LookRotation(center - camPos, deck.forward);
    }
}

/// <summary>
/// Enter returns the previous radius even when it changes nothing, so Exit's unconditional write is
/// a no-op when no station is viewed.
/// </summary>
internal static class PlanetRadiusOverride {
    internal const float ViewRadius = 400f;

    internal static float Enter(PlanetPoser poser) {
        float savedRadius = poser.planetRadius;
        if (StarportManager.FindViewStation() != null) {
            poser.planetRadius = ViewRadius;
        }
        return savedRadius;
    }

    internal static void Exit(PlanetPoser poser, float radius) {
        poser.planetRadius = radius;
    }
}
