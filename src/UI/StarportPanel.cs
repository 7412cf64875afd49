/*
 * Builds and runs a Unity UI window for managing starports: it lists them, launches new stations
 * and substations, maintains the selected station, and jumps through star gates. Toggle builds the
 * window once through Build, which creates every button up front in fixed pools of label and
 * object arrays. While the window is open, Update calls RefreshStatus every frame. RefreshStatus
 * rebuilds each section from StarportManager's static state and from this class's own fields for
 * selection, paging, expanded groups and boost choice. Click handlers forward to StarportManager
 * and then refresh. Costly or destructive actions go through Confirm, which uses pendingAction as
 * a double-click gate keyed by a string.
 */
using System;
using System.Collections.Generic;
using PelleRex.Framework.UI;
using PelleRex.Starport.Deployment;
using PelleRex.Starport.World;
using UnityEngine;
using UnityEngine.UI;

namespace PelleRex.Starport.UI
{
    /// <summary>
    /// A MonoBehaviour, so Unity calls Update every frame. The panel hierarchy hangs from root,
    /// which is created under the game's UIGame transform and not under this component's own
    /// object.
    /// </summary>
    public class StarportPanel : MonoBehaviour
    {
        /// <summary>
        /// Size handed to PanelFrame. Status and footer texts start at x=16 and are PanelWidth - 32
        /// wide, which leaves a 16 px margin on each side.
        /// </summary>
        private const float PanelWidth = 860f;
        private const float PanelHeight = 780f;
        /// <summary>
        /// Pool sizes for buttons created once in Build. Extra stations and gate targets are
        /// reached by paging. Groups beyond this count get no button and RefreshGroups
        /// force-expands them instead.
        /// </summary>
        private const int MaxStationButtons = 12;
        private const int MaxGroupButtons = 4;
        /// <summary>
        /// Boost candidates past the eighth get no button, but they can still sit in boostStations
        /// after the first-time fill in RefreshBoosts.
        /// </summary>
        private const int MaxBoostButtons = 8;
        private const int MaxGatePageButtons = 2;
        private const int MaxGateButtons = 8;
        private GameObject root;
        private Text status;
        private Text deployInfo;
        private Text targetStarText;
        private Text upgradeText;
        /// <summary>
        /// Each pair of arrays is parallel. texts[i] is a button's label, and objects[i] is that
        /// label's parent button GameObject, which is switched active to show or hide the slot.
        /// </summary>
        private readonly Text[] stationButtonTexts = new Text[MaxStationButtons];
        private readonly GameObject[] stationButtonObjects = new GameObject[MaxStationButtons];
        private readonly Text[] groupButtonTexts = new Text[MaxGroupButtons];
        private readonly GameObject[] groupButtonObjects = new GameObject[MaxGroupButtons];
        private readonly Text[] boostButtonTexts = new Text[MaxBoostButtons];
        private readonly GameObject[] boostButtonObjects = new GameObject[MaxBoostButtons];
        private readonly Text[] gateButtonTexts = new Text[MaxGateButtons];
        private readonly GameObject[] gateButtonObjects = new GameObject[MaxGateButtons];
        private readonly Text[] gatePageTexts = new Text[MaxGatePageButtons];
        private readonly GameObject[] gatePageObjects = new GameObject[MaxGatePageButtons];
        /// <summary>
        /// Distinct stars that host stations, with the local star moved to the front. Group button
        /// i shows groupStars[i].
        /// </summary>
        private readonly List<StarData> groupStars = new List<StarData>();
        /// <summary>
        /// Stars whose stations appear in the station list. The set survives refreshes and is
        /// cleared only once, on first initialization in RefreshGroups.
        /// </summary>
        private readonly HashSet<StarData> expandedStars = new HashSet<StarData>();
        /// <summary>
        /// Filter choices for the gate list. gateFilterIndex 0 means all systems, and index n means
        /// gateFilterStars[n - 1].
        /// </summary>
        private readonly List<StarData> gateFilterStars = new List<StarData>();
        /// <summary>
        /// Stations the user picked as boost power sources. Each launch copies them into a new
        /// List, so later toggles do not change a deployment already started.
        /// </summary>
        private readonly HashSet<StarportPlanet> boostStations = new HashSet<StarportPlanet>();
        /// <summary>
        /// Stations of expanded groups, in StarportManager.Starports order. Station button i on
        /// page p shows entry p * 12 + i.
        /// </summary>
        private readonly List<StarportPlanet> visibleStations = new List<StarportPlanet>();
        /// <summary>
        /// Only the current page of gateAllTargets, so gate button i maps to gateTargets[i]. It is
        /// left empty during a gate transit.
        /// </summary>
        private readonly List<GateTarget> gateTargets = new List<GateTarget>();
        /// <summary>
        /// Every gate target after filtering and sorting, before paging.
        /// </summary>
        private readonly List<GateTarget> gateAllTargets = new List<GateTarget>();
        /// <summary>
        /// Stations in the local star system that have a planet. Boost button i maps to
        /// boostCandidates[i].
        /// </summary>
        private readonly List<StarportPlanet> boostCandidates = new List<StarportPlanet>();
        private Text launchStarportText;
        private Text launchSubstationText;
        private Button launchSubstationButton;

        private Text substationWarperText;
        private Text plasmaText;
        private Button plasmaLoadButton;

        private Text previewText;

        private InputField orbitInput;
        private InputField nameInput;
        /// <summary>
        /// Selection seen on the previous SyncNameInput call, used to detect when the selection
        /// changes.
        /// </summary>
        private StarportPlanet lastSelected;
        private GameObject tooltipRoot;
        private Text tooltipText;
        /// <summary>
        /// Set true only as Build's last step, so Build leaves it false if it throws partway or
        /// returns early.
        /// </summary>
        private bool built;

        private Text gateTitleText;
        private Text gateWarperText;
        private Text gateFilterText;
        private Text stationPageText;
        /// <summary>
        /// Paging and filter indexes may point past the data after stations vanish. Each refresh
        /// clamps them back into range.
        /// </summary>
        private int gateFilterIndex;
        private int stationPage;
        private int gatePage;
        /// <summary>
        /// One-shot flags. After the first group or boost setup, the user's expand and boost
        /// choices are never reset.
        /// </summary>
        private bool groupsInitialized;
        private bool boostInitialized;
        /// <summary>
        /// Key armed by Confirm's first click, and the real time of that click. Refresh methods
        /// compare labels against it to show the "click again" state.
        /// </summary>
        private string pendingAction;
        private float pendingAt;

        /// <summary>
        /// A gate destination that is either a station or a natural planet. RefreshGateTargets sets
        /// only one of the two fields.
        /// </summary>
        private sealed class GateTarget
        {
            public StarportPlanet Station;
            public PlanetData Planet;
            public bool IsPlanet => Planet != null;
            /// <summary>
            /// Star comes from the station when one is set, otherwise from the planet.
            /// </summary>
            public StarData Star => Station != null ? Station.Star : (Planet != null ? Planet.star : null);
            /// <summary>
            /// Used both as the Confirm key and to highlight the armed button. A planet with id 205
            /// gives "gate:planet:205", and a station on planet 1001 gives "gate:1001", so the
            /// prefixes keep natural planets and stations apart.
            /// </summary>
            public string Key => Planet != null ? "gate:planet:" + Planet.id : "gate:" + (Station != null && Station.Planet != null ? Station.Planet.id.ToString() : "?");
        }

        /// <summary>
        /// False before a successful Build and after a failed one, because root is then null.
        /// </summary>
        public bool IsOpen => root != null && root.activeSelf;

