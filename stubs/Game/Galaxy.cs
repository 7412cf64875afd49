// Stand-in for the game (Assembly-CSharp): the galaxy (stars, planets, astro tables) and its generator, written from how src/ calls them.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public enum EAstroType { None, Star, Planet }

// One body in the galaxy-wide astro table (index = astro id).
public struct AstroData
{
    public int id;
    public EAstroType type;
    public int parentId;
    public float uRadius;
    public VectorLF3 uPos, uPosNext;
    public Quaternion uRot, uRotNext;
}

public class AstroOrbitData
{
    public float orbitRadius;
}

public class GameDesc
{
    public int galaxySeed = 1;
    public int starCount = 4;
}

public class StarData
{
    public const double LightYear = 2400000.0;
    public int id;
    public string name = "", overrideName = "";
    public VectorLF3 uPosition;
    public Quaternion runtimeRotation = Quaternion.identity;
    public PlanetData[] planets = new PlanetData[0];
    public int planetCount;
    public AstroOrbitData[] hiveAstroOrbits = new AstroOrbitData[0];
    public bool isBincompact;

    public string displayName => string.IsNullOrEmpty(overrideName) ? name : overrideName;
    public int astroId => id * 100;
    // Position in light years (the cluster view's frame).
    public Vector3 position => (Vector3)(uPosition / LightYear);
}

public class GalaxyData
{
    public StarData[] stars = new StarData[0];
    public AstroData[] astrosData = new AstroData[0];
    public PlanetFactory[] astrosFactory = new PlanetFactory[0];
    public event Action<int> onAstroNameChange;

    public StarData StarById(int starId) => starId >= 1 && starId <= stars.Length ? stars[starId - 1] : null;

    // A planet id is its astro id: star id * 100 + the planet's number (from 1).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public PlanetData PlanetById(int planetId)
    {
        StarData star = StarById(planetId / 100);
        int index = planetId % 100 - 1;
        return star != null && index >= 0 && index < star.planetCount ? star.planets[index] : null;
    }

    // Only a live planet entry of the astro table resolves.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public PlanetData PlanetByAstroId(int astroId)
    {
        if (astroId <= 0 || astroId >= astrosData.Length || astrosData[astroId].type != EAstroType.Planet) return null;
        return PlanetById(astroId);
    }

    public void NotifyAstroNameChange(int astroId) { onAstroNameChange?.Invoke(astroId); }

    // Writes a planet's place into the astro table.
    public void UpdatePlanetAstro(PlanetData planet)
    {
        ref AstroData a = ref astrosData[planet.id];
        a.id = planet.id; a.type = EAstroType.Planet; a.parentId = planet.star != null ? planet.star.id : 0;
        a.uRadius = planet.realRadius; a.uPos = planet.uPosition; a.uPosNext = planet.uPositionNext;
        a.uRot = planet.runtimeRotation; a.uRotNext = planet.runtimeRotationNext;
    }
}

public static class UniverseGen
{
    private static readonly float[] Orbits = { 0.6f, 1.4f, 3.1f, 5.2f };
    private static readonly string[] StarNames = { "天枢", "天璇", "天玑", "天权", "玉衡", "开阳", "摇光", "北辰" };
    private static readonly string[] Numerals = { "I", "II", "III", "IV" };

    // Stars a few light years apart, each with 2-4 planets; the same seed gives the same galaxy.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static GalaxyData CreateGalaxy(GameDesc gameDesc)
    {
        // Names come from a fixed table, orbit radii are the same list for every star and
        // positions follow a simple row here, while the game's generator builds star names, orbits
        // and planet systems procedurally from the seed.
        System.Random rand = new System.Random(gameDesc.galaxySeed);
        GalaxyData galaxy = new GalaxyData();
        galaxy.stars = new StarData[gameDesc.starCount];
        galaxy.astrosData = new AstroData[(gameDesc.starCount + 1) * 100];
        galaxy.astrosFactory = new PlanetFactory[galaxy.astrosData.Length];
        for (int i = 0; i < gameDesc.starCount; i++)
        {
            StarData star = new StarData { id = i + 1, name = StarNames[i % StarNames.Length] + (i >= StarNames.Length ? "-" + (i / StarNames.Length) : "") };
            star.uPosition = new VectorLF3((i * 4.0 + rand.NextDouble()) * StarData.LightYear, (rand.NextDouble() - 0.5) * StarData.LightYear, (i % 2) * 2.5 * StarData.LightYear);
            star.hiveAstroOrbits = new[] { new AstroOrbitData { orbitRadius = 4.4f } };
            galaxy.stars[i] = star;
            ref AstroData sa = ref galaxy.astrosData[star.astroId];
            sa.id = star.astroId; sa.type = EAstroType.Star; sa.uRadius = 4000f; sa.uPos = sa.uPosNext = star.uPosition; sa.uRot = sa.uRotNext = Quaternion.identity;

            star.planetCount = i == 0 ? 3 : 2 + rand.Next(3);
            star.planets = new PlanetData[star.planetCount];
            for (int n = 0; n < star.planetCount; n++)
            {
                bool gas = i == 0 && n == star.planetCount - 1;
                PlanetData planet = new PlanetData
                {
                    galaxy = galaxy, star = star, id = star.id * 100 + n + 1, index = n, orbitIndex = n + 1,
                    name = star.name + " " + Numerals[n], type = gas ? EPlanetType.Gas : (EPlanetType)(1 + (i + n) % 4),
                    radius = gas ? 800f : 200f, scale = 1f, orbitRadius = Orbits[n], sunDistance = Orbits[n],
                    orbitPhase = (float)(rand.NextDouble() * Math.PI * 2.0), obliquity = (float)(rand.NextDouble() * 40.0 - 20.0),
                    orbitalPeriod = 3600.0 * (n + 1), rotationPeriod = 600.0, precision = 64, segment = 5
                };
                planet.theme = gas ? 2 : (planet.type == EPlanetType.Ocean ? 1 : planet.type == EPlanetType.Desert ? 3 : planet.type == EPlanetType.Ice ? 4 : 5);
                double orbit = Orbits[n] * 40000.0;
                planet.uPosition = planet.uPositionNext = star.uPosition + new VectorLF3(Math.Cos(planet.orbitPhase) * orbit, 0, Math.Sin(planet.orbitPhase) * orbit);
                planet.runtimePosition = planet.runtimePositionNext = planet.uPosition;
                planet.runtimeRotation = planet.runtimeRotationNext = Quaternion.AngleAxis(planet.obliquity, Vector3.forward);
                planet.birthPoint = new Vector3(0f, planet.realRadius + 0.2f, 0f);
                star.planets[n] = planet;
                galaxy.UpdatePlanetAstro(planet);
            }
        }
        return galaxy;
    }
}
