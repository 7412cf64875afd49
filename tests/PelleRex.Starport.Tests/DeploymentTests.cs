/*
 * Drives the deployment side of the F9 panel end to end. Each test starts from TestHost.NewGame,
 * scripts the panel with "type" and "click" commands, and advances time with
 * TestHost.Session.Frames. It then reads StarportManager's static lists, the player's package and
 * warp storage, and the text that TestHost.Screen and TestHost.Log return. A launch is issued as
 * two clicks of the same button, and the tests count that as one deployment. Every refusal case
 * snapshots materials, warpers and stored energy first and compares them afterwards, so a refused
 * launch or upgrade must take nothing at all.
 */
using System.Linq;
using System.Text.RegularExpressions;
using PelleRex.Starport.Deployment;
using Xunit;

namespace PelleRex.Starport.Tests
{
    /// <summary>
    /// Target star, orbit and preview (J05), launches of starports (J06) and substations (J07),
    /// boost (J08) and the material side of upgrades (J12), all through the F9 panel.
    /// </summary>
    public class DeploymentTests
    {
        /// <summary>
        /// Index 0 to 3 line up with the bill as the preview prints it (钢材, 钛合金, 框架材料, 处理器, at
        /// 200/100/40/30 for a starport). J06 subtracts 200 from index 0, and a shortage of 1105 or
        /// 1104 is reported as 处理器 or 框架材料.
        /// </summary>
        private static readonly int[] Bill = { 1102, 1103, 1104, 1105 };

        /// <summary>
        /// Read fresh on each call, so two snapshots compared with Assert.Equal show, item by item,
        /// whether a bill was paid exactly or left untouched.
        /// </summary>
        private static int[] Materials() => Bill.Select(id => GameMain.mainPlayer.package.GetItemCount(id)).ToArray();

        /// <summary>
        /// Warpers sit in the mecha's warp storage, not in the package that Materials reads, so
        /// they are counted apart.
        /// </summary>
        private static int Warpers() => GameMain.mainPlayer.mecha.warpStorage.GetItemCount(StarportManager.WarperItemId);

        /// <summary>
        /// Returns the first screen line that begins with the prefix, or an empty string when none
        /// does, so a missing line fails the Contains assert with a message instead of a null
        /// argument.
        /// </summary>
        private static string Line(string prefix) =>
            TestHost.Screen().Split('\n').FirstOrDefault(l => l.StartsWith(prefix)) ?? "";

        /// <summary>
        /// The orbit is typed first because the refusals below depend on the typed orbit. The two
        /// clicks together make one deployment (J07 expects exactly one), and a refused launch
        /// leaves its reason in TestHost.Log.
        /// </summary>
        private static void Launch(string button, string orbit)
        {
            TestHost.Run("type Orbit " + orbit, "click " + button, "click " + button);
        }

        [Fact]
        public void J05_TargetStarOrbitAndPreview()
        {
            TestHost.NewGame();
            // Every star of the stand-in galaxy has planets; the second is emptied to be skipped.
            StarData[] stars = GameMain.galaxy.stars;
            stars[1].planets = new PlanetData[0];
            stars[1].planetCount = 0;
            TestHost.OpenPanel();
            // Star 1 has no planets, so NextStar passes over it from star 0 to star 2, whose label
            // shows its one-based number 3; PrevStar then passes over it back to star 0.
            TestHost.Run("click NextStar");
            Assert.Same(stars[2], StarportManager.DeploymentTargetStar);
            Assert.Contains("Label: 目标：" + stars[2].displayName + " (3)", TestHost.Screen());
            TestHost.Run("click PrevStar");
            Assert.Same(stars[0], StarportManager.DeploymentTargetStar);

            // With no station anywhere, AutoOrbit proposes 1 AU and the preview marks the first
            // starport as free of materials; J06 confirms this by finding the package unchanged
            // after it lands.
            TestHost.Run("click AutoOrbit");
            string preview = Line("Preview: ");
            Assert.Contains("目标轨道 1 AU · 航程 ", preview);
            Assert.Contains(" · 速度 0.2 AU/s · 约 ", preview);
            Assert.Contains("首座星港免材料", preview);

            // Once a station exists, the proposal moves to 0.9 AU and the preview quotes
            // substation energy and both bills. The substation bill is a tenth of the starport's:
            // 20/10/4/3 against 200/100/40/30.
            TestHost.LaunchStation();
            TestHost.Run("click AutoOrbit");
            preview = Line("Preview: ");
            Assert.Contains("目标轨道 0.9 AU", preview);
            Assert.Contains("子站耗能 ", preview);
            Assert.Contains("星港材料：钢材×200 · 钛合金×100 · 框架材料×40 · 处理器×30", preview);
            Assert.Contains("子站材料：钢材×20 · 钛合金×10 · 框架材料×4 · 处理器×3", preview);
        }