        /// <summary>
        /// The first call builds the UI. Later calls flip root's active state. On opening, the
        /// panel auto-selects the station the player is at, expands its group and refreshes at
        /// once, so the first visible frame is already current.
        /// </summary>
        public void Toggle()
        {
            if (!built)
            {
                // On an exception the partial hierarchy is destroyed and built stays false, so the
                // next toggle retries from scratch.
                try { Build(); }
                catch (Exception ex)
                {
                    if (root != null) { root.SetActive(false); UnityEngine.Object.Destroy(root); }
                    root = null; built = false;
                    Plugin.Log.LogError("[Starport] 创建 F9 面板失败：" + ex);
                    StarportManager.Notify("F9 面板创建失败，详见日志");
                    return;
                }
            }
            // Build can return without an exception when UIGame is missing, which leaves root
            // null.
            if (root == null) { return; }
            root.SetActive(!root.activeSelf);
            if (root.activeSelf)
            {
                // Bring to front so it isn't hidden behind other game windows.
                root.transform.SetAsLastSibling();
                // Moving the panel to the last sibling draws it above sibling windows.
                // KeepOnScreen pulls it back into view if it was dragged off screen earlier.
                UiDrag.KeepOnScreen(root.transform as RectTransform);
                // 500f is the radius passed to FindPlayerStation. Gate targeting and the status
                // line use the same value.
                StarportPlanet atStation = StarportManager.FindPlayerStation(500f);
                if (atStation != null) { StarportManager.SelectStation(atStation); expandedStars.Add(atStation.Star); }
                RefreshStatus();
            }
        }

        /// <summary>
        /// Hover entry point. Null or empty text shows a fallback message instead of a blank box.
        /// </summary>
        public void ShowTooltip(string text)
        {
            if (tooltipRoot == null || tooltipText == null) { return; }
            tooltipRoot.SetActive(true);
            tooltipText.text = string.IsNullOrEmpty(text) ? "无说明" : text;
        }

        /// <summary>
        /// Does not hide tooltipRoot. It only restores the default hint text, so the box stays
        /// visible at a fixed place.
        /// </summary>
        public void HideTooltip()
        {
            if (tooltipText == null) { return; }
            tooltipText.text = "把鼠标放到按钮或输入框上，这里显示对应说明。";
        }

        /// <summary>
        /// Reuses an existing StarportTooltip component, so a second call replaces the text instead
        /// of adding another component.
        /// </summary>
        private void AttachTooltip(GameObject target, string text)
        {
            if (target == null) { return; }
            StarportTooltip tip = target.GetComponent<StarportTooltip>();
            if (tip == null) { tip = target.AddComponent<StarportTooltip>(); }
            tip.Owner = this; tip.Text = text;
        }

        /// <summary>
        /// For button labels the tooltip goes on the parent button object, so the whole button area
        /// reacts to hover. It falls back to the label itself when the label has no parent.
        /// </summary>
        private void AttachTooltip(Text label, string text)
        {
            if (label == null) { return; }
            AttachTooltip(label.transform.parent != null ? label.transform.parent.gameObject : label.gameObject, text);
        }

        /// <summary>
        /// For free-standing labels with no button behind them. raycastTarget is switched on so the
        /// text itself can receive pointer events.
        /// </summary>
        private void AttachTooltipLabel(Text label, string text)
        {
            if (label == null) { return; }
            label.raycastTarget = true;
            AttachTooltip(label.gameObject, text);
        }

        /// <summary>
        /// Runs only while the panel is open. An armed confirmation older than 0.5 s is dropped so
        /// armed labels revert, and then the whole panel is redrawn.
        /// </summary>
        private void Update()
        {
            if (root != null && root.activeSelf)
            {
                if (pendingAction != null && Time.realtimeSinceStartup - pendingAt > 0.5f) { pendingAction = null; }
                RefreshStatus();
            }
        }

        /// <summary>
        /// Passed to PanelFrame as the close callback. It only deactivates root, so the built UI is
        /// kept and Toggle can reopen it without rebuilding.
        /// </summary>
        private void Close()
        {
            if (root != null)
            {
                root.SetActive(false);
            }
        }

        /// <summary>
        /// Picks the largest unit under its threshold. For example, 45 gives "45 秒", 90 gives 90 /
        /// 60 = "1.5 分", and 7200 gives "2 小时".
        /// </summary>
        private static string FormatDuration(double seconds)
        {
            if (seconds < 60d) { return seconds.ToString("0") + " 秒"; }
            if (seconds < 3600d) { return (seconds / 60d).ToString("0.#") + " 分"; }
            if (seconds < 86400d) { return (seconds / 3600d).ToString("0.#") + " 小时"; }
            return (seconds / 86400d).ToString("0.#") + " 天";
        }

        private void OnLoadPlasmaAmmo()
        {
            if (StarportManager.Instance != null)
            {
                StarportManager.Instance.LoadPlasmaAmmo();
                RefreshStatus();
            }
        }

        /// <summary>
        /// The name is trimmed first, so input of only spaces counts as empty and is rejected with
        /// a notice. The box is cleared after the rename call.
        /// </summary>
        private void OnRenameStation()
        {
            if (StarportManager.Instance == null) { return; }
            string typed = nameInput != null ? nameInput.text.Trim() : "";
            if (typed.Length == 0)
            {
                StarportManager.Notify("改名需要先在输入框里输入新名称");
                return;
            }
            StarportManager.Instance.RenameStation(typed);
            if (nameInput != null) { nameInput.text = ""; }
            RefreshStatus();
        }

        /// <summary>
        /// Unparsable or negative input becomes 0, which the deploy path and RefreshPreview treat
        /// as "find a free orbit". For example, "abc" and "-3" both give 0, and "2.5" stays 2.5.
        /// </summary>
        private float ParseOrbit()
        {
            float value;
            if (!float.TryParse(orbitInput.text, out value) || value < 0f) { value = 0f; }
            return value;
        }

        /// <summary>
        /// The first click stores the key and time, shows a prompt and returns false. A click with
        /// the same key within 0.5 s runs the action and clears the key. A different key, or a late
        /// click, simply re-arms. For example, "destroy:7" armed at t=10.0 runs at t=10.3 but
        /// re-arms at t=10.6.
        /// </summary>
        private bool Confirm(string key, Action action)
        {
            if (pendingAction == key && Time.realtimeSinceStartup - pendingAt <= 0.5f)
            {
                pendingAction = null;
                action();
                return true;
            }
            pendingAction = key;
            pendingAt = Time.realtimeSinceStartup;
            StarportManager.Notify("再次点击同一按钮确认（0.5 秒内）");
            return false;
        }

        /// <summary>
        /// The action reads the orbit, the name and the boost set when the second click arrives, so
        /// edits made between the two clicks are used. The false argument marks a full starport
        /// rather than a substation. The name box is cleared only when BeginDeployment reports the
        /// launch as consumed.
        /// </summary>
        private void OnLaunchStarport()
        {
            if (StarportManager.Instance == null) { return; }
            Confirm("launch:starport", delegate
            {
                bool consumed = StarportManager.Instance.BeginDeployment(
                    StarportManager.DeploymentTargetStar, false, ParseOrbit(), nameInput.text, new List<StarportPlanet>(boostStations));
                if (consumed && nameInput != null) { nameInput.text = ""; }
                RefreshStatus();
            });
        }

        /// <summary>
        /// Same flow as OnLaunchStarport but with the substation flag true. The separate key means
        /// the two launch buttons arm independently.
        /// </summary>
        private void OnLaunchSubstation()
        {
            if (StarportManager.Instance == null) { return; }
            Confirm("launch:substation", delegate
            {
                bool consumed = StarportManager.Instance.BeginDeployment(
                    StarportManager.DeploymentTargetStar, true, ParseOrbit(), nameInput.text, new List<StarportPlanet>(boostStations));
                if (consumed && nameInput != null) { nameInput.text = ""; }
                RefreshStatus();
            });
        }

        private void OnTeleport()
        {
            if (StarportManager.Instance != null) { StarportManager.Instance.TeleportToStation(); }
        }

        /// <summary>
        /// The key uses the planet id, or Sequence when the station has no planet. If the selection
        /// changes between clicks, the key changes too and the second click re-arms instead of
        /// upgrading.
        /// </summary>
        private void OnUpgrade()
        {
            StarportPlanet selected = StarportManager.GetSelectedOrFirst();
            if (StarportManager.Instance == null || selected == null) { return; }
            int key = selected.Planet != null ? selected.Planet.id : selected.Sequence;
            Confirm("upgrade:" + key, delegate { StarportManager.Instance.UpgradeStation(selected); RefreshStatus(); });
        }

        private void OnDiagnostics()
        {
            if (StarportManager.Instance != null) { StarportManager.Instance.LogDiagnostics(); }
        }

        /// <summary>
        /// Same keying as OnUpgrade, with a "destroy:" prefix so an armed upgrade never confirms a
        /// destroy on the same station.
        /// </summary>
        private void OnDestroyStation()
        {
            StarportPlanet selected = StarportManager.GetSelectedOrFirst();
            if (StarportManager.Instance == null || selected == null) { return; }
            int key = selected.Planet != null ? selected.Planet.id : selected.Sequence;
            Confirm("destroy:" + key, delegate { StarportManager.Instance.DestroyStation(selected); RefreshStatus(); });
        }

