// Stand-in for the game (Assembly-CSharp): planets, their terrain data, physics, audio and factory loading, written from how src/ calls them.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public enum EPlanetType { None, Vocano, Ocean, Desert, Ice, Gas }

public class PlanetData
{
    public const int FactoryLoadFrames = 3;
    private static readonly List<PlanetData> loadingFactories = new List<PlanetData>();

    public GalaxyData galaxy;
    public StarData star;
    public int id, index, orbitIndex, precision = 64, segment = 5, theme, algoId, style;
    public string name = "", overrideName = "";
    public EPlanetType type;
    public float radius = 200f, scale = 1f;
    public float orbitRadius, sunDistance, orbitInclination, orbitLongitude, orbitPhase, obliquity;
    public double orbitalPeriod, rotationPeriod;
    public float windStrength;
    public bool loaded, wanted, loading, scanning, scanned, factoryLoading, factoryLoaded;
    public PlanetRawData data;
    public byte[] modData;
    public VeinGroup[] veinGroups = new VeinGroup[0];
    public PlanetAuxData aux;
    public GameObject gameObject, bodyObject;
    public AmbientDesc ambientDesc;
    public Vector3 birthPoint;
    public VectorLF3 uPosition, uPositionNext, runtimePosition, runtimePositionNext;
    public Quaternion runtimeRotation = Quaternion.identity, runtimeRotationNext = Quaternion.identity, runtimeOrbitRotation = Quaternion.identity;
    public PlanetFactory factory;
    public int factoryIndex = -1;
    public PlanetPhysics physics;
    public PlanetAudio audio;
    public FactoryModel factoryModel;
    public EntityData entityData;
    private int factoryLoadFramesLeft;

    public float realRadius => radius * scale;
    public string displayName => string.IsNullOrEmpty(overrideName) ? name : overrideName;

    // Velocity of a point fixed on the planet: the body's own motion plus its turning, per tick at 60 ticks a second.
    public VectorLF3 GetUniversalVelocityAtLocalPoint(double time, Vector3 localPoint)
    {
        VectorLF3 now = uPosition + Maths.QRotateLF(runtimeRotation, localPoint);
        VectorLF3 next = uPositionNext + Maths.QRotateLF(runtimeRotationNext, localPoint);
        return (next - now) * 60.0;
    }

    // Terrain heights and the scene object; natural planets stand 0.2 m above their radius.
    public void Load()
    {
        if (data == null)
        {
            data = new PlanetRawData(precision);
            modData = data.InitModData(modData);
            // Every grid point gets the same height in this stub, so the ground is a perfect
            // sphere; the game generates varied terrain for each planet.
            data.SetHeights(realRadius + 0.2f);
        }
        if (gameObject == null) gameObject = new GameObject("Planet_" + id);
        if (aux == null) aux = new PlanetAuxData(this);
        loading = false;
        loaded = true;
    }

    // Starts loading the factory; it finishes a few frames later (UpdateFactoryLoading).
    public void LoadFactory()
    {
        if (factoryLoaded || factoryLoading) return;
        factoryLoading = true;
        factoryLoadFramesLeft = FactoryLoadFrames;
        loadingFactories.Add(this);
    }

    public static void UpdateFactoryLoading()
    {
        for (int i = loadingFactories.Count - 1; i >= 0; i--)
        {
            PlanetData planet = loadingFactories[i];
            if (--planet.factoryLoadFramesLeft > 0) continue;
            loadingFactories.RemoveAt(i);
            if (planet.factoryLoading) planet.FinishLoadFactory();
        }
    }

    public static void CancelFactoryLoading() { loadingFactories.Clear(); }

    private void FinishLoadFactory()
    {
        factoryLoading = false;
        if (!loaded) Load();
        factory = GameMain.data.GetOrCreateFactory(this);
        if (factory == null) return;
        if (physics == null) { physics = new PlanetPhysics(this); physics.Init(); }
        if (audio == null) { audio = new PlanetAudio(this); audio.Init(); }
        if (factory.platformSystem == null) factory.platformSystem = new PlatformSystem(this);
        if (gameObject == null) gameObject = new GameObject("Planet_" + id);
        if (factoryModel == null)
        {
            GameObject model = new GameObject("FactoryModel");
            model.transform.SetParent(gameObject.transform, false);
            factoryModel = model.AddComponent<FactoryModel>();
            factoryModel.planet = this;
            factoryModel.InitMaterial();
        }
        factory.cargoTraffic.CreateRenderingBatches();
        for (int i = 1; i < factory.entityCursor; i++)
            if (factory.entityPool[i].id == i) factory.CreateEntityDisplayComponents(i);
        factoryLoaded = true;
    }