        [Fact]
        public void J06_LaunchStarport_CreatesStationOnArrival()
        {
            TestHost.NewGame();
            int[] before = Materials();
            TestHost.OpenPanel();
            // The first starport of the game is free, so the snapshot taken before the launch must
            // still match after arrival.
            Launch("LaunchStarport", "1");
            Assert.Single(StarportManager.Deployments);
            // 120 frames is too few to arrive; the regex accepts progress from 1 to 99 percent,
            // rejecting both 0% and a finished trip.
            TestHost.Session.Frames(120);
            string info = Line("DeployInfo: ");
            Assert.Contains("在途 1 艘", info);
            Assert.Matches(@"星港 → \S+ 1 AU · [1-9]\d?% ", info);

            // Runs at most 100 steps of 30 frames (3000 frames) and stops as soon as the ship
            // arrives and the deployment list empties.
            for (int i = 0; i < 100 && StarportManager.Deployments.Count > 0; i++) TestHost.Session.Frames(30);
            StarportPlanet first = Assert.Single(StarportManager.Starports);
            // An unnamed station takes the star's name with a two-digit serial, here 01, both
            // inside the bracket and as its own name.
            Assert.Equal("【星港 - " + GameMain.localStar.displayName + " / 01】" + GameMain.localStar.displayName + "-01", first.Label);
            Assert.Same(first, StarportManager.Instance.Selected);
            Assert.False(first.DeckGrid.activeSelf);
            Assert.Equal(before, Materials());

            // The second station pays the full starport bill and takes serial 02 with the given
            // name; each newly arrived station becomes the selection.
            StarportPlanet second = TestHost.LaunchStation("Beta", "2");
            Assert.Equal("【星港 - " + GameMain.localStar.displayName + " / 02】Beta", second.Label);
            Assert.Same(second, StarportManager.Instance.Selected);
            Assert.Equal(new[] { before[0] - 200, before[1] - 100, before[2] - 40, before[3] - 30 }, Materials());
        }

        [Fact]
        public void J05_LaunchRefused_OrbitTakenByPlanetHiveStationOrShip_TakesNothing()
        {
            TestHost.NewGame();
            // The source sits at 1 AU and a starport is then sent toward 2 AU. These two, together
            // with a planet at 1.4 AU and a hive orbit at 4.4 AU in the home system, are the four
            // occupied orbits tried below.
            StarportPlanet source = TestHost.LaunchStation(null, "1");
            Launch("LaunchStarport", "2");
            int[] materials = Materials();
            int warpers = Warpers();
            // Each pair is an orbit and the word its refusal must name: a planet, a hive orbit, a
            // station already there, and a starport still in flight.
            foreach ((string orbit, string reason) in new[] { ("1.4", "与行星"), ("4.4", "与黑雾巢轨道"), ("1", "与星港"), ("2", "与在途星港") })
            {
                Launch("LaunchSubstation", orbit);
                Assert.Contains("轨道 " + orbit + " AU 不可用：" + reason, TestHost.Log);
            }

            // Only the starport sent toward 2 AU is still in flight, and materials, warpers and
            // the source's 16 GJ are unchanged. 16 GJ is the stored energy these tests expect of a
            // fresh station; J07 subtracts its quote from the same value.
            Assert.Single(StarportManager.Deployments);
            Assert.Equal(materials, Materials());
            Assert.Equal(warpers, Warpers());
            Assert.Equal(16.0, source.EnergyStoredGj, 0.001);
        }

        [Fact]
        public void J06_LaunchRefused_ShortMaterials_TakesNothing()
        {
            TestHost.NewGame();
            StarportPlanet source = TestHost.LaunchStation(null, "1");
            // Leaves exactly 2 of item 1105 against the 3 a substation needs, hence the message
            // 处理器 2/3.
            GameMain.mainPlayer.package.TakeItem(1105, GameMain.mainPlayer.package.GetItemCount(1105) - 2, out _);
            int[] materials = Materials();
            int warpers = Warpers();
            Launch("LaunchSubstation", "2");
            Assert.Contains("建站资源不足：处理器 2/3", TestHost.Log);
            Assert.Empty(StarportManager.Deployments);
            Assert.Equal(materials, Materials());
            Assert.Equal(warpers, Warpers());
            Assert.Equal(16.0, source.EnergyStoredGj, 0.001);
        }

