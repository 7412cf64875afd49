/*
 * Drives the game through TestHost command strings (keys, clicks, drags, hovers, typed text) and
 * checks the Starport panel by reading live UI objects back by GameObject name. Label and Visible
 * search every Text or Transform in the scene, so a button's caption can be read by the button's
 * own name. Each test starts from TestHost.NewGame, and most open the panel before acting. Launch
 * and Arrive advance frames until no deployment is in flight, so stations exist before later
 * counts are asserted. The plug-in test also reflects over the assembly's Harmony patch classes
 * and runs Host.dll in a separate process to read its console output.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using HarmonyLib;
using PelleRex.Framework.Save;
using PelleRex.Starport.UI;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace PelleRex.Starport.Tests
{
    /// <summary>
    /// The plug-in's load, the F9 panel, notices, tooltips, the station list, rename and diagnostics.
    /// </summary>
    public class PanelTests
    {
        /// <summary>
        /// Tooltip text shown while nothing with help text is hovered; J04 expects it both before
        /// any hover and after hovering the header.
        /// </summary>
        private const string DefaultHint = "把鼠标放到按钮或输入框上，这里显示对应说明。";

        /// <summary>
        /// Read through StarportManager.Instance on every use, so it always refers to the component
        /// beside whichever manager is current after NewGame.
        /// </summary>
        private static StarportPanel Panel => StarportManager.Instance.GetComponent<StarportPanel>();

        /// <summary>
        /// The visible text named so, or the label of the visible button named so.
        /// </summary>
        private static string Label(string name) => UnityEngine.Object.FindObjectsOfType<Text>().First(t => t.gameObject.activeInHierarchy
            && (t.gameObject.name == name || t.gameObject.name == "Label" && t.transform.parent != null && t.transform.parent.gameObject.name == name)).text;

        /// <summary>
        /// Unlike Label, which throws from First when no active Text matches, this returns false,
        /// so tests use it to guard clicks and to assert that something is hidden.
        /// </summary>
        private static bool Visible(string name) => UnityEngine.Object.FindObjectsOfType<Transform>().Any(t => t.gameObject.name == name && t.gameObject.activeInHierarchy);

        private static void Arrive()
        {
            // At most 3000 rounds of 60 frames, stopping as soon as Deployments is empty; reaching
            // the cap does not fail here, so a stuck deployment is caught by the next count
            // assertion instead.
            for (int i = 0; i < 3000 && StarportManager.Deployments.Count > 0; i++) TestHost.Session.Frames(60);
        }

        private static void Launch(int count)
        {
            // Two clicks per station: a single click only raises the confirmation notice (see J03)
            // and the second confirms. Arrive runs once after all launches, so several deployments
            // can be in flight together.
            for (int i = 0; i < count; i++) TestHost.Run("click LaunchStarport", "click LaunchStarport");
            Arrive();
        }

        /// <summary>
        /// The targets a patch class names: TargetMethods, TargetMethod, else its attributes.
        /// </summary>
        private static MethodBase[] Targets(Type type)
        {
            // A declared TargetMethods wins over everything else, and the class is then checked
            // against every method it returns.
            MethodInfo many = AccessTools.DeclaredMethod(type, "TargetMethods");
            if (many != null) return ((System.Collections.Generic.IEnumerable<MethodBase>)many.Invoke(null, null)).ToArray();
            // Both TargetMethods and TargetMethod are invoked as static methods with no arguments.
            MethodInfo one = AccessTools.DeclaredMethod(type, "TargetMethod");
            if (one != null) return new[] { (MethodBase)one.Invoke(null, null) };
            // With neither method, the class-level HarmonyPatch attributes are merged into one
            // HarmonyMethod whose declaringType, methodName and argumentTypes pick the target.
            HarmonyMethod named = HarmonyMethodExtensions.GetMergedFromType(type);
            // A constructor is found by argument types alone; anything else is looked up as a
            // declared method by name and argument types, and a null result becomes the "target
            // not found" failure in J01.
            return new[] { named.methodType == MethodType.Constructor
                ? (MethodBase)AccessTools.DeclaredConstructor(named.declaringType, named.argumentTypes)
                : AccessTools.DeclaredMethod(named.declaringType, named.methodName, named.argumentTypes) };
        }

        [Fact]
        public void J01_PluginLoad_PatchesEveryTargetRegistersSaveAndAddsComponents()
        {
            // A fresh game first, so the plug-in and its components exist before they are
            // inspected.
            TestHost.NewGame();
            // Assert.Single also fails if the plug-in was loaded twice.
            Plugin plugin = Assert.Single(TestHost.Session.Plugins.OfType<Plugin>());
            // The manager singleton must be the very component on the plug-in's object, not a
            // second instance elsewhere.
            Assert.Same(StarportManager.Instance, plugin.GetComponent<StarportManager>());
            Assert.NotNull(plugin.GetComponent<StarportPanel>());

            // Only types that carry HarmonyPatch themselves are collected (inherit is false);
            // GetTypes includes nested types, so nested patch classes are checked too.
            Type[] patchClasses = typeof(Plugin).Assembly.GetTypes().Where(t => t.GetCustomAttributes(typeof(HarmonyPatch), false).Length > 0).ToArray();
            Assert.NotEmpty(patchClasses);
            foreach (Type type in patchClasses)
                foreach (MethodBase target in Targets(type))
                {
                    Assert.True(target != null, type.Name + ": target not found");
                    HarmonyLib.Patches info = Harmony.GetPatchInfo(target);
                    // At least one prefix, postfix, transpiler or finalizer on each target must be
                    // owned by Plugin.PluginGuid and declared in this very class, so a patch
                    // registered under another owner or living in another class fails.
                    Assert.True(info != null && info.Prefixes.Concat(info.Postfixes).Concat(info.Transpilers).Concat(info.Finalizers)
                        .Any(p => p.owner == Plugin.PluginGuid && p.PatchMethod.DeclaringType == type), type.Name + " does not patch " + target);
                }

            // The save hooks and the STAT chunk: a save writes the chunk beside it.
            Assert.Contains("PelleRex.Framework.Save", Harmony.GetPatchInfo(AccessTools.Method(typeof(GameSave), "SaveCurrentGame", new[] { typeof(string) })).Owners);
            // The chunk name in the log and the sidecar path from ModSave must both appear for
            // this one save.
            TestHost.Run("save t1_j01");
            Assert.Contains("[ModSave] 写入 PelleRex.Starport/STAT", TestHost.Log);
            Assert.True(File.Exists(ModSave.SidecarPath("t1_j01")));

            // The loaded line, as the host example prints it when the loader stand-in loads the plug-in.
            ProcessStartInfo start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet", "Host.dll")
            {
                WorkingDirectory = AppContext.BaseDirectory, RedirectStandardInput = true, RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.UTF8, UseShellExecute = false
            };
            // DOTNET_HOST_PATH names the running dotnet host when set, else "dotnet" is taken from
            // PATH; Host.dll is run from the test output directory.
            using (Process host = Process.Start(start))
            {
                // Closing stdin after "quit" leaves the host no further input to wait for.
                host.StandardInput.WriteLine("quit");
                host.StandardInput.Close();
                // Output is read to the end before WaitForExit, so the child cannot block on a
                // full stdout pipe while the test waits for it to exit.
                string output = host.StandardOutput.ReadToEnd();
                Assert.True(host.WaitForExit(60000));
                Assert.Contains("[Info   :PelleRex Starport] [PelleRex.Starport] 星港（Starport）已加载：F9 打开面板", output);
            }
        }

        [Fact]
        public void J02_Panel_F9BuildsOnceUnderUIGameRefreshesDragsAndCloses()
        {
            TestHost.NewGame();
            // Closes the panel if a previous state left it open, so the next F9 is known to open
            // it.
            if (Panel.IsOpen) TestHost.Run("key F9");
            TestHost.Run("key F9");
            Assert.True(Panel.IsOpen);
            TestHost.Run("key F9");
            Assert.False(Panel.IsOpen);
            TestHost.Run("key F9");
            Assert.True(Panel.IsOpen);
            Assert.Contains("Title: 星港 Starport · 管理", TestHost.Screen());
            // Only direct children of UIGame are searched, so the body must be parented there and
            // built just once across the open, close and reopen above.
            RectTransform body = (RectTransform)Assert.Single(UIRoot.instance.uiGame.transform.Cast<Transform>(), t => t.name == "PelleRex.StarportPanelBody");

            // Refreshed every frame: the ship's progress moves on with no click.
            TestHost.Run("click LaunchStarport", "click LaunchStarport");
            // Read right after the confirming click; the same label must differ 60 frames later
            // with no input, which proves the panel refreshes every frame.
            string progress = Label("DeployInfo");
            Assert.StartsWith("在途 1 艘", progress);
            TestHost.Session.Frames(60);
            Assert.NotEqual(progress, Label("DeployInfo"));

            // 860×780 at ×1.15, anchored right and centred, in a 1920×1080 UIGame.
            TestHost.Run("drag left 5000 5000 Header");
            // Worked numbers: the body is 860×1.15 = 989 wide and 780×1.15 = 897 high, so a
            // centred body in 1080 has (1080 − 897) / 2 = 91.5 spare above and below, and a
            // right-anchored x runs from 0 down to −(1920 − 989) = −931. Dragging far right and up
            // clamps to (0, 91.5).
            Assert.Equal(0f, body.anchoredPosition.x, 0.01f);
            Assert.Equal(91.5f, body.anchoredPosition.y, 0.01f);
            TestHost.Run("drag left -50 -30 Header");
            // The drag is relative to the clamped position, so −50, −30 gives (−50, 61.5) with no
            // clamping.
            Assert.Equal(-50f, body.anchoredPosition.x, 0.01f);
            Assert.Equal(61.5f, body.anchoredPosition.y, 0.01f);
            TestHost.Run("drag left -5000 -5000 Header");
            // The opposite corner, clamped to (−931, −91.5).
            Assert.Equal(-931f, body.anchoredPosition.x, 0.01f);
            Assert.Equal(-91.5f, body.anchoredPosition.y, 0.01f);

            TestHost.Run("click Close");
            Assert.False(Panel.IsOpen);
            // Status lives inside the body, so it is no longer active once the body is hidden.
            Assert.False(Visible("Status"));
        }

        [Fact]
        public void J03_Notice_DrawnForSixSecondsAndLogged()
        {
            TestHost.NewGame();
            TestHost.OpenPanel();
            // A single click raises only the confirmation notice, with no launch.
            TestHost.Run("click LaunchStarport");
            const string notice = "再次点击同一按钮确认（0.5 秒内）";
            // The same notice text is logged under the plug-in's source with a [Starport] prefix.
            Assert.Contains("[Info   :PelleRex Starport] [Starport] " + notice, TestHost.Log);
            Assert.Contains("notice: " + notice, TestHost.Screen());
            // Six seconds is 360 frames at 60 frames a second, so 340 frames falls before expiry
            // and 370 after.
            TestHost.Session.Frames(340);
            Assert.Contains("notice: " + notice, TestHost.Screen());
            TestHost.Session.Frames(30);
            Assert.DoesNotContain("notice:", TestHost.Screen());
        }

        [Fact]
        public void J04_Tooltip_HoverShowsHelpAndLeavingRestoresHint()
        {
            TestHost.NewGame();
            TestHost.OpenPanel();
            Assert.Equal(DefaultHint, Label("TooltipText"));
            // The Rename help is checked in full; the Name and Orbit help only by their opening
            // words.
            TestHost.Run("hover Rename");
            Assert.Equal("把输入框里的名称应用到选中星港；输入框不会自动填入选中站名称。", Label("TooltipText"));
            TestHost.Run("hover Name");
            Assert.StartsWith("新建星港时：留空", Label("TooltipText"));
            TestHost.Run("hover Orbit");
            Assert.StartsWith("目标轨道半径，单位 AU", Label("TooltipText"));
            // The header carries no help text, so hovering it restores the default hint.
            TestHost.Run("hover Header");
            Assert.Equal(DefaultHint, Label("TooltipText"));
        }

        [Fact]
        public void J09_StationList_GroupsByStarPagesSelectsAndShowsStatus()
        {
            TestHost.NewGame();
            GameMain.mainPlayer.package.AddItem(1102, 2000, 0, out _);
            GameMain.mainPlayer.package.AddItem(1103, 500, 0, out _);
            TestHost.OpenPanel();
            // Launch waits for all eight to arrive, so the count below is exact.
            Launch(8);
            Assert.Equal(8, StarportManager.Starports.Count);
            // Eight at home, then one to the next star with the home stations as boost, and four from it.
            for (int i = 0; i < 8; i++)
                if (Visible("Boost" + i) && !Label("Boost" + i).StartsWith("✓")) TestHost.Run("click Boost" + i);
            // NextStar moves DeploymentTargetStar away from the local star, which the next
            // assertion checks.
            TestHost.Run("click NextStar");
            StarData remote = StarportManager.DeploymentTargetStar;
            Assert.NotSame(GameMain.localStar, remote);
            Launch(1);
            Launch(4);
            Assert.Equal(5, StarportManager.Starports.Count(s => s.Star == remote));

            for (int g = 0; g < 2; g++)
                if (Label("Group" + g).StartsWith("▶")) TestHost.Run("click Group" + g);
            Assert.Equal("▼ " + GameMain.localStar.displayName + " (8)", Label("Group0"));
            Assert.Equal("▼ " + remote.displayName + " (5)", Label("Group1"));
            // Worked numbers: 13 stations at 12 rows a page give two pages. Row names are per-page
            // slots, so page one shows Station0 to Station11 and page two holds only the 13th
            // station, as Station0.
            Assert.Equal("第 1/2 页（共 13 座）", Label("StationPage"));
            Assert.True(Visible("Station11"));
            TestHost.Run("click StationPageNext");
            Assert.Equal("第 2/2 页（共 13 座）", Label("StationPage"));
            Assert.True(Visible("Station0"));
            Assert.False(Visible("Station1"));
            TestHost.Run("click Station0");
            // Starports[12] is the 13th and last-launched station, the one in page two's first
            // slot.
            StarportPlanet last = StarportManager.Starports[12];
            Assert.Same(last, StarportManager.Instance.Selected);
            Assert.Equal("▶ " + StarportManager.StationDisplayName(last), Label("Station0"));
            // The status is compared character for character: label, level, planet id, factory
            // state, entity count, deck size, and orbit and stored energy formatted with "0.##"
            // against a 16 GJ cap.
            Assert.Equal(last.Label + "  L1 星港  id=" + last.Planet.id + "  工厂未加载\n实体 0 · 甲板 100×100 · 轨道 " + last.OrbitRadiusAu.ToString("0.##")
                + " AU · 储能 " + last.EnergyStoredGj.ToString("0.##") + "/16 GJ", Label("Status"));

            // Collapsing the remote group leaves the eight home stations on one page.
            TestHost.Run("click Group1");
            Assert.StartsWith("▶ ", Label("Group1"));
            // With a single page the label carries no station total.
            Assert.Equal("第 1/1 页", Label("StationPage"));
            Assert.True(Visible("Station7"));
            // Station7 shown and Station8 hidden: exactly the eight home rows remain.
            Assert.False(Visible("Station8"));

            // Transit progress leads the status during a gate jump.
            TestHost.Run("click Station0");
            // Station0 is now the first home station, and TeleportToSelected moves the player to
            // it so its gates can be used.
            TestHost.TeleportToSelected();
            // Takes the first gate button that is both visible and interactable; First throws if
            // there is none.
            string gate = Enumerable.Range(0, 8).Select(i => "Gate" + i)
                .First(n => Visible(n) && UnityEngine.Object.FindObjectsOfType<Button>().First(b => b.gameObject.name == n).interactable);
            TestHost.Run("click " + gate, "click " + gate);
            TestHost.Session.Frames(30);
            // The status must open with the transit line and a percentage of at least 1 with no
            // leading zero, then a newline and the station label's opening bracket.
            Assert.Matches(@"^星门航渡中 [1-9]\d*%\n【", Label("Status"));
        }

        [Fact]
        public void J10_Rename_SelectedStationGetsTypedName()
        {
            TestHost.NewGame();
            StarportPlanet station = TestHost.LaunchStation();
            int renamed = -1;
            // Records the id the galaxy reports on a name change; it stays −1 if the event never
            // fires.
            GameMain.galaxy.onAstroNameChange += id => renamed = id;
            // The cluster map is shown once before the rename, so a label already exists, and
            // again after, where it must show the new name.
            TestHost.Run("starmap cluster", "starmap close", "type Name Alpha", "click Rename", "starmap cluster");
            Assert.Contains("Text: " + station.Label, TestHost.Screen());
            TestHost.Run("starmap close");
            // The typed name replaces only the text after the closing bracket; the prefix is kept.
            Assert.EndsWith("】Alpha", station.Label);
            Assert.Equal(station.Label, station.Planet.displayName);
            Assert.Equal(station.Label, GameMain.galaxy.PlanetById(station.Planet.id).displayName);
            Assert.Equal(station.Planet.id, renamed);
            Assert.StartsWith(station.Label + "  L1", Label("Status"));
            Assert.Contains("notice: 已改名：" + station.Label, TestHost.Screen());
        }

        [Fact]
        public void J10_Rename_EmptyNameIsRefusedWithNotice()
        {
            TestHost.NewGame();
            StarportPlanet station = TestHost.LaunchStation();
            string before = station.Label;
            // "type Name" with no text leaves the field empty before Rename is clicked.
            TestHost.Run("type Name", "click Rename");
            Assert.Equal(before, station.Label);
            Assert.Contains("notice: 改名需要先在输入框里输入新名称", TestHost.Screen());
        }

        [Fact]
        public void J14_Diagnostics_StateLineInNoticeAndLog()
        {
            TestHost.NewGame();
            StarportPlanet station = TestHost.LaunchStation();
            TestHost.Run("click Diagnostics");
            // Fixed fields at the start of the line; the fields checked below only by presence
            // have values that vary between runs.
            string line = "[Starport] id=" + station.Planet.id + " realR=2000 deckActive=True";
            // Single fails if no notice or more than one is drawn.
            string notice = TestHost.Screen().Split('\n').Single(l => l.StartsWith("notice: "));
            Assert.StartsWith("notice: " + line, notice);
            foreach (string part in new[] { " theme=", " factory=True", " entities=0", " missingModels=0", " localPlanet=" + GameMain.localPlanet.id, " distToDeck=" })
                Assert.Contains(part, notice);
            // Substring(8) drops the "notice: " prefix, and TrimEnd removes a carriage return left
            // by splitting the screen on '\n', so the logged line must match the drawn one
            // exactly.
            Assert.Contains("[Info   :PelleRex Starport] [Starport] " + notice.Substring(8).TrimEnd('\r'), TestHost.Log);
        }
    }
}