        /// <summary>
        /// Lays out two columns with fixed offsets, where y grows more negative further down the
        /// panel. The left column, x 16 to 436, holds status, groups, the station grid and
        /// maintenance controls. The right column, from x 444, holds deployment, boost, gate and
        /// tooltip controls. Every pooled button starts hidden until a refresh fills it.
        /// </summary>
        private void Build()
        {
            UIGame game = UIRoot.instance != null ? UIRoot.instance.uiGame : null;
            // Returns without setting built or root, so Toggle stops at its root check and the
            // next press tries again.
            if (game == null)
            {
                StarportManager.Notify("UIGame 尚未创建，暂时无法打开面板");
                return;
            }
            UiFactory.EnsureFont();
            PanelFrame frame = PanelFrame.Create(game.transform, "PelleRex.StarportPanelBody", PanelWidth, PanelHeight, PanelAnchor.Right, "星港 Starport · 管理", Close, PanelHeader.DragOnly, "按住标题栏拖动 · F9 开关", true, null, 1.15f, 0f, new Vector2(-220f, 0f));
            root = frame.Root;
            if (frame.Hint != null) { frame.Hint.color = new Color(0.6f, 0.68f, 0.74f, 1f); }
            status = UiFactory.MakeText("Status", root.transform, 16f, -40f, PanelWidth - 32f, 54f, fontSize: 14, alignment: TextAnchor.UpperLeft);
            status.text = "未创建星港";

            Text listTitle = UiFactory.MakeText("ListTitle", root.transform, 16f, -96f, 420f, 22f, fontSize: 14);
            listTitle.text = "星港列表（悬停查看操作提示）";
            listTitle.color = new Color(0.72f, 0.86f, 1f, 1f);
            // Four group buttons in a row, 104 px apart. groupIndex copies the loop variable
            // because a C# for loop shares one variable, and without the copy every lambda would
            // see the final value.
            for (int group = 0; group < MaxGroupButtons; group++)
            {
                int groupIndex = group;
                Text groupText = UiFactory.MakeButton("Group" + group, root.transform, 16f + group * 104f, -122f, 98f, 22f, "星系", () => OnToggleGroup(groupIndex));
                groupText.fontSize = 11; groupButtonTexts[group] = groupText;
                groupButtonObjects[group] = groupText.transform.parent.gameObject; groupButtonObjects[group].SetActive(false);
            }
            // Station list: two columns.
            for (int i = 0; i < MaxStationButtons; i++)
            {
                int index = i;
                int col = i % 2;
                int row = i / 2;
                float x = 16f + col * 208f;
                float y = -150f - row * 32f;
                Text text = UiFactory.MakeButton("Station" + i, root.transform, x, y, 198f, 28f, "空", () => OnSelectStation(index));
                text.fontSize = 10;
                text.resizeTextForBestFit = true;
                text.resizeTextMinSize = 8;
                text.resizeTextMaxSize = 10;
                stationButtonTexts[i] = text;
                stationButtonObjects[i] = text.transform.parent.gameObject;
                stationButtonObjects[i].SetActive(false);
            }
            Text prevPage = UiFactory.MakeButton("StationPagePrev", root.transform, 16f, -342f, 72f, 22f,
                "◀ 上页", OnStationPagePrev);
            prevPage.fontSize = 11;
            stationPageText = UiFactory.MakeText("StationPage", root.transform, 96f, -342f, 260f, 22f, fontSize: 11, alignment: TextAnchor.MiddleCenter);
            stationPageText.color = new Color(0.68f, 0.78f, 0.86f, 1f);
            Text nextPage = UiFactory.MakeButton("StationPageNext", root.transform, 364f, -342f, 72f, 22f,
                "下页 ▶", OnStationPageNext);
            nextPage.fontSize = 11;

            // Maintenance stays on the left: status / transit / enter / upgrade / destroy.
            deployInfo = UiFactory.MakeText("DeployInfo", root.transform, 16f, -370f, 420f, 64f, fontSize: 11, alignment: TextAnchor.UpperLeft);
            deployInfo.color = new Color(0.68f, 0.78f, 0.86f, 1f);
            deployInfo.text = "没有在途运输船";
            Text teleport = UiFactory.MakeButton("Teleport", root.transform, 16f, -436f, 198f, 30f,
                "传送到选中", OnTeleport);
            teleport.fontSize = 13;
            upgradeText = UiFactory.MakeButton("Upgrade", root.transform, 222f, -436f, 214f, 30f,
                "升级选中", OnUpgrade);
            upgradeText.fontSize = 13;
            Text diag = UiFactory.MakeButton("Diagnostics", root.transform, 16f, -474f, 198f, 30f,
                "诊断（写日志）", OnDiagnostics);
            diag.fontSize = 13;
            Text destroy = UiFactory.MakeButton("Destroy", root.transform, 222f, -474f, 214f, 30f,
                "销毁选中", OnDestroyStation);
            destroy.fontSize = 13;
            Text plasmaLoad = UiFactory.MakeButton("PlasmaLoad", root.transform, 16f, -512f, 198f, 28f,
                "电浆炮装弹", OnLoadPlasmaAmmo);
            plasmaLoad.fontSize = 12;
            // The Button component sits on the label's parent. It is kept so RefreshPlasmaStatus
            // can switch interactable.
            plasmaLoadButton = plasmaLoad.transform.parent.GetComponent<Button>();
            plasmaText = UiFactory.MakeText("PlasmaStatus", root.transform, 222f, -512f, 214f, 28f, fontSize: 11);
            plasmaText.color = new Color(0.74f, 0.84f, 0.9f, 1f);
            plasmaText.text = "电浆炮：-";
            AttachTooltip(plasmaLoad,
                "从玩家背包消耗 1 个反物质胶囊，放进该星港所有电浆炮共用的进料口。"
                + " 自动补能上限为 3×炮塔数；低于上限时每 30 tick 花 0.5 GJ 补 1 个（不看敌人）；手动装弹不受此限。");
            Text hint = UiFactory.MakeText("Footer", root.transform, 16f, -700f, PanelWidth - 32f,
                24f, fontSize: 11);
            hint.color = new Color(0.58f, 0.64f, 0.7f, 1f);
            hint.text = "悬停按钮/输入框查看说明 · 建站、投放、升级、星门、销毁需二次确认";

            // Build column: target star selector.
            UiFactory.MakeText("TargetLabel", root.transform, 444f, -96f, 60f, 24f, fontSize: 13).text = "目标恒星";
            targetStarText = UiFactory.MakeButton("TargetStar", root.transform, 504f, -98f, 210f, 24f, "目标：-", OnTargetStarNext);
            targetStarText.fontSize = 11;
            Text prevStar = UiFactory.MakeButton("PrevStar", root.transform, 720f, -98f, 46f, 24f, "◀", OnTargetStarPrev);
            prevStar.fontSize = 12;
            Text nextStar = UiFactory.MakeButton("NextStar", root.transform, 770f, -98f, 46f, 24f, "▶", OnTargetStarNext);
            nextStar.fontSize = 12;

            // Name input.
            UiFactory.MakeText("NameLabel", root.transform, 444f, -130f, 60f, 26f, fontSize: 13).text = "名称";
            // Leaving the box empty lets the deploy path auto-name the station. The box is shared
            // between naming a new station and renaming the selected one.
            nameInput = UiFactory.MakeInputField("Name", root.transform, 504f, -130f,
                238f, 26f, "留空自动命名", 13);
            nameInput.contentType = InputField.ContentType.Standard;
            nameInput.characterLimit = 24;
            Text rename = UiFactory.MakeButton("Rename", root.transform, 748f, -130f,
                68f, 26f, "改名", OnRenameStation);
            rename.fontSize = 12;

            // Orbit: editable AU + auto.
            UiFactory.MakeText("OrbitLabel", root.transform, 444f, -164f, 70f, 26f, fontSize: 13).text = "轨道AU";
            orbitInput = UiFactory.MakeInputField("Orbit", root.transform, 514f, -164f,
                90f, 26f, "0=自动", 13);
            // Decimal content only, starting at "0", the value ParseOrbit and RefreshPreview treat
            // as automatic orbit selection.
            orbitInput.contentType = InputField.ContentType.DecimalNumber;
            orbitInput.text = "0";
            Text autoBtn = UiFactory.MakeButton("AutoOrbit", root.transform, 610f, -164f,
                100f, 26f, "找空轨道", OnAutoOrbit);
            autoBtn.fontSize = 12;

            launchStarportText = UiFactory.MakeButton("LaunchStarport", root.transform, 444f, -198f,
                184f, 30f, "发射星港", OnLaunchStarport);
            launchStarportText.fontSize = 13;
            launchSubstationText = UiFactory.MakeButton("LaunchSubstation", root.transform, 636f, -198f,
                180f, 30f, "发射子站", OnLaunchSubstation);
            launchSubstationText.fontSize = 13;
            // Kept so RefreshLaunchButtons can disable the substation launch when a required
            // warper is missing.
            launchSubstationButton = launchSubstationText.transform.parent.GetComponent<Button>();

            previewText = UiFactory.MakeText("Preview", root.transform, 444f, -236f, 384f, 58f, fontSize: 11, alignment: TextAnchor.UpperLeft);
            previewText.color = new Color(0.74f, 0.84f, 0.9f, 1f);
            previewText.text = "";

            substationWarperText = UiFactory.MakeButton("SubstationWarper", root.transform,
                444f, -296f, 384f, 22f, "子站翘曲器：消耗 1", OnToggleSubstationWarper);
            substationWarperText.fontSize = 11;

            Text boostLabel = UiFactory.MakeText("BoostLabel", root.transform, 444f, -322f, 384f, 20f, fontSize: 12);
            boostLabel.text = "跨星系助推（仅当前星系站；点击切换）";
            boostLabel.color = new Color(0.72f, 0.86f, 1f, 1f);
            // Four boost buttons per row, 96 px apart. For example, i = 6 gives x = 444 + 2 * 96 =
            // 636 and y = -344 - 24 = -368.
            for (int i = 0; i < MaxBoostButtons; i++)
            {
                int index = i;
                float x = 444f + (i % 4) * 96f;
                float y = -344f - (i / 4) * 24f;
                Text boost = UiFactory.MakeButton("Boost" + i, root.transform, x, y, 92f, 22f, "助推", () => OnToggleBoost(index));
                boost.fontSize = 11; boostButtonTexts[i] = boost;
                boostButtonObjects[i] = boost.transform.parent.gameObject; boostButtonObjects[i].SetActive(false);
            }

            // Gate column: target list filtered by star system.
            Text gateTitle = UiFactory.MakeText("GateTitle", root.transform, 444f, -394f, 246f, 22f, fontSize: 14);
            gateTitle.text = "星门跃迁";
            gateTitle.color = new Color(0.72f, 0.86f, 1f, 1f);
            gateTitleText = gateTitle;
            gateWarperText = UiFactory.MakeButton("GateWarper", root.transform, 700f, -394f, 128f, 22f,
                "翘曲器：消耗 1", OnToggleGateWarper);
            gateWarperText.fontSize = 11;
            gateFilterText = UiFactory.MakeButton("GateFilter", root.transform, 444f, -416f, 236f, 22f,
                "星系：全部 ▸", OnGateFilterNext);
            gateFilterText.fontSize = 11;
            // Index 0 pages backward and index 1 pages forward. Both stay hidden until there is
            // more than one page.
            for (int i = 0; i < MaxGatePageButtons; i++)
            {
                int index = i;
                Text page = UiFactory.MakeButton("GatePage" + i, root.transform,
                    686f + i * 66f, -416f, 62f, 22f, i == 0 ? "◀" : "▶", () => { if (index == 0) { OnGatePagePrev(); } else { OnGatePageNext(); } });
                page.fontSize = 11;
                gatePageTexts[i] = page;
                gatePageObjects[i] = page.transform.parent.gameObject;
                gatePageObjects[i].SetActive(false);
            }
            // Gate target list: two columns × four rows, paged.
            for (int i = 0; i < MaxGateButtons; i++)
            {
                int index = i;
                int col = i % 2;
                int row = i / 2;
                float x = 444f + col * 196f;
                float y = -444f - row * 32f;
                Text target = UiFactory.MakeButton("Gate" + i, root.transform, x, y, 184f, 30f, "空", () => OnGateTarget(index));
                target.fontSize = 10;
                target.lineSpacing = 0.9f;
                gateButtonTexts[i] = target;
                gateButtonObjects[i] = target.transform.parent.gameObject;
                gateButtonObjects[i].SetActive(false);
            }

            // Hover tooltip panel.
            GameObject tipObj = new GameObject("Tooltip", typeof(RectTransform), typeof(Image));
            RectTransform tipRt = UiFactory.Place(tipObj.transform as RectTransform, 444f, -612f, 384f, 124f);
            tipRt.SetParent(root.transform, false);
            Image tipBg = tipObj.GetComponent<Image>();
            tipBg.color = new Color(0.06f, 0.08f, 0.1f, 0.94f);
            tipBg.raycastTarget = false;
            tooltipText = UiFactory.MakeText("TooltipText", tipRt, 8f, -6f, 368f, 112f, fontSize: 12, alignment: TextAnchor.UpperLeft);
            tooltipText.color = new Color(0.82f, 0.9f, 0.96f, 1f);
            tooltipText.raycastTarget = false;
            tooltipText.text = "把鼠标放到按钮或输入框上，这里显示对应说明。";
            tooltipRoot = tipObj;

            // Hover tooltips.
            for (int i = 0; i < MaxGroupButtons; i++)
            {
                AttachTooltip(groupButtonTexts[i], "按星系折叠/展开星港列表；最多显示 4 个星系分组。");
            }
            for (int i = 0; i < MaxStationButtons; i++)
            {
                AttachTooltip(stationButtonTexts[i], "点击选中该星港：成为投放源/传送目标。星门目标与这里解耦。");
            }
            AttachTooltip(prevPage, "上一页星港。");
            AttachTooltip(nextPage, "下一页星港。");
            AttachTooltip(teleport, "把玩家传送到选中星港的甲板；单站传送会先释放当前站模型。");
            AttachTooltip(upgradeText, "消耗基础建站材料升级选中站。L1–L3 会扩大甲板，L4 后只提升储能/充能。");
            AttachTooltip(diag, "把星港/工厂/实体/电力状态写入 Player.log，排查异常时使用。");
            AttachTooltip(destroy, "销毁选中星港并释放显示；二次确认。本次游戏内销毁过后仍禁止存档，需重启再存。");
            AttachTooltip(prevStar, "切换到上一个目标恒星系。");
            AttachTooltip(nextStar, "切换到下一个目标恒星系。");
            AttachTooltip(targetStarText, "投放/星门的目标恒星系；旁边箭头切换。");
            // Input fields are reached through their text component. The Text overload of
            // AttachTooltip then moves up to that component's parent object.
            AttachTooltip(nameInput.textComponent, "新建星港时：留空 = 按「星系名-序号」自动命名；改名时：输入新名称后点「改名」，只改选中站。");
            AttachTooltip(rename, "把输入框里的名称应用到选中星港；输入框不会自动填入选中站名称。");
            AttachTooltip(orbitInput.textComponent, "目标轨道半径，单位 AU；0 = 自动找空轨道。范围 0.2–25 AU，间隔 0.1 AU。");
            AttachTooltip(autoBtn, "在目标恒星系找一条空闲轨道并填入输入框。");
            AttachTooltip(launchStarportText, "从选中站（没有站时从玩家位置）发射运输船，抵达目标轨道后才创建星港；首站免材料。");
            AttachTooltip(launchSubstationText, "从选中站发射子站运输船；耗 1/10 建站材料 + 单程跃迁能量，可选耗 1 翘曲器或能量加价。");
            AttachTooltip(substationWarperText, "子站发射时是否消耗 1 个翘曲器；不消耗时按同/跨星系规则增加能量。");
            AttachTooltipLabel(boostLabel, "跨星系投放时抽取当前星系星港的储能加速，最多抽到剩 40%；每 1 GJ +0.2 AU/s，封顶 60.15 AU/s。");
            for (int i = 0; i < MaxBoostButtons; i++)
            {
                AttachTooltip(boostButtonTexts[i], "选中/取消一座当前星系星港作为助推电源。");
            }
            AttachTooltipLabel(gateTitle, "星门跃迁：同星系 0.6 GJ + 0.0083 GJ/AU；跨星系 1 GJ + 0.5 GJ/ly。"
                + " 扣能目标站优先、当前站其次；不足失败且不扣翘曲器。"
                + " 速度 = 0.4167×曲速平方，夹 0.4167–30 ly/s，最短 1.5 秒。"
                + " 先垂直弹射 1500 m，再航渡，结束后落到目标甲板。");
            AttachTooltip(gateWarperText, "星门是否消耗 1 个翘曲器；不消耗时同星系每 AU +0.333%、跨星系每 ly +20% 能量。");
            AttachTooltip(gateFilterText, "在全部星系和已有星港的星系之间循环筛选目标。");
            for (int i = 0; i < MaxGatePageButtons; i++)
            {
                AttachTooltip(gatePageTexts[i], "星门目标列表翻页。");
            }
            for (int i = 0; i < MaxGateButtons; i++)
            {
                AttachTooltip(gateButtonTexts[i], "点击跃迁到该星港；二次确认。显示【类型 - 星系 / 星港ID】名称、费用。");
            }
            // Hidden at the end, so Toggle's SetActive(!activeSelf) opens it. built is set last,
            // so an exception anywhere above leaves it false.
            root.SetActive(false);
            built = true;
        }

