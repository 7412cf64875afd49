// Stand-in for the game (Assembly-CSharp): a factory's defence (turrets, shield generators, the planet shield and its ray tests), written from how src/ calls it.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface IPoolObject
{
    int ID { get; set; }
}

// Ids from 1; a freed slot is zeroed and handed out again.
public class DataPool<T> where T : struct, IPoolObject
{
    public T[] buffer = new T[8];
    public int capacity = 8;
    public int cursor = 1;
    private readonly List<int> recycle = new List<int>();

    public int Add()
    {
        int id;
        if (recycle.Count > 0) { id = recycle[recycle.Count - 1]; recycle.RemoveAt(recycle.Count - 1); }
        else id = cursor++;
        if (id >= capacity) { capacity *= 2; Array.Resize(ref buffer, capacity); }
        buffer[id] = default;
        buffer[id].ID = id;
        return id;
    }

    // Takes a saved buffer; slots not holding their own id are free.
    public void Load(T[] saved, int savedCursor)
    {
        buffer = saved;
        capacity = saved.Length;
        cursor = Math.Max(1, savedCursor);
        recycle.Clear();
        for (int i = 1; i < cursor; i++)
            if (buffer[i].ID != i) recycle.Add(i);
    }

    public void Remove(int id)
    {
        if (id <= 0 || id >= cursor || buffer[id].ID != id) return;
        buffer[id] = default;
        recycle.Add(id);
    }
}

public enum ETargetType { None, Entity, Enemy, Ruin }

public struct SkillTarget
{
    public int id;
    public int astroId;
    public ETargetType type;
}

public struct TurretComponent : IPoolObject
{
    public int id, entityId, pcId;
    public ETurretType type;
    public EAmmoType ammoType;
    public int itemId, itemCount, itemInc, bulletCount;
    public SkillTarget target;
    public bool isLockingTarget;
    public Vector3 localPos;
    public Quaternion localRot;
    public float spaceAttackRange, pitchDownMax, pitchUpMax;
    public int damage, fireCooldown, shotsFired;

    int IPoolObject.ID { get => id; set => id = value; }

    // Takes an ammo item of the turret's kind; another item is refused while ammo of the old one is left.
    public bool SetNewItem(int itemId, int itemCount, int itemInc)
    {
        ItemProto item = LDB.items != null ? LDB.items.Select(itemId) : null;
        if (item == null || item.AmmoType != ammoType) return false;
        if (this.itemId != 0 && this.itemId != itemId && (this.itemCount > 0 || bulletCount > 0)) return false;
        this.itemId = itemId;
        this.itemCount += itemCount;
        this.itemInc += itemInc;
        return true;
    }

    // One item from the hopper into the barrel.
    public void LoadAmmo(int[] consumeRegister)
    {
        if (itemCount <= 0) return;
        itemCount--;
        bulletCount++;
        if (itemInc > 0) itemInc--;
        if (consumeRegister != null && itemId > 0 && itemId < consumeRegister.Length) consumeRegister[itemId]++;
    }

    public VectorLF3 UPos(PlanetFactory factory) => factory.planet.uPosition + Maths.QRotateLF(factory.planet.runtimeRotation, localPos);

    // The enemy a target names: sector space (astro 0 or a sector astro) or a planet's own pool.
    public static bool TryGetEnemy(PlanetFactory factory, SkillTarget target, out VectorLF3 uPos)
    {
        uPos = VectorLF3.zero;
        if (factory == null || factory.sector == null || target.id <= 0) return false;
        EnemyData[] pool;
        if (target.astroId == 0 || SpaceSector.IsSectorAstro(target.astroId)) pool = factory.sector.enemyPool;
        else
        {
            PlanetFactory[] factories = factory.sector.galaxy.astrosFactory;
            pool = target.astroId < factories.Length && factories[target.astroId] != null ? factories[target.astroId].enemyPool : null;
        }
        if (pool == null || target.id >= pool.Length || pool[target.id].id != target.id || pool[target.id].isInvincible) return false;
        factory.sector.TransformFromAstro_ref(pool[target.id].astroId, out uPos, ref pool[target.id].pos);
        return true;
    }

