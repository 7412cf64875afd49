/*
 * For turrets that IsStationPlasma accepts, the attack-range check and the pre-shoot check both
 * skip vanilla and return HasValidTarget, so distance never rules out a target. All other turrets
 * keep the vanilla checks.
 */
using PelleRex.Starport.World;
using HarmonyLib;

namespace PelleRex.Starport.Patches;

/// <summary>
/// 站内原生炮：攻击范围判断改为判断目标是否有效。
/// </summary>
[HarmonyPatch(typeof(TurretComponent), nameof(TurretComponent.CheckEnemyIsInAttackRange))]
internal static class StationPlasmaAttackRangePatch {
    private static bool Prefix(
            TurretComponent __instance,
            PlanetFactory factory,
            ref SkillTarget target,
            ref bool __result) {
        // Turrets that are not station plasma turrets return true here and run the vanilla range
        // logic.
        if (!StationPlasmaRangeHelper.IsStationPlasma(__instance, factory)) return true;

        // The range check validates the target passed in by the caller. The pre-shoot check below
        // validates the turret's own current target.
        __result = StationPlasmaRangeHelper.HasValidTarget(factory, target);
        return false;
    }
}

/// <summary>
/// 站内原生炮：射击前的目标校验同样只判断当前目标是否有效。
/// </summary>
[HarmonyPatch(typeof(TurretComponent), nameof(TurretComponent.CheckTargetValidBeforeShoot))]
internal static class StationPlasmaTargetValidPatch {
    private static bool Prefix(
            TurretComponent __instance,
            PlanetFactory factory,
            ref bool __result) {
        if (!StationPlasmaRangeHelper.IsStationPlasma(__instance, factory)) return true;

        __result = StationPlasmaRangeHelper.HasValidTarget(factory, __instance.target);
        return false;
    }
}