        /// <summary>
        /// Three states. If a warper is required and one is held, the label is white. If one is
        /// required but missing, the label is reddish and tells the user to click to switch to an
        /// energy surcharge. If none is required, the label is amber.
        /// </summary>
        private void RefreshSubstationWarper()
        {
            if (substationWarperText == null) { return; }
            bool hasWarper = StarportManager.HasWarpers(GameMain.mainPlayer);
            if (StarportManager.SubstationConsumeWarper)
            {
                substationWarperText.text = hasWarper ? "子站翘曲器：消耗 1" : "子站翘曲器不足（点此改加价）";
                substationWarperText.color = hasWarper ? Color.white : new Color(1f, 0.55f, 0.45f, 1f);
            }
            else
            {
                substationWarperText.text = "子站翘曲器：不消耗（能量加价）";
                substationWarperText.color = new Color(1f, 0.82f, 0.4f, 1f);
            }
        }

        /// <summary>
        /// A launch label shows the armed text only while pendingAction holds its own key. The
        /// substation button is disabled only when a warper is required and the player has none.
        /// The starport button is never disabled here.
        /// </summary>
        private void RefreshLaunchButtons()
        {
            bool confirmStation = pendingAction == "launch:starport";
            bool confirmSub = pendingAction == "launch:substation";
            if (launchStarportText != null)
            {
                launchStarportText.text = confirmStation ? "再点确认 · 发射星港" : "发射星港";
                launchStarportText.color = confirmStation ? new Color(1f, 0.82f, 0.4f, 1f) : Color.white;
            }
            if (launchSubstationText != null)
            {
                launchSubstationText.text = confirmSub ? "再点确认 · 发射子站" : "发射子站";
                launchSubstationText.color = confirmSub ? new Color(1f, 0.82f, 0.4f, 1f) : Color.white;
            }
            if (launchSubstationButton != null)
            {
                launchSubstationButton.interactable = !StarportManager.SubstationConsumeWarper
                    || StarportManager.HasWarpers(GameMain.mainPlayer);
            }
        }