    // The nearest sector enemy within the space range.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Search_Plasma(PlanetFactory factory)
    {
        SpaceSector sector = factory.sector;
        if (sector == null) return;
        VectorLF3 self = UPos(factory);
        double best = (double)spaceAttackRange * spaceAttackRange;
        for (int i = 1; i < sector.enemyCursor; i++)
        {
            ref EnemyData e = ref sector.enemyPool[i];
            if (e.id != i || e.isInvincible) continue;
            sector.TransformFromAstro_ref(e.astroId, out VectorLF3 pos, ref e.pos);
            double d = (pos - self).sqrMagnitude;
            if (d <= best) { best = d; target = new SkillTarget { id = i, astroId = 0, type = ETargetType.Enemy }; }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CheckEnemyIsInAttackRange(PlanetFactory factory, ref SkillTarget target)
    {
        if (!TryGetEnemy(factory, target, out VectorLF3 pos)) return false;
        return (pos - UPos(factory)).sqrMagnitude <= (double)spaceAttackRange * spaceAttackRange;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CheckTargetValidBeforeShoot(PlanetFactory factory)
    {
        return TryGetEnemy(factory, target, out VectorLF3 pos) && (pos - UPos(factory)).sqrMagnitude <= (double)spaceAttackRange * spaceAttackRange;
    }

    // localDir in the turret's frame (y = its up); the pitch must lie between the two limits (degrees).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CheckAttackPitchAngle(ref Vector3 localDir, double pitchDownMax, double pitchUpMax)
    {
        float m = localDir.magnitude;
        if (m < 1e-6f) return true;
        double pitch = Math.Asin(Mathf.Clamp(localDir.y / m, -1f, 1f)) * 180.0 / Math.PI;
        return pitch >= pitchDownMax && pitch <= pitchUpMax;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CheckAttackPitchAngle(ref Vector3 fromPos, ref Vector3 toPos, double pitchDownMax, double pitchUpMax)
    {
        Vector3 dir = Quaternion.Inverse(localRot) * (toPos - fromPos);
        float m = dir.magnitude;
        if (m < 1e-6f) return true;
        double pitch = Math.Asin(Mathf.Clamp(dir.y / m, -1f, 1f)) * 180.0 / Math.PI;
        return pitch >= pitchDownMax && pitch <= pitchUpMax;
    }
}

public struct FieldGeneratorComponent : IPoolObject
{
    public int id, pcId;
    public long energy, energyCapacity;
    public Vector4 holder;   // position on the planet; w = field radius

    int IPoolObject.ID { get => id; set => id = value; }

    public long ChargeRequest(PowerConsumerComponent pc) => energy < energyCapacity ? Math.Min(pc.workEnergyPerTick, energyCapacity - energy) : pc.idleEnergyPerTick;

    // Sets the consumer's request for this tick: charging while not full, idle once full.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetPCState(PowerConsumerComponent[] pcPool)
    {
        if (pcId <= 0 || pcId >= pcPool.Length) return;
        pcPool[pcId].requiredEnergy = ChargeRequest(pcPool[pcId]);
    }
}

public class DefenseSystem
{
    public const int FireInterval = 30;
    public PlanetFactory factory;
    public DataPool<TurretComponent> turrets = new DataPool<TurretComponent>();
    public DataPool<FieldGeneratorComponent> fieldGenerators = new DataPool<FieldGeneratorComponent>();

    public DefenseSystem(PlanetFactory factory) { this.factory = factory; }

    public int NewTurretComponent(int entityId, PrefabDesc desc)
    {
        int id = turrets.Add();
        ref TurretComponent t = ref turrets.buffer[id];
        ref EntityData e = ref factory.entityPool[entityId];
        t.entityId = entityId;
        t.pcId = e.powerConId;
        t.type = desc.turretType;
        t.ammoType = (EAmmoType)(int)desc.turretType;   // the two enums run in step
        t.localPos = e.pos;
        t.localRot = e.rot;
        t.spaceAttackRange = desc.turretSpaceAttackRange;
        t.pitchDownMax = desc.turretPitchDownMax;
        t.pitchUpMax = desc.turretPitchUpMax;
        t.damage = desc.turretDamage;
        e.turretId = id;
        return id;
    }

    public int NewFieldGeneratorComponent(int entityId, PrefabDesc desc)
    {
        int id = fieldGenerators.Add();
        ref FieldGeneratorComponent f = ref fieldGenerators.buffer[id];
        ref EntityData e = ref factory.entityPool[entityId];
        f.pcId = e.powerConId;
        f.energyCapacity = desc.fieldGenEnergyCapacity;
        f.holder = new Vector4(e.pos.x, e.pos.y, e.pos.z, factory.planet.realRadius + PlanetATField.ShieldHeight);
        e.fieldGenId = id;
        return id;
    }

    public void RemoveTurretComponent(int id) { turrets.Remove(id); }
    public void RemoveFieldGeneratorComponent(int id) { fieldGenerators.Remove(id); }

    // Each turret: reload, search, range and pitch checks, then a shot every FireInterval ticks while powered.
    public void GameTick(long time)
    {
        int[] consume = GameMain.statistics != null ? GameMain.statistics.production.ConsumeRegister(factory.index) : null;
        PowerSystem power = factory.powerSystem;
        WarningSystem warnings = factory.gameData != null ? factory.gameData.warningSystem : null;
        for (int i = 1; i < turrets.cursor; i++)
        {
            ref TurretComponent t = ref turrets.buffer[i];
            if (t.id != i) continue;
            ref EntityData e = ref factory.entityPool[t.entityId];
            if (t.bulletCount <= 0 && t.itemCount > 0) t.LoadAmmo(consume);
            bool empty = t.bulletCount <= 0 && t.itemCount <= 0;
            if (warnings != null && empty && e.warningId == 0) e.warningId = warnings.NewWarningData(factory.index, t.entityId, WarningSystem.SignalNoAmmo);
            else if (warnings != null && !empty && e.warningId != 0) { warnings.RemoveWarningData(e.warningId); e.warningId = 0; }

            // Only plasma turrets search for a target in this stub, and they look only at sector
            // enemies. In the game, the other turret kinds also find and fire on ground enemies by
            // themselves.
            if (t.target.id == 0 && t.type == ETurretType.Plasma) t.Search_Plasma(factory);
            bool engaged = t.target.id != 0 && t.CheckEnemyIsInAttackRange(factory, ref t.target);
            if (t.target.id != 0 && !engaged) t.target.id = 0;
            if (t.pcId > 0 && t.pcId < power.consumerCursor) power.consumerPool[t.pcId].working = engaged;
            t.isLockingTarget = false;
            if (!engaged) continue;
            TurretComponent.TryGetEnemy(factory, t.target, out VectorLF3 enemyU);
            Vector3 to = Maths.QInvRotateLF(factory.planet.runtimeRotation, enemyU - factory.planet.uPosition);
            Vector3 from = t.localPos;
            if (!t.CheckAttackPitchAngle(ref from, ref to, t.pitchDownMax, t.pitchUpMax)) continue;
            t.isLockingTarget = true;
            if (t.fireCooldown > 0) { t.fireCooldown--; continue; }
            bool powered = t.pcId <= 0 || (t.pcId < power.consumerCursor && power.consumerPool[t.pcId].servedEnergy > 0);
            if (t.bulletCount <= 0 || !powered) continue;
            if (!t.CheckTargetValidBeforeShoot(factory)) { t.target.id = 0; continue; }
            t.bulletCount--;
            t.shotsFired++;
            t.fireCooldown = FireInterval;
            // Damage reaches only sector enemies here. A target in a planet's own pool can pass
            // the range checks and use up a bullet, but it takes no damage in this stub.
            if (t.target.astroId == 0 || SpaceSector.IsSectorAstro(t.target.astroId)) factory.sector.DamageEnemy(t.target.id, t.damage);
        }
        factory.planetATField?.GameTick();
    }
}

public struct ATFieldRayTest
{
    public bool hit;
}

// The planet shield: the sum of its generators; ray tests are queued while it is being hit.
public class PlanetATField
{
    public const float ShieldHeight = 70.8f;
    public PlanetData planet;
    public long energy;
    public int generatorCount;
    public bool rayTesting;
    public int rayTestFrames, colliderHotFrames;
    public ATFieldRayTest[] rayTests = new ATFieldRayTest[1];
    public int rayTestCursor = 1;

    public PlanetATField(PlanetData planet) { this.planet = planet; }

    public bool isEmpty => generatorCount == 0;

    public void BeginRayTests(int frames) { rayTesting = true; rayTestFrames = frames; }
    public void SetColliderHot(int frames) { colliderHotFrames = frames; }
    public void SetPhysicsChangeSensitivity(float sensitivity) { }

    // Queues a ray (astro-local ends) and tests it against a sphere of the planet radius plus height.
    public int AddRaycastTest(ERayTestSkillType skillType, int skillId, ref Vector3 begin, ref Vector3 end, float height)
    {
        int id = rayTestCursor++;
        if (id >= rayTests.Length) Array.Resize(ref rayTests, Math.Max(8, rayTests.Length * 2));
        VectorLF3 origin = begin, dir = (end - begin).normalized, center = VectorLF3.zero;
        RCHCPULF hit = default;
        bool hitSphere = Phys.RayCastSphereLF(ref origin, ref dir, (end - begin).magnitude, ref center, planet.realRadius + height, ref hit);
        rayTests[id] = new ATFieldRayTest { hit = hitSphere };
        return id;
    }

    // Drains the generators in turn; returns the part the shield could not take.
    public long TakeDamage(long damage)
    {
        DefenseSystem defense = planet.factory != null ? planet.factory.defenseSystem : null;
        if (defense == null) return damage;
        for (int i = 1; i < defense.fieldGenerators.cursor && damage > 0; i++)
        {
            ref FieldGeneratorComponent f = ref defense.fieldGenerators.buffer[i];
            if (f.id != i) continue;
            long take = Math.Min(f.energy, damage);
            f.energy -= take;
            damage -= take;
        }
        Recount();
        return damage;
    }

    public void GameTick()
    {
        Recount();
        if (colliderHotFrames > 0) colliderHotFrames--;
        if (rayTesting && --rayTestFrames <= 0)
        {
            rayTesting = false;
            rayTests = new ATFieldRayTest[1];
            rayTestCursor = 1;
        }
    }

    private void Recount()
    {
        DefenseSystem defense = planet.factory != null ? planet.factory.defenseSystem : null;
        energy = 0;
        generatorCount = 0;
        if (defense != null)
            for (int i = 1; i < defense.fieldGenerators.cursor; i++)
            {
                if (defense.fieldGenerators.buffer[i].id != i) continue;
                generatorCount++;
                energy += defense.fieldGenerators.buffer[i].energy;
            }
    }
}
