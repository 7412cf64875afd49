using System;
using UnityEngine;

namespace PelleRex.Starport.World
{
    public static class StarportPlanetFactory
    {
        public const int StarportAstroIdBase = 900000;

        /// <summary>
        /// Uses the first planet of the star whose nonzero theme exists in LDB.themes. Failing
        /// that, it takes the lowest existing theme index from 1 upward, and index 0 is never
        /// returned by the scan.
        /// </summary>
        public static int ChooseTheme(StarData star)
        {
            if (star != null && star.planets != null)
            {
                for (int i = 0; i < star.planetCount; i++)
                {
                    var planet = star.planets[i];
                    if (planet != null && planet.theme != 0 && LDB.themes.Select(planet.theme) != null) return planet.theme;
                }
            }

            if (LDB.themes != null && LDB.themes.dataArray != null)
            {
                for (int i = 1; i < LDB.themes.dataArray.Length; i++)
                {
                    if (LDB.themes.Select(i) != null) return i;
                }
            }

            // Reached only when neither the star nor the theme table yields a usable theme.
            return 9;
        }

        /// <summary>
        /// Returns null on every failure path and the registered StarportPlanet on success. The new
        /// station always starts at orbit phase 0, level 1, no stored energy, no ammo and label
        /// "L1-{sequence}".
        /// </summary>
        public static StarportPlanet Create(StarData star, int sequence, float orbitRadiusAu, float deckHalf)
        {
            var gameData = GameMain.data;
            if (gameData == null || star == null) return null;

            // Once factoryCount has reached the array length, no free entry is left in factories,
            // so no station is built.
            if (gameData.factories == null || gameData.factoryCount >= gameData.factories.Length)
            {
                Plugin.Log.LogError($"[Starport] factories 池已满：{gameData.factoryCount}/{gameData.factories?.Length ?? 0}");
                return null;
            }

            var astroId = AllocateAstroId(gameData.galaxy, star, sequence);
            if (astroId <= 0)
            {
                Plugin.Log.LogError("[Starport] 找不到可用的 astroId");
                return null;
            }

            // Phase 0f places the station on the star's +X side; see PlaceInOrbit.
            var planet = BuildPlanet(gameData.galaxy, star, astroId, sequence, orbitRadiusAu, 0f, deckHalf);
            if (planet == null) return null;

            // AttachRuntime already removes its own manager registration on failure. Cleanup gets
            // a null deck and frees the factory, astro entries, physics, audio and GameObject.
            if (!AttachRuntime(planet, sequence, deckHalf, 1, 0.0, 0, $"L1-{sequence}", out var station))
            {
                Cleanup(planet, null);
                return null;
            }

            Plugin.Log.LogInfo($"[Starport] 已创建伪星球 id={planet.id} realR={planet.realRadius} theme={planet.theme} culling={LDB.themes.Select(planet.theme)?.CullingRadius ?? -1f} factoryIndex={planet.factoryIndex} deck={deckHalf * 2f}x{deckHalf * 2f}");
            return station;
        }

        /// <summary>
        /// Returns null for a missing galaxy or star or a non-positive id. The planet gets index -1
        /// and is not added to star.planets here.
        /// </summary>
        internal static PlanetData BuildPlanet(GalaxyData galaxy, StarData star, int astroId, int sequence, float orbitRadiusAu, float orbitPhase, float deckHalf)
        {
            if (galaxy == null || star == null || astroId <= 0) return null;

            var planet = new PlanetData();
            planet.galaxy = galaxy;
            planet.star = star;
            planet.id = astroId;
            planet.index = -1;
            planet.name = "星港-" + sequence;
            planet.overrideName = "";
            planet.type = EPlanetType.Desert;
            planet.radius = 2000f;
            planet.scale = 1f;
            planet.precision = 200;
            planet.segment = 5;
            planet.orbitRadius = orbitRadiusAu;
            planet.sunDistance = orbitRadiusAu;
            planet.orbitIndex = 0;
            planet.orbitInclination = 0f;
            planet.orbitLongitude = 0f;
            planet.orbitPhase = orbitPhase;
            planet.obliquity = 0f;
            planet.orbitalPeriod = 3600.0;
            planet.rotationPeriod = 480.0;
            planet.theme = ChooseTheme(star);
            planet.algoId = 0;
            planet.style = 0;

            // The flags mark the planet as loaded and scanned right away, because its raw data is
            // created in this method just below.
            planet.loaded = true;
            planet.wanted = true;
            planet.loading = false;
            planet.scanning = false;
            planet.scanned = true;
            planet.factoryLoading = false;
            planet.factoryLoaded = false;

            // The raw-data argument 200 matches the precision set above.
            planet.data = new PlanetRawData(200);
            planet.modData = planet.data.InitModData(null);
            planet.data.CalcVerts();

            // A single vein group cleared with SetNull leaves the planet with no veins.
            planet.veinGroups = new VeinGroup[1];
            planet.veinGroups[0].SetNull();

            planet.aux = new PlanetAuxData(planet);
            planet.gameObject = new GameObject("Starport_" + planet.id);
            planet.gameObject.layer = 9;
            planet.bodyObject = new GameObject("Body");
            planet.bodyObject.layer = 9;
            planet.bodyObject.transform.SetParent(planet.gameObject.transform, false);
            planet.bodyObject.SetActive(true);
            var ambientObject = new GameObject("Ambient");
            ambientObject.transform.SetParent(planet.gameObject.transform, false);
            planet.ambientDesc = ambientObject.AddComponent<AmbientDesc>();

            // The birth point sits 1.45 beyond the surface on the -X side, the same side where
            // StarportPlasma places turrets at -realRadius.
            planet.birthPoint = new Vector3(-(planet.realRadius + 1.45f), 0f, 0f);
            // This must stay last because PlaceInOrbit reads realRadius and writes the planet's
            // astrosData entry.
            PlaceInOrbit(planet, star, orbitRadiusAu, orbitPhase);
            return planet;
        }

