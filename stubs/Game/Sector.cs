// Stand-in for the game (Assembly-CSharp): the space sector (enemies in space, astro frames, their attacks), written from how src/ calls it.
using System;
using System.Collections.Generic;
using UnityEngine;

// An enemy; astroId 0 means pos is a universe position in sector space, else pos is in that astro's frame.
public struct EnemyData
{
    public int id, astroId;
    public VectorLF3 pos;
    public int hp;
    public bool isInvincible;
}

public class SpaceSector
{
    public const int EnemyHp = 24000;
    public const int AttackInterval = 60;
    public const double AttackRange = 5000.0;
    public const int LaserDamage = 150, LaserLife = 30;

    public GalaxyData galaxy;
    public AstroData[] galaxyAstros;
    public SkillSystem skillSystem;
    public EnemyData[] enemyPool = new EnemyData[8];
    public int enemyCursor = 1;
    private readonly List<int> enemyRecycle = new List<int>();

    public SpaceSector(GameData data)
    {
        galaxy = data.galaxy;
        galaxyAstros = galaxy.astrosData;
        skillSystem = new SkillSystem(this);
    }

    // Stars and hives are sector astros; planets (and stations) are not.
    public static bool IsSectorAstro(int astroId) => astroId > 0 && (astroId % 100 == 0 || astroId >= 1000000);

    public int AddEnemy(VectorLF3 uPos)
    {
        int id;
        if (enemyRecycle.Count > 0) { id = enemyRecycle[enemyRecycle.Count - 1]; enemyRecycle.RemoveAt(enemyRecycle.Count - 1); }
        else
        {
            id = enemyCursor++;
            if (id >= enemyPool.Length) Array.Resize(ref enemyPool, enemyPool.Length * 2);
        }
        enemyPool[id] = new EnemyData { id = id, astroId = 0, pos = uPos, hp = EnemyHp };
        return id;
    }

    public void RemoveEnemy(int id)
    {
        if (id <= 0 || id >= enemyCursor || enemyPool[id].id != id) return;
        enemyPool[id] = default;
        enemyRecycle.Add(id);
    }

    public void DamageEnemy(int id, int damage)
    {
        if (id <= 0 || id >= enemyCursor || enemyPool[id].id != id || enemyPool[id].isInvincible) return;
        enemyPool[id].hp -= damage;
        if (enemyPool[id].hp > 0) return;
        RemoveEnemy(id);
    }

    public void TransformFromAstro_ref(int astroId, out VectorLF3 upos, ref VectorLF3 lpos)
    {
        if (astroId <= 0 || astroId >= galaxyAstros.Length) { upos = lpos; return; }
        upos = galaxyAstros[astroId].uPos + Maths.QRotateLF(galaxyAstros[astroId].uRot, lpos);
    }

    public void InverseTransformToAstro_ref(int astroId, ref VectorLF3 upos, ref VectorLF3 lpos)
    {
        if (astroId <= 0 || astroId >= galaxyAstros.Length) { lpos = upos; return; }
        lpos = Maths.QInvRotateLF(galaxyAstros[astroId].uRot, upos - galaxyAstros[astroId].uPos);
    }

    // Each enemy fires a laser sweep at the nearest building within range once every AttackInterval ticks.
    public void GameTick(long time)
    {
        for (int i = 1; i < enemyCursor; i++)
        {
            ref EnemyData enemy = ref enemyPool[i];
            if (enemy.id != i || (time + i) % AttackInterval != 0) continue;
            TransformFromAstro_ref(enemy.astroId, out VectorLF3 from, ref enemy.pos);
            PlanetFactory bestFactory = null;
            int bestEntity = 0;
            VectorLF3 bestPos = VectorLF3.zero;
            double best = AttackRange * AttackRange;
            foreach (PlanetFactory factory in galaxy.astrosFactory)
            {
                if (factory == null || factory.planet == null || factory.planet.star == null) continue;
                PlanetData planet = factory.planet;
                for (int e = 1; e < factory.entityCursor; e++)
                {
                    if (factory.entityPool[e].id != e) continue;
                    VectorLF3 pos = planet.uPosition + Maths.QRotateLF(planet.runtimeRotation, factory.entityPool[e].pos);
                    double d = (pos - from).sqrMagnitude;
                    if (d < best) { best = d; bestFactory = factory; bestEntity = e; bestPos = pos; }
                }
            }
            if (bestFactory != null)
                skillSystem.CastLaserSweep(bestFactory.planet.star.astroId, from, bestPos, bestFactory.planet.id, bestEntity, LaserDamage, LaserLife);
        }
        skillSystem.GameTick(time);
    }
}
