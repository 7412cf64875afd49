// Stand-in for the game (Assembly-CSharp): the game's main loop, its world data (local star and planet, factories), statistics and warnings, written from how src/ calls them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

public class GameMain
{
    public static GameMain instance;
    public static GameData data;
    public static long gameTick;
    public static double gameTime;
    public static bool isRunning;
    public static GPUInstancingManager gpuiManager;
    public static GameStatData statistics;

    public static GalaxyData galaxy => data != null ? data.galaxy : null;
    public static Player mainPlayer => data != null ? data.mainPlayer : null;
    public static StarData localStar => data != null ? data.localStar : null;
    public static PlanetData localPlanet => data != null ? data.localPlanet : null;
    public static SpaceSector spaceSector => data != null ? data.spaceSector : null;

    // A new game: tables, galaxy, world data and the player on the first planet of the first star with a starting kit.
    public static void NewGame() { NewGame(new GameDesc()); }

    public static void NewGame(GameDesc desc)
    {
        isRunning = false;
        if (data != null) data.Destroy();
        Prepare();
        GalaxyData newGalaxy = UniverseGen.CreateGalaxy(desc);
        data = new GameData();
        data.Init(desc, newGalaxy);
        PlanetData birth = newGalaxy.stars[0].planets[0];
        birth.Load();
        Player player = data.mainPlayer;
        player.uPosition = birth.uPosition + Maths.QRotateLF(birth.runtimeRotation, birth.birthPoint);
        player.planetId = birth.id;
        player.mecha.warpStorage.AddItem(1210, 20, 0, out _);
        player.package.AddItem(1608, 10, 0, out _);
        foreach (int item in new[] { 1102, 1103, 1104, 1105 }) player.package.AddItem(item, 1000, 0, out _);
        if (instance == null) instance = new GameMain();
        instance.Start();
    }

    internal static void Prepare()
    {
        LDB.Load();
        gpuiManager = new GPUInstancingManager();
        statistics = new GameStatData();
        gameTick = 0;
        gameTime = 0.0;
        UIRoot.Create();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        isRunning = true;
        data.DetermineLocalPlanet();
        data.UpdateRelative();
    }

    // One game frame (after the engine's frame step).
    public static void Tick()
    {
        if (!isRunning || data == null) return;
        gameTick++;
        gameTime += 1.0 / 60.0;
        data.GameTick(gameTick);
    }

    // A failing step is logged the way the engine logs it, and the frame goes on.
    internal static void Guard(Action step)
    {
        try { step(); }
        catch (Exception e) { Console.Error.WriteLine(e); }
    }
}

public class GameData
{
    public const double ArriveDistance = 800.0, LeaveDistance = 1000.0, NearestPlanetDistance = 5000.0;
    public const double LocalStarDistance = 60.0 * 40000.0;

    public GameDesc gameDesc;
    public GalaxyData galaxy;
    public PlanetFactory[] factories = new PlanetFactory[64];
    public int factoryCount;
    public Player mainPlayer;
    public SpaceSector spaceSector;
    public WarningSystem warningSystem = new WarningSystem();
    public StarData localStar;
    public PlanetData localPlanet { get; private set; }
    public VectorLF3 relativePos;
    public Quaternion relativeRot = Quaternion.identity;
    public bool disableController;

    public void Init(GameDesc desc, GalaxyData galaxy)
    {
        gameDesc = desc;
        this.galaxy = galaxy;
        spaceSector = new SpaceSector(this);
        mainPlayer = Player.Create(this);
    }

    // The factory of a planet, made on first use in the next free slot (null when the pool is full).
    public PlanetFactory GetOrCreateFactory(PlanetData planet)
    {
        if (planet.factory != null) return planet.factory;
        if (factoryCount >= factories.Length) return null;
        int index = factoryCount++;
        PlanetFactory factory = new PlanetFactory();
        factory.Init(this, planet, index);
        Attach(factory, planet, index);
        return factory;
    }

