/*
 * Runs a starport station through its runtime behaviour in a fresh game driven by TestHost. Each
 * test starts a new game and launches a station, and many then teleport onto it. The tests then
 * issue console commands (clicks, typing, sailing, enemy spawns), advance frames, and check game
 * and factory state. The private helpers wrap those commands and reach into the station planet's
 * factory for turret, power and entity data. Order matters: panel buttons need OpenPanel first,
 * and factory pools are read only after teleport has loaded the factory.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;

namespace PelleRex.Starport.Tests
{
    /// <summary>
    /// A station at work: teleport, upgrade, destroy, energy, infrastructure and plasma turrets.
    /// </summary>
    public class StationRuntimeTests
    {
        /// <summary>
        /// Item id counted in the player's package and loaded into the turret reserve by
        /// PlasmaLoad.
        /// </summary>
        private const int Capsule = 1608;

        /// <summary>
        /// Advances the shared session by count frames; several tests poll with it in a capped loop
        /// until a condition holds.
        /// </summary>
        private static void Frames(int count) => TestHost.Session.Frames(count);

        /// <summary>
        /// Sends two clicks in one Run call; Upgrade, Destroy and LaunchSubstation are pressed this
        /// way, while Teleport and PlasmaLoad take a single click.
        /// </summary>
        private static void DoubleClick(string button) => TestHost.Run("click " + button, "click " + button);

        private static Player Me => GameMain.mainPlayer;

        // `enemy DX DY DZ` at that offset from the player; returns the id it prints.
        private static int EnemyAt(VectorLF3 offset)
        {
            // Invariant formatting keeps a dot as the decimal separator whatever the current
            // culture, so the command text parses the same everywhere.
            TestHost.Run(FormattableString.Invariant($"enemy {offset.x} {offset.y} {offset.z}"));
            // Reads the last log line that starts with "enemy " and parses what follows that
            // six-character prefix, so an earlier spawn's line is never picked up; throws if no
            // such line exists.
            return int.Parse(TestHost.Log.Split('\n').Last(l => l.StartsWith("enemy ")).Substring(6).Trim());
        }

        // A substation launched from the selected station to the orbit, selected on arrival; the orbit input is left on 0 (automatic) as a new panel has it.
        private static StarportPlanet LaunchSubstation(string orbit)
        {
            TestHost.OpenPanel();
            TestHost.Run("type Orbit " + orbit);
            DoubleClick("LaunchSubstation");
            // Puts the orbit input back so later launches from the same panel start from
            // automatic.
            TestHost.Run("type Orbit 0");
            // Polls in 30-frame steps, at most 100 times (3000 frames), until no deployment is
            // pending; the newest starport is returned whether the loop ended on arrival or on the
            // cap.
            for (int i = 0; i < 100 && StarportManager.Deployments.Count > 0; i++) Frames(30);
            return StarportManager.Starports.Last();
        }

        /// <summary>
        /// Returns by ref so callers see the live component in the defense system's buffer: first
        /// plasma turret entity, then its entityPool slot, then turretId, then the buffer entry;
        /// throws if the station has no plasma turret.
        /// </summary>
        private static ref TurretComponent Turret(StarportPlanet station)
        {
            PlanetFactory f = station.Planet.factory;
            return ref f.defenseSystem.turrets.buffer[f.entityPool[station.PlasmaTurrets[0]].turretId];
        }

        /// <summary>
        /// Distance from the player to a point 2 m above the surface on the planet's negative x
        /// side, in universe coordinates; with realRadius 200 that point is 202 m from the centre.
        /// The teleport test treats under 1 m as standing on the landing spot.
        /// </summary>
        private static double PlayerToLanding(StarportPlanet station) =>
            (Me.uPosition - (station.Planet.uPosition + new VectorLF3(-(station.Planet.realRadius + 2f), 0, 0))).magnitude;

        [Fact]
        public void J11_Teleport_LoadsFactoryWaitsLandsAndHoldsOnDeck()
        {
            TestHost.NewGame();
            TestHost.OpenPanel();
            TestHost.Run("click Teleport");
            // With no station yet, teleport only shows this message on screen.
            Assert.Contains("还没有站，先建站", TestHost.Screen());

            StarportPlanet station = TestHost.LaunchStation("Alpha", "0");
            TestHost.Run("click Teleport");
            // Straight after the click the factory is still loading and the player is not on the
            // deck; the loop waits up to 60 frames for the arrival log line.
            Assert.True(station.Planet.factoryLoading);
            Assert.False(StarportManager.IsOnDeck(station, Me));
            for (int i = 0; i < 60 && !TestHost.Log.Contains("已传送到站"); i++) Frames(1);

            Assert.True(station.Planet.factoryLoaded);
            Assert.True(StarportManager.IsOnDeck(station, Me));
            Assert.Same(station.Planet, GameMain.localPlanet);
            Assert.Equal(station.Planet.id, Me.planetId);
            Assert.Same(station, StarportManager.GetSelectedOrFirst());
            // Pushed off each tick, the player is put back on the deck until 300 ticks have passed.
            for (int i = 0; i < 290; i++) TestHost.Run("move sail 0 0 5000");
            Assert.True(PlayerToLanding(station) < 1.0);
            Assert.Contains("落站纠偏", TestHost.Log);
            // These 30 pushes cross the 300-tick mark, after which nothing pulls the player back,
            // so they end more than 300 m from the landing spot.
            for (int i = 0; i < 30; i++) TestHost.Run("move sail 0 0 5000");
            Assert.True(PlayerToLanding(station) > 300.0);

            PlanetFactory factory = station.Planet.factory;
            Assert.True(factory.entityCount > 0);
            // Slots run from 1 to the cursor; a slot is live when its id equals its index, and
            // every live entity must carry a model.
            for (int i = 1; i < factory.entityCursor; i++)
                if (factory.entityPool[i].id == i) Assert.NotEqual(0, factory.entityPool[i].modelId);
        }

        [Fact]
        public void J12_Upgrade_RaisesLevelDeckTurretsAndInfrastructure()
        {
            TestHost.NewGame();
            StarportPlanet station = TestHost.LaunchStation(null, "0");
            TestHost.TeleportToSelected();
            // Baseline count of item 1102, so the upgrade cost shows as a drop of exactly 100.
            int steel = Me.package.GetItemCount(1102);

            DoubleClick("Upgrade");

            Assert.Equal(2, station.Level);
            Assert.Equal(100f, station.DeckHalf);
            Assert.Equal(steel - 100, Me.package.GetItemCount(1102));
            Assert.Contains("储能上限 32 GJ", TestHost.Screen());
            PlanetFactory f = station.Planet.factory;
            // Counts only live entities that have a turret component; at level 2 there are two.
            Assert.Equal(2, station.PlasmaTurrets.Count(id => f.entityPool[id].id == id && f.entityPool[id].turretId > 0));
            EntityData solar = f.entityPool[station.SolarEntity];
            // Level 2 raises the level-one values checked in J16 from 500000 to 2000000 generated
            // per tick and from 130 to 230 cover radius.
            Assert.Equal(2000000L, f.powerSystem.genPool[solar.powerGenId].genEnergyPerTick);
            Assert.Equal(230f, f.powerSystem.nodePool[solar.powerNodeId].coverRadius);
        }

        [Fact]
        public void Upgrade_StopsAtTopLevel_L7ForStarportsL1ForSubstations()
        {
            TestHost.NewGame();
            StarportPlanet station = TestHost.LaunchStation(null, "0");
            TestHost.OpenPanel();
            var halves = new System.Collections.Generic.List<float>();
            // Six upgrades take L1 to L7; DeckHalf after each one is 100 at L2 and then stays at
            // 150 from L3 on.
            for (int i = 0; i < 6; i++)
            {
                DoubleClick("Upgrade");
                halves.Add(station.DeckHalf);
            }
            Assert.Equal(7, station.Level);
            Assert.Equal(new[] { 100f, 150f, 150f, 150f, 150f, 150f }, halves);
            // At the top level the upgrade refuses without charging, so the count must be
            // unchanged afterwards.
            int steel = Me.package.GetItemCount(1102);
            DoubleClick("Upgrade");
            Assert.Equal(7, station.Level);
            Assert.Equal(steel, Me.package.GetItemCount(1102));
            Assert.Contains("已是最高等级 L7", TestHost.Screen());

            // A substation starts at level 0 and can only reach L1, whose deck half-size is 50.
            StarportPlanet sub = LaunchSubstation("2");
            Assert.True(sub.IsSubstation);
            Assert.Equal(0, sub.Level);
            DoubleClick("Upgrade");
            Assert.Equal(1, sub.Level);
            Assert.Equal(50f, sub.DeckHalf);
            DoubleClick("Upgrade");
            Assert.Equal(1, sub.Level);
            Assert.Contains("已是最高等级 L1", TestHost.Screen());
        }

        [Fact]
        public void J13_Destroy_RetiresStationAndReleasesPlayer()
        {
            TestHost.NewGame();
            StarportPlanet station = TestHost.LaunchStation("Gone", "0");
            PlanetData birth = GameMain.localPlanet;
            // The direction from planet centre to player, scaled to 5000, sails straight away from
            // the birth planet; after 200 frames localPlanet is null and the station has a space
            // label.
            VectorLF3 up = (Me.uPosition - birth.uPosition).normalized * 5000.0;
            TestHost.Run(FormattableString.Invariant($"move sail {up.x} {up.y} {up.z}"));
            Frames(200);
            Assert.Null(GameMain.localPlanet);
            Assert.NotNull(station.SpaceLabel);
            TestHost.TeleportToSelected();
            TestHost.Run("starmap open");
            UIStarmap starmap = UIRoot.instance.uiGame.starmap;
            // The starmap lists the station planet before destruction, so its absence afterwards
            // shows the destroy removed it.
            Assert.Contains(starmap.planetUIs, ui => ui != null && ui.planet == station.Planet);
            PlanetData planet = station.Planet;

            DoubleClick("Destroy");

            Assert.DoesNotContain(station, StarportManager.Starports);
            // Destroy leaves the same factory object in its slot but empties it, hides the planet
            // object, clears its astro type and factory entry, and leaves the player sailing with
            // planet id 0.
            Assert.Same(planet.factory, GameMain.data.factories[planet.factoryIndex]);
            Assert.Equal(0, planet.factory.entityCount);
            Assert.False(planet.gameObject.activeSelf);
            Assert.Equal(EAstroType.None, GameMain.galaxy.astrosData[planet.id].type);
            Assert.Null(GameMain.galaxy.astrosFactory[planet.id]);
            Assert.DoesNotContain(starmap.planetUIs, ui => ui != null && ui.planet == planet);
            Assert.Null(station.SpaceLabel);
            Assert.Null(station.Deck);
            Assert.Null(GameMain.localPlanet);
            Assert.Equal(0, Me.planetId);
            Assert.Equal(EMovementState.Sail, Me.movementState);
        }

        [Fact]
        public void J15_Energy_ChargesThirtyMegawattsTimesLevelSquaredUpToCapacity()
        {
            TestHost.NewGame();
            StarportPlanet station = TestHost.LaunchStation(null, "0");
            Frames(60);
            // A fresh L1 station holds 16 GJ after 60 frames. After upgrading to L2, 30 MW × 2² =
            // 120 MW over 600 frames, i.e. 10 s at 60 frames a second, gives the expected 1.2 GJ.
            Assert.Equal(16.0, station.EnergyStoredGj);

            TestHost.OpenPanel();
            DoubleClick("Upgrade");
            double before = station.EnergyStoredGj;
            Frames(600);
            Assert.Equal(1.2, station.EnergyStoredGj - before, 3);
        }

        [Fact]
        public void Energy_LevelZeroSubstationChargesAsLevelOne()
        {
            TestHost.NewGame();
            TestHost.LaunchStation(null, "0");
            StarportPlanet sub = LaunchSubstation("2");
            // A new substation holds 8 GJ, and launching another substation from it draws that
            // store down. Level 0 then charges as level 1: 30 MW × 1² × 10 s = 0.3 GJ over 600
            // frames.
            Assert.Equal(8.0, sub.EnergyStoredGj);
            LaunchSubstation("2.5");
            double before = sub.EnergyStoredGj;
            Assert.True(before < 8.0);
            Frames(600);
            Assert.Equal(0.3, sub.EnergyStoredGj - before, 3);
        }

        [Fact]
        public void J16_Infrastructure_BuiltOnStandingAndRebuiltWhenDestroyed()
        {
            TestHost.NewGame();
            StarportPlanet station = TestHost.LaunchStation(null, "0");
            Frames(60);
            // Infrastructure is not built while nobody stands on the station; teleporting onto the
            // deck triggers the build.
            Assert.False(station.InfrastructureReady);
            TestHost.TeleportToSelected();

            PlanetFactory f = station.Planet.factory;
            PowerSystem power = f.powerSystem;
            void AssertBuilt()
            {
                EntityData solar = f.entityPool[station.SolarEntity], shield = f.entityPool[station.ShieldEntity];
                Assert.Equal(station.SolarEntity, solar.id);
                PowerGeneratorComponent gen = power.genPool[solar.powerGenId];
                Assert.Equal(500000L, gen.genEnergyPerTick);
                // Exactly one live node (id not 0) exists, and the generator and the shield
                // consumer report the same positive network id, so both sit on one network.
                PowerNodeComponent[] nodes = power.nodePool.Where(n => n.id != 0).ToArray();
                Assert.Single(nodes);
                Assert.Equal(130f, nodes[0].coverRadius);
                PowerConsumerComponent pc = power.consumerPool[shield.powerConId];
                Assert.Equal(25000000L, pc.workEnergyPerTick);
                Assert.True(gen.networkId > 0);
                Assert.Equal(gen.networkId, pc.networkId);
                FieldGeneratorComponent field = f.defenseSystem.fieldGenerators.buffer[shield.fieldGenId];
                // The shield field starts fully charged when built.
                Assert.Equal(field.energyCapacity, field.energy);
            }
            AssertBuilt();

            // Removing the solar entity and running two frames must rebuild the same layout;
            // AssertBuilt reads through station.SolarEntity, so it checks whatever entity id the
            // station now holds.
            f.KillEntityFinally(station.SolarEntity, true);
            Frames(2);
            AssertBuilt();
        }

        [Fact]
        public void ShieldCharge_LimitedToSpareSupply()
        {
            TestHost.NewGame();
            StarportPlanet station = TestHost.LaunchStation(null, "0");
            TestHost.TeleportToSelected();
            PlanetFactory f = station.Planet.factory;
            EntityData shield = f.entityPool[station.ShieldEntity];
            // Draining the planetary shield with the maximum damage makes the shield consumer ask
            // for energy. After one frame the network's demand equals its capacity and the
            // consumer ratio is 1, so charging takes only the supply there is, while the field
            // still gains energy.
            f.planetATField.TakeDamage(long.MaxValue);
            Frames(1);

            PowerConsumerComponent pc = f.powerSystem.consumerPool[shield.powerConId];
            PowerNetwork net = f.powerSystem.netPool[pc.networkId];
            Assert.True(pc.requiredEnergy > 0);
            Assert.Equal(net.energyCapacity, net.energyRequired);
            Assert.Equal(1.0, net.consumerRatio);
            Assert.True(f.defenseSystem.fieldGenerators.buffer[shield.fieldGenId].energy > 0);
        }

        [Fact]
        public void J17_PlasmaTurrets_LoadAutoChargeReloadAndFire()
        {
            TestHost.NewGame();
            StarportPlanet station = TestHost.LaunchStation(null, "0");
            TestHost.TeleportToSelected();
            // On arrival the single turret loads automatically: four load messages appear in the
            // log, one round sits in the turret and 3 in reserve, and the loading costs enough
            // stored energy to leave less than 14.5 GJ.
            Assert.Single(station.PlasmaTurrets);
            Assert.Equal(3, station.PlasmaAmmoReserve);
            Assert.Equal(1, Turret(station).bulletCount);
            Assert.Equal(4, TestHost.Log.Split("电浆炮自动装填").Length - 1);
            Assert.True(station.EnergyStoredGj < 14.5);

            TestHost.OpenPanel();
            int capsules = Me.package.GetItemCount(Capsule);
            // One click per capsule in the package moves each into reserve; one more click with
            // none left shows the message and leaves the reserve unchanged.
            for (int i = 0; i < capsules; i++) TestHost.Run("click PlasmaLoad");
            Assert.Equal(3 + capsules, station.PlasmaAmmoReserve);
            TestHost.Run("click PlasmaLoad");
            Assert.Contains("背包里没有 反物质胶囊", TestHost.Screen());
            Assert.Equal(3 + capsules, station.PlasmaAmmoReserve);

            // Straight above the deck: past the prototype's pitch limit.
            int enemy = EnemyAt(new VectorLF3(-3000, 0, 0));
            Frames(5);
            Assert.Equal(enemy, Turret(station).target.id);
            // Within 120 frames the turret fires at least three shots, lowers the enemy's hp below
            // full and draws down the reserve.
            Frames(120);
            Assert.True(Turret(station).shotsFired >= 3);
            Assert.True(GameMain.spaceSector.enemyPool[enemy].hp < SpaceSector.EnemyHp);
            Assert.True(station.PlasmaAmmoReserve < 3 + capsules);

            // A turret on the home planet under the station turret's entity id keeps the pitch limit.
            PlanetFactory home = GameMain.data.GetOrCreateFactory(GameMain.data.galaxy.stars[0].planets[0]);
            while (home.entityCursor < station.PlasmaTurrets[0]) home.AddEntityData(new EntityData());
            Vector3 top = new Vector3(0f, home.planet.realRadius, 0f);
            int entity = home.AddEntityData(new EntityData { protoId = 2107, pos = top, rot = Quaternion.identity });
            Assert.Equal(station.PlasmaTurrets[0], entity);
            int turret = home.defenseSystem.NewTurretComponent(entity, LDB.items.Select(2107).prefabDesc);
            home.defenseSystem.turrets.buffer[turret].bulletCount = 1;
            // Places the enemy 3000 m above the top point along the planet's rotated up axis, then
            // subtracts the player position because EnemyAt takes an offset.
            int above = EnemyAt(home.planet.uPosition + Maths.QRotateLF(home.planet.runtimeRotation, top + new Vector3(0f, 3000f, 0f)) - Me.uPosition);
            Frames(5);
            Assert.Equal(above, home.defenseSystem.turrets.buffer[turret].target.id);
            Assert.False(home.defenseSystem.turrets.buffer[turret].isLockingTarget);
        }

        [Fact]
        public void PlasmaTurret_TakesNearestEnemyInRange_AndEngagesPastVanillaRange()
        {
            TestHost.NewGame();
            StarportPlanet station = TestHost.LaunchStation(null, "0");
            TestHost.TeleportToSelected();
            VectorLF3 center = StarportManager.StationDeckCenter(station);
            // Unit direction from deck centre to turret, used below to put an enemy on the far
            // side of the centre.
            VectorLF3 toTurret = (station.Planet.uPosition + Turret(station).localPos - center).normalized;

            // At 6100 m on negative x the turret picks no target.
            EnemyAt(new VectorLF3(-6100, 0, 0));
            Frames(30);
            Assert.Equal(0, Turret(station).target.id);

            // 5990 m from the deck centre on the side away from the turret: beyond the turret's own 6000 m.
            int edge = EnemyAt(center - toTurret * 5990.0 - Me.uPosition);
            Frames(5);
            Assert.Equal(edge, Turret(station).target.id);
            // Two closer enemies appear while the edge enemy is targeted. The loop runs up to 1500
            // frames until the edge enemy's pool slot no longer holds its id, and two frames later
            // the turret has switched to the nearest one, at 2500 m.
            int near = EnemyAt(new VectorLF3(-2500, 0, 0));
            EnemyAt(new VectorLF3(-4000, 0, 0));
            for (int i = 0; i < 1500 && GameMain.spaceSector.enemyPool[edge].id == edge; i++) Frames(1);
            Assert.NotEqual(edge, GameMain.spaceSector.enemyPool[edge].id);
            Frames(2);
            Assert.Equal(near, Turret(station).target.id);
        }
    }
}
