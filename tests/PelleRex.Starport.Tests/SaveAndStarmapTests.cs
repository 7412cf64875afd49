/*
 * Checks that stations survive saving and loading through the sidecar file, that galaxy lookups
 * resolve both station planets and ordinary planets, and that starmap entries and in-world labels
 * show, hide and move correctly. Each test starts with NewGame and usually LaunchStation, then
 * drives the game with TestHost command strings and inspects game objects directly. Save tests
 * snapshot values before saving, start a new game or reload, and compare; the sidecar test
 * rewrites bytes of the written file in place. Camera moves and the fullscreen-GUI flag are undone
 * in finally blocks, so later tests start from a normal view.
 */
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using Xunit;

namespace PelleRex.Starport.Tests
{
    /// <summary>
    /// J24 starmap entries, J25 labels, J26 lookups, J28 save and load.
    /// </summary>
    public class SaveAndStarmapTests
    {
        /// <summary>
        /// The starmap of the current UIGame, looked up again on every use.
        /// </summary>
        private static UIStarmap Map => UIRoot.instance.uiGame.starmap;

        private static void WaitForDeployments()
        {
            // At most 200 rounds of 30 frames, stopping once nothing is in flight; reaching the
            // cap does not fail here.
            for (int i = 0; i < 200 && StarportManager.Deployments.Count > 0; i++) TestHost.Session.Frames(30);
        }

        [Fact]
        public void J26_Lookups_PlaceholdersThenStationsThenGame()
        {
            TestHost.NewGame();
            StarportPlanet station = TestHost.LaunchStation("Alpha", "0");
            GalaxyData galaxy = GameMain.galaxy;
            // The station planet must come back as the same object from both the id and the
            // astro-id lookup.
            Assert.Same(station.Planet, galaxy.PlanetById(station.Planet.id));
            Assert.Same(station.Planet, galaxy.PlanetByAstroId(station.Planet.id));
            // An ordinary planet id still resolves to the game's own planet object after a station
            // is added.
            Assert.Same(galaxy.stars[0].planets[1], galaxy.PlanetById(102));
            Assert.Same(galaxy.stars[0].planets[1], galaxy.PlanetByAstroId(102));

            // While the game imports the factories, no station exists yet: the placeholder is what
            // takes the station's saved factory back into its slot.
            int slot = station.Planet.factoryIndex;
            TestHost.Run("save j26", "load j26");
            StarportPlanet restored = StarportManager.Starports.Single();
            Assert.Equal(slot, restored.Planet.factoryIndex);
            Assert.Same(GameMain.data.factories[slot], restored.Planet.factory);
        }