        /// <summary>
        /// Estimates travel for a launch to the target star without starting one. The orbit comes
        /// from the input, with 0 resolved through FindFreeOrbit. Departure is the selected
        /// station's deck centre, or the player's position when no station with a planet is
        /// selected. Distance in world units is divided by 40000 to get AU.
        /// </summary>
        private void RefreshPreview(StarportPlanet selected)
        {
            if (previewText == null) { return; }
            StarData target = StarportManager.DeploymentTargetStar;
            if (target == null) { previewText.text = ""; return; }
            float orbit;
            if (!float.TryParse(orbitInput.text, out orbit) || orbit < 0f) { orbit = 0f; }
            // An orbit of 0 or less after this lookup is taken to mean the target system has no
            // free orbit.
            if (orbit <= 0f) { orbit = StarportManager.FindFreeOrbit(target, 1f); }
            if (orbit <= 0f)
            {
                previewText.text = "目标星系没有空轨道";
                return;
            }
            VectorLF3 depart = selected != null && selected.Planet != null
                ? StarportManager.StationDeckCenter(selected)
                : (GameMain.mainPlayer != null ? GameMain.mainPlayer.uPosition : VectorLF3.zero);
            VectorLF3 dest = StarportManager.OrbitPoint(target, orbit);
            double au = (dest - depart).magnitude / 40000d;
            int effectiveLevel = selected != null ? selected.Level : 0;
            double storedGj = 0d;
            // Boost counts only for a launch to another system. The sum over boostStations stops
            // at MaxBoostGj.
            if (target != GameMain.localStar)
            {
                foreach (StarportPlanet station in boostStations)
                {
                    storedGj += StarportManager.BoostAvailableGj(station);
                    if (storedGj >= StarportManager.MaxBoostGj)
                    {
                        storedGj = StarportManager.MaxBoostGj;
                        break;
                    }
                }
            }
            // Speed is the level's base speed plus 0.2 AU/s per boost GJ, capped at
            // MaxDeploySpeedAuPerSec. For example, a base of 0.5 with 10 GJ of boost gives 2.5
            // unless the cap is lower. At that speed a 12 AU trip gives 4.8 s, shown as "5 秒".
            double speed = Math.Min(StarportManager.MaxDeploySpeedAuPerSec, StarportManager.DeploySpeedAuPerSec(effectiveLevel) + 0.2 * storedGj);
            // Keeps the division below off zero when the level base and the boost both come to
            // nothing.
            if (speed < 0.0001) { speed = 0.2; }
            double seconds = au / speed;
            // Free-material wording applies only when no station exists and no deployment is on
            // its way.
            bool firstStation = StarportManager.Starports.Count == 0 && StarportManager.Deployments.Count == 0;
            // The substation energy line is shown only when a station is selected. Without one,
            // launchGj stays 0 and the line is left out.
            double launchGj = selected != null ? StarportManager.SubstationLaunchEnergyGj(selected, target, orbit) : 0d;
            string warpNote = StarportManager.SubstationConsumeWarper
                ? (StarportManager.HasWarpers(GameMain.mainPlayer) ? " + 1 翘曲器" : " · 缺翘曲器")
                : "（不耗翘曲器，能量加价）";
            previewText.text = "目标轨道 " + orbit.ToString("0.##") + " AU" +
                " · 航程 " + au.ToString("0.##") + " AU" +
                " · 速度 " + speed.ToString("0.###") + " AU/s" +
                " · 约 " + FormatDuration(seconds) +
                (selected != null ? "\n子站耗能 " + launchGj.ToString("0.###") + " GJ" + warpNote
                    + "（源站储能 " + selected.EnergyStoredGj.ToString("0.##") + " GJ）" : "")
                + (firstStation
                    ? "\n首座星港免材料（之后星港 1×、子站 0.1× 基础材料）"
                    : "\n星港材料：" + StarportCosts.Describe(1d)
                        + "\n子站材料：" + StarportCosts.Describe(0.1));
        }

        /// <summary>
        /// Candidates are the local system's stations that have a planet, in Starports order. The
        /// first time any candidate exists, all of them are selected. After that the selection is
        /// only pruned to current candidates, so stations dropped after leaving a system are not
        /// re-added automatically.
        /// </summary>
        private void RefreshBoosts(StarportPlanet selected)
        {
            boostCandidates.Clear();
            if (GameMain.localStar != null)
            {
                for (int i = 0; i < StarportManager.Starports.Count; i++)
                {
                    StarportPlanet station = StarportManager.Starports[i];
                    if (station != null && station.Planet != null && station.Star == GameMain.localStar) { boostCandidates.Add(station); }
                }
            }
            if (!boostInitialized && boostCandidates.Count > 0)
            {
                boostInitialized = true;
                for (int i = 0; i < boostCandidates.Count; i++) { boostStations.Add(boostCandidates[i]); }
            }
            // Also drops any selected station that is null or no longer a candidate, so a launch
            // never draws on a station outside the current system.
            boostStations.RemoveWhere(station => station == null || !boostCandidates.Contains(station));
            for (int i = 0; i < MaxBoostButtons; i++)
            {
                bool has = i < boostCandidates.Count;
                boostButtonObjects[i].SetActive(has);
                if (!has) { continue; }
                StarportPlanet station = boostCandidates[i];
                bool active = boostStations.Contains(station);
                boostButtonTexts[i].text = (active ? "✓ " : "") + "⚡" + StarportManager.StationShortName(station) + " " + StarportManager.BoostAvailableGj(station).ToString("0.#") + "GJ";
                boostButtonTexts[i].color = active ? new Color(0.55f, 1f, 0.65f, 1f) : Color.white;
            }
        }

