/*
 * Adapts player movement to stations. On a station local planet, ApplyGravity is replaced: gravity
 * of 9.8 acts against the station up vector, and the body turns to stand upright on the deck.
 * After every sail tick a soft limit is applied. The fly target altitude is capped at 40.
 */
using HarmonyLib;
using UnityEngine;

namespace PelleRex.Starport.Patches;

/// <summary>
/// 站内重力沿甲板法线向下，角色朝向与甲板对齐。
/// </summary>
[HarmonyPatch(typeof(PlayerController), "ApplyGravity")]
internal static class PlayerControllerApplyGravityPatch {
    private static bool Prefix(PlayerController __instance) {
        PlanetData planet = GameMain.data != null ? GameMain.data.localPlanet : null;
        if (!StarportManager.IsStation(planet) || GameMain.mainPlayer == null) return true;

        Vector3 up = StarportManager.GetStationUp(planet);
        Vector3 gravity = -up * 9.8f;
        // universalGravity is the same vector rotated by relativeRot into the universe frame.
        // localGravity keeps the planet-frame value.
        __instance.universalGravity = Maths.QRotateLF(GameMain.data.relativeRot, gravity);
        __instance.localGravity = gravity;
        if (!GameMain.mainPlayer.sailing && !GameMain.data.disableController && GameMain.mainPlayer.isAlive)
            __instance.AddLocalForce(__instance.localGravity);

        Transform transform = __instance.transform;
        // If the facing is almost parallel to up, its projection vanishes. The code then tries the
        // body's right, world forward and world right in turn. If all of them vanish, the rotation
        // is left as it was.
        Vector3 forward = Vector3.ProjectOnPlane(transform.forward, up);
        if (forward.sqrMagnitude < 0.001f)
            forward = Vector3.ProjectOnPlane(transform.right, up);
        if (forward.sqrMagnitude < 0.001f)
            forward = Vector3.ProjectOnPlane(Vector3.forward, up);
        if (forward.sqrMagnitude < 0.001f)
            forward = Vector3.ProjectOnPlane(Vector3.right, up);
        if (forward.sqrMagnitude > 0.001f)
            transform.localRotation = Quaternion.LookRotation(forward.normalized, up);

        // Returning false here skips the vanilla gravity entirely on stations.
        return false;
    }
}

[HarmonyPatch(typeof(PlayerMove_Sail), "GameTick")]
internal static class PlayerMoveSailGameTickPatch {
    private static void Postfix() {
        // This runs after every sail tick for the main player, and no station check happens at
        // this point.
        StarportManager.ApplyStationSoftLimit(GameMain.mainPlayer);
    }
}

/// <summary>
/// 站内飞行目标高度上限为 40。
/// </summary>
[HarmonyPatch(typeof(PlayerMove_Fly), "GameTick")]
internal static class PlayerMoveFlyGameTickPatch {
    private static void Prefix(PlayerMove_Fly __instance) {
        if (StarportManager.IsStation(GameMain.localPlanet) && __instance.targetAltitude > 40f)
            __instance.targetAltitude = 40f;
    }
}
