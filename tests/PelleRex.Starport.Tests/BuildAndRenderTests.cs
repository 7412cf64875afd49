using System;
using System.Linq;
using PelleRex.Starport;
using UnityEngine;
using Xunit;

namespace PelleRex.Starport.Tests
{
    /// <summary>
    /// The game's patched methods around a station: shields (J20), building on the deck (J21) and
    /// rendering upkeep (J27); a planet that is not a station keeps what the game does.
    /// </summary>
    public class BuildAndRenderTests
    {
        private const float Grid = 1.3333333f;

        private static void Frames(int count) => TestHost.Session.Frames(count);

        private static StarportPlanet OnStation()
        {
            TestHost.NewGame();
            StarportPlanet station = TestHost.LaunchStation();
            TestHost.TeleportToSelected();
            Assert.Same(station.Planet, GameMain.localPlanet);
            return station;
        }

        // A deck-local point (x up from the deck, y and z along it) in the station's frame, and back.
        private static Vector3 OnDeck(StarportPlanet station, float x, float y, float z) => station.Deck.transform.TransformPoint(new Vector3(x, y, z));

        private static Vector3 DeckLocal(StarportPlanet station, Vector3 point) => station.Deck.transform.InverseTransformPoint(point);

        private static void AssertNear(Vector3 expected, Vector3 actual) => Assert.True((expected - actual).magnitude < 0.01f, $"expected {expected}, got {actual}");

        private static PlayerAction_Build Action => GameMain.mainPlayer.controller.actionBuild;

        // The host's build command: a tool held over a point of the local planet.
        private static BuildTool Hold(string kind, int item, Vector3 at)
        {
            TestHost.Run(FormattableString.Invariant($"build {kind} {item} {at.x} {at.y} {at.z}"));
            return Action.activeTool;
        }

        // The host drags the held tool's cursor to another point.
        private static void MoveCursor(Vector3 at) => TestHost.Run(FormattableString.Invariant($"build to {at.x} {at.y} {at.z}"));

        private static (EBuildCondition, int) Preview(BuildTool tool) => (tool.buildPreviews[0].condition, tool.buildPreviews[0].inputObjId);

        // A building as the game places one: the entity, its belt part and its display parts.
        private static int AddBuilding(PlanetFactory factory, int item, Vector3 pos)
        {
            PrefabDesc desc = LDB.items.Select(item).prefabDesc;
            int id = factory.AddEntityData(new EntityData { protoId = (short)item, modelIndex = (short)desc.modelIndex, pos = pos, rot = Quaternion.identity });
            if (desc.isBelt) factory.cargoTraffic.NewBeltComponent(id);
            factory.CreateEntityDisplayComponents(id);
            return id;
        }

        private static int LiveSweep(SkillSystem skills, int minLife) =>
            Enumerable.Range(1, skills.laserSweeps.cursor - 1).FirstOrDefault(i => skills.laserSweeps.buffer[i].id == i && skills.laserSweeps.buffer[i].life >= minLife);

        [Fact]
        public void J20_StationShield_TakesLaserSweepsAndStaleIdsAreCleared()
        {
            StarportPlanet station = OnStation();
            PlanetFactory factory = station.Planet.factory;
            SkillSystem skills = GameMain.spaceSector.skillSystem;
            int entities = factory.entityCount;
            TestHost.Run("enemy -3000 0 0");
            Frames(130);
            Assert.Equal(entities, factory.entityCount);
            Assert.True(factory.planetATField.rayTests[1].hit);

            int sweep = 0;
            for (int i = 0; i < 60 && sweep == 0; i++)
            {
                Frames(1);
                sweep = LiveSweep(skills, 25);
            }
            Assert.Equal(station.Planet.id, skills.laserSweeps.buffer[sweep].atfAstroId);
            Assert.True(skills.laserSweeps.buffer[sweep].atfRayId > 0);

            // The station goes while the sweep is still on its shield: the sweep lets go of it.
            TestHost.Run("click Destroy", "click Destroy");
            Assert.Null(StarportManager.Find(station.Planet));
            Assert.Equal(sweep, skills.laserSweeps.buffer[sweep].id);
            Assert.Equal((0, 0), (skills.laserSweeps.buffer[sweep].atfAstroId, skills.laserSweeps.buffer[sweep].atfRayId));
        }

