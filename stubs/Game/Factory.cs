// Stand-in for the game (Assembly-CSharp): a planet's factory (entity pool, display parts, belts, platform), written from how src/ calls it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

// One building; the component ids point into the factory's systems (0 = none).
public struct EntityData
{
    public int id;
    public short protoId, modelIndex;
    public int modelId, colliderId, audioId, mmblockId, warningId, combatStatId;
    public int powerNodeId, powerGenId, powerConId, fieldGenId, turretId, beltId;
    public int srid;
    public Vector3 pos;
    public Quaternion rot;
    public float tilt, alt;
}

public struct PrebuildData
{
}

public class PlanetFactory
{
    public GameData gameData;
    public PlanetData planet;
    public int index;
    public EntityData[] entityPool = new EntityData[32];
    public int entityCursor = 1;
    public int entityCount;
    public readonly List<int> entityRecycle = new List<int>();
    public readonly List<PrebuildData> prebuildPool = new List<PrebuildData>();
    public EnemyData[] enemyPool = new EnemyData[1];   // ground enemies (none come down in the stand-in)
    public PowerSystem powerSystem;
    public DefenseSystem defenseSystem;
    public CargoTraffic cargoTraffic;
    public SkillSystem skillSystem;
    public SpaceSector sector;
    public PlanetATField planetATField;
    public MiniBlockContainer blockContainer;
    public PlatformSystem platformSystem;

    // The platform is built when the factory first loads (PlanetData.LoadFactory) or comes from a save.
    public void Init(GameData data, PlanetData planet, int index)
    {
        gameData = data;
        this.planet = planet;
        this.index = index;
        sector = data.spaceSector;
        skillSystem = sector != null ? sector.skillSystem : null;
        powerSystem = new PowerSystem(this);
        defenseSystem = new DefenseSystem(this);
        cargoTraffic = new CargoTraffic(this);
        blockContainer = new MiniBlockContainer();
        planetATField = new PlanetATField(planet);
    }

    // Ids come from the recycle list first, then from the cursor (1 and up).
    public int AddEntityData(EntityData entity)
    {
        int id;
        if (entityRecycle.Count > 0) { id = entityRecycle[entityRecycle.Count - 1]; entityRecycle.RemoveAt(entityRecycle.Count - 1); }
        else
        {
            id = entityCursor++;
            if (id >= entityPool.Length) Array.Resize(ref entityPool, entityPool.Length * 2);
        }
        entity.id = id;
        entityPool[id] = entity;
        entityCount++;
        return id;
    }

    // Model (only for the planet being shown), collider, sound and mini block, each made once.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CreateEntityDisplayComponents(int entityId)
    {
        if (entityId <= 0 || entityId >= entityCursor) return;
        ref EntityData e = ref entityPool[entityId];
        if (e.id != entityId) return;
        if (e.modelId == 0 && e.modelIndex > 0 && planet == GameMain.localPlanet && GameMain.gpuiManager != null)
            e.modelId = GameMain.gpuiManager.AddModel(e.modelIndex, entityId, e.pos, e.rot, true);
        if (e.colliderId == 0 && planet.physics != null) e.colliderId = planet.physics.AddColliderData(entityId, e.pos, 1f);
        if (e.audioId == 0 && planet.audio != null) e.audioId = planet.audio.AddAudioData(entityId);
        if (e.mmblockId == 0 && e.modelIndex > 0) e.mmblockId = blockContainer.AddMiniBlock(entityId, e.pos);
    }

    private void RemoveEntityDisplay(ref EntityData e)
    {
        if (e.modelId != 0 && GameMain.gpuiManager != null) GameMain.gpuiManager.RemoveModel(e.modelIndex, e.modelId, true);
        if (e.colliderId != 0) planet.physics?.RemoveLinkedColliderData(e.colliderId);
        if (e.audioId != 0) planet.audio?.RemoveAudioData(e.audioId);
        if (e.mmblockId != 0) blockContainer.RemoveMiniBlock(e.mmblockId);
        if (e.warningId != 0) gameData?.warningSystem?.RemoveWarningData(e.warningId);
        e.modelId = e.colliderId = e.audioId = e.mmblockId = e.warningId = 0;
    }

