/*
 * Checks gate travel and movement on a station deck against the game's own state, not just the
 * panel. Setups launch named stations at given orbits and teleport the player onto the selected
 * one; tests then click gate buttons, send "move" and "drag" commands and step frames. Results are
 * read from the player's universe position and velocity, GameMain.localPlanet, movement and warp
 * state, the stations' stored energy and the warper count. Local turns a position into the station
 * planet's own frame, and Height derives the distance above the deck from it, so checks hold
 * however the planet is turned. The gate warper toggle is set back in a finally block.
 */
using System.Globalization;
using System.Linq;
using PelleRex.Starport;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace PelleRex.Starport.Tests
{
    /// <summary>
    /// Gate jumps to a station (J18) and to a planet (J19) through the panel's gate list, the player
    /// on a station through the game's movement ticks (J22) and the planet view of a deck (J23).
    /// </summary>
    public class GateAndPlayerTests
    {
        private static Player P => GameMain.mainPlayer;

        /// <summary>
        /// A new game holds 20 warpers here: one jump leaves 19, and taking 20 in J18 leaves none.
        /// </summary>
        private static int Warpers() => P.mecha.warpStorage.GetItemCount(StarportManager.WarperItemId);

        /// <summary>
        /// Returns the first active button with that name. First throws when none is shown, so
        /// tests that expect a button to be hidden search FindObjectsOfType themselves.
        /// </summary>
        private static Button Widget(string name) =>
            UnityEngine.Object.FindObjectsOfType<Button>().First(b => b.gameObject.name == name && b.gameObject.activeInHierarchy);

        /// <summary>
        /// Gate labels hold the title and the name on two lines, joined by "\n" in the text read
        /// here.
        /// </summary>
        private static string Label(string name) => Widget(name).GetComponentInChildren<Text>().text;

        // The gate column of the screen: its title, toggles and targets.
        private static string GateSection() => TestHost.Screen().Split("GateTitle: ")[1].Split("notice: ")[0];

        // The player's place in the station's frame: the deck lies at x = -realRadius, its up is -x.
        private static Vector3 Local(StarportPlanet s) => Maths.QInvRotateLF(s.Planet.runtimeRotation, P.uPosition - s.Planet.uPosition);

        /// <summary>
        /// Distance above the deck along its up. For a local x of -(realRadius + 40) it gives 40,
        /// and 0 means standing on the deck.
        /// </summary>
        private static float Height(StarportPlanet s) => -Local(s).x - s.Planet.realRadius;

        /// <summary>
        /// Invariant culture keeps the decimal separator a "." whatever the machine's locale, so
        /// the command text is the same on every machine.
        /// </summary>
        private static void Move(string mode, Vector3 offset) =>
            TestHost.Run(string.Format(CultureInfo.InvariantCulture, "move {0} {1} {2} {3}", mode, offset.x, offset.y, offset.z));

        /// <summary>
        /// Gives one station "A" at 1 AU of the home star, selected on arrival, with the player
        /// placed on it.
        /// </summary>
        private static StarportPlanet OnStation()
        {
            TestHost.NewGame();
            StarportPlanet station = TestHost.LaunchStation("A", "1.0");
            TestHost.TeleportToSelected();
            return station;
        }

        // A at 1 AU and B at 2 AU of the home star, the player on B (the gate list: Gate0 A, Gate1 B).
        private static StarportPlanet[] OnSecondOfTwo()
        {
            TestHost.NewGame();
            StarportPlanet a = TestHost.LaunchStation("A", "1.0");
            StarportPlanet b = TestHost.LaunchStation("B", "2.0");
            // B arrived last and is therefore the selection, so the teleport puts the player on B.
            TestHost.TeleportToSelected();
            return new[] { a, b };
        }

        [Fact]
        public void J18_GateJumpToStation_EjectsFliesAndLandsOnTargetDeck()
        {
            StarportPlanet[] s = OnSecondOfTwo();
            StarportPlanet a = s[0], b = s[1];
            // B, the current station, shows no price. A's 0.61 GJ is the 0.6083 GJ charged below,
            // rounded to two places.
            Assert.Equal("【星港 - 天枢 / 02】\nB（当前站）", Label("Gate1"));
            Assert.Equal("【星港 - 天枢 / 01】\nA · 0.61 GJ", Label("Gate0"));
            // With A holding only 0.3 GJ, the jump drains A first and B pays the remaining 0.6083
            // − 0.3 = 0.3083 GJ.
            a.EnergyStoredGj = 0.3;
            double before = b.EnergyStoredGj;
            Vector3 up = b.Deck.transform.right;
            VectorLF3 start = P.uPosition;

            // The two clicks start the jump; one warper is spent, and the log announces a 1500 m
            // vertical ejection before the flight.
            TestHost.Run("click Gate0", "click Gate0");
            Assert.True(StarportManager.Instance.IsGateTransiting);
            Assert.InRange(a.EnergyStoredGj, 0.0, 0.01);
            Assert.Equal(before - (0.6 + 0.0083 - 0.3), b.EnergyStoredGj, 2);
            Assert.Equal(19, Warpers());
            Assert.Contains("耗 0.61 GJ + 1 翘曲器；先垂直弹射 1500 m", TestHost.Log);

            // After 45 frames the player is about 750 m up along the deck's up, and after 90 about
            // 1500 m, with less than 1 m of sideways drift.
            TestHost.Session.Frames(45);
            Assert.InRange(Vector3.Dot(P.uPosition - start, up), 748f, 750.5f);
            TestHost.Session.Frames(45);
            Vector3 ejected = P.uPosition - start;
            Assert.InRange(Vector3.Dot(ejected, up), 1497f, 1500.5f);
            Assert.True(Vector3.ProjectOnPlane(ejected, up).magnitude < 1f);
            // 45 more frames, in sail and no longer on a planet, halve the remaining distance to A
            // within a 10% band.
            double toTarget = (P.uPosition - a.Planet.uPosition).magnitude;
            TestHost.Session.Frames(45);
            Assert.Equal(0, P.planetId);
            Assert.Equal(EMovementState.Sail, P.movementState);
            Assert.InRange((P.uPosition - a.Planet.uPosition).magnitude, toTarget * 0.45, toTarget * 0.55);

            // After 400 more frames the transit has ended and control is back. The player stands
            // on A's deck, between −0.5 and 3 m high and inside its half-width in y and z.
            TestHost.Session.Frames(400);
            Assert.False(StarportManager.Instance.IsGateTransiting);
            Assert.False(GameMain.data.disableController);
            Assert.Same(a.Planet, GameMain.localPlanet);
            Assert.InRange(Height(a), -0.5f, 3f);
            Assert.True(Mathf.Abs(Local(a).y) < a.DeckHalf && Mathf.Abs(Local(a).z) < a.DeckHalf);
            Assert.Contains("星门航渡结束，正在落站：【星港 - 天枢 / 01】A", TestHost.Log);
        }

        [Fact]
        public void J18_GateRefusals_CurrentStationNoWarperEnergyShort()
        {
            StarportPlanet[] s = OnSecondOfTwo();
            StarportPlanet a = s[0], b = s[1];
            // The current station's own entry is disabled.
            TestHost.Run("click Gate1");
            Assert.Contains("button Gate1 is disabled", TestHost.Log);

            // The warpers go between the two clicks: the jump is refused and takes nothing.
            TestHost.Run("click Gate0");
            P.mecha.warpStorage.TakeItem(StarportManager.WarperItemId, 20, out _);
            // The combined energy of both stations is recorded; the refusal must leave this sum
            // unchanged to two decimals.
            double energy = a.EnergyStoredGj + b.EnergyStoredGj;
            TestHost.Run("click Gate0");
            Assert.Contains("缺少 1 个翘曲器；可关闭“消耗翘曲器”改为能量加价", TestHost.Log);
            Assert.False(StarportManager.Instance.IsGateTransiting);
            Assert.Equal(energy, a.EnergyStoredGj + b.EnergyStoredGj, 2);
            // The entry then names the missing warper and is not interactable, and the GateWarper
            // button offers the surcharge instead.
            Assert.EndsWith("· 缺翘曲器", Label("Gate0"));
            Assert.False(Widget("Gate0").interactable);
            Assert.Equal("翘曲器不足（点此改加价）", Label("GateWarper"));

            // Turning consumption off makes Gate0 usable again. Both stations are then cut to 0.1
            // GJ between the two clicks, giving 0.2 against the 0.61 printed, and the jump is
            // refused for energy.
            TestHost.Run("click GateWarper");
            try
            {
                Assert.Equal("翘曲器：不消耗（加价）", Label("GateWarper"));
                Assert.True(Widget("Gate0").interactable);
                TestHost.Run("click Gate0");
                a.EnergyStoredGj = b.EnergyStoredGj = 0.1;
                TestHost.Run("click Gate0");
                Assert.Contains("储能不足：目标站 + 当前站 0.2/0.61 GJ", TestHost.Log);
                Assert.False(StarportManager.Instance.IsGateTransiting);
                Assert.EndsWith("· 储能不足", Label("Gate0"));
                Assert.False(Widget("Gate0").interactable);
            }
            finally
            {
                // Set directly on the static rather than by a click, so consumption is back on
                // whatever state an early failure left the button in.
                StarportManager.GateConsumeWarper = true;
            }
        }

        [Fact]
        public void J18_GateList_FilterPagesAndCrossSystemQuote()
        {
            StarportPlanet a = OnStation();
            // B in the next system, boosted by A, then five substations of A; all fly at once.
            TestHost.Run("click NextStar", "click Boost0", "type Name B", "click LaunchStarport", "click LaunchStarport", "click PrevStar");
            foreach (string orbit in new[] { "2.0", "2.2", "2.4", "2.6", "2.8" })
                TestHost.Run("type Orbit " + orbit, "click LaunchSubstation", "click LaunchSubstation");
            while (StarportManager.Deployments.Count > 0) TestHost.Session.Frames(60);
            // Seven stations: A, B and the five substations, with B the only one outside A's
            // system.
            StarportPlanet b = StarportManager.Starports.Single(x => x.Star != a.Star);
            Assert.Equal(7, StarportManager.Starports.Count);

            // The list spans two pages. The first ends with the home planet 天枢 II on Gate7, and B,
            // in the other system, is alone on page 2 as Gate0 with no Gate1.
            Assert.StartsWith("星门跃迁 1/2 · 当前 01", GateSection());
            Assert.StartsWith("【行星 - 天枢】\n天枢 II · ", Label("Gate7"));
            TestHost.Run("click GatePage1");
            Assert.StartsWith("星门跃迁 2/2 · 当前 01", GateSection());
            // The cross-system quote is 1 GJ plus 0.5 GJ per light year, taking a light year as
            // 2,400,000 units of uPosition. Two stations 4,800,000 apart would be 2 ly apart and
            // labelled 2 GJ; the "0.##" format drops trailing zeros.
            double ly = ((a.Planet.uPosition - b.Planet.uPosition).magnitude) / 2400000.0;
            Assert.Equal("【星港 - 天璇 / 02】\nB · " + (1.0 + 0.5 * ly).ToString("0.##") + " GJ", Label("Gate0"));
            Assert.DoesNotContain(UnityEngine.Object.FindObjectsOfType<Button>(), x => x.gameObject.name == "Gate1" && x.gameObject.activeInHierarchy);
            TestHost.Run("click GatePage0");
            Assert.StartsWith("星门跃迁 1/2", GateSection());

            // GateFilter cycles through the home system, B's system, then all. The first setting
            // hides B and fits on one page; the second lists B first and shows neither planets nor
            // home stations.
            TestHost.Run("click GateFilter");
            string gates = GateSection();
            Assert.Contains("星系：天枢 ▸", gates);
            Assert.Contains("星门跃迁 1/1", gates);
            Assert.DoesNotContain("【星港 - 天璇", gates);
            TestHost.Run("click GateFilter");
            gates = GateSection();
            Assert.Contains("星系：天璇 ▸", gates);
            Assert.StartsWith("【星港 - 天璇 / 02】\nB", Label("Gate0"));
            Assert.DoesNotContain("【行星", gates);
            Assert.DoesNotContain("【星港 - 天枢", gates);
            TestHost.Run("click GateFilter");
            Assert.Contains("星系：全部 ▸", TestHost.Screen());
        }

        [Fact]
        public void J19_GateJumpToPlanet_LandsAtBirthPoint()
        {
            TestHost.NewGame();
            StarportPlanet a = TestHost.LaunchStation("A", "1.0");
            TestHost.OpenPanel();
            Assert.DoesNotContain("【行星", GateSection());
            TestHost.TeleportToSelected();
            PlanetData target = GameMain.localStar.planets[0];
            Assert.StartsWith("【行星 - 天枢】\n天枢 I · ", Label("Gate1"));
            Assert.StartsWith("【行星 - 天枢】\n天枢 II · ", Label("Gate2"));
            Assert.DoesNotContain("天枢 III", GateSection());
            double before = a.EnergyStoredGj;

            // The planet jump spends a warper and more than 0.6 GJ of A's energy. 200 frames later
            // the player stands within 0.5° of the planet's birth point and 0 to 10.5 m above its
            // surface, measured in the planet's frame.
            TestHost.Run("click Gate1", "click Gate1");
            Assert.True(StarportManager.Instance.IsGateTransiting);
            Assert.Equal(19, Warpers());
            Assert.True(a.EnergyStoredGj < before - 0.6);
            TestHost.Session.Frames(200);
            Assert.False(StarportManager.Instance.IsGateTransiting);
            Assert.Same(target, GameMain.localPlanet);
            Vector3 local = Maths.QInvRotateLF(target.runtimeRotation, P.uPosition - target.uPosition);
            Assert.True(Vector3.Angle(local, target.birthPoint) < 0.5f);
            Assert.InRange(local.magnitude - target.realRadius, 0f, 10.5f);
            Assert.Contains("星门跃迁到行星 天枢 I", TestHost.Log);
        }

        [Fact]
        public void J22_OnDeck_GravityAlongDeckFacingAlignedFlyCapped()
        {
            StarportPlanet s = OnStation();
            Vector3 up = s.Deck.transform.right;
            // Walking 45 along y and z for 600 frames leaves the player on the deck (height 0) at
            // z = 45, with the controller's gravity 9.8 along the deck's down.
            Move("walk", new Vector3(0f, 45f, 45f));
            TestHost.Session.Frames(600);
            Assert.Equal(45f, Local(s).z, 0);
            Assert.Equal(0f, Height(s), 2);
            Assert.True((P.controller.localGravity + up * 9.8f).magnitude < 0.001f);
            // A 40° roll is undone within one frame: afterwards the player's up matches the deck's
            // up to a dot product above 0.9999.
            P.transform.localRotation = Quaternion.Euler(0f, 0f, 40f);
            TestHost.Session.Frames(1);
            Assert.True(Vector3.Dot(P.transform.localRotation * Vector3.up, up) > 0.9999f);

            // Flying up settles at the 40 m cap on target altitude, and the station remains the
            // local planet.
            Move("fly", new Vector3(0f, 0f, 5f));
            TestHost.Session.Frames(400);
            Assert.Equal(40f, P.controller.actionFly.targetAltitude);
            Assert.InRange(Height(s), 38f, 42f);
            Assert.Same(s.Planet, GameMain.localPlanet);
        }

        [Fact]
        public void J22_SailTowardDeck_SlowedAndWarpDropped()
        {
            StarportPlanet s = OnStation();
            Vector3 up = s.Deck.transform.right;
            // The player goes 200 m up, warp is switched on, and the player is then sent 190 m
            // back toward the deck.
            Move("sail", up * 200f);
            TestHost.Session.Frames(30);
            P.warpState = 1f;
            P.warpCommand = true;
            Move("sail", -up * 190f);
            int slowed = 0;
            for (int i = 0; i < 300 && P.uVelocity.magnitude > 0; i++)
            {
                float height = Height(s);
                TestHost.Session.Frames(1);
                float speed = (float)P.uVelocity.magnitude;
                // Below 150 m, each frame pins the speed to 40 + 80·h/150, using the height
                // measured before that frame: 150 m gives 120, 75 m gives 80 and 0 gives 40. Warp
                // stays off throughout.
                if (height < 150f && speed > 0f)
                {
                    slowed++;
                    Assert.Equal(40f + 80f * height / 150f, speed, 0.5f);
                    Assert.Equal(0f, P.warpState);
                    Assert.False(P.warpCommand);
                }
            }

            // There must be more than 50 slowed frames, and the player stops about 10 m up, the
            // difference of 200 and 190.
            Assert.True(slowed > 50);
            Assert.InRange(Height(s), 9.5f, 11f);
            Assert.Contains("接近星港，已退出曲速", TestHost.Log);
        }

        [Fact]
        public void J22_Airspace_NearestPlanetLeavingAndArriving()
        {
            StarportPlanet s = OnStation();
            Vector3 up = s.Deck.transform.right;
            StarData star = null;
            PlanetData nearest = null;
            // At 100 m the station is both the local planet and the nearest planet. At 200 m no
            // nearest planet is found, and at 1200 m the player has left the station altogether,
            // with planetId 0.
            Move("sail", up * 100f);
            TestHost.Session.Frames(10);
            Assert.Same(s.Planet, GameMain.localPlanet);
            GameMain.data.GetNearestStarPlanet(ref star, ref nearest);
            Assert.Same(s.Planet, nearest);

            Move("sail", up * 100f);
            TestHost.Session.Frames(10);
            GameMain.data.GetNearestStarPlanet(ref star, ref nearest);
            Assert.Null(nearest);

            Move("sail", up * 1000f);
            TestHost.Session.Frames(60);
            Assert.Null(GameMain.localPlanet);
            Assert.Equal(0, P.planetId);

            // Coming back to 100 m, the station must become local again within 120 frames. Its
            // RenderVersion catches up with GpuResetVersion, and the rebuild message is logged at
            // least once more; Split(...).Length is the number of occurrences plus one, so
            // comparing lengths compares counts.
            Move("sail", -up * 1100f);
            int refreshed = TestHost.Log.Split("重建站内模型实例").Length;
            for (int i = 0; i < 120 && GameMain.localPlanet == null; i++) TestHost.Session.Frames(1);
            Assert.Same(s.Planet, GameMain.localPlanet);
            Assert.Equal(StarportManager.GpuResetVersion, s.RenderVersion);
            Assert.True(TestHost.Log.Split("重建站内模型实例").Length > refreshed);
        }

        [Fact]
        public void J23_PlanetView_CameraOnDeckAxisAndMiddleDragPan()
        {
            StarportPlanet s = OnStation();
            // One upgrade brings DeckHalf to 100, and the planet view opens with the camera
            // wanting a distance of 320.
            TestHost.Run("click Upgrade", "click Upgrade", "detail open");
            Assert.Equal(100f, s.DeckHalf);
            PlanetPoser poser = UIRoot.instance.uiGame.planetDetail.poser;
            Transform deck = s.Deck.transform;
            Assert.Equal(320f, poser.distWanted);
            TestHost.Session.Frames(5);
            // After 5 frames the camera sits 320 out along the deck transform's right, which is
            // the deck's up, and looks straight back at it.
            Assert.True((poser.transform.position - (deck.position + deck.right * 320f)).magnitude < 0.1f);
            Assert.True(Vector3.Dot(poser.transform.forward, -deck.right) > 0.9999f);

            // A middle drag of 30 on x pans the view 30 along the deck transform's up, and the
            // camera follows the pan.
            TestHost.Run("drag middle 30 0");
            Assert.True((s.ViewPan - deck.up * 30f).magnitude < 0.01f);
            Assert.True((poser.transform.position - (deck.position + s.ViewPan + deck.right * 320f)).magnitude < 0.1f);
            // A drag of 500 is held to 1.6 × DeckHalf, 160 from the deck centre in total, and the
            // camera still follows.
            TestHost.Run("drag middle 0 -500");
            Assert.Equal(s.DeckHalf * 1.6f, s.ViewPan.magnitude, 2);
            Assert.True((poser.transform.position - (deck.position + s.ViewPan + deck.right * 320f)).magnitude < 0.1f);
        }
    }
}