        private void OnToggleSubstationWarper()
        {
            StarportManager.SubstationConsumeWarper = !StarportManager.SubstationConsumeWarper;
            RefreshStatus();
        }

        /// <summary>
        /// HashSet.Remove returns false when the station was not selected, and in that case it is
        /// added. One click therefore flips membership.
        /// </summary>
        private void OnToggleBoost(int index)
        {
            if (index < 0 || index >= boostCandidates.Count) { return; }
            StarportPlanet station = boostCandidates[index];
            if (!boostStations.Remove(station)) { boostStations.Add(station); }
            RefreshStatus();
        }

        /// <summary>
        /// Builds the gate list in four steps: filter choices, target collection, sorting, then the
        /// page slice. It then refreshes the title, filter and warper labels and each target button
        /// with its quote, affordability and armed state. The current star is the star of the
        /// station the player stands in, or the local star otherwise.
        /// </summary>
        private void RefreshGateTargets(StarportPlanet selected)
        {
            StarportPlanet currentStation = StarportManager.FindPlayerStation(500f);
            StarData currentStar = currentStation != null ? currentStation.Star : GameMain.localStar;
            Player player = GameMain.mainPlayer;
            VectorLF3 playerPos = player != null ? player.uPosition : VectorLF3.zero;
            // Map star filters: all + stars of existing stations, current system first.
            gateFilterStars.Clear();
            for (int i = 0; i < StarportManager.Starports.Count; i++)
            {
                StarportPlanet station = StarportManager.Starports[i];
                if (station != null && station.Star != null && !gateFilterStars.Contains(station.Star)) { gateFilterStars.Add(station.Star); }
            }
            // If the current star hosts stations, it is moved to the front, so filter index 1 is
            // always the player's own system in that case.
            if (currentStar != null && gateFilterStars.Remove(currentStar)) { gateFilterStars.Insert(0, currentStar); }
            // The upper bound is Count rather than Count - 1 because index 0 is "all". For
            // example, with 3 stars, index 3 selects gateFilterStars[2]. If the list shrinks to 2,
            // the index clamps to 2.
            gateFilterIndex = Mathf.Clamp(gateFilterIndex, 0, gateFilterStars.Count);
            StarData filter = gateFilterIndex > 0 ? gateFilterStars[gateFilterIndex - 1] : null;
            gateAllTargets.Clear();
            for (int i = 0; i < StarportManager.Starports.Count; i++)
            {
                StarportPlanet station = StarportManager.Starports[i];
                // Stations without a planet are skipped, so every station target has a usable Key
                // and a planet to land on.
                if (station == null || station.Planet == null) { continue; }
                if (filter != null && station.Star != filter) { continue; }
                gateAllTargets.Add(new GateTarget { Station = station });
            }
            // Natural planets (same-system only).
            if (currentStation != null && (filter == null || filter == currentStar) && currentStar != null && currentStar.planets != null)
            {
                for (int i = 0; i < currentStar.planets.Length; i++)
                {
                    PlanetData planet = currentStar.planets[i];
                    if (planet != null && planet != currentStation.Planet
                        && planet.type != EPlanetType.Gas && !StarportManager.IsStation(planet))
                    {
                        bool exists = false;
                        // Guards against listing the same natural planet twice. Station targets
                        // have a null Planet, so they never match.
                        for (int j = 0; j < gateAllTargets.Count; j++)
                        {
                            if (gateAllTargets[j].Planet == planet) { exists = true; break; }
                        }
                        if (!exists) { gateAllTargets.Add(new GateTarget { Planet = planet }); }
                    }
                }
            }
            // Order: targets in the current system first; within it, stations before natural
            // planets; then by the star's distance from the player, with a null star sorted last;
            // finally by station Sequence or planet id.
            gateAllTargets.Sort((a, b) =>
            {
                bool currentA = a.Star == currentStar;
                bool currentB = b.Star == currentStar;
                if (currentA != currentB) { return currentA ? -1 : 1; }
                // Within the current system, stations before natural planets.
                if (currentA && currentB && a.IsPlanet != b.IsPlanet) { return a.IsPlanet ? 1 : -1; }
                double distA = a.Star != null ? (a.Star.uPosition - playerPos).magnitude : double.MaxValue;
                double distB = b.Star != null ? (b.Star.uPosition - playerPos).magnitude : double.MaxValue;
                int cmp = distA.CompareTo(distB);
                if (cmp != 0) { return cmp; }
                int idA = a.Station != null ? a.Station.Sequence : a.Planet.id;
                int idB = b.Station != null ? b.Station.Sequence : b.Planet.id;
                return idA.CompareTo(idB);
            });
            bool transiting = StarportManager.Instance != null && StarportManager.Instance.IsGateTransiting;
            // Ceiling division with a minimum of one page. For example, 17 targets give (17 + 7) /
            // 8 = 3 pages, and 0 targets still give page 1/1.
            int pages = Math.Max(1, (gateAllTargets.Count + MaxGateButtons - 1) / MaxGateButtons);
            gatePage = Mathf.Clamp(gatePage, 0, pages - 1);
            gateTargets.Clear();
            // During a transit no targets are sliced, so the button loop below hides every gate
            // button.
            if (!transiting)
            {
                for (int i = gatePage * MaxGateButtons;
                     i < gateAllTargets.Count && gateTargets.Count < MaxGateButtons;
                     i++)
                {
                    gateTargets.Add(gateAllTargets[i]);
                }
            }
            if (gateTitleText != null)
            {
                string at = currentStation != null ? " · 当前 " + StarportManager.StationId(currentStation) : " · 不在站内";
                gateTitleText.text = "星门跃迁 " + (gatePage + 1) + "/" + pages + at;
            }
            if (gateFilterText != null)
            {
                gateFilterText.text = "星系：" + (filter != null ? filter.displayName : "全部") + " ▸";
                gateFilterText.color = filter != null ? new Color(0.65f, 0.9f, 1f, 1f) : Color.white;
            }
            if (gateWarperText != null)
            {
                bool hasWarper = StarportManager.HasWarpers(player);
                gateWarperText.text = StarportManager.GateConsumeWarper
                    ? (hasWarper ? "翘曲器：消耗 1" : "翘曲器不足（点此改加价）")
                    : "翘曲器：不消耗（加价）";
                gateWarperText.color = StarportManager.GateConsumeWarper
                    ? (hasWarper ? Color.white : new Color(1f, 0.55f, 0.45f, 1f))
                    : new Color(1f, 0.82f, 0.4f, 1f);
            }
            // Page arrows appear only when there is more than one page.
            for (int i = 0; i < MaxGatePageButtons; i++)
            {
                bool show = pages > 1 && i < 2;
                gatePageObjects[i].SetActive(show);
                if (show) { gatePageTexts[i].text = i == 0 ? "◀" : "▶"; }
            }
            for (int i = 0; i < MaxGateButtons; i++)
            {
                bool has = i < gateTargets.Count;
                gateButtonObjects[i].SetActive(has);
                if (!has) { continue; }
                GateTarget target = gateTargets[i];
                // The station the player stands in stays listed but is greyed out and not
                // clickable, and it shows no cost.
                bool isCurrent = target.Station != null && target.Station == currentStation;
                double cost, distKm;
                bool warpEligible;
                StarportPlanet energyFrom;
                double energyAvail;
                if (target.IsPlanet)
                {
                    StarportManager.GatePlanetQuote(target.Planet, StarportManager.GateConsumeWarper,
                        out cost, out distKm, out warpEligible, out energyFrom, out energyAvail);
                }
                else
                {
                    StarportManager.GateQuote(target.Station, StarportManager.GateConsumeWarper,
                        out cost, out distKm, out warpEligible, out energyFrom, out energyAvail);
                }
                // The small tolerance makes an available energy equal to the cost, give or take
                // floating-point rounding, count as enough.
                bool hasEnergy = energyAvail + 0.000001 >= cost;
                bool enoughWarper = !StarportManager.GateConsumeWarper || StarportManager.HasWarpers(player);
                bool affordable = hasEnergy && enoughWarper;
                string key = target.Key;
                string typeName = target.IsPlanet ? "【行星 - " + (target.Star != null ? target.Star.displayName : "未知星系") + "】" :
                    "【" + StarportManager.StationTypeName(target.Station) + " - " + (target.Star != null ? target.Star.displayName : "未知星系") + " / " + StarportManager.StationId(target.Station) + "】";
                string name = target.IsPlanet ? target.Planet.displayName : StarportManager.StationShortName(target.Station);
                if (isCurrent)
                {
                    name += "（当前站）";
                }
                else
                {
                    name += " · " + cost.ToString("0.##") + " GJ" + (hasEnergy ? "" : " · 储能不足")
                        + (enoughWarper ? "" : " · 缺翘曲器") + (pendingAction == key ? " · 再点确认" : "");
                }
                gateButtonTexts[i].text = typeName + "\n" + name;
                gateButtonTexts[i].color = isCurrent ? new Color(0.55f, 0.58f, 0.62f, 0.8f)
                    : (pendingAction == key ? new Color(1f, 0.82f, 0.4f, 1f) : Color.white);
                Button button = gateButtonObjects[i].GetComponent<Button>();
                // A button is clickable only when it is not the current station, the target energy
                // covers the cost and any required warper is held.
                if (button != null) { button.interactable = !isCurrent && affordable; }
            }
        }