    // Removes the entity with every component it holds and frees its slot.
    public void RemoveEntityWithComponents(int id, bool needCheckPrebuild)
    {
        if (id <= 0 || id >= entityCursor || entityPool[id].id != id) return;
        ref EntityData e = ref entityPool[id];
        RemoveEntityDisplay(ref e);
        if (e.powerGenId != 0) powerSystem.RemoveGeneratorComponent(e.powerGenId);
        if (e.powerNodeId != 0) powerSystem.RemoveNodeComponent(e.powerNodeId);
        if (e.powerConId != 0) powerSystem.RemoveConsumerComponent(e.powerConId);
        if (e.turretId != 0) defenseSystem.RemoveTurretComponent(e.turretId);
        if (e.fieldGenId != 0) defenseSystem.RemoveFieldGeneratorComponent(e.fieldGenId);
        if (e.beltId != 0) cargoTraffic.RemoveBeltComponent(e.beltId);
        if (e.combatStatId != 0 && skillSystem != null) skillSystem.combatStats.Remove(e.combatStatId);
        entityPool[id] = default;
        entityRecycle.Add(id);
        entityCount--;
    }

    // A destroyed building; with spawnPrebuild a prebuild (a ghost to rebuild) takes its place.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void KillEntityFinally(int entityId, bool spawnPrebuild)
    {
        if (entityId <= 0 || entityId >= entityCursor || entityPool[entityId].id != entityId) return;
        RemoveEntityWithComponents(entityId, false);
        // The prebuild added here is blank, so it records neither the building's kind nor its
        // place. In the game, a destroyed building leaves a ghost of that same building at its
        // spot.
        if (spawnPrebuild) prebuildPool.Add(new PrebuildData());
    }

    public void UnloadDisplay()
    {
        for (int i = 1; i < entityCursor; i++)
            if (entityPool[i].id == i) RemoveEntityDisplay(ref entityPool[i]);
        cargoTraffic.DestroyRenderingBatches();
    }

    // Trims freed slots off the end of the pool.
    public void FlushPools()
    {
        while (entityCursor > 1 && entityPool[entityCursor - 1].id == 0)
        {
            entityCursor--;
            entityRecycle.Remove(entityCursor);
        }
    }

    public void Free()
    {
        UnloadDisplay();
        entityPool = new EntityData[1];
        entityCursor = 1;
        entityCount = 0;
        entityRecycle.Clear();
        prebuildPool.Clear();
        powerSystem = null;
        defenseSystem = null;
    }

    public void Export(BinaryWriter w)
    {
        SaveIO.WriteArray(w, entityPool, entityCursor);
        SaveIO.WriteArray(w, powerSystem.genPool, powerSystem.genCursor);
        SaveIO.WriteArray(w, powerSystem.nodePool, powerSystem.nodeCursor);
        SaveIO.WriteArray(w, powerSystem.consumerPool, powerSystem.consumerCursor);
        SaveIO.WriteArray(w, defenseSystem.turrets.buffer, defenseSystem.turrets.cursor);
        SaveIO.WriteArray(w, defenseSystem.fieldGenerators.buffer, defenseSystem.fieldGenerators.cursor);
        SaveIO.WriteArray(w, cargoTraffic.beltPool, cargoTraffic.beltCursor);
    }

