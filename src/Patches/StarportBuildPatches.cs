/*
 * Adapts the game's build tools to station planets, which StarportManager.IsStation detects. The
 * addon raycast postfix snaps the ground hit to the deck. For belt addons and monitors it then
 * aims the cursor and controller command at the nearest belt within 2.5m. That search is
 * FindNearestBeltEntity, a scan over the factory entity pool. Both candidate-belt postfixes reuse
 * it to fill an empty potential-belt slot for a preview. The click-tool postfix snaps to the deck,
 * the inserter postfix accepts some TooClose previews, and the grid prefix skips the vanilla grid
 * update on stations.
 */
using HarmonyLib;
using UnityEngine;

namespace PelleRex.Starport.Patches
{
    // 站内附加物：把落点吸附到站甲板，并在附近找最近传送带作为目标。
    [HarmonyPatch(typeof(BuildTool_Addon), "UpdateRaycast")]
    internal static class BuildToolAddonUpdateRaycastPatch
    {
        private static void Postfix(BuildTool_Addon __instance)
        {
            // Without a ground hit there is no point to snap, so the base raycast result stands.
            if (!__instance.castGround) return;
            if (__instance.planet == null || !StarportManager.IsStation(__instance.planet)) return;

            Vector3 modelPos;
            StarportManager.SnapDeck(__instance.planet, __instance.castGroundPos, true, 1, out modelPos);
            // With an invalid cursor or an empty hand the snapped point is discarded and the tool
            // keeps its own raycast fields.
            if (!__instance.cursorValid || __instance.handPrefabDesc == null) return;

            bool hitObject = __instance.castObjectId != 0;
            // castGroundPosSnapped always takes the deck point. castGroundPos is replaced only
            // when no object was hit, so an object hit keeps its own ground point.
            __instance.castGroundPosSnapped = modelPos;
            if (!hitObject) __instance.castGroundPos = modelPos;

            // 在 2.5m 半径内找最近传送带；只认 beltId>0。
            if (__instance.handPrefabDesc.isMonitor || __instance.handPrefabDesc.addonType == EAddonType.Belt)
            {
                int nearest = FindNearestBeltEntity(__instance, modelPos, 2.5f);
                if (nearest != 0) // 0 是 null entity 的 objId，保留原 cast 结果而不是清成 0
                {
                    // The returned value is a pool index whose entry id matches the index, so
                    // entityPool[nearest] is that same belt entity.
                    EntityData ed = __instance.factory.entityPool[nearest];
                    __instance.castObjectId = nearest;
                    __instance.castObjectPos = ed.pos;
                    __instance.cursorTarget = ed.pos;
                    __instance.controller.cmd.test = ed.pos;
                    __instance.controller.cmd.target = ed.pos;
                    // Returning here skips the fallbacks below, so a nearby belt wins over both
                    // the original object hit and the deck point.
                    return;
                }
            }

            // When no belt is close enough, an object hit aims the cursor and both command vectors
            // at that object.
            if (hitObject)
            {
                __instance.cursorTarget = __instance.castObjectPos;
                __instance.controller.cmd.test = __instance.castObjectPos;
                __instance.controller.cmd.target = __instance.castObjectPos;
            }
            else if (__instance.handPrefabDesc.addonType == EAddonType.Belt || __instance.handPrefabDesc.isMonitor)
            {
                // Belt addons and monitors with no object hit aim at the snapped deck point. Other
                // addon types keep whatever the base method set.
                __instance.cursorTarget = modelPos;
                __instance.controller.cmd.test = modelPos;
                __instance.controller.cmd.target = modelPos;
            }
        }

        /// <summary>
        /// Scans the tool's own factory around the given point.
        /// </summary>
        private static int FindNearestBeltEntity(BuildTool_Addon tool, Vector3 pos, float radius)
        {
            return FindNearestBeltEntity(tool.factory.entityPool, tool.factory.entityCursor, pos, radius);
        }

        /// <summary>
        /// Returns the index of the closest belt entity strictly inside the radius, or 0 when none
        /// is found. It compares squared distances, so radius 2.5 gives a limit of 6.25. A belt
        /// exactly 2.5m away gives 6.25, fails the strict test and is not taken. On equal distances
        /// the lower index is kept, because only a smaller distance replaces best.
        /// </summary>
        internal static int FindNearestBeltEntity(EntityData[] pool, int cursor, Vector3 pos, float radius)
        {
            int best = 0;
            float bestDist = radius * radius;
            // 下界≥1：id==0 的 EntityData 是 null entity，pos==zero。
            for (int i = 1; i < cursor; i++)
            {
                // An entry counts only when its stored id equals its index and it carries a belt
                // component.
                if (pool[i].id == i && pool[i].beltId > 0)
                {
                    float dist = (pool[i].pos - pos).sqrMagnitude;
                    if (dist < bestDist) { bestDist = dist; best = i; }
                }
            }
            return best;
        }
    }

