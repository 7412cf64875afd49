// Stand-in for the game (Assembly-CSharp): the skill system (enemy laser sweeps, shield ray tests, combat stats), written from how src/ calls it.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public enum ERayTestSkillType { None, SpaceLaserSweep }

// Hit points of a building under fire.
public struct CombatStat : IPoolObject
{
    public int id, hp, originAstroId, objectId, warningId;

    int IPoolObject.ID { get => id; set => id = value; }
}

// An enemy's laser from beginPosU to endPosU for a number of ticks; a planet shield on the way takes the damage.
public struct SpaceLaserSweep : IPoolObject
{
    public int id, starAstroId, targetAstroId, targetEntityId;
    public VectorLF3 beginPosU, endPosU;
    public int life, damage;
    public bool determined;
    public int atfAstroId, atfRayId;

    int IPoolObject.ID { get => id; set => id = value; }

    // The first tick finds the shield the ray crosses and the ray test the shield queued for it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BeforeTickSkillLogic(SkillSystem skillSystem)
    {
        if (determined) return;
        determined = true;
        atfAstroId = skillSystem.DeterminePlanetATFieldRaytestInStar(starAstroId, ERayTestSkillType.SpaceLaserSweep, id, ref beginPosU, ref endPosU, 0);
        atfRayId = atfAstroId > 0 ? skillSystem.lastRayTestId : 0;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TickSkillLogic(SkillSystem skillSystem)
    {
        life--;
        long rest = damage;
        if (atfAstroId > 0 && atfRayId > 0)
        {
            PlanetATField field = skillSystem.sector.galaxy.PlanetByAstroId(atfAstroId).factory.planetATField;
            if (field.rayTests[atfRayId].hit && field.energy > 0) rest = field.TakeDamage(damage);
        }
        if (rest <= 0) return;
        skillSystem.DamageEntity(targetAstroId, targetEntityId, (int)rest);
    }
}

public class SkillSystem
{
    /// <summary>
    /// Every building starts from this one fixed hit-point value in this stub, while in the game
    /// hit points differ by building.
    /// </summary>
    public const int EntityHp = 3000;
    public SpaceSector sector;
    public PlanetFactory[] astroFactories;
    public DataPool<CombatStat> combatStats = new DataPool<CombatStat>();
    public DataPool<SpaceLaserSweep> laserSweeps = new DataPool<SpaceLaserSweep>();
    public int lastRayTestId;

    public SkillSystem(SpaceSector sector)
    {
        this.sector = sector;
        astroFactories = sector.galaxy.astrosFactory;
    }

    public int CastLaserSweep(int starAstroId, VectorLF3 from, VectorLF3 to, int targetAstroId, int targetEntityId, int damage, int life)
    {
        int id = laserSweeps.Add();
        ref SpaceLaserSweep s = ref laserSweeps.buffer[id];
        s.starAstroId = starAstroId; s.beginPosU = from; s.endPosU = to;
        s.targetAstroId = targetAstroId; s.targetEntityId = targetEntityId; s.damage = damage; s.life = life;
        return id;
    }

    // The shielded planet of the star that the ray crosses (0 when none); a ray aimed at one astro tests only that one.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int DeterminePlanetATFieldRaytestInStar(int starAstroId, ERayTestSkillType skillType, int skillId, ref VectorLF3 beginPosU, ref VectorLF3 endPosU, int targetAstroId)
    {
        lastRayTestId = 0;
        StarData star = sector.galaxy.StarById(starAstroId / 100);
        VectorLF3 delta = endPosU - beginPosU;
        double length = delta.magnitude;
        if (star == null || length < 0.001) return 0;
        VectorLF3 dir = delta / length;
        for (int i = 0; i < star.planetCount; i++)
        {
            PlanetData planet = star.planets[i];
            if (targetAstroId != 0 && planet.id != targetAstroId) continue;
            PlanetFactory factory = astroFactories[planet.id];
            PlanetATField field = factory != null ? factory.planetATField : null;
            if (field == null || field.isEmpty || field.energy <= 0) continue;
            RCHCPULF hit = default;
            if (!Phys.RayCastSphereLF(ref beginPosU, ref dir, length, ref sector.galaxyAstros[planet.id].uPos, sector.galaxyAstros[planet.id].uRadius + PlanetATField.ShieldHeight, ref hit)) continue;
            if (!field.rayTesting) field.BeginRayTests(900);
            VectorLF3 localBegin = default, localEnd = default;
            sector.InverseTransformToAstro_ref(planet.id, ref beginPosU, ref localBegin);
            sector.InverseTransformToAstro_ref(planet.id, ref endPosU, ref localEnd);
            Vector3 b = localBegin, e = localEnd;
            lastRayTestId = field.AddRaycastTest(skillType, skillId, ref b, ref e, PlanetATField.ShieldHeight);
            return planet.id;
        }
        return 0;
    }

    // Damage to a building; one that runs out of hit points is destroyed.
    public void DamageEntity(int astroId, int entityId, int damage)
    {
        PlanetFactory factory = sector.galaxy.PlanetByAstroId(astroId)?.factory;
        if (factory == null || entityId <= 0 || entityId >= factory.entityCursor || factory.entityPool[entityId].id != entityId) return;
        ref EntityData e = ref factory.entityPool[entityId];
        if (e.combatStatId == 0)
        {
            e.combatStatId = combatStats.Add();
            ref CombatStat c = ref combatStats.buffer[e.combatStatId];
            c.hp = EntityHp; c.originAstroId = astroId; c.objectId = entityId;
        }
        ref CombatStat stat = ref combatStats.buffer[e.combatStatId];
        stat.hp -= damage;
        if (stat.hp > 0) return;
        OnRemovingSkillTarget(e.combatStatId, astroId, ETargetType.Entity);
        factory.KillEntityFinally(entityId, true);
    }

    // Sweeps aimed at the building behind this combat stat stop.
    public void OnRemovingSkillTarget(int id, int astroId, ETargetType type)
    {
        if (id <= 0 || id >= combatStats.cursor || combatStats.buffer[id].id != id) return;
        int objectId = combatStats.buffer[id].objectId;
        for (int i = 1; i < laserSweeps.cursor; i++)
            if (laserSweeps.buffer[i].id == i && laserSweeps.buffer[i].targetAstroId == astroId && laserSweeps.buffer[i].targetEntityId == objectId) laserSweeps.buffer[i].life = 0;
    }

    public void GameTick(long time)
    {
        for (int i = 1; i < laserSweeps.cursor; i++)
        {
            ref SpaceLaserSweep s = ref laserSweeps.buffer[i];
            if (s.id != i) continue;
            if (s.life > 0)
            {
                s.BeforeTickSkillLogic(this);
                s.TickSkillLogic(this);
            }
            if (s.life <= 0) laserSweeps.Remove(i);
        }
    }
}