        /// <summary>
        /// Returns false with station set to null on any failure. Steps run in order: factory,
        /// astrosFactory slot, AT field, physics, audio, registration, then deck. Existing
        /// components are reused rather than recreated.
        /// </summary>
        internal static bool AttachRuntime(PlanetData planet, int sequence, float deckHalf, int level, double energyGj, int plasmaAmmo, string label, out StarportPlanet station)
        {
            station = null;
            if (planet == null) return false;

            var gameData = GameMain.data;
            if (gameData == null) return false;

            StarportPlanet registered = null;
            try
            {
                if (planet.factory == null) planet.factory = gameData.GetOrCreateFactory(planet);
                // This turns a null factory into an exception, so the catch path logs it and
                // reports failure.
                if (planet.factory == null) throw new InvalidOperationException("GetOrCreateFactory 返回 null");
                // astrosFactory is indexed by planet id, and the bounds check skips the write for
                // ids outside the array.
                if (gameData.galaxy != null && gameData.galaxy.astrosFactory != null && planet.id >= 0 && planet.id < gameData.galaxy.astrosFactory.Length)
                    gameData.galaxy.astrosFactory[planet.id] = planet.factory;

                // An AT field is created only when the factory has a defense system and the game
                // data has a space sector.
                if (planet.factory.planetATField == null && planet.factory.defenseSystem != null && planet.factory.gameData != null && planet.factory.gameData.spaceSector != null)
                    planet.factory.planetATField = new PlanetATField(planet);
                if (planet.physics == null)
                {
                    planet.physics = new PlanetPhysics(planet);
                    planet.physics.Init();
                }
                if (planet.audio == null)
                {
                    planet.audio = new PlanetAudio(planet);
                    planet.audio.Init();
                }

                // An empty or null label falls back to "L1-{sequence}".
                registered = new StarportPlanet
                {
                    Planet = planet,
                    Star = planet.star,
                    Sequence = sequence,
                    OrbitRadiusAu = planet.orbitRadius,
                    OrbitPhase = planet.orbitPhase,
                    DeckHalf = deckHalf,
                    Level = level,
                    EnergyStoredGj = energyGj,
                    PlasmaAmmoReserve = plasmaAmmo,
                    Label = string.IsNullOrEmpty(label) ? $"L1-{sequence}" : label
                };
                // Registration comes before DeckMesh.Build, so if Build throws, the catch block
                // takes this registration back out.
                StarportManager.Register(registered);

                registered.Deck = DeckMesh.Build(planet, deckHalf);
                var deckGrid = registered.Deck.transform.Find("StarportDeckGrid");
                // DeckGrid stays null when the deck has no child named StarportDeckGrid.
                registered.DeckGrid = deckGrid != null ? deckGrid.gameObject : null;
                station = registered;
                return true;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"[Starport] 装配站点异常：{ex}");
                if (registered != null) StarportManager.Unregister(registered);
                return false;
            }
        }