    // ── 附加物候选带补齐 ─────────────────────────────────────────────
    // 基类在站内找不到候选带时，按预览位置补上 2.5m 内最近的传送带。
    [HarmonyPatch(typeof(BuildTool_Addon), "FindPotentialBelt")]
    internal static class BuildToolAddonFindPotentialBeltPatch
    {
        /// <summary>
        /// Each FieldRef reads a non-public array field of the tool by name. The arrays it returns
        /// are the tool's own, so writes below change the tool's state.
        /// </summary>
        private static readonly AccessTools.FieldRef<BuildTool_Addon, int[][]> PotentialRef =
            AccessTools.FieldRefAccess<BuildTool_Addon, int[][]>("potentialBeltObjIdArray");
        private static readonly AccessTools.FieldRef<BuildTool_Addon, int[][]> AddonAreaRef =
            AccessTools.FieldRefAccess<BuildTool_Addon, int[][]>("addonAreaBeltObjIdArray");
        private static readonly AccessTools.FieldRef<BuildTool_Addon, int[]> CursorRef =
            AccessTools.FieldRefAccess<BuildTool_Addon, int[]>("potentialBeltCursorArray");

        private static void Postfix(BuildTool_Addon __instance, int bpIndex)
        {
            TryAddCandidate(__instance, bpIndex);
        }

        /// <summary>
        /// Shared by the normal and strict search postfixes. It adds at most one candidate per
        /// slot, and only on stations while a belt addon is in hand.
        /// </summary>
        internal static void TryAddCandidate(BuildTool_Addon tool, int bpIndex)
        {
            if (tool.planet == null || !StarportManager.IsStation(tool.planet)) return;
            if (tool.handPrefabDesc == null || tool.handPrefabDesc.addonType != EAddonType.Belt) return;

            int[][] potential = PotentialRef(tool);
            int[][] addonArea = AddonAreaRef(tool);
            int[] cursor = CursorRef(tool);
            if (potential == null || addonArea == null || cursor == null) return;
            if (bpIndex < 0 || bpIndex >= potential.Length || bpIndex >= addonArea.Length || bpIndex >= cursor.Length) return;
            // A nonzero cursor means the base search already stored a candidate, so this fallback
            // never overrides it.
            if (cursor[bpIndex] > 0) return; // 基类已落本槽带候选
            // Both inner arrays need at least one element, because the writes below use index 0 in
            // each.
            if (potential[bpIndex] == null || potential[bpIndex].Length == 0) return;
            if (addonArea[bpIndex] == null || addonArea[bpIndex].Length == 0) return;
            // bpIndex is bounds-checked against the preview list separately from the arrays.
            if (bpIndex >= tool.buildPreviews.Count) return;

            BuildPreview bp = tool.buildPreviews[bpIndex];
            // The search centres on the preview's lpos, not on the cursor.
            int nearest = BuildToolAddonUpdateRaycastPatch.FindNearestBeltEntity(
                tool.factory.entityPool, tool.factory.entityCursor, bp.lpos, 2.5f);
            if (nearest == 0) return; // 兜底圈未命中，保持原行为

            // The cursor is 0 here, so the entry lands in slot 0 and the cursor becomes 1. The id
            // is shifted left by 4, so belt 37 is stored as 592.
            potential[bpIndex][cursor[bpIndex]++] = Mathf.Abs(nearest) << 4;
            // The addon-area array takes the unshifted id at index 0.
            addonArea[bpIndex][0] = nearest;
            Plugin.Log.LogInfo(
                $"[Starport] 附加物补候选带：item={bp.item?.ID} bp={bpIndex} " +
                $"belt={nearest} lpos={bp.lpos}");
        }
    }

    /// <summary>
    /// Applies the same fallback after the strict search variant.
    /// </summary>
    [HarmonyPatch(typeof(BuildTool_Addon), "FindPotentialBeltStrict")]
    internal static class BuildToolAddonFindPotentialBeltStrictPatch
    {
        private static void Postfix(BuildTool_Addon __instance, int bpIndex)
        {
            BuildToolAddonFindPotentialBeltPatch.TryAddCandidate(__instance, bpIndex);
        }
    }