    // Drops the factory's display (models, colliders, belts, the factory model); the factory itself keeps running.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UnloadFactory()
    {
        factoryLoading = false;
        loadingFactories.Remove(this);
        if (!factoryLoaded) return;
        factory?.UnloadDisplay();
        if (factoryModel != null) UnityEngine.Object.Destroy(factoryModel.gameObject);
        factoryModel = null;
        factoryLoaded = false;
    }
}

// Terrain heights on a cube-sphere grid of precision cells a face side.
public class PlanetRawData
{
    public int precision;
    public Vector3[] vertices;
    public float[] heightData;
    public byte[] modData;

    public PlanetRawData(int precision)
    {
        this.precision = precision;
        heightData = new float[6 * (precision + 1) * (precision + 1)];
    }

    public byte[] InitModData(byte[] refModData)
    {
        modData = refModData ?? new byte[heightData.Length / 2 + 1];
        return modData;
    }

    public void SetHeights(float height) { for (int i = 0; i < heightData.Length; i++) heightData[i] = height; }

    // The unit direction of every grid point.
    public void CalcVerts()
    {
        int n = precision + 1;
        vertices = new Vector3[heightData.Length];
        for (int f = 0; f < 6; f++)
            for (int i = 0; i < n; i++)
                for (int j = 0; j < n; j++)
                {
                    float u = i * 2f / precision - 1f, v = j * 2f / precision - 1f, s = (f & 1) == 0 ? 1f : -1f;
                    Vector3 d = f < 2 ? new Vector3(s, u, v) : f < 4 ? new Vector3(u, s, v) : new Vector3(u, v, s);
                    vertices[f * n * n + i * n + j] = d.normalized;
                }
    }

    // The grid point under a direction.
    public int PositionIndex(Vector3 vpos)
    {
        float ax = Mathf.Abs(vpos.x), ay = Mathf.Abs(vpos.y), az = Mathf.Abs(vpos.z);
        if (ax + ay + az < 1e-9f) return 0;
        int face; float u, v;
        if (ax >= ay && ax >= az) { face = vpos.x > 0 ? 0 : 1; u = vpos.y / ax; v = vpos.z / ax; }
        else if (ay >= az) { face = vpos.y > 0 ? 2 : 3; u = vpos.x / ay; v = vpos.z / ay; }
        else { face = vpos.z > 0 ? 4 : 5; u = vpos.x / az; v = vpos.y / az; }
        int n = precision + 1;
        int i = Mathf.Clamp(Mathf.RoundToInt((u + 1f) * 0.5f * precision), 0, precision);
        int j = Mathf.Clamp(Mathf.RoundToInt((v + 1f) * 0.5f * precision), 0, precision);
        return face * n * n + i * n + j;
    }

    // Ground distance from the planet centre along vpos.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float QueryModifiedHeight(Vector3 vpos)
    {
        return heightData[PositionIndex(vpos)];
    }
}

public struct VeinGroup
{
    public int type;

    public void SetNull() { type = 0; }
}

// The planet's sky settings holder.
public class AmbientDesc : MonoBehaviour
{
}

// Colliders of the planet's entities, by collider id.
public class PlanetPhysics
{
    public struct ColliderData { public int objId; }

    public PlanetData planet;
    public readonly Dictionary<int, ColliderData> colliders = new Dictionary<int, ColliderData>();
    private int nextId;

    public PlanetPhysics(PlanetData planet) { this.planet = planet; }

    public void Init() { colliders.Clear(); nextId = 1; }

    public void Free() { colliders.Clear(); }

    public int AddColliderData(int objId, Vector3 pos, float radius)
    {
        // Position and radius are ignored here and only the owner is kept, so these colliders
        // can't be hit or queried by place, unlike the game's, which have a position and size.
        colliders[nextId] = new ColliderData { objId = objId };
        return nextId++;
    }

    public void RemoveLinkedColliderData(int id) { colliders.Remove(id); }

    // Colliders of removed entities go.
    public void RefreshColliders()
    {
        PlanetFactory factory = planet.factory;
        foreach (int id in new List<int>(colliders.Keys))
        {
            ColliderData c = colliders[id];
            if (factory == null || c.objId <= 0 || c.objId >= factory.entityCursor || factory.entityPool[c.objId].colliderId != id) { colliders.Remove(id); continue; }
        }
    }
}

// Sound sources of the planet's entities, by audio id (value: the entity).
public class PlanetAudio
{
    public readonly Dictionary<int, int> sources = new Dictionary<int, int>();
    private int nextId;

    public PlanetAudio(PlanetData planet) { }

    public void Init() { sources.Clear(); nextId = 1; }

    public void Free() { sources.Clear(); }

    public int AddAudioData(int objId)
    {
        sources[nextId] = objId;
        return nextId++;
    }

    public void RemoveAudioData(int id) { sources.Remove(id); }
}
