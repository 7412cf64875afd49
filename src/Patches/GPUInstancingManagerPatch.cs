/*
 * Connects station planets to the game's GPU instancing and factory lifecycle. After
 * GPUInstancingManager.Reset, StarportManager.OnGpuReset runs. Each Render call may briefly point
 * specifyPlanet at a nearby station and can replace an invalid theme on the active station;
 * Render's postfix then restores the previous specifyPlanet. Station renderers are released before
 * the vanilla factory unload. Station entities that have a model index but no GPU instance are
 * registered after their display components are built. Killing an entity on a station never leaves
 * a prebuild behind.
 */
using HarmonyLib;

namespace PelleRex.Starport.Patches;

/// <summary>
/// Lets stations rebuild their model indices after GPUInstancingManager.Reset().
/// </summary>
[HarmonyPatch(typeof(GPUInstancingManager), nameof(GPUInstancingManager.Reset))]
internal static class GPUInstancingManagerResetPatch {
    private static void Postfix() {
        StarportManager.OnGpuReset();
    }
}

/// <summary>
/// GPUInstancingManager.Render() 以 specifyPlanet 为中心做距离裁剪。未指定时临时指向附近站点，
/// 并为主题无效的站点重新选择主题。
/// </summary>
[HarmonyPatch(typeof(GPUInstancingManager), nameof(GPUInstancingManager.Render))]
internal static class GPUInstancingManagerRenderPatch {
    private static void Prefix(GPUInstancingManager __instance, out PlanetData __state) {
        // __state holds the caller's specifyPlanet, even when it is null, so Postfix can put back
        // exactly that value and the override lasts for this one Render call only.
        __state = __instance.specifyPlanet;
        if (__instance.specifyPlanet == null && GameMain.mainPlayer != null) {
            // The nearby-station search runs both in space and on an ordinary planet. When the
            // player is already standing on a station, specifyPlanet is left unset.
            if (GameMain.localPlanet == null || !StarportManager.IsStation(GameMain.localPlanet)) {
                StarportPlanet nearby = StarportManager.FindNearbyStation(GameMain.mainPlayer, 1500f);
                // A station whose factoryModel is null is never chosen, and specifyPlanet then
                // stays null.
                if (nearby != null && nearby.Planet != null && nearby.Planet.factoryModel != null)
                    __instance.specifyPlanet = nearby.Planet;
            }
        }

        // This theme repair runs whether or not specifyPlanet was overridden above.
        PlanetData active = __instance.activePlanet;
        if (active != null && StarportManager.IsStation(active)
                           && LDB.themes.Select(active.theme) == null) {
            active.theme = Starport.World.StarportPlanetFactory.ChooseTheme(active.star);
        }
    }

    private static void Postfix(GPUInstancingManager __instance, PlanetData __state) {
        __instance.specifyPlanet = __state;
    }
}

/// <summary>
/// Releases station renderers before PlanetData.UnloadFactory() runs.
/// </summary>
[HarmonyPatch(typeof(PlanetData), nameof(PlanetData.UnloadFactory))]
internal static class PlanetDataUnloadStationPatch {
    private static void Prefix(PlanetData __instance) {
        if (__instance != null && StarportManager.IsStation(__instance)) {
            StarportManager.ReleaseStationRenderers(__instance);
        }
    }
}

[HarmonyPatch(typeof(PlanetFactory), nameof(PlanetFactory.CreateEntityDisplayComponents))]
internal static class PlanetFactoryCreateEntityDisplayPatch {
    private static void Postfix(PlanetFactory __instance, int entityId) {
        if (!StarportManager.IsStation(__instance.planet)) return;
        // Entity ids outside the range 1 to entityCursor - 1 are ignored.
        if (entityId <= 0 || entityId >= __instance.entityCursor) return;

        ref EntityData entity = ref __instance.entityPool[entityId];
        // Only live entities that have a model index and no GPU instance yet are registered, so
        // calling this again for the same entity adds no duplicate.
        if (entity.id == 0 || entity.modelIndex == 0 || entity.modelId != 0) return;

        entity.modelId = GameMain.gpuiManager.AddModel(
                entity.modelIndex, entityId, entity.pos, entity.rot, true);
        // A modelId of 0 means AddModel created no instance. The entity keeps 0, so a later call
        // for this entity passes the check above and tries again.
        if (entity.modelId == 0) {
            Plugin.Log.LogWarning($"[Starport] 实体模型实例化失败 entity={entityId} modelIndex={entity.modelIndex} activePlanet={GameMain.localPlanet?.id ?? 0}");
        }
    }
}

/// <summary>
/// Entities removed on a station never spawn a prebuild.
/// </summary>
[HarmonyPatch(typeof(PlanetFactory), nameof(PlanetFactory.KillEntityFinally))]
internal static class PlanetFactoryKillStationEntityPatch {
    /// <summary>
    /// Because spawnPrebuild is passed by ref, the original KillEntityFinally sees false for
    /// station factories.
    /// </summary>
    private static void Prefix(PlanetFactory __instance, ref bool spawnPrebuild) {
        if (__instance != null && StarportManager.IsStation(__instance.planet))
            spawnPrebuild = false;
    }
}
