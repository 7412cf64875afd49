using HarmonyLib;

namespace PelleRex.Starport.Patches;

/// <summary>
/// Stations may lack CargoTraffic rendering batches, so Draw would NRE on null batches.
/// </summary>
[HarmonyPatch(typeof(CargoTraffic), nameof(CargoTraffic.Draw))]
internal static class CargoTrafficDrawNullBatchPatch {
    /// <summary>
    /// Non-station factories always take the vanilla path. Both batch fields are looked up by name
    /// through reflection on every call.
    /// </summary>
    private static bool Prefix(CargoTraffic __instance) {
        PlanetFactory factory = __instance.factory;
        if (factory == null || !StarportManager.IsStation(factory.planet)) return true;

        // If batches were built, vanilla path is safe. Otherwise skip draw for station.
        object beltBatch = AccessTools.Field(typeof(CargoTraffic), "beltRenderingBatch").GetValue(__instance);
        object pathBatch = AccessTools.Field(typeof(CargoTraffic), "pathRenderingBatch").GetValue(__instance);
        return beltBatch != null && pathBatch != null;
    }
}