    private void Attach(PlanetFactory factory, PlanetData planet, int index)
    {
        factories[index] = factory;
        planet.factory = factory;
        planet.factoryIndex = index;
        if (planet.id > 0 && planet.id < galaxy.astrosFactory.Length) galaxy.astrosFactory[planet.id] = factory;
        if (GameMain.statistics != null) GameMain.statistics.production.ConsumeRegister(index);
    }

    public double SurfaceDistance(PlanetData planet) => (mainPlayer.uPosition - planet.uPosition).magnitude - planet.realRadius;

    // The scene's frame: the local planet's, else one centred on the player.
    public void UpdateRelative()
    {
        if (localPlanet != null) { relativePos = localPlanet.uPosition; relativeRot = localPlanet.runtimeRotation; }
        else if (mainPlayer != null) { relativePos = mainPlayer.uPosition; relativeRot = Quaternion.identity; }
    }

    // The instance buffers start over for the new planet; its buildings get their models again.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ArrivePlanet(PlanetData planet)
    {
        if (planet == null) return;
        localPlanet = planet;
        if (!planet.loaded) planet.Load();
        if (!planet.factoryLoaded) planet.LoadFactory();
        if (mainPlayer != null) mainPlayer.planetId = planet.id;
        UpdateRelative();
        GPUInstancingManager gpui = GameMain.gpuiManager;
        if (gpui == null) return;
        gpui.Reset();
        gpui.activePlanet = planet;
        for (int n = 0; n < factoryCount; n++)
        {
            PlanetFactory f = factories[n];
            if (f == null) continue;
            for (int i = 1; i < f.entityCursor; i++) f.entityPool[i].modelId = 0;
            if (f.planet == planet && planet.factoryLoaded)
                for (int i = 1; i < f.entityCursor; i++)
                    if (f.entityPool[i].id == i) f.CreateEntityDisplayComponents(i);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LeavePlanet()
    {
        localPlanet = null;
        if (mainPlayer != null) mainPlayer.planetId = 0;
        UpdateRelative();
    }

    private StarData NearestStar()
    {
        StarData nearest = null;
        double best = LocalStarDistance;
        foreach (StarData star in galaxy.stars)
        {
            double d = (star.uPosition - mainPlayer.uPosition).magnitude;
            if (d < best) { best = d; nearest = star; }
        }
        return nearest;
    }

    // The star within 60 AU and its planet whose surface is nearest (within 5 km).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetNearestStarPlanet(ref StarData nearestStar, ref PlanetData nearestPlanet)
    {
        nearestStar = mainPlayer != null && galaxy != null ? NearestStar() : null;
        nearestPlanet = null;
        if (nearestStar == null) return;
        double best = NearestPlanetDistance;
        foreach (PlanetData planet in nearestStar.planets)
        {
            double d = SurfaceDistance(planet);
            if (d < best) { best = d; nearestPlanet = planet; }
        }
    }

    // Keeps the local planet while within 1 km of it, else arrives at the nearest planet within 800 m.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool DetermineLocalPlanet()
    {
        StarData star = null;
        PlanetData planet = null;
        GetNearestStarPlanet(ref star, ref planet);
        PlanetData current = localPlanet;
        if (current != null && (current == planet || SurfaceDistance(current) <= LeaveDistance)) return false;
        if (current != null) LeavePlanet();
        if (planet != null && SurfaceDistance(planet) <= ArriveDistance)
        {
            ArrivePlanet(planet);
            return true;
        }
        return current != null;
    }

    // Movement, local star and planet, factory loading, power, defence, space combat, windows, then drawing (belts of each shown factory model).
    public void GameTick(long time)
    {
        localStar = NearestStar();
        GameMain.Guard(() => mainPlayer.controller.GameTick(time));
        UpdateRelative();
        GameMain.Guard(() => DetermineLocalPlanet());
        UpdateRelative();
        GameMain.Guard(PlanetData.UpdateFactoryLoading);
        // Only power and defence are stepped for each factory here; the game's tick also runs each
        // factory's production, belts and logistics.
        for (int i = 0; i < factoryCount; i++)
        {
            PlanetFactory f = factories[i];
            if (f == null || f.powerSystem == null) continue;
            GameMain.Guard(() => f.powerSystem.GameTick(time));
            GameMain.Guard(() => f.defenseSystem.GameTick(time));
        }
        GameMain.Guard(() => spaceSector.GameTick(time));
        if (UIRoot.instance != null && UIRoot.instance.uiGame != null) GameMain.Guard(UIRoot.instance.uiGame.GameTick);
        GameMain.Guard(GameMain.gpuiManager.Render);
        for (int i = 0; i < factoryCount; i++)
        {
            PlanetFactory f = factories[i];
            if (f != null && f.planet != null && f.planet.factoryLoaded && f.cargoTraffic != null && f.planet.factoryModel != null && f.planet.factoryModel.gameObject.activeInHierarchy)
                GameMain.Guard(f.cargoTraffic.Draw);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Destroy()
    {
        Free();
    }

    // Releases the world's scene objects and factories.
    internal void Free()
    {
        PlanetData.CancelFactoryLoading();
        for (int i = 0; i < factoryCount; i++) factories[i]?.Free();
        if (galaxy != null)
            foreach (StarData star in galaxy.stars)
                foreach (PlanetData planet in star.planets)
                    if (planet.gameObject != null) UnityEngine.Object.Destroy(planet.gameObject);
        mainPlayer?.Free();
        localPlanet = null;
        localStar = null;
    }

    public void Export(BinaryWriter w)
    {
        // Only the seed, star count, player and factories are written, unlike the game's save,
        // which stores far more of the world, such as statistics.
        w.Write(gameDesc.galaxySeed);
        w.Write(gameDesc.starCount);
        mainPlayer.Export(w);
        w.Write(factoryCount);
        for (int i = 0; i < factoryCount; i++)
        {
            PlanetFactory f = factories[i];
            w.Write(f != null && f.planet != null ? f.planet.id : 0);
            if (f != null && f.planet != null) f.Export(w);
        }
    }

    // Makes the galaxy again from the saved seed, then reads the player and the factories back; each factory finds its planet through the galaxy's PlanetById.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Import(BinaryReader r)
    {
        GameDesc desc = new GameDesc { galaxySeed = r.ReadInt32(), starCount = r.ReadInt32() };
        Init(desc, UniverseGen.CreateGalaxy(desc));
        mainPlayer.Import(r);
        factoryCount = r.ReadInt32();
        for (int i = 0; i < factoryCount; i++)
        {
            int planetId = r.ReadInt32();
            if (planetId == 0) continue;
            PlanetData planet = galaxy.PlanetById(planetId);
            PlanetFactory factory = new PlanetFactory();
            factory.Init(this, planet ?? new PlanetData { id = planetId }, i);
            factory.Import(r);
            if (planet != null) Attach(factory, planet, i);
        }
    }
}

public class GameStatData
{
    public ProductionStatistics production = new ProductionStatistics();
}

public class ProductionStatistics
{
    public FactoryProductionStat[] factoryStatPool = new FactoryProductionStat[64];

    // The factory's consume register, made on first use.
    public int[] ConsumeRegister(int factoryIndex)
    {
        if (factoryIndex < 0) return null;
        if (factoryIndex >= factoryStatPool.Length) Array.Resize(ref factoryStatPool, factoryIndex + 1);
        if (factoryStatPool[factoryIndex] == null) factoryStatPool[factoryIndex] = new FactoryProductionStat();
        return factoryStatPool[factoryIndex].consumeRegister;
    }
}

// Items used by one factory, by item id.
public class FactoryProductionStat
{
    public int[] consumeRegister = new int[12000];
}

public class WarningSystem
{
    public const int SignalNoAmmo = 503;

    public struct WarningData : IPoolObject
    {
        public int id;
        int IPoolObject.ID { get => id; set => id = value; }
    }

    public DataPool<WarningData> warningPool = new DataPool<WarningData>();

    public int NewWarningData(int factoryId, int objectId, int signalId)
    {
        // The factory, object and signal ids are ignored in this stub, so the warning holds only
        // its id; the game's warning system records them on the warning.
        int id = warningPool.Add();
        return id;
    }

    public void RemoveWarningData(int id) { warningPool.Remove(id); }
}