        [Fact]
        public void J06_LaunchRefused_OrbitOutOfRangeOrEightInSystem()
        {
            TestHost.NewGame();
            TestHost.LaunchStation(null, "1");
            // 30 AU lies outside the accepted 0.2 to 25 AU, so nothing is queued.
            Launch("LaunchStarport", "30");
            Assert.Contains("轨道需在 0.2..25 AU", TestHost.Log);
            Assert.Empty(StarportManager.Deployments);

            // Seven substations at orbit 0 all go into flight. With the station already in the
            // system that makes eight, so the next launch is refused at the cap and the count
            // stays at 7.
            for (int i = 0; i < 7; i++) Launch("LaunchSubstation", "0");
            Assert.Equal(7, StarportManager.Deployments.Count);
            Launch("LaunchStarport", "0");
            Assert.Contains("本星系已有/在途 8 座星港，达到上限", TestHost.Log);
            Assert.Equal(7, StarportManager.Deployments.Count);
        }

        [Fact]
        public void J07_LaunchSubstation_TakesTenthMaterialsEnergyAndWarper()
        {
            TestHost.NewGame();
            StarportPlanet parent = TestHost.LaunchStation(null, "1");
            int[] before = Materials();
            int warpers = Warpers();
            TestHost.Run("type Orbit 15");
            // The quote is read from the printed preview before launching and parsed as a double,
            // which is why the energy check below allows 0.002.
            string quote = Regex.Match(Line("Preview: "), @"子站耗能 ([\d.]+) GJ \+ 1 翘曲器").Groups[1].Value;
            // Materials fall by a tenth of the starport bill and one warper is taken from the
            // player, while the energy is drawn from the parent station.
            TestHost.Run("click LaunchSubstation", "click LaunchSubstation");
            Assert.True(Assert.Single(StarportManager.Deployments).IsSubstation);
            Assert.Equal(new[] { before[0] - 20, before[1] - 10, before[2] - 4, before[3] - 3 }, Materials());
            Assert.Equal(warpers - 1, Warpers());
            Assert.Equal(16.0 - double.Parse(quote), parent.EnergyStoredGj, 0.002);

            // Waits at most 100 steps of 60 frames, stopping once the substation has arrived.
            for (int i = 0; i < 100 && StarportManager.Deployments.Count > 0; i++) TestHost.Session.Frames(60);
            StarportPlanet sub = StarportManager.Starports.Last();
            Assert.True(sub.IsSubstation);
            Assert.Equal(0, sub.Level);
            // A substation arrives at level 0 with a deck 50 wide (DeckHalf 25), linked to the
            // station that paid for it. Its label carries the substation marker and serial 02,
            // counting the parent as 01.
            Assert.Equal(50f, sub.DeckHalf * 2f);
            Assert.Same(parent, sub.Parent);
            Assert.StartsWith("【星港 - 子站 - " + GameMain.localStar.displayName + " / 02】", sub.Label);
        }

        [Fact]
        public void J07_SubstationWithoutWarpers_NeedsToggleAndPaysEnergySurcharge()
        {
            TestHost.NewGame();
            StarportPlanet parent = TestHost.LaunchStation(null, "1");
            // With every warper removed and consumption on, the launch button is disabled and
            // nothing is queued.
            GameMain.mainPlayer.mecha.warpStorage.TakeItem(StarportManager.WarperItemId, Warpers(), out _);
            Launch("LaunchSubstation", "15");
            Assert.Contains("button LaunchSubstation is disabled", TestHost.Log);
            Assert.Empty(StarportManager.Deployments);
            try
            {
                // Turning SubstationWarper off lets the launch through at an energy surcharge of
                // (0.6 + 0.0083·au)·(1 + 0.00333·au) on the deployment's own distance. For 10 AU
                // that is 0.683 × 1.0333 ≈ 0.706 GJ, taken from the parent's 16 GJ.
                TestHost.Run("click SubstationWarper", "click LaunchSubstation", "click LaunchSubstation");
                double au = Assert.Single(StarportManager.Deployments).DistanceAu;
                double cost = (0.6 + 0.0083 * au) * (1.0 + 0.00333 * au);
                Assert.Equal(16.0 - cost, parent.EnergyStoredGj, 0.002);
                Assert.Contains("不耗翘曲器（能量加价）", TestHost.Log);
            }
            finally
            {
                // Clicked only if consumption is still off, so it is switched back on even when an
                // assert above failed.
                if (!StarportManager.SubstationConsumeWarper) TestHost.Run("click SubstationWarper");
            }
        }