    // 站内单击建造：把落点吸附到站甲板，同时更新 castGroundPosSnapped 与光标目标。
    [HarmonyPatch(typeof(BuildTool_Click), "UpdateRaycast")]
    internal static class BuildToolClickUpdateRaycastPatch
    {
        private static void Postfix(BuildTool_Click __instance)
        {
            PlanetData planet = __instance.planet;
            // Off stations, or without a ground hit, the parent's surface logic runs unchanged.
            if (planet == null || !__instance.castGround || !StarportManager.IsStation(planet)) return;
            StarportPlanet station = StarportManager.Find(planet);
            if (station == null || station.Deck == null) return; // 初始化前保持父类地表逻辑
            Vector3 modelPos;
            // Passes the tool's castTerrain flag through, where the addon patch always passes
            // true.
            StarportManager.SnapDeck(planet, __instance.castGroundPos, __instance.castTerrain, 1, out modelPos);
            __instance.castGroundPosSnapped = modelPos;
            __instance.cursorTarget = modelPos;
            // Only cmd.test is updated here. The controller is null-checked before use.
            if (__instance.controller != null) __instance.controller.cmd.test = modelPos;
        }
    }

    // 站内分拣器：出入口间距 ≥0.9m 且一端连在传送带上时，放行 TooClose。
    [HarmonyPatch(typeof(BuildTool_Inserter), nameof(BuildTool_Inserter.CheckBuildConditions))]
    internal static class BuildToolInserterCheckBuildConditionsPatch
    {
        /// <summary>
        /// A TooClose preview becomes Ok when its two ends are at least 0.9m apart and either end
        /// is a belt. If every preview ends up Ok, the result is forced to true and the cursor text
        /// is reset. When any preview fails, the original __result is left as it was.
        /// </summary>
        private static void Postfix(BuildTool_Inserter __instance, ref bool __result)
        {
            if (!StarportManager.IsStation(GameMain.localPlanet)) return;
            if (__instance.buildPreviews == null) return;

            // With zero previews resolvedAll stays true, so hasPreviews stops an empty list from
            // forcing success.
            bool hasPreviews = false;
            bool resolvedAll = true;
            for (int i = 0; i < __instance.buildPreviews.Count; i++)
            {
                hasPreviews = true;
                BuildPreview preview = __instance.buildPreviews[i];
                // A null preview blocks the override but the loop keeps checking the rest.
                if (preview == null) { resolvedAll = false; continue; }

                if (preview.condition == EBuildCondition.TooClose)
                {
                    float mag = (preview.lpos2 - preview.lpos).magnitude;
                    if (mag >= 0.9f
                        && (IsBelt(__instance, preview.inputObjId) || IsBelt(__instance, preview.outputObjId)))
                    {
                        preview.condition = EBuildCondition.Ok;
                        // Logs at most once every 2 seconds of unscaled time, however many
                        // previews are accepted.
                        if (UnityEngine.Time.unscaledTime >= nextLogTime)
                        {
                            nextLogTime = UnityEngine.Time.unscaledTime + 2f;
                            Plugin.Log.LogInfo(
                                $"[Starport] 分拣器站内放行 TooClose：mag={mag:F2} " +
                                $"in={preview.inputObjId} out={preview.outputObjId}");
                        }
                    }
                }

                // Any other failing condition, or a TooClose preview that misses the spacing or
                // belt test, keeps the original result.
                if (preview.condition != EBuildCondition.Ok) resolvedAll = false;
            }

            if (hasPreviews && resolvedAll)
            {
                __result = true;
                // Clears the error state that the base check may have set, so the cursor shows the
                // build prompt.
                __instance.actionBuild.model.cursorState = 0;
                __instance.actionBuild.model.cursorText = Localization.Translate("点击鼠标建造");
            }
        }

        /// <summary>
        /// Static and shared by all inserter tools. It starts at 0, so the first accepted preview
        /// always logs.
        /// </summary>
        private static float nextLogTime;

        // 目标物体池项 beltId>0 才算传送带。
        private static bool IsBelt(BuildTool_Inserter tool, int objId)
        {
            // The sign is dropped, and only indices from 1 to entityCursor - 1 are looked up in
            // the pool.
            int id = Mathf.Abs(objId);
            if (id <= 0 || tool.factory == null || id >= tool.factory.entityCursor) return false;
            return tool.factory.entityPool[id].beltId > 0;
        }
    }

    /// <summary>
    /// Returning false from the prefix skips the original grid Update while the local planet is a
    /// station.
    /// </summary>
    [HarmonyPatch(typeof(UIBuildingGrid), "Update")]
    internal static class UIBuildingGridUpdatePatch
    {
        // 站内关闭原版建筑网格。
        private static bool Prefix() { return !(GameMain.localPlanet != null && StarportManager.IsStation(GameMain.localPlanet)); }
    }
}