        [Fact]
        public void J21_ClickToolOnDeck_SnapsToDeckGridAndShowsIt()
        {
            StarportPlanet station = OnStation();
            BuildTool tool = Hold("click", 2106, OnDeck(station, 3f, 3.1f, -2.2f));
            AssertNear(new Vector3(0f, 2 * Grid, -2 * Grid), DeckLocal(station, tool.castGroundPosSnapped));
            AssertNear(new Vector3(0f, 4 * Grid, -2 * Grid), DeckLocal(station, station.Planet.aux.Snap(OnDeck(station, 3f, 4.1f, -2.2f), true, 2)));
            Assert.True(station.DeckGrid.activeSelf);
            Assert.False(UIRoot.instance.uiGame.buildingGrid.gridRenderer.enabled);
            // Every grid line faces up from the deck (+X), so a back-face culling shader shows both directions.
            Mesh grid = station.DeckGrid.GetComponent<MeshFilter>().sharedMesh;
            Vector3[] v = grid.vertices;
            int[] t = grid.triangles;
            for (int i = 0; i < t.Length; i += 3) Assert.True(Vector3.Cross(v[t[i + 1]] - v[t[i]], v[t[i + 2]] - v[t[i]]).x > 0f, "triangle " + i / 3);
            TestHost.Run("build release");
            Assert.False(station.DeckGrid.activeSelf);
        }

        [Fact]
        public void J21_LineDrags_SnapAlongDeck()
        {
            StarportPlanet station = OnStation();
            // A belt drag: z first, then y, rising from 12 m above the deck to the 80 m ceiling.
            BuildTool_Path path = (BuildTool_Path)Hold("path", 2101, OnDeck(station, 12.2f, 0.2f, -4.1f));
            MoveCursor(OnDeck(station, 95f, 5.5f, 3.9f));
            AssertNear(new Vector3(80f, 4 * Grid, 4f), DeckLocal(station, path.castGroundPosSnapped));
            Assert.Equal(11, path.pathPointCount);
            for (int i = 0; i < 11; i++)
                AssertNear(new Vector3(Mathf.Lerp(12f, 80f, i / 10f), i < 6 ? 0f : (i - 6) * Grid, i < 6 ? -4f + i * Grid : 4f), DeckLocal(station, path.pathPoints[i]));

            // Path 2 walks y first; a geodesic drag is a straight line in steps of at most one cell.
            Vector3[] snaps = new Vector3[64];
            float slope = 1f;
            Assert.Equal(11, station.Planet.aux.SnapLineNonAlloc(OnDeck(station, 0f, 0f, -4f), OnDeck(station, 0f, 4 * Grid, 4f), 2, false, snaps, ref slope));
            AssertNear(new Vector3(0f, 4 * Grid, -4f), DeckLocal(station, snaps[4]));
            Assert.Equal(0f, slope);
            Assert.Equal(5, station.Planet.aux.SnapLineNonAlloc(OnDeck(station, 0f, 0f, 0f), OnDeck(station, 0f, 3f, 4f), 0, true, snaps, ref slope));
            AssertNear(new Vector3(0f, 0.75f, 1f), DeckLocal(station, snaps[1]));
        }

        [Fact]
        public void J21_AddonsAndInserters_FindBeltsOnDeck()
        {
            StarportPlanet station = OnStation();
            PlanetFactory factory = station.Planet.factory;
            int belt = AddBuilding(factory, 2101, OnDeck(station, 0f, 4f, 4f));
            int node = AddBuilding(factory, 2105, OnDeck(station, 0f, 4f, 1.8f));
            int offGridBelt = AddBuilding(factory, 2101, OnDeck(station, 0f, -4f, 0.6f));

            // A belt within 2.5 m of the snapped cursor is the add-on's target and candidate; 2.67 m off there is none.
            BuildTool addon = Hold("addon", 2104, OnDeck(station, 0f, 4f, 5.9f));
            Assert.Equal(belt, addon.castObjectId);
            Assert.Equal(factory.entityPool[belt].pos, addon.cursorTarget);
            Assert.Equal((EBuildCondition.Ok, belt), Preview(addon));
            MoveCursor(OnDeck(station, 0f, 4f, 6.9f));
            Assert.Equal((0, EBuildCondition.NeedBelt), (addon.castObjectId, Preview(addon).Item1));

            // An inserter from a belt may be 0.9 m long; shorter, or with no belt at either end, it stays too close.
            BuildTool inserter = Hold("inserter", 2102, factory.entityPool[belt].pos);
            MoveCursor(OnDeck(station, 0f, 4f, 5.4f));
            Assert.Equal(EBuildCondition.Ok, Preview(inserter).Item1);
            Assert.Equal("点击鼠标建造", Action.model.cursorText);
            inserter = Hold("inserter", 2102, factory.entityPool[offGridBelt].pos);
            MoveCursor(OnDeck(station, 0f, -4f, -0.5f));
            Assert.Equal(EBuildCondition.TooClose, Preview(inserter).Item1);
            inserter = Hold("inserter", 2102, factory.entityPool[node].pos);
            MoveCursor(OnDeck(station, 0f, 2.6f, 1.8f));
            Assert.Equal(EBuildCondition.TooClose, Preview(inserter).Item1);
        }