        /// <summary>
        /// Turns the boost button of the one station in this system on (the panel starts it on only once).
        /// </summary>
        private static void SelectBoost()
        {
            // The "✓ ⚡" mark shows the boost is already chosen; Boost0 is clicked only when the
            // mark is missing.
            if (!TestHost.Screen().Contains("Label: ✓ ⚡")) TestHost.Run("click Boost0");
        }

        [Fact]
        public void J08_Boost_CrossSystemLaunchDrawsSelectedStationsDownTo40Percent()
        {
            TestHost.NewGame();
            StarportPlanet home = TestHost.LaunchStation(null, "1");
            SelectBoost();
            // NextStar makes the launch cross-system, the only case in which boost is drawn (see
            // the next test).
            TestHost.Run("click NextStar");
            Launch("LaunchStarport", "0");
            StarportDeployment d = Assert.Single(StarportManager.Deployments);
            // Boost takes 9.6 GJ, 60% of the home station's 16 GJ, leaving 6.4 GJ, the 40% of the
            // test name. The speed is 0.25 + 0.2 × 9.6 = 2.17 AU/s.
            Assert.Equal(9.6, d.BoostGj, 0.01);
            Assert.Equal(6.4, home.EnergyStoredGj, 0.01);
            Assert.Equal(0.25 + 0.2 * 9.6, d.SpeedAuPerSec, 0.01);
            Assert.Contains("助推 9.6 GJ", Line("DeployInfo: "));
        }

        [Fact]
        public void J08_Boost_OnlyAcrossSystemsFromSelected_CappedAt298GjAnd60_15AuPerSec()
        {
            TestHost.NewGame();
            StarportPlanet home = TestHost.LaunchStation(null, "1");
            // Six pairs of Upgrade clicks raise the station from level 1 to 7. The loop then steps
            // 600 frames at a time until the station stores at least 720 GJ, so the boost cap can
            // be reached.
            for (int i = 0; i < 6; i++) TestHost.Run("click Upgrade", "click Upgrade");
            Assert.Equal(7, home.Level);
            for (int i = 0; i < 100 && home.EnergyStoredGj < 720.0; i++) TestHost.Session.Frames(600);
            SelectBoost();
            // A launch within the home system draws no boost, even with the station chosen.
            Launch("LaunchSubstation", "2");
            Assert.Equal(0.0, StarportManager.Deployments.Last().BoostGj);
            // This click turns the boost off before a cross-system launch, which then draws
            // nothing either; the click before the starport launch turns it on again.
            TestHost.Run("click Boost0", "click NextStar");
            Launch("LaunchSubstation", "0");
            Assert.Equal(0.0, StarportManager.Deployments.Last().BoostGj);

            TestHost.Run("click Boost0");
            double stored = home.EnergyStoredGj;
            Launch("LaunchStarport", "0");
            StarportDeployment d = StarportManager.Deployments.Last();
            // With far more than 298 GJ stored, the draw stops at 298 GJ and the speed at 60.15
            // AU/s, the caps named in the test. The station loses exactly the boost.
            Assert.Equal(298.0, d.BoostGj, 0.001);
            Assert.Equal(stored - 298.0, home.EnergyStoredGj, 0.1);
            Assert.Equal(60.15, d.SpeedAuPerSec, 0.001);
        }

        [Fact]
        public void J12_UpgradeRefused_ShortMaterials_TakesNothing()
        {
            TestHost.NewGame();
            StarportPlanet station = TestHost.LaunchStation(null, "1");
            // Leaves 10 of item 1104 against the 20 an upgrade needs. The refusal shows as a
            // notice on the screen, the level stays at 1 and the package is unchanged.
            GameMain.mainPlayer.package.TakeItem(1104, GameMain.mainPlayer.package.GetItemCount(1104) - 10, out _);
            int[] before = Materials();
            TestHost.Run("click Upgrade", "click Upgrade");
            Assert.Contains("notice: 升级资源不足：框架材料 10/20", TestHost.Screen());
            Assert.Equal(1, station.Level);
            Assert.Equal(before, Materials());
        }
    }
}
