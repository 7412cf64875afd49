using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using PelleRex.Starport.World;
using HarmonyLib;
using UnityEngine;

namespace PelleRex.Starport.Patches;

/// <summary>
/// Station plasma turrets skip vanilla Search_Plasma; when no target is set afterwards,
/// a fallback target is assigned.
/// </summary>
[HarmonyPatch(typeof(TurretComponent), "Search_Plasma")]
internal static class TurretSearchPlasmaPatch {
    /// <summary>
    /// Returning false skips vanilla search only for turrets listed in the station's PlasmaTurrets.
    /// </summary>
    private static bool Prefix(TurretComponent __instance, PlanetFactory factory) {
        if (factory == null || factory.planet == null) return true;
        StarportPlanet station = StarportManager.Find(factory.planet);
        return station == null || !station.PlasmaTurrets.Contains(__instance.entityId);
    }

    private static void Postfix(ref TurretComponent __instance, PlanetFactory factory) {
        if (factory == null || factory.planet == null) return;
        StarportPlanet station = StarportManager.Find(factory.planet);
        if (station == null || !station.PlasmaTurrets.Contains(__instance.entityId)) return;

        // A fallback is assigned only when the search left no target (id 0).
        if (__instance.target.id == 0) {
            StarportPlasma.AssignFallbackTarget(station, ref __instance);
        }
    }
}

/// <summary>
/// 站内原生炮台不受俯仰角限制。
///
/// 非站点行星一律不动。
/// </summary>
[HarmonyPatch]
internal static class TurretPitchNoLimitPatch {
    /// <summary>
    /// Both overloads are patched. The shared Prefix reads only the instance and the result, so it
    /// fits either signature.
    /// </summary>
    private static IEnumerable<MethodBase> TargetMethods() {
        yield return AccessTools.Method(typeof(TurretComponent), "CheckAttackPitchAngle", new[] {
            typeof(Vector3).MakeByRefType(), typeof(double), typeof(double)
        });
        yield return AccessTools.Method(typeof(TurretComponent), "CheckAttackPitchAngle", new[] {
            typeof(Vector3).MakeByRefType(), typeof(Vector3).MakeByRefType(),
            typeof(double), typeof(double)
        });
    }

    private static bool Prefix(ref TurretComponent __instance, ref bool __result) {
        // The station is taken from the local planet. Entity ids are per planet, so the turret must
        // also be the very slot of that station's turret pool; turrets on any other planet,
        // a non-local station included, keep the vanilla pitch check.
        StarportPlanet station = StarportManager.Find(GameMain.localPlanet);
        if (station == null || !station.PlasmaTurrets.Contains(__instance.entityId)) return true;
        TurretComponent[] pool = station.Planet.factory?.defenseSystem?.turrets.buffer;
        if (pool == null || __instance.id <= 0 || __instance.id >= pool.Length || !Unsafe.AreSame(ref __instance, ref pool[__instance.id])) return true;

        __result = true;
        return false;
    }
}