        [Fact]
        public void J27_StationRenderers_FollowGpuResetsAndThePlayersDistance()
        {
            // A longer game before this one: its clock must not hold back the new game's upkeep.
            TestHost.NewGame();
            Frames(3000);
            StarportPlanet station = OnStation();
            PlanetData planet = station.Planet;
            GPUInstancingManager gpui = GameMain.gpuiManager;
            int models = Enumerable.Range(1, planet.factory.entityCursor - 1).Count(i => planet.factory.entityPool[i].id == i && planet.factory.entityPool[i].modelIndex > 0);
            Assert.True(models > 0);

            // A GPU reset drops every instance; the station rebuilds its models on the next frame.
            gpui.Reset();
            Frames(1);
            Assert.Equal(models, gpui.InstanceCount);

            // Off the deck the station is no longer the local planet, yet Render still draws it.
            TestHost.Run("move sail -1200 0 0");
            Frames(60);
            Assert.Null(GameMain.localPlanet);
            Assert.Same(planet, gpui.activePlanet);
            Assert.Equal(models, gpui.renderedCount);
            Assert.Null(gpui.specifyPlanet);

            // Unloading releases its renderers; this near, the factory loads again with its models.
            planet.UnloadFactory();
            Assert.Equal(-1, station.RenderVersion);
            Frames(10);
            Assert.True(planet.factoryLoaded);
            Assert.Equal(models, gpui.InstanceCount);

            // Far off the renderers go, and the belts are not drawn without their batches.
            TestHost.Run("move sail -3000 0 0");
            Frames(240);
            Assert.Equal(0, gpui.InstanceCount);
            Assert.Equal(-1, station.RenderVersion);
            Assert.Null(Record.Exception(() => planet.factory.cargoTraffic.Draw()));
        }

        [Fact]
        public void J27_StationFactory_ThemeHeightPlatformAndKills()
        {
            StarportPlanet station = OnStation();
            PlanetData planet = station.Planet;
            Assert.Null(planet.factoryModel.materials);
            Assert.Equal(2000f, planet.factory.platformSystem.radius);

            // An unknown theme is replaced by a known one, and the station is drawn again.
            planet.theme = 99;
            Frames(2);
            Assert.NotNull(LDB.themes.Select(planet.theme));
            Assert.True(GameMain.gpuiManager.renderedCount > 0);

            // Heights along the deck: the distance to its plane on the deck side, 0.2 above the body behind it.
            Vector3 up = station.Deck.transform.rotation * Vector3.right;
            Vector3 side = station.Deck.transform.rotation * Vector3.up;
            Assert.Equal(2000f, planet.data.QueryModifiedHeight(up * 3f), 2);
            Assert.Equal(2000f * Mathf.Sqrt(2f), planet.data.QueryModifiedHeight(side + up), 1);
            Assert.Equal(2000.2f, planet.data.QueryModifiedHeight(-up), 2);

            // A building killed on the station leaves no prebuild.
            int solar = station.SolarEntity;
            planet.factory.KillEntityFinally(solar, true);
            Assert.Equal(0, planet.factory.entityPool[solar].id);
            Assert.Empty(planet.factory.prebuildPool);
        }

        [Fact]
        public void NonStationPlanets_AreLeftAsTheGameHasThem()
        {
            TestHost.NewGame();
            Assert.NotNull(TestHost.LaunchStation());
            PlanetData home = GameMain.localPlanet;
            Assert.False(StarportManager.IsStation(home));
            PlanetFactory factory = home.factory;
            Assert.Equal(home.realRadius + 0.2f, home.data.QueryModifiedHeight(Vector3.up), 3);
            Assert.Equal(home.radius, factory.platformSystem.radius);
            Assert.NotNull(home.factoryModel.materials);

            Vector3 site = new Vector3(200f, 60f, 40f);
            Vector3 north = Vector3.Cross(Vector3.Cross(site.normalized, Vector3.up), site.normalized).normalized;
            int belt = AddBuilding(factory, 2101, home.aux.Snap(site, true));
            Vector3 beside = factory.entityPool[belt].pos + north * 1.9f;
            BuildTool click = Hold("click", 2106, beside);
            Assert.Equal(home.realRadius + 0.2f, click.castGroundPosSnapped.magnitude, 3);
            Assert.True(UIRoot.instance.uiGame.buildingGrid.gridRenderer.enabled);
            Assert.Equal(EBuildCondition.NeedBelt, Preview(Hold("addon", 2104, beside)).Item1);
            BuildTool inserter = Hold("inserter", 2102, factory.entityPool[belt].pos);
            MoveCursor(beside);
            Assert.Equal(EBuildCondition.TooClose, Preview(inserter).Item1);
            TestHost.Run("build release");

            Frames(1);
            Assert.Same(home, GameMain.gpuiManager.activePlanet);
            Assert.Equal(1, factory.cargoTraffic.drawnBelts);
            // An enemy's laser finds no shield here and the belt is destroyed, leaving a prebuild.
            TestHost.Run("enemy 0 300 0");
            Frames(120);
            Assert.Equal(0, factory.entityPool[belt].id);
            Assert.Single(factory.prebuildPool);
        }
    }
}