        private static int AllocateAstroId(GalaxyData galaxy, StarData star, int sequence)
        {
            if (galaxy == null || galaxy.astrosData == null || star == null) return 0;
            // Each star owns a block of 100 ids starting at max(1, star.id) * 100, and the end is
            // capped by the astrosData length. For example, star id 3 gives start 300, and the ids
            // tried are 390 to 399. The first entry whose id is 0 is returned, otherwise 0. A star
            // id of 0 is treated as 1.
            int start = Math.Max(1, star.id) * 100;
            int end = Math.Min(start + 100, galaxy.astrosData.Length);
            // Prefer high planet-slot numbers so we do not collide with early material planet slots.
            for (int slot = 90; slot < 100; slot++)
            {
                int id = start + slot;
                if (id >= end) break;
                if (galaxy.astrosData[id].id == 0)
                    return id;
            }

            return 0;
        }

        /// <summary>
        /// Writes the planet's astro entry at index planet.id and does nothing for out-of-range
        /// ids.
        /// </summary>
        public static void UpdateAstroData(PlanetData planet)
        {
            if (planet == null || planet.galaxy == null || planet.galaxy.astrosData == null) return;
            int index = planet.id;
            if (index < 0 || index >= planet.galaxy.astrosData.Length) return;

            var data = planet.galaxy.astrosData[index];
            data.id = index;
            data.type = EAstroType.Planet;
            data.parentId = planet.star != null ? planet.star.id : 0;
            data.uRadius = planet.realRadius;
            // PlaceInOrbit offsets uPosition by +realRadius on X, so subtracting it stores the
            // orbit point itself. For example, with center (40000,0,0) and realRadius 200,
            // uPosition is (40200,0,0) and uPos is (40000,0,0).
            var astroPos = planet.uPosition - new VectorLF3(planet.realRadius, 0.0, 0.0);
            data.uPos = astroPos;
            data.uPosNext = astroPos;
            data.uRot = planet.runtimeRotation;
            data.uRotNext = planet.runtimeRotationNext;
            planet.galaxy.astrosData[index] = data;
        }

        /// <summary>
        /// Phase is in radians because it is passed to Math.Cos and Math.Sin, and the orbit lies in
        /// the XZ plane. orbitRadiusAu is scaled by 40000.0, so 1.5 at phase 0 gives a center of
        /// star + (60000, 0, 0). Current and next positions and rotations are set equal, so this
        /// method does not advance motion.
        /// </summary>
        internal static void PlaceInOrbit(PlanetData planet, StarData star, float orbitRadiusAu, float phase)
        {
            double orbitUnits = orbitRadiusAu * 40000.0;
            var starPos = star.uPosition;
            VectorLF3 center = starPos + new VectorLF3(Math.Cos(phase) * orbitUnits, 0.0, Math.Sin(phase) * orbitUnits);
            planet.uPosition = center + new VectorLF3(planet.realRadius, 0.0, 0.0);
            planet.uPositionNext = planet.uPosition;
            planet.runtimePosition = planet.uPosition;
            planet.runtimePositionNext = planet.uPosition;
            planet.runtimeRotation = Quaternion.identity;
            planet.runtimeRotationNext = Quaternion.identity;
            UpdateAstroData(planet);
        }

        /// <summary>
        /// Undoes Create's registrations. Any exception in the freeing steps is logged, and the
        /// GameObjects are still destroyed afterwards.
        /// </summary>
        private static void Cleanup(PlanetData planet, GameObject deck)
        {
            try
            {
                if (planet.factory != null)
                {
                    planet.factory.Free();
                    planet.factory = null;
                }

                if (GameMain.data != null && GameMain.data.galaxy != null && GameMain.data.galaxy.astrosFactory != null &&
                    planet.id >= 0 && planet.id < GameMain.data.galaxy.astrosFactory.Length)
                {
                    GameMain.data.galaxy.astrosFactory[planet.id] = null;
                }

                // PlaceInOrbit filled the astro entry; emptying it frees the id for the next station.
                planet.galaxy.astrosData[planet.id] = default;

                // The factory slot is always nulled, but factoryCount drops only when this factory
                // held the last used index. An entry in the middle leaves the count unchanged.
                if (GameMain.data != null && planet.factoryIndex >= 0)
                {
                    var factoryIndex = planet.factoryIndex;
                    if (GameMain.data.factories != null && factoryIndex < GameMain.data.factories.Length)
                        GameMain.data.factories[factoryIndex] = null;
                    if (factoryIndex == GameMain.data.factoryCount - 1)
                        GameMain.data.factoryCount--;
                    planet.factoryIndex = -1;
                }

                if (planet.physics != null)
                {
                    planet.physics.Free();
                    planet.physics = null;
                }

                if (planet.audio != null)
                {
                    planet.audio.Free();
                    planet.audio = null;
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"[Starport] 清理异常：{ex}");
            }

            if (deck != null)
                UnityEngine.Object.Destroy(deck);
            if (planet.gameObject != null)
                UnityEngine.Object.Destroy(planet.gameObject);
        }
    }
}