        [Fact]
        public void J28_SaveAndLoad_RestoresStations()
        {
            TestHost.NewGame();
            StarportPlanet alpha = TestHost.LaunchStation("Alpha", "0");
            // Two upgrades, each confirmed by a second click, give the level 2 asserted below.
            TestHost.Run("click Upgrade", "click Upgrade");
            TestHost.TeleportToSelected();
            // Five confirmed-by-repeat plasma loads, then 60 frames so the ammo reserve is above
            // zero.
            TestHost.Run("click PlasmaLoad", "click PlasmaLoad", "click PlasmaLoad", "click PlasmaLoad", "click PlasmaLoad", "wait 60");
            TestHost.Run("type Orbit 0", "click LaunchSubstation", "click LaunchSubstation");
            WaitForDeployments();
            // The substation is the last station created once its deployment has arrived.
            StarportPlanet beta = StarportManager.Starports.Last();
            StarportPlanet gamma = TestHost.LaunchStation("Gamma", "0");
            int gammaId = gamma.Planet.id;
            // Gamma is destroyed right after launch; it is still written as a third record and
            // comes back as the retired placeholder the load log reports.
            TestHost.Run("click Destroy", "click Destroy");
            Assert.Equal(2, alpha.Level);
            int ammo = alpha.PlasmaAmmoReserve;
            Assert.True(ammo > 0);
            Assert.Same(alpha, beta.Parent);
            double energy = alpha.EnergyStoredGj;
            // Entity count and entity ids are snapshotted before saving, to be compared after each
            // reload.
            var entities = (alpha.Planet.factory.entityCount, alpha.SolarEntity, alpha.ShieldEntity);
            int[] turrets = alpha.PlasmaTurrets.ToArray();
            TestHost.Run("save j28");
            Assert.True(File.Exists(GameSave.SavePath("j28") + ".modsave"));
            // Three records: alpha, its substation beta, and the destroyed gamma.
            Assert.Contains("写入 PelleRex.Starport/STAT v2，3 条", TestHost.Log);

            TestHost.Run("newgame");
            Assert.Empty(StarportManager.Starports);
            Assert.Null(StarportManager.Instance.Selected);
            Assert.Contains("未创建星港", TestHost.Screen());

            // Only log text written by this load is searched, so lines from the earlier save
            // cannot match.
            int start = TestHost.Log.Length;
            TestHost.Run("load j28");
            string log = TestHost.Log.Substring(start);
            int read = log.IndexOf("旁车 STAT 读到 3 条"), built = log.IndexOf("读档重建伪星球 3/3 座"), done = log.IndexOf("已恢复星港 2 座，退役占位 1 座");
            // The sidecar read, the rebuild of all three, and the restore of two with one
            // placeholder retired must appear in that order, all before the host's loaded line;
            // the log is the failure message.
            Assert.True(read >= 0 && read < built && built < done && done < log.IndexOf("loaded j28"), log);

            StarportPlanet a = StarportManager.Starports.Single(s => s.Label == alpha.Label);
            StarportPlanet b = StarportManager.Starports.Single(s => s.Label == beta.Label);
            Assert.Equal((2, ammo, alpha.Sequence, false), (a.Level, a.PlasmaAmmoReserve, a.Sequence, a.IsSubstation));
            // Stored energy may not drop across save and load, and may rise by at most 0.01 GJ.
            Assert.InRange(a.EnergyStoredGj, energy, energy + 0.01);
            Assert.Equal((beta.Sequence, true), (b.Sequence, b.IsSubstation));
            Assert.Same(a, b.Parent);
            Assert.Equal(a.Label, a.Planet.displayName);
            Assert.Same(a, StarportManager.Instance.Selected);
            // The destroyed station's astro slot is cleared to None, so lookup by its id returns
            // null.
            Assert.Equal(EAstroType.None, GameMain.galaxy.astrosData[gammaId].type);
            Assert.Null(GameMain.galaxy.PlanetByAstroId(gammaId));
            string screen = TestHost.Screen();
            Assert.Contains("Status: " + a.Label + "  L2", screen);
            // The substation's label is drawn with " | " after the closing bracket.
            Assert.Contains(b.Label.Replace("】", "】 | "), screen);

            // The station keeps the infrastructure the game's save brought back, load after load.
            for (int i = 0; i < 2; i++)
            {
                // Stations are fetched again after each wait, because a load replaces the objects;
                // the second pass checks a reload over an already loaded game.
                TestHost.Run("wait 600");
                a = StarportManager.Starports.Single(s => s.Label == alpha.Label);
                Assert.Equal(entities, (a.Planet.factory.entityCount, a.SolarEntity, a.ShieldEntity));
                Assert.Equal(turrets, a.PlasmaTurrets);
                TestHost.Run("load j28");
            }
        }

        [Fact]
        public void J28_SidecarVersion1Loads_BadStationCountIsRefusedAndGameLoads()
        {
            TestHost.NewGame();
            string label = TestHost.LaunchStation("Alpha", "0").Label;
            TestHost.Run("save j28bad");
            string path = GameSave.SavePath("j28bad") + ".modsave";
            // The untouched file is kept as the source for the offsets and the old length below.
            byte[] saved = File.ReadAllBytes(path);
            // After the chunk id come its version, count and length; the station count opens its data.
            int at = Encoding.ASCII.GetString(saved).IndexOf("STAT", System.StringComparison.Ordinal) + 4 + 12;
            // Version 1 ends a station record before its entity ids (none built: -1, -1, no turrets).
            byte[] bytes = saved.Take(saved.Length - 16).Concat(saved.Skip(saved.Length - 4)).ToArray();
            // Twelve bytes just before the file's last four are dropped: that station record's two
            // entity ids and turret count. Three ints follow the chunk id, so the version sits at
            // at − 12, and it is set to 1.
            System.BitConverter.GetBytes(1).CopyTo(bytes, at - 12);
            // The length field at at − 4 is cut by the same twelve bytes, so it matches the
            // shortened record.
            System.BitConverter.GetBytes(System.BitConverter.ToInt32(saved, at - 4) - 12).CopyTo(bytes, at - 4);
            File.WriteAllBytes(path, bytes);
            TestHost.Run("load j28bad");
            Assert.Equal(label, StarportManager.Starports.Single().Label);

            // The station count at at is set to 99999 in the already edited bytes.
            System.BitConverter.GetBytes(99999).CopyTo(bytes, at);
            File.WriteAllBytes(path, bytes);

            TestHost.Run("load j28bad");
            // The read failure is logged as a warning, and the game still finishes loading with no
            // stations.
            Assert.Contains("[Warning:PelleRex Starport] [Starport] 读取星港旁车失败：星港旁车站点数非法：99999", TestHost.Log);
            Assert.Contains("loaded j28bad", TestHost.Log);
            Assert.Empty(StarportManager.Starports);
            Assert.True(GameMain.isRunning);
            Assert.Contains("未创建星港", TestHost.Screen());
        }

