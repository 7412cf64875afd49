/*
 * Stops FactoryModel.InitMaterial from running for station planets, so only non-station planets
 * get their factory model materials initialised.
 */
using HarmonyLib;

namespace PelleRex.Starport.Patches;

/// <summary>
/// FactoryModel.InitMaterial is skipped for stations.
/// </summary>
[HarmonyPatch(typeof(FactoryModel), nameof(FactoryModel.InitMaterial))]
internal static class FactoryModelInitMaterialPatch {
    private static bool Prefix(FactoryModel __instance) {
        return !StarportManager.IsStation(__instance.planet);
    }
}