        private void OnGatePagePrev()
        {
            gatePage = Math.Max(0, gatePage - 1);
            RefreshStatus();
        }

        /// <summary>
        /// Uses gateAllTargets from the last refresh to find the last page, so the page cannot move
        /// past the end.
        /// </summary>
        private void OnGatePageNext()
        {
            int pages = Math.Max(1, (gateAllTargets.Count + MaxGateButtons - 1) / MaxGateButtons);
            gatePage = Math.Min(pages - 1, gatePage + 1);
            RefreshStatus();
        }

        private void OnToggleGateWarper()
        {
            StarportManager.GateConsumeWarper = !StarportManager.GateConsumeWarper;
            RefreshStatus();
        }

        /// <summary>
        /// Cycles through "all" and then each star. For example, with 2 stars the index goes 0, 1,
        /// 2, 0. The page resets so the new filter starts at its first page.
        /// </summary>
        private void OnGateFilterNext()
        {
            int count = gateFilterStars.Count;
            gateFilterIndex = count > 0 ? (gateFilterIndex + 1) % (count + 1) : 0;
            gatePage = 0;
            RefreshStatus();
        }

        /// <summary>
        /// index refers to the current page slice, not to gateAllTargets. The current-station check
        /// is repeated here, separately from the disabled button. The action picks a planet jump or
        /// a station jump from the target's kind.
        /// </summary>
        private void OnGateTarget(int index)
        {
            if (StarportManager.Instance == null || index < 0 || index >= gateTargets.Count) { return; }
            GateTarget target = gateTargets[index];
            if (target == null || (target.Station == null && target.Planet == null)) { return; }
            if (target.Station != null && target.Station == StarportManager.FindPlayerStation(500f))
            {
                StarportManager.Notify("你就在这座星港内，不能把它作为跃迁目标");
                return;
            }
            Confirm(target.Key, delegate { if (target.IsPlanet) { StarportManager.Instance.GateJumpToPlanet(target.Planet); } else { StarportManager.Instance.GateJump(target.Station); } RefreshStatus(); });
        }

        private void OnStationPagePrev()
        {
            stationPage = Math.Max(0, stationPage - 1);
            RefreshStatus();
        }

        private void OnStationPageNext()
        {
            int pages = Math.Max(1, (visibleStations.Count + MaxStationButtons - 1) / MaxStationButtons);
            stationPage = Math.Min(pages - 1, stationPage + 1);
            RefreshStatus();
        }

        /// <summary>
        /// Button index plus the page offset gives the list position. For example, page 1 and
        /// button 3 give 12 + 3 = 15. No refresh is called here, so the highlight updates on the
        /// next Update frame. The station's star is expanded so the selection stays visible.
        /// </summary>
        private void OnSelectStation(int index)
        {
            int realIndex = stationPage * MaxStationButtons + index;
            if (realIndex >= 0 && realIndex < visibleStations.Count)
            {
                StarportPlanet station = visibleStations[realIndex];
                StarportManager.SelectStation(station);
                if (station.Star != null) { expandedStars.Add(station.Star); }
            }
        }

        /// <summary>
        /// Flips whether the group's star is expanded. The next refresh rebuilds visibleStations
        /// from the result.
        /// </summary>
        private void OnToggleGroup(int index)
        {
            if (index < 0 || index >= groupStars.Count) { return; }
            StarData star = groupStars[index];
            if (!expandedStars.Remove(star)) { expandedStars.Add(star); }
            RefreshStatus();
        }

        private void OnTargetStarPrev()
        {
            StarportManager.CycleDeploymentTargetStarPrev();
            RefreshStatus();
        }

        private void OnTargetStarNext()
        {
            StarportManager.CycleDeploymentTargetStarNext();
            RefreshStatus();
        }

        /// <summary>
        /// The input is filled only when a free orbit is found, formatted to two decimals.
        /// Otherwise it keeps its value.
        /// </summary>
        private void OnAutoOrbit()
        {
            float orbit = StarportManager.FindFreeOrbit(StarportManager.DeploymentTargetStar, 1f);
            if (orbit > 0f) { orbitInput.text = orbit.ToString("0.##"); }
        }

        /// <summary>
        /// Redraws the whole panel. RefreshGroups must run first because it rebuilds
        /// visibleStations and clamps stationPage before the station buttons use them. The section
        /// refreshes at the end receive the same selected station. Before Build runs, status is
        /// null and nothing happens.
        /// </summary>
        private void RefreshStatus()
        {
            if (status == null)
            {
                return;
            }

            RefreshGroups();
            StarportPlanet selected = StarportManager.GetSelectedOrFirst();
            SyncNameInput(selected);
            RefreshSubstationWarper();

            if (targetStarText != null)
            {
                StarData target = StarportManager.DeploymentTargetStar;
                targetStarText.text = "目标：" + (target != null ? target.displayName + " (" + target.id + ")" : "-");
            }

            // With starports present but nothing selected, neither branch runs and the status
            // keeps its previous text.
            if (StarportManager.Starports.Count == 0)
            {
                status.text = "未创建星港\n点右侧「发射星港」，运输船抵达后才创建；首站免材料。";
            }
            else if (selected != null)
            {
                PlanetData planet = selected.Planet;
                int entityCount = (planet != null && planet.factory != null) ? planet.factory.entityCount : 0;
                string at = "";
                StarportPlanet atStation = StarportManager.FindPlayerStation(500f);
                if (atStation != null)
                {
                    at = " · 当前所在 " + StarportManager.StationDisplayName(atStation);
                }
                // The deck size is shown as twice DeckHalf on each side. For example, a DeckHalf
                // of 60 gives "120×120". Stored energy is shown against the capacity for the
                // station's level.
                status.text = selected.Label
                    + "  L" + selected.Level + (selected.IsSubstation ? " 子站" : " 星港")
                    + (selected.IsSubstation && selected.Parent != null ? " · 母港 " + StarportManager.StationDisplayName(selected.Parent) : "")
                    + "  id=" + (planet != null ? planet.id.ToString() : "?")
                    + "  " + (planet != null && planet.factoryLoaded ? "工厂已加载" : "工厂未加载")
                    + at + "\n"
                    + "实体 " + entityCount + " · 甲板 " + (selected.DeckHalf * 2f).ToString("0") + "×" +
                    (selected.DeckHalf * 2f).ToString("0") + " · 轨道 " + selected.OrbitRadiusAu.ToString("0.##") +
                    " AU · 储能 " + selected.EnergyStoredGj.ToString("0.##") + "/" +
                    StarportManager.StationEnergyCapacityForLevel(selected.Level).ToString("0") + " GJ";
                // During a gate transit, the progress percentage is put in front of the normal
                // status lines.
                if (StarportManager.Instance != null && StarportManager.Instance.IsGateTransiting)
                {
                    status.text = "星门航渡中 " + (StarportManager.Instance.GateTransitProgress * 100f).ToString("0") + "%\n" + status.text;
                }
            }

            int pages = Math.Max(1, (visibleStations.Count + MaxStationButtons - 1) / MaxStationButtons);
            stationPage = Mathf.Clamp(stationPage, 0, pages - 1);
            if (stationPageText != null)
            {
                stationPageText.text = "第 " + (stationPage + 1) + "/" + pages + " 页" +
                    (visibleStations.Count > MaxStationButtons ? "（共 " + visibleStations.Count + " 座）" : "");
            }
            int offset = stationPage * MaxStationButtons;
            for (int i = 0; i < MaxStationButtons; i++)
            {
                int realIndex = offset + i;
                // Slots past the end of the list, or holding null entries, are hidden.
                bool has = realIndex < visibleStations.Count && visibleStations[realIndex] != null;
                stationButtonObjects[i].SetActive(has);
                if (has)
                {
                    StarportPlanet station = visibleStations[realIndex];
                    stationButtonTexts[i].text = (station == selected ? "▶ " : "") + StarportManager.StationDisplayName(station);
                    stationButtonTexts[i].color = station == selected ? new Color(0.55f, 1f, 0.65f, 1f) : Color.white;
                }
            }

            if (upgradeText != null && selected != null)
            {
                // At or above MaxLevelFor, the button reads fully upgraded. Otherwise it names the
                // next level, and adds a size-capped note when the next level is 3 or more. For
                // example, L2 shows "升级 → L3（尺寸封顶）".
                int maxLevel = StarportManager.MaxLevelFor(selected);
                upgradeText.text = selected.Level >= maxLevel
                    ? "已满级 L" + selected.Level
                    : "升级 → L" + (selected.Level + 1) + (selected.Level + 1 >= 3 ? "（尺寸封顶）" : "");
            }

            RefreshDeployInfo();
            RefreshPreview(selected);
            RefreshBoosts(selected);
            RefreshGateTargets(selected);
            RefreshLaunchButtons();
            RefreshPlasmaStatus(selected);
        }