        [Fact]
        public void J24_StarmapEntries_OnePerStationAtDeckCentre()
        {
            TestHost.NewGame();
            StarportPlanet station = TestHost.LaunchStation("Alpha", "0");
            // One frame after the rename lets the starmap entries refresh.
            TestHost.Run("starmap open", "type Name Beta", "click Rename", "wait 1");
            UIStarmapPlanet entry = Map.planetUIs.Single(ui => ui.planet == station.Planet);
            // Exactly one entry more than the star's planetCount: a single entry for the station.
            Assert.Equal(station.Star.planetCount + 1, Map.planetUIs.Length);
            VectorLF3 uPosition = station.Planet.uPosition;
            // The entry sits at the deck centre mapped into starmap space, within 1e-3, while the
            // check below shows the planet's own uPosition is left unchanged.
            Assert.True((entry.transform.localPosition - Map.UPosToStarmap(StarportManager.StationDeckCenter(station))).magnitude < 1e-3f);
            Assert.Equal(uPosition, station.Planet.uPosition);
            // Only the station's entry has its planet renderer disabled; every other entry keeps
            // its own.
            Assert.False(entry.planetRenderer.enabled);
            Assert.All(Map.planetUIs.Where(ui => ui != entry), ui => Assert.True(ui.planetRenderer.enabled));

            TestHost.Run("click Destroy", "click Destroy");
            // Destroying the station removes its entry from planetUIs and deactivates the entry's
            // object.
            Assert.DoesNotContain(Map.planetUIs, ui => ui.planet == station.Planet);
            Assert.False(entry.gameObject.activeSelf);
            TestHost.Run("starmap close");
        }

        [Fact]
        public void J25_GuideLabel_NearLocalStarOnly()
        {
            TestHost.NewGame();
            StarportPlanet station = TestHost.LaunchStation("Alpha", "0");
            string shown = "Name: " + station.Label;
            // Not shown right after launch; the label appears only once the player has moved and
            // five frames have passed.
            Assert.DoesNotContain(shown, TestHost.Screen());
            TestHost.Run("move sail 0 3000 0", "wait 5");
            Assert.Contains(shown, TestHost.Screen());
            // The starmap and the planet detail view each hide the label while open, and it
            // returns once they close.
            foreach (string[] cover in new[] { new[] { "starmap open", "starmap close" }, new[] { "detail open 101", "detail close" } })
            {
                TestHost.Run(cover[0]);
                Assert.DoesNotContain(shown, TestHost.Screen());
                TestHost.Run(cover[1]);
                Assert.Contains(shown, TestHost.Screen());
            }
            // The flag is static, so it is reset in finally even if the assertion fails.
            VFInput.inFullscreenGUI = true;
            try { TestHost.Run("wait 1"); Assert.DoesNotContain(shown, TestHost.Screen()); }
            finally { VFInput.inFullscreenGUI = false; }
            // A new game drops the labels of the stations it clears.
            TestHost.Run("wait 1", "newgame");
            Assert.DoesNotContain(shown, TestHost.Screen());
        }

        [Fact]
        public void J25_ClusterLabel_GreyedOrHiddenByStarNebulaVisibility()
        {
            TestHost.NewGame();
            StarportPlanet station = TestHost.LaunchStation("Alpha", "0");
            // The main camera is moved and turned directly; finally puts it back at the origin
            // with no rotation.
            Transform camera = Camera.main.transform;
            try
            {
                TestHost.Run("starmap cluster");
                Assert.Contains("Text: " + station.Label, TestHost.Screen());
                // From in front of the first star, then from below it, then looking away.
                camera.position = new Vector3(0f, 0f, -10f);
                TestHost.Run("wait 1");
                // Full opacity when looking straight at the star.
                Assert.Equal(1f, station.ClusterLabel.text.color.a);
                camera.rotation = Quaternion.Euler(-30f, 0f, 0f);
                TestHost.Run("wait 1");
                Assert.True(station.ClusterLabel.root.activeSelf);
                // Pitched 30 degrees, the label stays active but is greyed to alpha 0.22.
                Assert.Equal(0.22f, station.ClusterLabel.text.color.a);
                camera.rotation = Quaternion.Euler(0f, 180f, 0f);
                TestHost.Run("wait 1");
                // Turned away, the label's root is deactivated rather than only faded.
                Assert.False(station.ClusterLabel.root.activeSelf);
                camera.rotation = Quaternion.identity;
                // Opening the starmap on the station's own star also hides the cluster label.
                TestHost.Run("starmap open " + station.Star.id);
                Assert.False(station.ClusterLabel.root.activeSelf);
            }
            finally
            {
                camera.position = Vector3.zero;
                camera.rotation = Quaternion.identity;
                TestHost.Run("starmap close");
            }
        }
    }
}
