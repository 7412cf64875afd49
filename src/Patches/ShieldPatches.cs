/*
 * Extends planetary shield logic to stations. When the local planet is a station, shield power is
 * limited through LimitShieldToIdle. If the vanilla in-star ray test finds no shield and the ray
 * has no target astro, each station of that star is tested against a sphere, and the first hit
 * registers a ray test on that station's shield. Laser sweeps that hit a station shield get their
 * missing ray id filled in. Before each tick, sweeps whose ids are out of range have their shield
 * reference cleared.
 */
using System;
using System.Reflection;
using PelleRex.Starport.World;
using HarmonyLib;
using UnityEngine;

namespace PelleRex.Starport.Patches;

[HarmonyPatch(typeof(FieldGeneratorComponent), "SetPCState")]
internal static class FieldGeneratorSetPCStatePatch {
    private static void Postfix(FieldGeneratorComponent __instance, PowerConsumerComponent[] pcPool) {
        PlanetData planet = GameMain.localPlanet;
        if (planet == null || !StarportManager.IsStation(planet) || planet.factory == null) return;
        StarportInfrastructure.LimitShieldToIdle(planet.factory, __instance, pcPool);
    }
}

/// <summary>
/// 星系内射线未命中任何行星护盾时，再检测站点护盾球。
/// </summary>
[HarmonyPatch]
internal static class SkillSystemDetermineStarportATFieldPatch {
    private static MethodBase TargetMethod() {
        return AccessTools.Method(typeof(SkillSystem), "DeterminePlanetATFieldRaytestInStar", new[] {
            typeof(int), typeof(ERayTestSkillType), typeof(int),
            typeof(VectorLF3).MakeByRefType(), typeof(VectorLF3).MakeByRefType(), typeof(int)
        });
    }

    private static void Postfix(
        SkillSystem __instance,
        int starAstroId,
        ERayTestSkillType skillType,
        int skillId,
        ref VectorLF3 beginPosU,
        ref VectorLF3 endPosU,
        int targetAstroId,
        ref int __result) {
        // A positive __result means vanilla already hit a shield. A nonzero targetAstroId also
        // skips the station search.
        if (__result > 0 || targetAstroId != 0 || __instance == null || __instance.sector == null
            || __instance.astroFactories == null) return;

        VectorLF3 delta = endPosU - beginPosU;
        double length = Math.Sqrt(delta.x * delta.x + delta.y * delta.y + delta.z * delta.z);
        if (length < 0.001) return;

        VectorLF3 direction = new VectorLF3(delta.x / length, delta.y / length, delta.z / length);
        AstroData[] astros = __instance.sector.galaxyAstros;
        // Integer division maps the star astro id to the value compared with station.Star.id.
        // Example: 1200 gives 12.
        int starId = starAstroId / 100;
        RCHCPULF hit = default;

        for (int i = 0; i < StarportManager.Starports.Count; i++) {
            StarportPlanet station = StarportManager.Starports[i];
            if (station == null || station.Planet == null || station.Star == null || station.Star.id != starId
                || station.Planet.id <= 0 || station.Planet.id >= astros.Length) continue;

            int planetId = station.Planet.id;
            PlanetFactory factory = __instance.astroFactories[planetId];
            PlanetATField field = factory != null ? factory.planetATField : null;
            // Only a shield that is not empty and has positive energy can block the ray.
            if (field == null || field.isEmpty || field.energy <= 0L) continue;

            // The station's sphere radius is uRadius + 70.8. Example: uRadius 200 gives a sphere
            // of 270.8 around uPos, tested along the segment's length.
            float shieldRadius = astros[planetId].uRadius + 70.8f;
            if (!Phys.RayCastSphereLF(ref beginPosU, ref direction, length, ref astros[planetId].uPos, shieldRadius, ref hit))
                continue;

            // The ray-test session is set up only if the field is not already ray testing.
            if (!field.rayTesting) {
                field.BeginRayTests(900);
                field.SetColliderHot(900);
                field.SetPhysicsChangeSensitivity(120f);
            }

            // The ray endpoints are converted from universe coordinates into the station's astro
            // frame before being handed to AddRaycastTest.
            VectorLF3 localBegin = default;
            VectorLF3 localEnd = default;
            __instance.sector.InverseTransformToAstro_ref(planetId, ref beginPosU, ref localBegin);
            __instance.sector.InverseTransformToAstro_ref(planetId, ref endPosU, ref localEnd);
            Vector3 rayBegin = (Vector3)localBegin;
            Vector3 rayEnd = (Vector3)localEnd;
            field.AddRaycastTest(skillType, skillId, ref rayBegin, ref rayEnd, 500f);
            // The first station that is hit, in Starports order, becomes the result, and the rest
            // are not tested.
            __result = planetId;
            return;
        }
    }
}

/// <summary>
/// 命中站点护盾的激光扫射补上射线测试编号。
/// </summary>
[HarmonyPatch(typeof(SpaceLaserSweep), "BeforeTickSkillLogic")]
internal static class SpaceLaserSweepAtfRayIdPatch {
    private static void Postfix(ref SpaceLaserSweep __instance, SkillSystem skillSystem) {
        // Only sweeps pointing at a station astro that still have no ray id are changed.
        if (__instance.atfAstroId <= 0 || __instance.atfRayId > 0
            || StarportManager.FindByAstroId(__instance.atfAstroId) == null
            || skillSystem == null || skillSystem.astroFactories == null
            || __instance.atfAstroId >= skillSystem.astroFactories.Length) return;

        PlanetFactory factory = skillSystem.astroFactories[__instance.atfAstroId];
        PlanetATField field = factory != null ? factory.planetATField : null;
        // The most recent test is taken to be at rayTestCursor - 1. Requiring a cursor above 1
        // keeps the id at 1 or more.
        if (field != null && field.rayTestCursor > 1)
            __instance.atfRayId = field.rayTestCursor - 1;
    }
}

/// <summary>
/// 护盾或射线测试已不存在时清除激光扫射的护盾引用。
/// </summary>
[HarmonyPatch(typeof(SpaceLaserSweep), "TickSkillLogic")]
internal static class SpaceLaserSweepNullGuardPatch {
    private static void Prefix(ref SpaceLaserSweep __instance, SkillSystem skillSystem) {
        if (__instance.atfAstroId <= 0 || __instance.atfRayId <= 0 || skillSystem == null
            || skillSystem.astroFactories == null) return;

        // An astro id beyond the factories array clears both ids before the original method runs.
        if (__instance.atfAstroId >= skillSystem.astroFactories.Length) {
            __instance.atfAstroId = 0;
            __instance.atfRayId = 0;
            return;
        }

        PlanetFactory factory = skillSystem.astroFactories[__instance.atfAstroId];
        PlanetATField field = factory != null ? factory.planetATField : null;
        // A missing field or rayTests array, or a ray id outside rayTests, also resets both ids to
        // 0.
        if (field == null || field.rayTests == null || __instance.atfRayId < 0
            || __instance.atfRayId >= field.rayTests.Length) {
            __instance.atfAstroId = 0;
            __instance.atfRayId = 0;
        }
    }
}