        /// <summary>
        /// Shows turrets against slots for the level, reserve against capacity, and total ammo.
        /// Manual loading is enabled only when the station's factory is loaded and a valid ammo
        /// item id exists. Without a selected station with a planet, the button is disabled.
        /// </summary>
        private void RefreshPlasmaStatus(StarportPlanet selected)
        {
            if (plasmaText == null) { return; }
            if (selected == null || selected.Planet == null)
            {
                plasmaText.text = "电浆炮：-";
                if (plasmaLoadButton != null) { plasmaLoadButton.interactable = false; }
                return;
            }
            int slots = StarportPlasma.CountForLevel(selected.Level);
            int turretCount = selected.PlasmaTurrets.Count;
            int cap = StarportPlasma.ReserveCapacity(selected);
            plasmaText.text = "炮 " + turretCount + "/" + slots
                + " · 库 " + selected.PlasmaAmmoReserve + "/" + cap
                + " · 总 " + StarportPlasma.TotalAmmo(selected);
            if (plasmaLoadButton != null)
            {
                plasmaLoadButton.interactable = selected.Planet.factoryLoaded && StarportPlasma.AmmoItemId > 0;
            }
        }

        private void SyncNameInput(StarportPlanet selected)
        {
            if (nameInput == null) { return; }
            if (lastSelected != selected)
            {
                // Never auto-fill the name with the selected station: clicking a station in
                // the list must not pre-populate the naming box. The box stays as the user
                // typed it (used by the build button for the next station; applied explicitly
                // by the Rename button). Focused boxes are never touched.
                if (!nameInput.isFocused) { nameInput.text = ""; }
                lastSelected = selected;
            }
            // The placeholder, not the text, names the selected station. The hint is then visible
            // only while the box is empty and never ends up in a launch or a rename.
            Text placeholder = nameInput.placeholder as Text;
            if (placeholder != null)
            {
                placeholder.text = selected != null
                    ? "留空自动命名（当前 " + StarportManager.StationShortName(selected) + "）"
                    : "留空自动命名";
            }
        }

        /// <summary>
        /// Rebuilds the group buttons and visibleStations from Starports each refresh. On first
        /// initialization, the local star's group is expanded if it has stations, otherwise the
        /// first group is.
        /// </summary>
        private void RefreshGroups()
        {
            StarData localStar = GameMain.localStar;
            groupStars.Clear();
            for (int i = 0; i < StarportManager.Starports.Count; i++)
            {
                StarportPlanet station = StarportManager.Starports[i];
                if (station != null && station.Star != null && !groupStars.Contains(station.Star)) { groupStars.Add(station.Star); }
            }
            if (localStar != null && groupStars.Remove(localStar)) { groupStars.Insert(0, localStar); }
            if (!groupsInitialized && groupStars.Count > 0)
            {
                groupsInitialized = true; expandedStars.Clear();
                if (localStar != null && groupStars.Contains(localStar)) { expandedStars.Add(localStar); } else { expandedStars.Add(groupStars[0]); }
            }
            // With more groups than buttons, the extra groups cannot be toggled, so every group is
            // force-expanded to keep all stations reachable.
            if (groupStars.Count > MaxGroupButtons)
            {
                for (int i = 0; i < groupStars.Count; i++) { expandedStars.Add(groupStars[i]); }
            }
            for (int i = 0; i < MaxGroupButtons; i++)
            {
                bool has = i < groupStars.Count;
                groupButtonObjects[i].SetActive(has);
                if (!has) { continue; }
                StarData star = groupStars[i]; int count = 0;
                for (int j = 0; j < StarportManager.Starports.Count; j++)
                {
                    StarportPlanet station = StarportManager.Starports[j];
                    if (station != null && station.Star == star) { count++; }
                }
                bool expanded = expandedStars.Contains(star);
                // A null displayName falls back to a label built from the star id. The count is
                // the number of stations in that system.
                groupButtonTexts[i].text = (expanded ? "▼ " : "▶ ") + (star.displayName ?? "星" + star.id) + " (" + count + ")";
                groupButtonTexts[i].color = expanded ? new Color(0.65f, 0.9f, 1f, 1f) : new Color(0.62f, 0.66f, 0.7f, 1f);
            }
            visibleStations.Clear();
            StarportManager.GetSelectedOrFirst();
            for (int i = 0; i < StarportManager.Starports.Count; i++)
            {
                StarportPlanet station = StarportManager.Starports[i];
                if (station != null && expandedStars.Contains(station.Star)) { visibleStations.Add(station); }
            }
            // Clamped here too, because the stations on the current page may have just collapsed
            // away.
            int pages = Math.Max(1, (visibleStations.Count + MaxStationButtons - 1) / MaxStationButtons);
            stationPage = Mathf.Clamp(stationPage, 0, pages - 1);
        }

        /// <summary>
        /// Lists at most the first three deployments. Remaining time is RemainingAu divided by
        /// speed, or 0 when the speed is near zero. For example, 6 AU at 0.3 AU/s gives "20 秒".
        /// Boost is shown only above 0.01 GJ, and null entries still use up one of the three slots.
        /// </summary>
        private void RefreshDeployInfo()
        {
            if (deployInfo == null) { return; }
            int count = StarportManager.Deployments.Count;
            if (count == 0) { deployInfo.text = "没有在途运输船"; return; }
            string text = "在途 " + count + " 艘：\n";
            for (int i = 0; i < count && i < 3; i++)
            {
                StarportDeployment d = StarportManager.Deployments[i];
                if (d == null) { continue; }
                text += (d.IsSubstation ? "子站" : "星港") + " → " + (d.TargetStar != null ? d.TargetStar.displayName : "?") +
                    " " + d.OrbitAu.ToString("0.##") + " AU · " + (d.Progress * 100f).ToString("0") +
                    "% · " + d.SpeedAuPerSec.ToString("0.###") + " AU/s · 剩 " + FormatDuration(d.SpeedAuPerSec > 0.0001 ? d.RemainingAu / d.SpeedAuPerSec : 0d) + (d.BoostGj > 0.01 ? " · 助推 " + d.BoostGj.ToString("0.##") + " GJ" : "") + "\n";
            }
            deployInfo.text = text;
        }
    }
}