    // Buildings and their components come back; display parts (models, colliders, sounds, blocks, warnings) are made again on load.
    public void Import(BinaryReader r)
    {
        entityPool = SaveIO.ReadArray<EntityData>(r, out entityCursor);
        entityRecycle.Clear();
        entityCount = 0;
        for (int i = 1; i < entityCursor; i++)
        {
            ref EntityData e = ref entityPool[i];
            if (e.id != i) { entityRecycle.Add(i); continue; }
            entityCount++;
            e.modelId = e.colliderId = e.audioId = e.mmblockId = e.warningId = e.combatStatId = 0;
        }
        powerSystem.genPool = SaveIO.ReadArray<PowerGeneratorComponent>(r, out powerSystem.genCursor);
        powerSystem.nodePool = SaveIO.ReadArray<PowerNodeComponent>(r, out powerSystem.nodeCursor);
        powerSystem.consumerPool = SaveIO.ReadArray<PowerConsumerComponent>(r, out powerSystem.consumerCursor);
        defenseSystem.turrets.Load(SaveIO.ReadArray<TurretComponent>(r, out int turretCursor), turretCursor);
        defenseSystem.fieldGenerators.Load(SaveIO.ReadArray<FieldGeneratorComponent>(r, out int fieldCursor), fieldCursor);
        cargoTraffic.beltPool = SaveIO.ReadArray<int>(r, out cargoTraffic.beltCursor);
        platformSystem = new PlatformSystem(planet, true);
    }
}

// Belts and their draw batches; the batches exist while the factory is shown.
public class CargoTraffic
{
    public PlanetFactory factory;
    public int[] beltPool = new int[8];   // belt id -> entity id
    public int beltCursor = 1;
    public int drawnBelts;
    private List<Vector3> beltRenderingBatch;
    private List<Vector3> pathRenderingBatch;

    public CargoTraffic(PlanetFactory factory) { this.factory = factory; }

    public int NewBeltComponent(int entityId)
    {
        int id = beltCursor++;
        if (id >= beltPool.Length) Array.Resize(ref beltPool, beltPool.Length * 2);
        beltPool[id] = entityId;
        factory.entityPool[entityId].beltId = id;
        return id;
    }

    public void RemoveBeltComponent(int id) { if (id > 0 && id < beltCursor) beltPool[id] = 0; }

    public void CreateRenderingBatches()
    {
        beltRenderingBatch = new List<Vector3>();
        pathRenderingBatch = new List<Vector3>();
    }

    public void DestroyRenderingBatches()
    {
        beltRenderingBatch = null;
        pathRenderingBatch = null;
    }

    // Fills the batches with the belts' positions; without batches this fails as the game's does.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Draw()
    {
        beltRenderingBatch.Clear();
        pathRenderingBatch.Clear();
        for (int i = 1; i < beltCursor; i++)
        {
            int entityId = beltPool[i];
            if (entityId <= 0 || factory.entityPool[entityId].beltId != i) continue;
            beltRenderingBatch.Add(factory.entityPool[entityId].pos);
            if (beltRenderingBatch.Count > 1) pathRenderingBatch.Add(factory.entityPool[entityId].pos);
        }
        drawnBelts = beltRenderingBatch.Count;
    }
}

// Distant small markers of buildings.
public class MiniBlockContainer
{
    public readonly Dictionary<int, Vector3> blocks = new Dictionary<int, Vector3>();
    private int nextId = 1;

    public int AddMiniBlock(int entityId, Vector3 pos)
    {
        blocks[nextId] = pos;
        return nextId++;
    }

    public void RemoveMiniBlock(int id) { blocks.Remove(id); }
}

// The foundation grid of a planet: one ring of cells a latitude row, sized from the planet radius.
public class PlatformSystem
{
    public const float CellSize = 1.3333333f;
    public float radius;
    public int latitudeCount;
    public int[] ringCellCounts;

    public PlatformSystem(PlanetData _planet) : this(_planet, false) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public PlatformSystem(PlanetData _planet, bool import)
    {
        radius = _planet.radius;
        latitudeCount = Mathf.Max(1, Mathf.RoundToInt(Mathf.PI * radius / CellSize));
        ringCellCounts = new int[latitudeCount];
        for (int i = 0; i < latitudeCount; i++)
        {
            float lat = ((i + 0.5f) / latitudeCount - 0.5f) * Mathf.PI;
            ringCellCounts[i] = Mathf.Max(1, Mathf.RoundToInt(2f * Mathf.PI * radius * Mathf.Cos(lat) / CellSize));
        }
    }
}
