/*
 * Runs the star port feature from one persistent MonoBehaviour. Update drives gate transits,
 * landing correction, deck panning, energy charging, deployment flights, factory loading and
 * renderer upkeep each frame; LateUpdate refreshes the starmap labels. Live stations sit in the
 * static Starports list, ships in flight in Deployments, and retired factory slots in
 * RetiredPlanets, and ClearSessionState empties all three. BeginDeployment validates a launch and
 * pays for it, and CompleteDeployment turns the arrived ship into a station. Gate jumps pay up
 * front, lock the controller, eject 1500 units, fly, and then land through TeleportToStation or
 * CompleteGateJumpToPlanet, both of which give control back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PelleRex.Starport.Deployment;
using PelleRex.Starport.Starmap;
using PelleRex.Starport.UI;
using PelleRex.Starport.World;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace PelleRex.Starport
{
	public class StarportManager : MonoBehaviour
	{
		public const int MaxStarportLevel = 7;
		public const int MaxSubstationLevel = 1;
		/// <summary>
		/// UpdateStationEnergy multiplies this by level squared, with a minimum level of 1. An L3
		/// station therefore charges at 270 MW, which is 0.27 GJ per second.
		/// </summary>
		public const double StationEnergyMwPerLevel = 30.0;
		public const double GateBaseEnergyGj = 1.0;
		public const double GateEnergyPerLyGj = 0.5;
		public const double GateSameSystemBaseGj = 0.6;
		public const double GateSameSystemPerAuGj = 0.0083;
		public const int GateWarperCost = 1;
		/// <summary>
		/// Each boost GJ adds 0.2 AU/s, so 298 GJ adds 59.6 AU/s. Together with the L7 base of 0.55
		/// AU/s that equals MaxDeploySpeedAuPerSec exactly.
		/// </summary>
		public const double MaxBoostGj = 298.0;
		public const float MaxDeploySpeedAuPerSec = 60.15f;
		public const int WarperItemId = 1210;
		public const int ShipItemId = 5002;

		/// <summary>
		/// Holds every live station. Most lookups below scan this list linearly, and selection is
		/// valid only for members of it.
		/// </summary>
		public static readonly List<StarportPlanet> Starports = new List<StarportPlanet>();
		/// <summary>
		/// Ships in flight. UpdateDeployments removes each one once its EndTick is reached.
		/// </summary>
		public static readonly List<StarportDeployment> Deployments = new List<StarportDeployment>();
		/// <summary>
		/// Host planets whose factory slot DestroyStation retired. They are kept so
		/// ClearSessionState can reset their factoryLoaded flag and destroy their objects.
		/// </summary>
		internal static readonly List<PlanetData> RetiredPlanets = new List<PlanetData>();

		/// <summary>
		/// A writable reference to the backing field of GameData.localPlanet. ClearLocalPlanet sets
		/// it to null directly, which is the path used for stations instead of LeavePlanet.
		/// </summary>
		private static readonly AccessTools.FieldRef<GameData, PlanetData> LocalPlanetField = AccessTools.FieldRefAccess<GameData, PlanetData>("<localPlanet>k__BackingField");

		// The currently selected station; GetSelectedOrFirst falls back to the first one.
		public StarportPlanet Selected { get; private set; }

		private static StarData deploymentTargetStar;
		public static StarData DeploymentTargetStar
		{
			get
			{
				// A null target, or one from a replaced galaxy, falls back to the local star, so
				// callers never see a star from an earlier galaxy. The result can still be null
				// when there is no local star.
				if (!IsStarInCurrentGalaxy(deploymentTargetStar))
				{
					deploymentTargetStar = GameMain.localStar;
				}

				return deploymentTargetStar;
			}
		}

		// Gate ejection/lock state.
		private StarportPlanet gateTransitSource;
		private StarportPlanet gateTransitTarget;
		/// <summary>
		/// Set instead of gateTransitTarget for a jump to an ordinary planet. While a transit runs,
		/// only one of the two is set.
		/// </summary>
		private PlanetData gateTransitPlanet;
		private long gateTransitStartTick;
		private long gateTransitEndTick;
		/// <summary>
		/// Tick layout: eject for 90 ticks after the start, then fly until gateTransitEndTick. A
		/// 150-tick flight started at tick 1000 ejects until 1090 and arrives at 1240.
		/// </summary>
		private long gateEjectEndTick;
		private VectorLF3 gateEjectFrom;
		private VectorLF3 gateEjectTo;
		private Vector3 gateEjectUp;
		/// <summary>
		/// The disableController value from before the jump. RestoreGateTransitController puts it
		/// back.
		/// </summary>
		private bool gateTransitPrevDisableController;
		/// <summary>
		/// Ensures the source station's renderers are released only once, on the first flight
		/// frame.
		/// </summary>
		private bool gateTransitSourceReleased;
		/// <summary>
		/// True only while this object holds the disableController override. It makes restoring
		/// happen once, so later calls cannot overwrite newer values.
		/// </summary>
		private bool gateTransitHoldingController;

		/// <summary>
		/// The station whose deck StabilizeLanding keeps the player on until landingLockUntil,
		/// which DoTeleport sets to 300 ticks ahead.
		/// </summary>
		private StarportPlanet landingTarget;
		private long landingLockUntil;
		/// <summary>
		/// The snap spacing for SnapDeck. The deck-plane spacing is multiplied by gridSize, while
		/// path heights always use the base step.
		/// </summary>
		public const float DeckGridStep = 1.3333333f;

		private static string notice = "";
		/// <summary>
		/// Unscaled time until which OnGUI draws the notice. Notify sets it 6 seconds ahead.
		/// </summary>
		private static float noticeUntil;
		/// <summary>
		/// Only ever increases. Stations compare their RenderVersion with it, and the label code
		/// compares its own copy, so any change triggers a rebuild.
		/// </summary>
		private static int gpuResetVersion;
		/// <summary>
		/// The highest sequence handed out or restored. NextSequence also scans live records, so a
		/// number already on disk is never reused.
		/// </summary>
		private static int sequenceCounter;
		private StarportPanel panel;
		/// <summary>
		/// When false, gate jumps skip the warper and pay a distance-scaled energy markup instead.
		/// SubstationConsumeWarper does the same for substation launches.
		/// </summary>
		public static bool GateConsumeWarper = true;
		public static bool SubstationConsumeWarper = true;

		public bool IsGateTransiting => gateTransitTarget != null || gateTransitPlanet != null;

		public float GateTransitProgress
		{
			get
			{
				if ((gateTransitTarget == null && gateTransitPlanet == null) || gateTransitEndTick <= gateTransitStartTick)
				{
					return 0f;
				}

				// Covers eject and flight together. With start 1000 and end 1240, tick 1120 gives
				// 120 / 240 = 0.5.
				return Mathf.Clamp01((GameMain.gameTick - gateTransitStartTick) / (float)(gateTransitEndTick - gateTransitStartTick));
			}
		}

		public static int GpuResetVersion => gpuResetVersion;

		public static void OnGpuReset()
		{
			gpuResetVersion++;
		}

		private void OnGUI()
		{
			// Nothing is drawn once the 6-second window has passed or when no message is set.
			if (Time.unscaledTime >= noticeUntil || string.IsNullOrEmpty(notice))
			{
				return;
			}

			// Building a new style from the skin's label style leaves the shared skin's wrapping
			// and font size unchanged.
			GUIStyle style = new GUIStyle(GUI.skin.label);
			style.wordWrap = true;
			style.fontSize = 12;
			// The box spans the screen width minus 40, capped at 1800, with a fixed height of 140.
			GUI.Label(new Rect(20f, 20f, Mathf.Min(Screen.width - 40f, 1800f), 140f), notice, style);
		}

		public static StarportManager Instance { get; private set; }

		private void Awake()
		{
			// The latest Awake owns the static Instance. DontDestroyOnLoad keeps this object, its
			// panel and the deployment ships parented to it alive across scene loads.
			Instance = this;
			panel = gameObject.AddComponent<StarportPanel>();
			Object.DontDestroyOnLoad(gameObject);
		}

		private void OnDestroy()
		{
			// Gives control back if the manager is destroyed during a transit.
			RestoreGateTransitController();
			if (Instance == this)
			{
				Instance = null;
			}
		}

		private void Update()
		{
			if (GameMain.instance == null || GameMain.data == null || !GameMain.isRunning)
			{
				return;
			}

			try
			{
				// An exception in the transit step is logged and cancels the transit. That path
				// also restores disableController, so the player is not left locked.
				UpdateGateTransit();
			}
			catch (Exception ex)
			{
				Plugin.Log.LogError("[Starport] 星门航渡异常：" + ex);
				CancelGateTransit("星门航渡异常，已中断并解锁；详见 Player.log");
			}

			HandleHotkeys();
			// Everything below needs a local star, so it is skipped while the player is outside
			// any system.
			if (GameMain.localStar == null)
			{
				return;
			}

			// UpdateOrbit runs first so later steps read this frame's planet positions through
			// StationDeckCenter and the host planets.
			UpdateOrbit();
			StabilizeLanding();
			UpdatePlanetViewPan();
			UpdateStationEnergy(Time.deltaTime);
			UpdateDeployments();
			EnsureNearbyStationFactory();
			EnsureStationInfrastructure();
			RefreshNearbyStation();
			CleanupDistantStationRenderers();
		}

		private void LateUpdate()
		{
			if (GameMain.instance == null || GameMain.data == null || !GameMain.isRunning)
			{
				return;
			}

			// Labels update after every Update has run, so they see the positions set this frame.
			StarportSpaceLabels.UpdateAll();
		}

		public static void Notify(string message)
		{
			notice = message;
			// Each call replaces the previous notice and restarts the 6-second window. The message
			// is also written to the log.
			noticeUntil = Time.unscaledTime + 6f;
			Plugin.Log.LogInfo("[Starport] " + message);
		}

		public static void ClearLocalPlanet()
		{
			if (GameMain.data != null)
			{
				LocalPlanetField(GameMain.data) = null;
			}
		}

		private static void ResetBuildMenuForUnload()
		{
			UIGame uiGame = UIRoot.instance != null ? UIRoot.instance.uiGame : null;
			UIBuildMenu buildMenu = uiGame != null ? uiGame.buildMenu : null;
			if (buildMenu == null)
			{
				return;
			}

			try
			{
				int category = buildMenu.currentCategory;
				bool wasOpen = buildMenu.active;
				if (category != 0)
				{
					buildMenu.SetCurrentCategory(0);
				}

				buildMenu._Close();
				if (wasOpen || category != 0)
				{
					Plugin.Log.LogInfo("[Starport] 起飞前收起建造栏 category=" + category);
				}
			}
			catch (Exception ex)
			{
				Plugin.Log.LogWarning("[Starport] 起飞前收起建造栏失败：" + ex.Message);
			}
		}

		private static void UnloadLocalPlanetForGate(string reason)
		{
			if (GameMain.data == null || GameMain.data.localPlanet == null)
			{
				return;
			}

			PlanetData departure = GameMain.data.localPlanet;
			ResetBuildMenuForUnload();
			if (IsStation(departure))
			{
				// Renderers are released while planet.factory still exists, because
				// ReleaseStationRenderers does nothing without a factory.
				ReleaseStationRenderers(departure);
				if (departure.factoryLoaded)
				{
					departure.UnloadFactory();
				}

				ClearLocalPlanet();
				if (GameMain.mainPlayer != null)
				{
					GameMain.mainPlayer.planetId = 0;
				}
			}
			else
			{
				GameMain.data.LeavePlanet();
			}

			Plugin.Log.LogInfo("[Starport] 星门起飞卸载当前星球 id=" + departure.id + " " + departure.displayName + " reason=" + reason);
		}

		// Select a star port by reference (the starmap list does this on a row left-click).
		public static void SelectStation(StarportPlanet station)
		{
			// Stations outside Starports are ignored, so Selected never points at a removed
			// station.
			if (station == null || !Starports.Contains(station))
			{
				return;
			}

			Instance.Selected = station;
		}

		public void LoadPlasmaAmmo()
		{
			StarportPlanet station = GetSelectedOrFirst();
			string message;
			// The message is shown whatever the outcome of loading.
			StarportPlasma.LoadFromPlayer(station, out message);
			Notify(message);
		}

		private static void CycleDeploymentTargetStar(int direction)
		{
			GalaxyData galaxy = GameMain.galaxy;
			if (galaxy == null || galaxy.stars == null || galaxy.stars.Length == 0)
			{
				return;
			}

			StarData[] stars = galaxy.stars;
			// Stays -1 when the current target is not in the array. Stepping +1 then begins at
			// index 0.
			int startIndex = -1;
			StarData current = DeploymentTargetStar;
			for (int i = 0; i < stars.Length; i++)
			{
				if (stars[i] == current)
				{
					startIndex = i;
					break;
				}
			}

			int step = direction >= 0 ? 1 : -1;
			// tries runs up to stars.Length, so a found current star is checked last and may be
			// chosen again.
			for (int tries = 1; tries <= stars.Length; tries++)
			{
				// For example, with 5 stars, the current star at index 0 and a direction of -1,
				// the first try gives (0 - 1) % 5 = -1, which wraps to 4.
				int index = (startIndex + step * tries) % stars.Length;
				if (index < 0)
				{
					index += stars.Length;
				}

				StarData candidate = stars[index];
				if (candidate != null && candidate.planetCount > 0)
				{
					deploymentTargetStar = candidate;
					return;
				}
			}
		}

		public static void CycleDeploymentTargetStarNext()
		{
			CycleDeploymentTargetStar(1);
		}

		public static void CycleDeploymentTargetStarPrev()
		{
			CycleDeploymentTargetStar(-1);
		}

		private void UpdateDeployments()
		{
			if (GameMain.data == null)
			{
				return;
			}

			// Walking backwards lets RemoveAt drop entries without skipping any. A finished
			// deployment leaves the list before CompleteDeployment runs, so it no longer counts in
			// checks based on Deployments.
			for (int i = Deployments.Count - 1; i >= 0; i--)
			{
				StarportDeployment deployment = Deployments[i];
				if (deployment == null)
				{
					Deployments.RemoveAt(i);
					continue;
				}

				// The ship is moved even on its final tick, and CompleteDeployment then destroys
				// it.
				UpdateDeploymentShip(deployment);
				if (GameMain.gameTick >= deployment.EndTick)
				{
					Deployments.RemoveAt(i);
					CompleteDeployment(deployment);
				}
			}
		}

		private void UpdateDeploymentShip(StarportDeployment deployment)
		{
			if (deployment.Ship == null)
			{
				return;
			}

			float t = Mathf.Clamp01(deployment.Progress);
			// A straight-line interpolation in universe space by Progress, converted to scene
			// coordinates through relativePos and relativeRot. Every object here gets its Unity
			// position the same way.
			VectorLF3 shipUPos = deployment.SourceUPos + (deployment.TargetUPos - deployment.SourceUPos) * t;
			Vector3 localPos = Maths.QInvRotateLF(GameMain.data.relativeRot, shipUPos - GameMain.data.relativePos);
			deployment.Ship.transform.position = localPos;
			VectorLF3 direction = deployment.TargetUPos - deployment.SourceUPos;
			Vector3 dir = new Vector3((float)direction.x, (float)direction.y, (float)direction.z);
			// LookRotation needs a non-zero direction, so a source and target at the same point
			// keep the current rotation.
			if (dir.sqrMagnitude > 0.001f)
			{
				deployment.Ship.transform.rotation = Quaternion.LookRotation(dir.normalized, Vector3.up);
			}
		}

		private GameObject CreateDeploymentShip()
		{
			GameObject ship = new GameObject("StarportDeploymentShip");
			ship.layer = 9;
			ItemProto proto = LDB.items.Select(ShipItemId);
			PrefabDesc desc = proto != null ? proto.prefabDesc : null;
			Mesh mesh = null;
			Material[] mats = null;
			float scale = 4f;
			if (desc != null && desc.lodMeshes != null && desc.lodMeshes.Length > 0)
			{
				mesh = desc.lodMeshes[0];
				if (mesh != null)
				{
					// Scales the mesh so its bounds diagonal becomes 4 units; a mesh 20 units
					// across gets a scale of 0.2. The 0.1 floor limits the scale-up to 40.
					scale = 4f / Mathf.Max(0.1f, mesh.bounds.size.magnitude);
				}
			}

			if (desc != null && desc.lodMaterials != null && desc.lodMaterials.Length > 0)
			{
				mats = desc.lodMaterials[0];
			}

			if (mesh != null)
			{
				MeshFilter filter = ship.AddComponent<MeshFilter>();
				filter.sharedMesh = mesh;
				MeshRenderer renderer = ship.AddComponent<MeshRenderer>();
				if (mats != null)
				{
					renderer.sharedMaterials = mats;
				}

				renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
				renderer.receiveShadows = false;
			}
			else
			{
				GameObject primitive = GameObject.CreatePrimitive(PrimitiveType.Capsule);
				primitive.name = "FallbackShip";
				primitive.transform.SetParent(ship.transform, false);
				primitive.transform.localScale = new Vector3(1.2f, 3f, 1.2f);
				Destroy(primitive.GetComponent<Collider>());
			}

			ship.transform.localScale = Vector3.one * scale;
			// Parented under the persistent manager with its world position kept, so the ship
			// survives scene loads along with the manager.
			ship.transform.SetParent(transform, true);
			return ship;
		}

		private void CompleteDeployment(StarportDeployment deployment)
		{
			if (deployment.Ship != null)
			{
				Object.Destroy(deployment.Ship);
				deployment.Ship = null;
			}

			if (deployment.TargetStar == null)
			{
				return;
			}

			// A deployment without a positive sequence gets a fresh one here.
			int sequence = deployment.Sequence > 0 ? deployment.Sequence : NextSequence();
			// The factory takes the deck half-size, so a 100 m deck passes 50.
			StarportPlanet station = StarportPlanetFactory.Create(deployment.TargetStar, sequence, deployment.OrbitAu, deployment.DeckSize * 0.5f);
			if (station == null)
			{
				Notify("运输船抵达，但创建星港失败，见 Player.log");
				return;
			}

			station.Level = deployment.Level;
			station.IsSubstation = deployment.IsSubstation;
			station.Parent = deployment.Parent;
			// The station starts full: an L1 port gets 16 GJ and an L0 substation gets 8 GJ.
			station.EnergyStoredGj = StationEnergyCapacityForLevel(deployment.Level);
			station.ViewPan = Vector3.zero;
			// The fallback name is the star's display name, or the built-in default, followed by a
			// two-digit sequence. Sequence 7 gives the suffix -07.
			string fallback = (string.IsNullOrEmpty(deployment.TargetStar.displayName) ? "星港" : deployment.TargetStar.displayName) + "-" + sequence.ToString("00");
			string name = string.IsNullOrEmpty(deployment.RequestedName) ? fallback : deployment.RequestedName.Trim();
			ApplyStationName(station, name);
			SelectStation(station);
			StarportStarmap.RefreshOpen();
			Notify("运输船已抵达，" + (station.IsSubstation ? "子站" : "星港") + "创建完成：" + station.Label + "（" + (station.DeckHalf * 2f).ToString("0") + " m）");
		}

		public bool BeginDeployment(bool substation, float orbitAu, string requestedName)
		{
			return BeginDeployment(DeploymentTargetStar, substation, orbitAu, requestedName, null);
		}

		public bool BeginDeployment(StarData star, bool substation, float orbitAu, string requestedName)
		{
			return BeginDeployment(star, substation, orbitAu, requestedName, null);
		}

		public bool BeginDeployment(StarData star, bool substation, float orbitAu, string requestedName, IList<StarportPlanet> boostStations)
		{
			Player player = GameMain.mainPlayer;
			if (player == null || star == null)
			{
				Notify("没有目标恒星/玩家，无法投放");
				return false;
			}

			// Substations start at L0 with a 50 m deck, and ports start at L1 with a 100 m deck.
			int level = substation ? 0 : 1;
			int deckSize = DeckSizeForLevel(level);
			int existingInTarget = 0;
			for (int i = 0; i < Starports.Count; i++)
			{
				if (Starports[i] != null && ReferenceEquals(Starports[i].Star, star))
				{
					existingInTarget++;
				}
			}

			for (int i = 0; i < Deployments.Count; i++)
			{
				if (Deployments[i] != null && ReferenceEquals(Deployments[i].TargetStar, star))
				{
					existingInTarget++;
				}
			}

			// The cap counts built stations and ships already heading to this star together, so at
			// most 8 can exist or be in flight per system.
			if (existingInTarget >= 8)
			{
				Notify("本星系已有/在途 8 座星港，达到上限");
				return false;
			}

			// The selected station is the launch source; a substation needs one.
			StarportPlanet selected = GetSelectedOrFirst();
			// A selected station without a host planet or star is dropped, which makes the launch
			// start from the player.
			if (selected != null && (selected.Planet == null || selected.Star == null))
			{
				selected = null;
			}

			if (substation && selected == null)
			{
				Notify("子站必须从一座已建好的星港投放，先选一座星港");
				return false;
			}

			// Only substation launches can use a warper. Port launches never take one.
			bool useWarper = substation && SubstationConsumeWarper;
			if (useWarper && !HasWarpers(player))
			{
				Notify("缺少 1 个翘曲器；可关闭“子站翘曲器”改为能量加价");
				return false;
			}

			if (orbitAu <= 0f)
			{
				// An orbit of 0 or less asks for automatic placement: the nearest free slot to 15
				// AU for substations, or to 1 AU for ports.
				orbitAu = FindFreeOrbit(star, substation ? 15f : 1f);
				if (orbitAu <= 0f)
				{
					Notify("本星系没有可用空轨道（0.2..25 AU，间隔 0.1 AU）");
					return false;
				}
			}

			if (orbitAu < 0.2f || orbitAu > 25f)
			{
				Notify("轨道需在 0.2..25 AU");
				return false;
			}

			// Snaps to the 0.1 AU grid that FindFreeOrbit also uses, so 3.47 becomes 3.5. The
			// clamps that follow only guard the 0.2 and 25 AU edges.
			orbitAu = Mathf.Round(orbitAu * 10f) / 10f;
			if (orbitAu < 0.2f)
			{
				orbitAu = 0.2f;
			}

			if (orbitAu > 25f)
			{
				orbitAu = 25f;
			}

			string reason;
			if (!IsOrbitFree(star, orbitAu, out reason))
			{
				// The suggested alternative is the free slot nearest to the rejected orbit.
				float alt = FindFreeOrbit(star, orbitAu);
				Notify("轨道 " + orbitAu.ToString("0.##") + " AU 不可用：" + reason + (alt > 0f ? "；最近的空轨道约 " + alt.ToString("0.##") + " AU" : ""));
				return false;
			}

			// The very first launch of a session, with no stations and no ships in flight, skips
			// the build cost.
			bool firstStation = Starports.Count == 0 && Deployments.Count == 0;
			VectorLF3 sourceUPos = selected != null && selected.Planet != null ? StationDeckCenter(selected) : player.uPosition;
			VectorLF3 targetUPos = OrbitPoint(star, orbitAu);
			// Universe units convert to AU at 40000 per AU, so 80000 units is 2 AU.
			double distanceAu = (targetUPos - sourceUPos).magnitude / 40000.0;
			double energyGj = 0.0;
			if (substation)
			{
				if (selected == null)
				{
					Notify("发射子站需要先在列表中选中一座源星港");
					return false;
				}

				// The source station pays an energy price like a gate jump to the target orbit,
				// with the warper choice made above.
				energyGj = SubstationLaunchEnergyGj(selected, star, orbitAu, useWarper);
				if (selected.EnergyStoredGj < energyGj)
				{
					Notify("源星港储能不足，需要 " + energyGj.ToString("0.###") + " GJ");
					return false;
				}
			}

			// A substation passes a tenth of a port's cost factor to StarportCosts.Consume.
			double cost = substation ? 0.1 : 1.0;
			string consumeReason;
			if (!firstStation && !StarportCosts.Consume(cost, out consumeReason))
			{
				Notify("建站资源不足：" + consumeReason);
				return false;
			}

			// Source energy is taken only after Consume succeeded, so a resource failure leaves
			// the store untouched.
			if (selected != null && energyGj > 0.0)
			{
				selected.EnergyStoredGj -= energyGj;
			}

			if (useWarper)
			{
				int itemId;
				player.mecha.warpStorage.TakeItem(WarperItemId, 1, out itemId);
			}

			double boostGj = 0.0;
			// Boost energy applies only to launches into another system, and only stations in the
			// local system contribute. Each gives what BoostAvailableGj allows until MaxBoostGj is
			// reached; two stations with 200 and 150 GJ to spare give 200 and 98.
			if (!ReferenceEquals(star, GameMain.localStar) && boostStations != null)
			{
				for (int i = 0; i < boostStations.Count && boostGj < MaxBoostGj; i++)
				{
					StarportPlanet boost = boostStations[i];
					if (boost != null && ReferenceEquals(boost.Star, GameMain.localStar))
					{
						double available = BoostAvailableGj(boost);
						double take = Math.Min(available, MaxBoostGj - boostGj);
						if (take <= 0.0)
						{
							continue;
						}

						boost.EnergyStoredGj -= take;
						boostGj += take;
					}
				}
			}

			int sourceLevel = selected != null ? selected.Level : 0;
			// Speed is the source-level base plus 0.2 AU/s per boost GJ, capped at 60.15. An L0
			// source (0.2 AU/s) with a 9.8 GJ boost reaches about 2.16 AU/s.
			double speed = Math.Min(MaxDeploySpeedAuPerSec, DeploySpeedAuPerSec(sourceLevel) + 0.2 * boostGj);
			// Ticks run at 60 per second: 21.6 AU at 2.16 AU/s gives 10 s, which is about 600
			// ticks.
			long ticks = (long)Math.Ceiling(distanceAu / speed * 60.0);
			// Every flight lasts at least 60 ticks, even for very short distances.
			if (ticks < 60L)
			{
				ticks = 60L;
			}

			StarportDeployment deployment = new StarportDeployment
			{
				TargetStar = star,
				Sequence = NextSequence(),
				OrbitAu = orbitAu,
				DeckSize = deckSize,
				Level = level,
				IsSubstation = substation,
				Parent = substation ? selected : null,
				SourceLevel = sourceLevel,
				BoostGj = boostGj,
				RequestedName = requestedName,
				SourceUPos = sourceUPos,
				TargetUPos = targetUPos,
				DistanceAu = distanceAu,
				SpeedAuPerSec = speed,
				StartTick = GameMain.gameTick,
				EndTick = GameMain.gameTick + ticks
			};
			deployment.Ship = CreateDeploymentShip();
			Deployments.Add(deployment);

			string kind = substation ? "子站" : "星港";
			Notify("已发射运输船：" + kind + " · " + distanceAu.ToString("0.##") + " AU · " + speed.ToString("0.##") + " AU/s · 约 " + (ticks / 60.0).ToString("0") + " 秒" + (substation ? (useWarper ? " · 耗 1 翘曲器" : " · 不耗翘曲器（能量加价）") : ""));
			return true;
		}

		public void DeploySubstation(float orbitAu, string requestedName)
		{
			BeginDeployment(substation: true, orbitAu, requestedName);
		}

		public void CreateStation()
		{
			// An orbit of 0 AU requests automatic placement in BeginDeployment.
			CreateStation(100, 0f, null);
		}

		public void CreateStation(int deckSize, float orbitAu, string requestedName)
		{
			BeginDeployment(substation: false, orbitAu, requestedName);
		}

		public static double StationEnergyCapacityForLevel(int level)
		{
			// Capacity doubles per level, from 8 GJ at L0 to 1024 GJ at L7. Levels outside 0 to 7
			// are clamped first.
			switch (Mathf.Clamp(level, 0, MaxStarportLevel))
			{
				case 0:
					return 8.0;
				case 1:
					return 16.0;
				case 2:
					return 32.0;
				case 3:
					return 64.0;
				case 4:
					return 128.0;
				case 5:
					return 256.0;
				case 6:
					return 512.0;
				default:
					return 1024.0;
			}
		}

		public static int DeckSizeForLevel(int level)
		{
			if (level <= 0)
			{
				return 50;
			}
			if (level == 1)
			{
				return 100;
			}
			if (level == 2)
			{
				return 200;
			}
			return 300;
		}

		// Substations are L1 forever; no way above that.
		public static int MaxLevelFor(StarportPlanet station)
		{
			if (station == null || !station.IsSubstation)
			{
				return MaxStarportLevel;
			}
			return MaxSubstationLevel;
		}

		// Launch speed by source level: 0.2 AU/s at L0, +0.05 AU/s per level.
		public static float DeploySpeedAuPerSec(int sourceLevel)
		{
			// Levels clamp to 0 to 7, so the fastest source reaches 0.55 AU/s.
			return 0.2f + 0.05f * Mathf.Clamp(sourceLevel, 0, MaxStarportLevel);
		}

		// Stored energy a station can give away and still be ≥40% full (chain boosts only, never the launch cost).
		public static double BoostAvailableGj(StarportPlanet station)
		{
			if (station == null)
			{
				return 0.0;
			}

			// The reserve is 40% of capacity. An L2 station (32 GJ) holding 20 GJ keeps 12.8 GJ
			// and can give 7.2 GJ.
			double reserve = StationEnergyCapacityForLevel(station.Level) * 0.40;
			return Math.Max(0.0, station.EnergyStoredGj - reserve);
		}

		// One-way energy of a gate jump: 1 GJ base (matches the 1-warper cost), +0.5 GJ/ly.
		public static double GateOneWayEnergyGj(double distanceLy)
		{
			// For example, 3 ly costs 1 + 1.5 = 2.5 GJ. Negative distances count as 0.
			return GateBaseEnergyGj + GateEnergyPerLyGj * Math.Max(0.0, distanceLy);
		}

		// Same-system jump: 0.6 GJ + 0.0083 GJ/AU; without a warper the cost grows by a further 0.333% per AU.
		public static double GateSameSystemEnergyGj(double distanceAu, bool useWarper)
		{
			double au = Math.Max(0.0, distanceAu);
			// 100 AU with a warper costs 0.6 + 0.83 = 1.43 GJ. Without one it is multiplied by
			// 1.333, giving about 1.906 GJ.
			double cost = GateSameSystemBaseGj + GateSameSystemPerAuGj * au;
			if (!useWarper)
			{
				cost *= 1.0 + 0.00333 * au;
			}

			return cost;
		}

		// Distance in ly between systems, in AU inside one system.
		public static double GateJumpEnergyGj(double distance, bool sameSystem, bool useWarper)
		{
			if (!sameSystem)
			{
				// Without a warper, the inter-system price grows by 20% per ly. At 3 ly it becomes
				// 2.5 × 1.6 = 4 GJ.
				return GateOneWayEnergyGj(distance) * (useWarper ? 1.0 : 1.0 + 0.2 * Math.Max(0.0, distance));
			}

			return GateSameSystemEnergyGj(distance, useWarper);
		}

		// Quote for a jump to a station: the energy may come from the target and the station you stand at.
		public static void GateQuote(StarportPlanet target, bool useWarper, out double cost, out double distance, out bool sameSystem, out StarportPlanet current, out double available)
		{
			// The current station is the nearest deck within 500 units of the player. Same system
			// means the target orbits that station's star, or the local star when the player
			// stands at no station.
			current = FindPlayerStation();
			Player player = GameMain.mainPlayer;
			StarData here = current != null ? current.Star : GameMain.localStar;
			sameSystem = target != null && ReferenceEquals(target.Star, here);
			VectorLF3 from = current != null ? StationDeckCenter(current) : (player != null ? player.uPosition : VectorLF3.zero);
			VectorLF3 to = target != null ? StationDeckCenter(target) : from;
			// The distance is in AU within one system and in ly otherwise, which is what
			// GateJumpEnergyGj expects.
			distance = sameSystem ? (to - from).magnitude / 40000.0 : DistanceLy(from, to);
			cost = target != null ? GateJumpEnergyGj(distance, sameSystem, useWarper) : 0.0;
			available = target != null ? target.EnergyStoredGj : 0.0;
			// When the player stands at the target itself, its energy is counted only once.
			if (current != null && !ReferenceEquals(current, target))
			{
				available += current.EnergyStoredGj;
			}
		}

		// Quote for a jump to a planet: the energy comes from the station you stand at.
		public static void GatePlanetQuote(PlanetData planet, bool useWarper, out double cost, out double distance, out bool sameSystem, out StarportPlanet current, out double available)
		{
			current = FindPlayerStation();
			Player player = GameMain.mainPlayer;
			StarData here = current != null ? current.Star : GameMain.localStar;
			// A planet with no star counts as being in the same system.
			sameSystem = planet != null && (planet.star == null || ReferenceEquals(planet.star, here));
			VectorLF3 from = current != null ? StationDeckCenter(current) : (player != null ? player.uPosition : VectorLF3.zero);
			VectorLF3 to = planet != null ? planet.uPosition : from;
			distance = sameSystem ? (to - from).magnitude / 40000.0 : DistanceLy(from, to);
			cost = planet != null ? GateJumpEnergyGj(distance, sameSystem, useWarper) : 0.0;
			// Only the station the player stands at pays, so standing at none leaves 0 available.
			available = current != null ? current.EnergyStoredGj : 0.0;
		}

		// Energy the source station pays to launch a substation, priced like a gate jump.
		public static double SubstationLaunchEnergyGj(StarportPlanet source, StarData targetStar, float orbitAu)
		{
			return SubstationLaunchEnergyGj(source, targetStar, orbitAu, SubstationConsumeWarper);
		}

		// Same as above with the warper option given explicitly.
		public static double SubstationLaunchEnergyGj(StarportPlanet source, StarData targetStar, float orbitAu, bool useWarper)
		{
			if (targetStar == null)
			{
				return 0.0;
			}

			Player player = GameMain.mainPlayer;
			// Without a hosted source station, the launch point is the player, or the origin when
			// there is no player.
			VectorLF3 sourcePos = source != null && source.Planet != null ? StationDeckCenter(source) : (player != null ? player.uPosition : VectorLF3.zero);
			VectorLF3 targetPos = OrbitPoint(targetStar, orbitAu);
			StarData hereStar = source != null ? source.Star : GameMain.localStar;
			// A target star other than the source's is priced per ly like a gate jump; otherwise
			// it is priced per AU within the system.
			if (!ReferenceEquals(targetStar, hereStar))
			{
				return GateJumpEnergyGj(DistanceLy(sourcePos, targetPos), false, useWarper);
			}

			return GateSameSystemEnergyGj((targetPos - sourcePos).magnitude / 40000.0, useWarper);
		}

		public static bool HasWarpers(Player player)
		{
			return player != null && player.mecha != null && player.mecha.warpStorage != null && player.mecha.warpStorage.GetItemCount(WarperItemId) >= 1;
		}

		private void UpdateStationEnergy(float deltaTime)
		{
			if (deltaTime <= 0f)
			{
				return;
			}

			for (int i = 0; i < Starports.Count; i++)
			{
				StarportPlanet station = Starports[i];
				if (station == null || station.Planet == null)
				{
					continue;
				}

				double capacity = StationEnergyCapacityForLevel(station.Level);
				double chargeMw = StationEnergyMwPerLevel * Mathf.Max(1, station.Level) * Mathf.Max(1, station.Level);
				double storedBefore = station.EnergyStoredGj;
				station.EnergyStoredGj = Math.Min(capacity, storedBefore + chargeMw * 0.001 * deltaTime);
				// The plasma update runs after the charge, once per hosted station per frame.
				StarportPlasma.Update(station);
			}
		}

		// Gate speed in ly/s grows with the square of the mecha's max warp speed (relative to 1e6), clamped to 0.4167..30.
		public static float GateSpeedLyPerSec(Player player)
		{
			float maxWarp = player != null && player.mecha != null ? player.mecha.maxWarpSpeed : 1_000_000f;
			// With maxWarpSpeed 2e6 the speed is 0.4167 × 4 ≈ 1.667 ly/s. Anything at or below 1e6
			// gives the 0.4167 floor, and the 30 ly/s ceiling is reached near 8.49e6.
			return Mathf.Clamp(0.4167f * Mathf.Pow(maxWarp / 1_000_000f, 2f), 0.4167f, 30f);
		}

		public void GateJumpToPlanet(PlanetData planet)
		{
			Player player = GameMain.mainPlayer;
			if (planet == null || player == null)
			{
				Notify("需要目标行星");
				return;
			}

			if (IsGateTransiting)
			{
				Notify("星门正在航渡中");
				return;
			}

			StarportPlanet current = FindPlayerStation();
			if (current == null)
			{
				Notify("需要站在星港/子站 500 m 内才能使用星门");
				return;
			}

			if (planet.star == null && current.Star != null)
			{
				// Filling in the station's star for a planet without one makes the same-system
				// test below pass.
				planet.star = current.Star;
			}

			if (planet.type == EPlanetType.Gas || IsStation(planet))
			{
				Notify("该目标不能作为星门行星落点");
				return;
			}

			bool useWarper = GateConsumeWarper;
			if (useWarper && !HasWarpers(player))
			{
				Notify("缺少 1 个翘曲器；可关闭“消耗翘曲器”改为能量加价");
				return;
			}

			double energyGj;
			double distance;
			bool sameSystem;
			StarportPlanet sourceStation;
			double available;
			GatePlanetQuote(planet, useWarper, out energyGj, out distance, out sameSystem, out sourceStation, out available);
			// Planet targets need a source station and the same system; other cases are refused
			// before paying.
			if (sourceStation == null || !sameSystem)
			{
				Notify("行星目标只对本星系开放");
				return;
			}

			// The 1e-6 allowance lets a store that matches the cost after rounding still pay.
			if (available + 1e-06 < energyGj)
			{
				Notify("储能不足：当前站 " + available.ToString("0.##") + "/" + energyGj.ToString("0.##") + " GJ");
				return;
			}

			sourceStation.EnergyStoredGj -= energyGj;
			if (useWarper)
			{
				int itemId;
				player.mecha.warpStorage.TakeItem(WarperItemId, GateWarperCost, out itemId);
			}

			float speed = GateSpeedLyPerSec(player);
			// AU distances are divided by 60 before using the ly/s speed. 30 AU at 0.4167 ly/s
			// gives about 1.2 s, which rises to the 1.5 s floor, that is 90 flight ticks.
			double travel = distance / 60.0;
			double totalSeconds = Math.Max(1.5, travel / speed);
			long totalTicks = Math.Max(90L, (long)Math.Ceiling(totalSeconds * 60.0));
			// The current planet is unloaded before the transit state is stored. StationDeckCenter
			// still works afterwards because it reads only the host planet's position.
			UnloadLocalPlanetForGate("行星跃迁起飞");
			gateTransitSource = sourceStation;
			gateTransitTarget = null;
			gateTransitPlanet = planet;
			gateTransitStartTick = GameMain.gameTick;
			gateEjectEndTick = gateTransitStartTick + 90L;
			gateTransitEndTick = gateEjectEndTick + totalTicks;
			gateEjectFrom = player.uPosition;
			// The eject direction is the deck transform's right axis, or the player's up when the
			// station has no deck.
			gateEjectUp = sourceStation.Deck != null ? sourceStation.Deck.transform.right : (player.transform != null ? player.transform.up : Vector3.up);
			// Ejection ends 1500 units from the deck center along that axis.
			gateEjectTo = StationDeckCenter(sourceStation) + (VectorLF3)gateEjectUp * 1500.0;
			gateTransitSourceReleased = false;
			if (GameMain.data != null)
			{
				gateTransitPrevDisableController = GameMain.data.disableController;
				gateTransitHoldingController = true;
				// Player control stays disabled for the whole transit until
				// RestoreGateTransitController runs on landing, cancellation or failure.
				GameMain.data.disableController = true;
			}

			Notify("星门充能：行星 " + planet.displayName + "，" + distance.ToString("0.##") + " AU，约 " + totalSeconds.ToString("0.#") + " 秒；耗 " + energyGj.ToString("0.##") + " GJ" + (useWarper ? " + 1 翘曲器" : "（不耗翘曲器，能量加价）") + "；先垂直弹射 1500 m");
		}

		public void GateJump(StarportPlanet target)
		{
			Player player = GameMain.mainPlayer;
			if (target == null || target.Planet == null || player == null)
			{
				Notify("需要目标星港");
				return;
			}

			if (IsGateTransiting)
			{
				Notify("星门正在航渡中");
				return;
			}

			bool useWarper = GateConsumeWarper;
			if (useWarper && !HasWarpers(player))
			{
				Notify("缺少 1 个翘曲器；可关闭“消耗翘曲器”改为能量加价");
				return;
			}

			double energyGj;
			double distance;
			bool sameSystem;
			StarportPlanet current;
			double available;
			GateQuote(target, useWarper, out energyGj, out distance, out sameSystem, out current, out available);
			if (available + 1e-06 < energyGj)
			{
				Notify("储能不足：目标站 + 当前站 " + available.ToString("0.##") + "/" + energyGj.ToString("0.##") + " GJ");
				return;
			}

			// The target pays first and the current station covers the rest. With a cost of 5, a
			// target holding 3 and a current station holding 4, the target gives 3 and the current
			// station gives 2.
			double remaining = energyGj;
			double fromTarget = Math.Min(target.EnergyStoredGj, remaining);
			target.EnergyStoredGj -= fromTarget;
			remaining -= fromTarget;
			if (remaining > 0.0 && current != null && !ReferenceEquals(current, target))
			{
				double fromCurrent = Math.Min(current.EnergyStoredGj, remaining);
				current.EnergyStoredGj -= fromCurrent;
				remaining -= fromCurrent;
			}

			if (useWarper)
			{
				int itemId;
				player.mecha.warpStorage.TakeItem(WarperItemId, GateWarperCost, out itemId);
			}

			float speed = GateSpeedLyPerSec(player);
			// Same-system AU distances are divided by 60 before using the ly/s speed, as in the
			// planet jump.
			double travel = sameSystem ? distance / 60.0 : distance;
			double totalSeconds = Math.Max(1.5, travel / speed);
			long totalTicks = Math.Max(90L, (long)Math.Ceiling(totalSeconds * 60.0));
			gateTransitSource = current;
			gateTransitTarget = target;
			gateTransitStartTick = GameMain.gameTick;
			gateEjectEndTick = gateTransitStartTick + 90L;
			gateTransitEndTick = gateEjectEndTick + totalTicks;
			// The deck center is taken before the unload below, and the eject points are fixed
			// from it.
			VectorLF3 currentPos = current != null ? StationDeckCenter(current) : player.uPosition;
			gateEjectFrom = player.uPosition;
			gateEjectUp = current != null && current.Deck != null ? current.Deck.transform.right : (player.transform != null ? player.transform.up : Vector3.up);
			gateEjectTo = currentPos + (VectorLF3)gateEjectUp * 1500.0;
			UnloadLocalPlanetForGate("站跃迁起飞");
			gateTransitSourceReleased = false;
			if (GameMain.data != null)
			{
				gateTransitPrevDisableController = GameMain.data.disableController;
				gateTransitHoldingController = true;
				GameMain.data.disableController = true;
			}

			Notify("星门充能：" + (sameSystem ? distance.ToString("0.##") + " AU" : distance.ToString("0.##") + " ly") + "，速度 " + speed.ToString("0.###") + " ly/s，约 " + totalSeconds.ToString("0.#") + " 秒；耗 " + energyGj.ToString("0.##") + " GJ" + (useWarper ? " + 1 翘曲器" : "（不耗翘曲器，能量加价）") + "；先垂直弹射 1500 m");
		}

		private void CompleteGateJumpToPlanet(PlanetData planet)
		{
			Player player = GameMain.mainPlayer;
			if (planet == null || player == null)
			{
				RestoreGateTransitController();
				Notify("行星落点失败：目标不可用");
				return;
			}

			for (int i = 0; i < Starports.Count; i++)
			{
				StarportPlanet station = Starports[i];
				if (station != null && station.Planet != null)
				{
					ReleaseStationRenderers(station.Planet);
					ClearStationUi(station.Planet);
				}
			}

			Vector3 landing = planet.birthPoint;
			// A birthPoint shorter than 1 unit is treated as unset, and the planet's up axis is
			// used instead.
			if (landing.sqrMagnitude < 1f)
			{
				landing = Vector3.up * planet.realRadius;
			}

			landing = landing.normalized * (planet.realRadius + 10f);
			Quaternion local = Maths.SphericalRotation(landing, 0f);
			if (!planet.loaded && !planet.loading)
			{
				planet.Load();
			}

			player.uPosition = planet.uPosition + planet.runtimeRotation * landing;
			player.uVelocity = planet.GetUniversalVelocityAtLocalPoint(GameMain.gameTime, landing);
			player.warpState = 0f;
			player.warpCommand = false;
			player.movementState = EMovementState.Walk;
			player.planetId = planet.id;
			if (player.controller != null)
			{
				player.controller.movementStateInFrame = EMovementState.Walk;
			}

			// If ArrivePlanet throws, control is given back and the player stays where they were
			// placed, with the error logged.
			try
			{
				GameMain.data.ArrivePlanet(planet);
			}
			catch (Exception ex)
			{
				Plugin.Log.LogError("[Starport] 行星落地 ArrivePlanet 失败 planet=" + planet.id + " " + planet.displayName + "：" + ex);
				RestoreGateTransitController();
				Notify("行星落地失败：" + planet.displayName + "，请查看日志");
				return;
			}
			// planetId and velocity are written again after ArrivePlanet, so these values hold
			// whatever the arrival changed.
			player.planetId = planet.id;
			player.uVelocity = planet.GetUniversalVelocityAtLocalPoint(GameMain.gameTime, landing);
			player.transform.localPosition = landing;
			player.transform.localRotation = local;
			player.uRotation = planet.runtimeRotation * local;
			if (player.controller != null)
			{
				player.controller.velocity = Vector3.zero;
				player.controller.velocityOnLanding = Vector3.zero;
				player.controller.movementStateInFrame = EMovementState.Walk;
			}

			// Clearing landingTarget keeps StabilizeLanding from pulling the player back to a
			// station deck.
			landingTarget = null;
			RestoreGateTransitController();
			Plugin.Log.LogInfo("[Starport] 行星落地 planet=" + planet.id + " " + planet.displayName + " local=" + landing + " radius=" + planet.realRadius + " birth=" + planet.birthPoint + " loaded=" + planet.loaded + " factoryLoaded=" + planet.factoryLoaded);
			Notify("星门跃迁到行星 " + planet.displayName);
		}

		private void UpdateGateTransit()
		{
			if (gateTransitTarget == null && gateTransitPlanet == null)
			{
				return;
			}

			StarportPlanet target = gateTransitTarget;
			PlanetData planetTarget = gateTransitPlanet;
			// Aborts when the source station was removed, or when a station target was removed or
			// lost its host planet. Planet targets are not checked here.
			if (gateTransitSource != null && !Starports.Contains(gateTransitSource) || planetTarget == null && (!Starports.Contains(target) || target.Planet == null))
			{
				CancelGateTransit("目标已不存在，跃迁中断");
				return;
			}

			Player player = GameMain.mainPlayer;
			long tick = GameMain.gameTick;
			if (tick < gateEjectEndTick && player != null)
			{
				// Halfway through the 90-tick eject, ejectT is 0.5, so the player is 750 of the
				// 1500 units out.
				float ejectT = Mathf.Clamp01((tick - gateTransitStartTick) / Mathf.Max(1f, gateEjectEndTick - gateTransitStartTick));
				player.uPosition = gateEjectFrom + (gateEjectTo - gateEjectFrom) * ejectT;
				// During ejection the reported velocity is fixed at 1000 units/s along the eject
				// axis, whatever the actual step.
				player.uVelocity = (VectorLF3)gateEjectUp * 1000.0;
				player.planetId = 0;
				player.movementState = EMovementState.Sail;
				player.warpState = 1f;
				player.warpCommand = false;
				if (player.controller != null)
				{
					player.controller.movementStateInFrame = EMovementState.Sail;
				}

				return;
			}

			if (tick < gateTransitEndTick && player != null)
			{
				// The source station's renderers are released on the first flight frame only, once
				// the player has left it.
				if (!gateTransitSourceReleased && gateTransitSource != null && gateTransitSource.Planet != null)
				{
					gateTransitSourceReleased = true;
					ReleaseStationRenderers(gateTransitSource.Planet);
				}

				float flightT = Mathf.Clamp01((tick - gateEjectEndTick) / Mathf.Max(1f, gateTransitEndTick - gateEjectEndTick));
				VectorLF3 destination;
				if (planetTarget != null)
				{
					Vector3 birth = planetTarget.birthPoint;
					if (birth.sqrMagnitude < 1f)
					{
						birth = Vector3.up * planetTarget.realRadius;
					}

					// This is the same landing point CompleteGateJumpToPlanet uses, so the flight
					// ends where the landing puts the player.
					birth = birth.normalized * (planetTarget.realRadius + 10f);
					destination = planetTarget.uPosition + planetTarget.runtimeRotation * birth;
				}
				else
				{
					destination = StationDeckCenter(target);
				}

				VectorLF3 delta = destination - gateEjectTo;
				player.uPosition = gateEjectTo + delta * flightT;
				double remainingSeconds = Math.Max(1.0, (gateTransitEndTick - tick) / 60.0);
				// Velocity is the whole eject-to-destination vector divided by the seconds left,
				// with a minimum of 1 second.
				player.uVelocity = delta.magnitude > 0.001 ? delta * (1.0 / remainingSeconds) : VectorLF3.zero;
				player.planetId = 0;
				player.movementState = EMovementState.Sail;
				player.warpState = 1f;
				player.warpCommand = false;
				if (player.controller != null)
				{
					player.controller.movementStateInFrame = EMovementState.Sail;
				}

				return;
			}

			if (player != null)
			{
				player.uVelocity = VectorLF3.zero;
				player.warpState = 0f;
				player.warpCommand = false;
				if (planetTarget == null)
				{
					// Station jumps end exactly on the deck center before TeleportToStation places
					// the player on the deck.
					player.uPosition = StationDeckCenter(target);
				}

				player.movementState = EMovementState.Sail;
				if (player.controller != null)
				{
					player.controller.movementStateInFrame = EMovementState.Sail;
				}
			}

			// The state is cleared before landing, so TeleportToStation does not see a transit and
			// cancel it.
			gateTransitTarget = null;
			gateTransitPlanet = null;
			gateTransitSource = null;
			if (planetTarget != null)
			{
				CompleteGateJumpToPlanet(planetTarget);
				return;
			}

			TeleportToStation(target);
			Notify("星门航渡结束，正在落站：" + target.Label);
		}

		private void CancelGateTransit(string message)
		{
			Player player = GameMain.mainPlayer;
			if (player != null)
			{
				player.uVelocity = VectorLF3.zero;
				player.warpState = 0f;
				player.warpCommand = false;
			}

			gateTransitTarget = null;
			gateTransitPlanet = null;
			gateTransitSource = null;
			RestoreGateTransitController();
			Notify(message);
		}

		private void RestoreGateTransitController()
		{
			// Restores control once, even when several paths call this for the same transit.
			if (!gateTransitHoldingController)
			{
				return;
			}

			gateTransitHoldingController = false;
			if (GameMain.data != null)
			{
				GameMain.data.disableController = gateTransitPrevDisableController;
			}
		}

		// Drops every piece of state that points into this galaxy (the new game, or a switch between two existing
		// ones). destroyRuntime also tears the live game objects down -- needed when they outlive this session (the
		// plugin class survives galaxy switches; the GameObjects hang off the retired world).
		internal static void ClearSessionState(bool destroyRuntime)
		{
			if (destroyRuntime)
			{
				if (Starports.Count > 0 || RetiredPlanets.Count > 0)
				{
					Plugin.Log.LogInfo("[Starport] 清理运行时站点：站 " + Starports.Count + " 座、退役占位 " + RetiredPlanets.Count + " 座，伪星球标记为未加载");
				}

				for (int i = 0; i < Starports.Count; i++)
				{
					StarportPlanet station = Starports[i];
					if (station == null)
					{
						continue;
					}

					// Labels are removed before the deck and host objects are destroyed.
					StarportSpaceLabels.Remove(station);
					if (station.Deck != null)
					{
						station.Deck.SetActive(false);
						Object.Destroy(station.Deck);
						station.Deck = null;
					}

					if (station.Planet != null)
					{
						// Disabling the host doesn't tell DSP that its factory is gone. Clear that persistent
						// flag, otherwise loading a save/game back into this session can skip factory creation
						// while the starport object is no longer loaded.
						station.Planet.factoryLoaded = false;
						if (station.Planet.gameObject != null)
						{
							station.Planet.gameObject.SetActive(false);
							Object.Destroy(station.Planet.gameObject);
						}
					}
				}

				for (int i = 0; i < RetiredPlanets.Count; i++)
				{
					PlanetData retired = RetiredPlanets[i];
					if (retired != null)
					{
						// Clear the live flag before deactivating the retained pseudo-planet so the factory is
						// constructed again when a planet id is reused by the next galaxy's load.
						retired.factoryLoaded = false;
						if (retired.gameObject != null)
						{
							retired.gameObject.SetActive(false);
							Object.Destroy(retired.gameObject);
						}
					}
				}

				// Ships are parented to the persistent manager, so they must be destroyed
				// explicitly.
				for (int i = 0; i < Deployments.Count; i++)
				{
					StarportDeployment deployment = Deployments[i];
					if (deployment != null && deployment.Ship != null)
					{
						Object.Destroy(deployment.Ship);
						deployment.Ship = null;
					}
				}
			}

			// The lists are emptied whether or not runtime objects were destroyed.
			Starports.Clear();
			Deployments.Clear();
			RetiredPlanets.Clear();
			if (Instance != null)
			{
				Instance.Selected = null;
				// The distance cleanup is not held back by a tick value from the previous session.
				Instance.nextStationCleanupTick = 0L;
			}

			// Reset to 0 here; ApplyRestoredSequence raises it again for loaded records.
			sequenceCounter = 0;
		}

		// Restored/adopted records carry sequences from disk; never hand those out again.
		internal static void ApplyRestoredSequence(int maxSequence)
		{
			// Only raises the counter, so restoring several records in any order keeps the highest
			// one.
			if (maxSequence > sequenceCounter)
			{
				sequenceCounter = maxSequence;
			}
		}

		// After a restore the first station is selected.
		internal static void SelectRestored()
		{
			if (Instance == null)
			{
				return;
			}

			Instance.Selected = Starports.Count > 0 ? Starports[0] : null;
		}

		private void UpdatePlanetViewPan()
		{
			UIGame ui = UIRoot.instance != null ? UIRoot.instance.uiGame : null;
			if (ui == null || ui.planetDetail == null || !ui.planetDetail.active)
			{
				return;
			}

			StarportPlanet station = FindViewStation();
			if (station == null || station.Deck == null)
			{
				return;
			}

			// Middle-mouse drag pans the view across the deck.
			if (!Input.GetMouseButton(2) || VFInput.inFullscreenGUI)
			{
				return;
			}

			Vector2 move = VFInput.mouseMoveAxis;
			if (move.sqrMagnitude <= 0f)
			{
				return;
			}

			Transform deck = station.Deck.transform;
			float speed = 1f;
			// Horizontal mouse motion moves along the deck's up axis and vertical motion against
			// its forward axis, at 1 unit per axis unit.
			station.ViewPan += deck.up * (move.x * speed) - deck.forward * (move.y * speed);
			// The pan radius is limited to 1.6 × the deck half-size, so 80 for a 100 m deck. When
			// the clamp applies, the x component is reset to 0.
			float limit = station.DeckHalf * 1.6f;
			Vector2 flat = new Vector2(station.ViewPan.y, station.ViewPan.z);
			if (flat.magnitude > limit)
			{
				flat = flat.normalized * limit;
				station.ViewPan = new Vector3(0f, flat.x, flat.y);
			}
		}

		private void EnsureStationInfrastructure()
		{
			for (int i = 0; i < Starports.Count; i++)
			{
				StarportPlanet station = Starports[i];
				// Only the station that is the current local planet with a loaded factory gets its
				// infrastructure ensured.
				if (station == null || station.Planet == null || !station.Planet.factoryLoaded || !ReferenceEquals(GameMain.localPlanet, station.Planet))
				{
					continue;
				}

				try
				{
					StarportInfrastructure.Ensure(station);
				}
				catch (Exception ex)
				{
					// A failed injection still marks InfrastructureReady, so the station counts as
					// done despite the error.
					station.InfrastructureReady = true;
					Plugin.Log.LogError("[Starport] 注入隐藏基础设施异常：" + ex);
				}
			}
		}

		private void EnsureNearbyStationFactory()
		{
			// Skipped during a transit, because the eject path stays within 1500 units of the
			// source station and would otherwise reload the factory the gate just unloaded.
			if (IsGateTransiting)
			{
				return;
			}

			Player player = GameMain.mainPlayer;
			if (player == null)
			{
				return;
			}

			for (int i = 0; i < Starports.Count; i++)
			{
				PlanetData planet = Starports[i].Planet;
				if (planet != null && !planet.factoryLoaded && !planet.factoryLoading)
				{
					// Distance from the planet's surface. A player within 100 inside it up to 1500
					// above it triggers the load.
					double distance = (player.uPosition - planet.uPosition).magnitude - planet.realRadius;
					if (distance > -100.0 && distance < 1500.0)
					{
						Notify("进入星港范围，加载站工厂…");
						planet.LoadFactory();
					}
				}
			}
		}

		private void RefreshNearbyStation()
		{
			Player player = GameMain.mainPlayer;
			if (player == null)
			{
				return;
			}

			// The nearest loaded station within 1500 of its deck plane is rebuilt only when its
			// RenderVersion differs from the current GPU reset version.
			StarportPlanet nearby = FindNearbyStation(player, 1500f);
			if (nearby == null || nearby.Planet == null || !nearby.Planet.factoryLoaded || nearby.RenderVersion == gpuResetVersion)
			{
				return;
			}

			RefreshStationRenderers(nearby.Planet);
		}

		private void CleanupDistantStationRenderers()
		{
			Player player = GameMain.mainPlayer;
			// Runs every 120 ticks. Stations more than 2000 units from their deck center have
			// renderers released; they get RenderVersion -1, so RefreshNearbyStation rebuilds them
			// on return.
			if (player == null || GameMain.gameTick < nextStationCleanupTick)
			{
				return;
			}

			nextStationCleanupTick = GameMain.gameTick + 120L;
			for (int i = 0; i < Starports.Count; i++)
			{
				StarportPlanet station = Starports[i];
				if (station == null || station.Planet == null || !station.Planet.factoryLoaded || station.Planet.factory == null)
				{
					continue;
				}

				double distance = (player.uPosition - StationDeckCenter(station)).magnitude;
				if (distance > 2000.0)
				{
					ReleaseStationRenderers(station.Planet);
				}
			}
		}

		/// <summary>
		/// The tick before which CleanupDistantStationRenderers does nothing. ClearSessionState
		/// resets it.
		/// </summary>
		private long nextStationCleanupTick;

		private void HandleHotkeys()
		{
			if (Input.GetKeyDown(KeyCode.F9) && panel != null)
			{
				panel.Toggle();
			}
		}

		public static double DistanceLy(VectorLF3 a, VectorLF3 b)
		{
			// 2,400,000 universe units make 1 ly, so 4.8e6 units is 2 ly.
			return (a - b).magnitude / 2400000.0;
		}

		public static VectorLF3 OrbitPoint(StarData star, float orbitAu)
		{
			double orbitRadius = orbitAu * 40000.0;
			double angle = 0.0;
			return star.uPosition + new VectorLF3(Math.Cos(angle) * orbitRadius, 0.0, Math.Sin(angle) * orbitRadius);
		}

		public static VectorLF3 StationDeckCenter(StarportPlanet station)
		{
			if (station == null || station.Planet == null)
			{
				// Without a host planet the nominal angle-0 orbit point is used, or the origin
				// when there is no station.
				return station != null ? OrbitPoint(station.Star, station.OrbitRadiusAu) : VectorLF3.zero;
			}

			// UpdateOrbit puts the planet center realRadius along +X from the orbit point, so this
			// lands back on the orbit point, where the deck sits.
			return station.Planet.uPosition - new VectorLF3(station.Planet.realRadius, 0.0, 0.0);
		}

		// The deck's "up" (center -> star); -X when the host is nowhere to be found.
		public static Vector3 GetStationUp(PlanetData planet)
		{
			StarportPlanet station = Find(planet);
			if (station != null && station.Star != null)
			{
				// Host rotation is kept at identity by UpdateOrbit, so this local direction
				// matches the world direction to the star.
				VectorLF3 centerToStar = station.Star.uPosition - planet.uPosition;
				Vector3 up = Maths.QInvRotateLF(planet.runtimeRotation, centerToStar).normalized;
				if (up.sqrMagnitude > 0.001f)
				{
					return up;
				}
			}

			return Vector3.left;
		}

		public static bool IsOnDeck(StarportPlanet station, Player player)
		{
			if (station == null || station.Planet == null || player == null)
			{
				return false;
			}

			PlanetData planet = station.Planet;
			VectorLF3 localPos = Maths.QInvRotateLF(planet.runtimeRotation, player.uPosition - planet.uPosition);
			float xLimit = -planet.realRadius;
			// The deck face is at local x = -realRadius. With R = 200 and half 50, x must lie in
			// -208 to -198.5, and |y| and |z| at most 53.
			return localPos.x >= xLimit - 8.0 && localPos.x <= xLimit + 1.5 && Math.Abs(localPos.y) <= station.DeckHalf + 3.0 && Math.Abs(localPos.z) <= station.DeckHalf + 3.0;
		}

		// Airspace around the deck: up to 160 m in front of it and a little past its edges.
		public static bool IsInStationAirspace(StarportPlanet station, Player player)
		{
			if (station == null || station.Planet == null || player == null)
			{
				return false;
			}

			PlanetData planet = station.Planet;
			VectorLF3 localPos = Maths.QInvRotateLF(planet.runtimeRotation, player.uPosition - planet.uPosition);
			float xLimit = -planet.realRadius;
			return localPos.x >= xLimit - 160.0 && localPos.x <= xLimit + 2.0 && Math.Abs(localPos.y) <= station.DeckHalf + 4.0 && Math.Abs(localPos.z) <= station.DeckHalf + 4.0;
		}

		public static bool IsBuildingMode()
		{
			PlayerController controller = GameMain.mainPlayer != null ? GameMain.mainPlayer.controller : null;
			if (controller == null || controller.actionBuild == null)
			{
				return false;
			}

			return controller.actionBuild.activeTool != null;
		}

		public static void ApplyStationSoftLimit(Player player)
		{
			// Acts only in flying states, which are ordered from Fly upward in the movement enum.
			if (player == null || GameMain.data == null || player.movementState < EMovementState.Fly)
			{
				return;
			}

			for (int i = 0; i < Starports.Count; i++)
			{
				StarportPlanet station = Starports[i];
				PlanetData planet = station.Planet;
				if (planet == null || planet.factory == null)
				{
					continue;
				}

				VectorLF3 localPos = Maths.QInvRotateLF(planet.runtimeRotation, player.uPosition - planet.uPosition);
				// Distance in front of the deck along the local x axis.
				float distance = -planet.realRadius - (float)localPos.x;
				// The box runs from 20 behind the deck to 150 in front of it and extends 60 past
				// each edge.
				if (distance < -20f || distance > 150f || Math.Abs(localPos.y) > station.DeckHalf + 60f || Math.Abs(localPos.z) > station.DeckHalf + 60f)
				{
					continue;
				}

				VectorLF3 localVelocity = Maths.QInvRotateLF(planet.runtimeRotation, player.uVelocity);
				// Positive local x velocity means closing in toward the deck face, and only that
				// motion is limited.
				if (localVelocity.x <= 0.1)
				{
					continue;
				}

				float speed = (float)localVelocity.magnitude;
				if (speed <= 40f)
				{
					continue;
				}

				if (player.warpCommand || player.warpState > 0.001f)
				{
					player.warpCommand = false;
					player.warpState = 0f;
					Notify("接近星港，已退出曲速");
				}

				// The limit rises from 40 at the deck to 120 at 150 in front; at 75 in front it is
				// 80. The velocity is scaled down in place, keeping its direction.
				float limit = Mathf.Lerp(40f, 120f, Mathf.Clamp01(distance / 150f));
				if (speed > limit)
				{
					localVelocity *= limit / speed;
					player.uVelocity = Maths.QRotateLF(planet.runtimeRotation, localVelocity);
				}
			}
		}

		public static void SnapDeck(PlanetData planet, Vector3 pos, bool onTerrain, out Vector3 result)
		{
			SnapDeck(planet, pos, onTerrain, 1, out result);
		}

		// Snaps a point to the deck grid in deck space; only belt paths may rise above the deck (up to 80 m).
		public static void SnapDeck(PlanetData planet, Vector3 pos, bool onTerrain, int gridSize, out Vector3 result)
		{
			StarportPlanet station = Find(planet);
			// With gridSize 2 the step is 2.6667, so a local y of 10 rounds 3.75 to 4 steps,
			// giving 10.667, then clamped to ±half.
			float gridSnap = DeckGridStep * Mathf.Max(1, gridSize);
			float half = station != null ? station.DeckHalf : 50f;
			if (station == null || station.Deck == null)
			{
				// No deck transform (shouldn't happen for our injected planets); keep the old world-space clamp as fallback.
				float y = Mathf.Clamp(Mathf.Round(pos.y / gridSnap) * gridSnap, -half, half);
				float z = Mathf.Clamp(Mathf.Round(pos.z / gridSnap) * gridSnap, -half, half);
				// Without a deck transform, x is pinned to the deck plane at -realRadius in the
				// planet frame.
				result = new Vector3(-planet.realRadius, y, z);
				return;
			}

			Transform deck = station.Deck.transform;
			Vector3 local = deck.InverseTransformPoint(pos);
			local.y = Mathf.Clamp(Mathf.Round(local.y / gridSnap) * gridSnap, -half, half);
			local.z = Mathf.Clamp(Mathf.Round(local.z / gridSnap) * gridSnap, -half, half);
			PlayerController controller = GameMain.mainPlayer != null ? GameMain.mainPlayer.controller : null;
			// Only the path tool may lift a point off the deck, snapped to DeckGridStep and capped
			// at 80. Everything else is flattened onto the deck plane.
			if (controller != null && controller.actionBuild != null && controller.actionBuild.activeTool is BuildTool_Path && local.x > 0.5f)
			{
				local.x = Mathf.Clamp(Mathf.Round(local.x / DeckGridStep) * DeckGridStep, 0f, 80f);
			}
			else
			{
				local.x = 0f;
			}

			result = deck.TransformPoint(local);
		}

		public static float FindFreeOrbit(StarData star, float preferred)
		{
			if (star == null)
			{
				return -1f;
			}

			float best = -1f;
			float bestDist = float.MaxValue;
			for (int i = 2; i <= 250; i++)
			{
				float orbit = i / 10f;
				string reason;
				if (IsOrbitFree(star, orbit, out reason))
				{
					float dist = Mathf.Abs(orbit - preferred);
					if (dist < bestDist)
					{
						bestDist = dist;
						best = orbit;
					}
				}
			}

			return best;
		}

		public static bool IsOrbitFree(StarData star, float au, out string reason)
		{
			reason = "";
			if (star == null)
			{
				reason = "没有恒星";
				return false;
			}

			if (au < 0.2f || au > 25f)
			{
				reason = "超出 0.2..25 AU";
				return false;
			}

			if (star.planets != null)
			{
				for (int i = 0; i < star.planetCount; i++)
				{
					PlanetData planet = star.planets[i];
					if (planet != null && Mathf.Abs(planet.orbitRadius - au) < 0.1f)
					{
						reason = "与行星 " + planet.displayName + "（" + planet.orbitRadius.ToString("0.##") + " AU）冲突";
						return false;
					}
				}
			}

			if (star.hiveAstroOrbits != null)
			{
				for (int i = 0; i < star.hiveAstroOrbits.Length; i++)
				{
					AstroOrbitData hive = star.hiveAstroOrbits[i];
					if (hive != null && Mathf.Abs(hive.orbitRadius - au) < 0.1f)
					{
						reason = "与黑雾巢轨道（" + hive.orbitRadius.ToString("0.##") + " AU）冲突";
						return false;
					}
				}
			}

			for (int i = 0; i < Starports.Count; i++)
			{
				StarportPlanet station = Starports[i];
				if (station != null && ReferenceEquals(station.Star, star) && Mathf.Abs(station.OrbitRadiusAu - au) < 0.1f)
				{
					reason = "与星港 " + station.Label + "（" + station.OrbitRadiusAu.ToString("0.##") + " AU）冲突";
					return false;
				}
			}

			for (int i = 0; i < Deployments.Count; i++)
			{
				StarportDeployment deployment = Deployments[i];
				if (deployment != null && ReferenceEquals(deployment.TargetStar, star) && Mathf.Abs(deployment.OrbitAu - au) < 0.1f)
				{
					reason = "与在途" + (deployment.IsSubstation ? "子站" : "星港") + "（" + deployment.OrbitAu.ToString("0.##") + " AU）冲突";
					return false;
				}
			}

			return true;
		}

		// DSP swaps its whole galaxy at a new game / save load; the deployment target must be one of the
		// current galaxy's stars.
		private static bool IsStarInCurrentGalaxy(StarData star)
		{
			if (star == null || GameMain.galaxy == null || GameMain.galaxy.stars == null)
			{
				return false;
			}

			foreach (StarData candidate in GameMain.galaxy.stars)
			{
				if (ReferenceEquals(candidate, star))
				{
					return true;
				}
			}

			return false;
		}

		public static void SetDeploymentTargetStar(StarData star)
		{
			// A null star is ignored, so the previous target stays.
			if (star != null)
			{
				deploymentTargetStar = star;
			}
		}

		private void UpdateOrbit()
		{
			for (int i = 0; i < Starports.Count; i++)
			{
				StarportPlanet station = Starports[i];
				PlanetData planet = station.Planet;
				if (planet == null || planet.gameObject == null)
				{
					continue;
				}

				double orbitRadius = station.OrbitRadiusAu * 40000.0;
				float angle = station.OrbitPhase;
				VectorLF3 orbitCenter = station.Star.uPosition + new VectorLF3(Math.Cos(angle) * orbitRadius, 0.0, Math.Sin(angle) * orbitRadius);
				VectorLF3 planetUPos = orbitCenter + new VectorLF3(planet.realRadius, 0.0, 0.0);
				planet.uPosition = planetUPos;
				planet.runtimePosition = planetUPos;
				planet.uPositionNext = planetUPos;
				planet.runtimePositionNext = planetUPos;
				// Identity rotation keeps the planet's local axes aligned with the world, which
				// the local-x deck tests rely on.
				planet.runtimeRotation = Quaternion.identity;
				planet.runtimeRotationNext = Quaternion.identity;
				StarportPlanetFactory.UpdateAstroData(planet);
				Vector3 localPos = Maths.QInvRotateLF(GameMain.data.relativeRot, planetUPos - GameMain.data.relativePos);
				planet.gameObject.transform.position = localPos;
				planet.gameObject.transform.rotation = Quaternion.identity;
				if (station.Deck != null)
				{
					VectorLF3 deckCenter = orbitCenter - GameMain.data.relativePos;
					Vector3 deckLocal = Maths.QInvRotateLF(GameMain.data.relativeRot, deckCenter);
					station.Deck.transform.position = deckLocal;
					VectorLF3 towardStar = station.Star.uPosition - orbitCenter;
					// The deck's yaw comes from atan2(z, x) of the direction from the deck toward
					// the star.
					float yaw = Mathf.Atan2((float)towardStar.z, (float)towardStar.x) * Mathf.Rad2Deg;
					station.Deck.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
					station.Deck.SetActive(value: true);
					if (station.DeckGrid == null)
					{
						Transform gridTransform = station.Deck.transform.Find("StarportDeckGrid");
						station.DeckGrid = gridTransform != null ? gridTransform.gameObject : null;
					}

					if (station.DeckGrid != null)
					{
						// The deck grid shows only while a build tool is active.
						station.DeckGrid.SetActive(IsBuildingMode());
					}
				}
			}
		}

		public static StarportPlanet FindPlayerStation(float maxDistance = 500f)
		{
			Player player = GameMain.mainPlayer;
			if (player == null)
			{
				return null;
			}

			StarportPlanet best = null;
			double bestDistance = maxDistance;
			for (int i = 0; i < Starports.Count; i++)
			{
				StarportPlanet station = Starports[i];
				if (station == null || station.Planet == null)
				{
					continue;
				}

				double d = (player.uPosition - StationDeckCenter(station)).magnitude;
				if (d < bestDistance)
				{
					bestDistance = d;
					best = station;
				}
			}

			return best;
		}

		public static string StationTypeName(StarportPlanet station)
		{
			if (station == null || !station.IsSubstation)
			{
				return "星港";
			}

			return "星港 - 子站";
		}
		/// <summary>
		/// These prefixes are stripped by StationShortName and ApplyStationName.
		/// </summary>
		public const string NamePrefix = "【星港】";
		public const string SubstationPrefix = "【星港-子站】";
		public const string NameEnglish = "Starport";

		public static string StationId(StarportPlanet station)
		{
			if (station == null || station.Sequence <= 0)
			{
				return "??";
			}

			// Two digits, so 3 becomes "03". An unset sequence gives "??".
			return station.Sequence.ToString("00");
		}

		// The full label, or "?" when there is none.
		public static string StationDisplayName(StarportPlanet station)
		{
			if (station == null)
			{
				return "?";
			}

			if (!string.IsNullOrEmpty(station.Label))
			{
				return station.Label;
			}

			return "?";
		}

		// The label without its bracketed prefix; falls back to the station id.
		public static string StationShortName(StarportPlanet station)
		{
			if (station == null)
			{
				return "?";
			}

			string rest = station.Label ?? "";
			int sep = rest.IndexOf('】');
			if (sep >= 0)
			{
				rest = rest.Substring(sep + 1);
			}
			else
			{
				rest = rest.Replace(SubstationPrefix, "").Replace(NamePrefix, "");
			}

			rest = rest.Trim();
			if (rest.Length <= 0)
			{
				return "站" + StationId(station);
			}

			return rest;
		}

		public static int NextSequence()
		{
			int max = sequenceCounter;
			for (int i = 0; i < Starports.Count; i++)
			{
				if (Starports[i] != null)
				{
					max = Math.Max(max, Starports[i].Sequence);
				}
			}

			for (int i = 0; i < Deployments.Count; i++)
			{
				if (Deployments[i] != null)
				{
					max = Math.Max(max, Deployments[i].Sequence);
				}
			}

			sequenceCounter = max + 1;
			return sequenceCounter;
		}

		public static int NextSequence(StarData star)
		{
			return NextSequence();
		}

		public static void Register(StarportPlanet station)
		{
			// Adding the same station twice has no effect.
			if (!Starports.Contains(station))
			{
				Starports.Add(station);
			}
		}

		public static void Unregister(StarportPlanet station)
		{
			Starports.Remove(station);
		}

		public static StarportPlanet Find(PlanetData planet)
		{
			for (int i = 0; i < Starports.Count; i++)
			{
				if (Starports[i].Planet == planet)
				{
					return Starports[i];
				}
			}

			return null;
		}

		public static StarportPlanet FindByAstroId(int astroId)
		{
			for (int i = 0; i < Starports.Count; i++)
			{
				if (Starports[i].Planet != null && Starports[i].Planet.id == astroId)
				{
					return Starports[i];
				}
			}

			return null;
		}

		public static bool IsStation(PlanetData planet)
		{
			return planet != null && Find(planet) != null;
		}

		public static StarportPlanet FindViewStation()
		{
			StarportPlanet station = Find(GameMain.localPlanet);
			if (station != null)
			{
				return station;
			}

			UIGame ui = UIRoot.instance != null ? UIRoot.instance.uiGame : null;
			if (ui != null && ui.planetDetail != null)
			{
				station = Find(ui.planetDetail.planet);
				if (station != null)
				{
					return station;
				}
			}

			if (ui != null && ui.starmap != null)
			{
				station = Find(ui.starmap.viewPlanet);
				if (station == null && ui.starmap.focusPlanet != null)
				{
					station = Find(ui.starmap.focusPlanet.planet);
				}
			}

			return station;
		}

		public static StarportPlanet FindNearbyStation(Player player, float maxDistance)
		{
			if (player == null)
			{
				return null;
			}

			StarportPlanet best = null;
			double bestDistance = maxDistance;
			for (int i = 0; i < Starports.Count; i++)
			{
				StarportPlanet station = Starports[i];
				PlanetData planet = station.Planet;
				if (planet == null || !planet.factoryLoaded || planet.factory == null)
				{
					continue;
				}

				VectorLF3 localPos = Maths.QInvRotateLF(planet.runtimeRotation, player.uPosition - planet.uPosition);
				float dist = Mathf.Abs((float)localPos.x + planet.realRadius);
				if (Mathf.Abs((float)localPos.y) > station.DeckHalf + 100f || Mathf.Abs((float)localPos.z) > station.DeckHalf + 100f)
				{
					continue;
				}

				if (dist < bestDistance)
				{
					bestDistance = dist;
					best = station;
				}
			}

			return best;
		}

		public static void ApplyStationName(StarportPlanet station, string name)
		{
			if (station == null || station.Planet == null)
			{
				return;
			}

			string rest = (name ?? "").Trim();
			int sep = rest.IndexOf('】');
			if (sep >= 0)
			{
				rest = rest.Substring(sep + 1).Trim();
			}
			else
			{
				if (rest.StartsWith(SubstationPrefix))
				{
					rest = rest.Substring(SubstationPrefix.Length).Trim();
				}

				if (rest.StartsWith(NamePrefix))
				{
					rest = rest.Substring(NamePrefix.Length).Trim();
				}
			}

			if (rest.Length == 0)
			{
				rest = "未命名";
			}

			string typeName = StationTypeName(station);
			string starName = station.Star != null ? station.Star.displayName : "未知星系";
			string label = "【" + typeName + " - " + starName + " / " + StationId(station) + "】" + rest;
			station.Label = label;
			station.Planet.overrideName = label;
			station.Planet.name = label;
			if (GameMain.galaxy != null)
			{
				GameMain.galaxy.NotifyAstroNameChange(station.Planet.id);
			}

			StarportSpaceLabels.RemoveClusterLabel(station);
			StarportStarmap.RefreshOpen();
		}

		public void RenameStation(string name)
		{
			// Acts on the selected or first station. Blank names are refused before
			// ApplyStationName.
			StarportPlanet station = GetSelectedOrFirst();
			if (station == null)
			{
				Notify("还没有站");
				return;
			}

			if (string.IsNullOrEmpty(name) || name.Trim().Length == 0)
			{
				Notify("名字不能为空");
				return;
			}

			ApplyStationName(station, name.Trim());
			Notify("已改名：" + station.Label);
		}

		private static void ClearStationUi(PlanetData planet)
		{
			UIGame ui = UIRoot.instance != null ? UIRoot.instance.uiGame : null;
			if (ui == null)
			{
				return;
			}

			try
			{
				if (ui.veinDetail != null)
				{
					ui.veinDetail.SetInspectPlanet(null);
				}
			}
			catch (Exception ex)
			{
				Plugin.Log.LogWarning("[Starport] 清理矿脉详情失败：" + ex.Message);
			}

			try
			{
				if (ui.markerDetail != null)
				{
					ui.markerDetail.SetInspectPlanet(null);
				}
			}
			catch (Exception ex)
			{
				Plugin.Log.LogWarning("[Starport] 清理标记详情失败：" + ex.Message);
			}

			try
			{
				ui.SetPlanetDetail(null);
				if (ui.planetDetail != null && ui.planetDetail.planet == planet)
				{
					ui.planetDetail.planet = null;
				}

				if (ui.shieldDetail != null && ui.shieldDetail.planet == planet)
				{
					ui.shieldDetail.planet = null;
				}

				ui.SetZScreenDetail(null);
			}
			catch (Exception ex)
			{
				Plugin.Log.LogWarning("[Starport] 清理行星详情失败：" + ex.Message);
			}
		}

		public static void RebuildStationRenderers(PlanetData planet)
		{
			if (planet == null || planet.factory == null || GameMain.gpuiManager == null)
			{
				return;
			}

			StarportPlanet station = Find(planet);
			if (station == null)
			{
				return;
			}

			// Sets RenderVersion to -1 so RefreshStationRenderers does not skip a station already
			// at the current version.
			ClearStationModels(planet.factory, removeCombatStats: false);
			station.RenderVersion = -1;
			RefreshStationRenderers(planet);
		}

		public static void ReleaseStationRenderers(PlanetData planet)
		{
			if (planet == null || planet.factory == null || GameMain.gpuiManager == null)
			{
				return;
			}

			ClearStationModels(planet.factory, removeCombatStats: true);
			try
			{
				planet.factory.cargoTraffic?.DestroyRenderingBatches();
			}
			catch (Exception ex)
			{
				Plugin.Log.LogWarning("[Starport] 清站传送带渲染失败：" + ex.Message);
			}

			StarportPlanet station = Find(planet);
			if (station != null)
			{
				station.RenderVersion = -1;
			}
		}

		private static void ClearStationModels(PlanetFactory factory, bool removeCombatStats)
		{
			if (factory == null || factory.entityPool == null || GameMain.gpuiManager == null)
			{
				return;
			}

			PlanetData planet = factory.planet;
			// Starts at 1, like every entity loop here.
			for (int i = 1; i < factory.entityCursor; i++)
			{
				ref EntityData entity = ref factory.entityPool[i];
				if (entity.modelId != 0)
				{
					try
					{
						GameMain.gpuiManager.RemoveModel(entity.modelIndex, entity.modelId, true);
					}
					catch (Exception ex)
					{
						Plugin.Log.LogWarning("[Starport] 移除站模型失败 entity=" + i + "：" + ex.Message);
					}

					entity.modelId = 0;
				}

				try
				{
					if (entity.colliderId != 0 && planet != null && planet.physics != null)
					{
						planet.physics.RemoveLinkedColliderData(entity.colliderId);
					}
				}
				catch (Exception ex)
				{
					Plugin.Log.LogWarning("[Starport] 移除站碰撞体失败 entity=" + i + "：" + ex.Message);
				}

				try
				{
					if (entity.audioId != 0 && planet != null && planet.audio != null)
					{
						planet.audio.RemoveAudioData(entity.audioId);
					}

					if (entity.mmblockId != 0 && factory.blockContainer != null)
					{
						factory.blockContainer.RemoveMiniBlock(entity.mmblockId);
					}
				}
				catch (Exception ex)
				{
					Plugin.Log.LogWarning("[Starport] 移除站显示附属失败 entity=" + i + "：" + ex.Message);
				}

				try
				{
					if (entity.warningId != 0 && GameMain.data != null && GameMain.data.warningSystem != null)
					{
						GameMain.data.warningSystem.RemoveWarningData(entity.warningId);
						if (entity.combatStatId != 0 && factory.skillSystem != null && entity.combatStatId < factory.skillSystem.combatStats.capacity)
						{
							// Clearing the combat stat's warningId keeps the combat-stat removal
							// below from removing the same warning again.
							factory.skillSystem.combatStats.buffer[entity.combatStatId].warningId = 0;
						}
					}
				}
				catch (Exception ex)
				{
					Plugin.Log.LogWarning("[Starport] 移除站显示警告失败 entity=" + i + "：" + ex.Message);
				}

				entity.colliderId = 0;
				entity.audioId = 0;
				entity.mmblockId = 0;
				entity.warningId = 0;
				// A refresh keeps combat stats; only a release removes them.
				if (!removeCombatStats || entity.combatStatId == 0)
				{
					continue;
				}

				SkillSystem skill = factory.skillSystem;
				int combatStatId = entity.combatStatId;
				if (skill != null && combatStatId > 0 && combatStatId < skill.combatStats.capacity)
				{
					int warningId = 0;
					int originAstroId = 0;
					try
					{
						warningId = skill.combatStats.buffer[combatStatId].warningId;
						originAstroId = skill.combatStats.buffer[combatStatId].originAstroId;
						if (warningId != 0 && GameMain.data != null && GameMain.data.warningSystem != null)
						{
							GameMain.data.warningSystem.RemoveWarningData(warningId);
						}
					}
					catch (Exception ex)
					{
						Plugin.Log.LogWarning("[Starport] 移除站战斗警告失败 entity=" + i + "：" + ex.Message);
					}

					try
					{
						skill.OnRemovingSkillTarget(combatStatId, originAstroId, ETargetType.Ruin);
					}
					catch (Exception ex)
					{
						Plugin.Log.LogWarning("[Starport] 注销站战斗目标失败 entity=" + i + "：" + ex.Message);
					}

					try
					{
						skill.combatStats.Remove(combatStatId);
					}
					catch (Exception ex)
					{
						Plugin.Log.LogWarning("[Starport] 移除站战斗状态失败 entity=" + i + "：" + ex.Message);
					}
				}

				entity.combatStatId = 0;
			}
		}

		public static void RefreshStationRenderers(PlanetData planet)
		{
			if (planet == null || planet.factory == null)
			{
				return;
			}

			StarportPlanet station = Find(planet);
			if (station == null || station.RenderVersion == gpuResetVersion)
			{
				return;
			}

			PlanetFactory factory = planet.factory;
			ClearStationModels(factory, removeCombatStats: false);
			int rebuiltModels = 0;
			for (int i = 1; i < factory.entityCursor; i++)
			{
				ref EntityData entity = ref factory.entityPool[i];
				if (entity.id != 0 && entity.modelIndex != 0)
				{
					try
					{
						factory.CreateEntityDisplayComponents(i);
					}
					catch (Exception ex)
					{
						Plugin.Log.LogWarning("[Starport] 重建站显示失败 entity=" + i + "：" + ex.Message);
					}

					// Counts only entities that actually got a model, for the log line.
					if (entity.modelId != 0)
					{
						rebuiltModels++;
					}
				}
			}

			try
			{
				factory.cargoTraffic?.CreateRenderingBatches();
			}
			catch (Exception ex)
			{
				Plugin.Log.LogWarning("[Starport] 重建站传送带渲染失败：" + ex.Message);
			}

			try
			{
				planet.physics?.RefreshColliders();
			}
			catch (Exception ex)
			{
				Plugin.Log.LogWarning("[Starport] 刷新站碰撞体失败：" + ex.Message);
			}

			station.RenderVersion = gpuResetVersion;
			Plugin.Log.LogInfo("[Starport] 重建站内模型实例 " + rebuiltModels + " 个 version=" + gpuResetVersion);
		}

		public void TeleportToStation()
		{
			TeleportToStation(GetSelectedOrFirst());
		}

		public void TeleportToStation(StarportPlanet station)
		{
			if (IsGateTransiting)
			{
				CancelGateTransit("手动传送中断了星门跃迁");
			}

			if (station == null)
			{
				Notify("还没有站，先建站");
				return;
			}

			PlanetData planet = station.Planet;
			if (GameMain.mainPlayer == null || planet == null)
			{
				RestoreGateTransitController();
				return;
			}

			if (!planet.factoryLoaded)
			{
				if (!planet.factoryLoading)
				{
					Notify("正在加载站工厂，加载完成后自动传送…");
					planet.LoadFactory();
				}

				StartCoroutine(TeleportWhenFactoryReady(station));
				return;
			}

			DoTeleport(station);
		}

		private IEnumerator TeleportWhenFactoryReady(StarportPlanet station)
		{
			PlanetData planet = station.Planet;
			float timeout = Time.realtimeSinceStartup + 15f;
			while (planet != null && !planet.factoryLoaded && Time.realtimeSinceStartup < timeout)
			{
				yield return null;
			}

			if (planet == null || !planet.factoryLoaded)
			{
				RestoreGateTransitController();
				Notify("站工厂加载超时，按 F10 看状态、查 Player.log");
				yield break;
			}

			yield return null;
			RefreshStationRenderers(planet);
			DoTeleport(station);
		}

		private void StabilizeLanding()
		{
			if (landingTarget == null)
			{
				return;
			}

			Player player = GameMain.mainPlayer;
			PlanetData planet = landingTarget.Planet;
			if (player == null || planet == null || GameMain.gameTick > landingLockUntil)
			{
				landingTarget = null;
				return;
			}

			// The same landing point DoTeleport uses: 2 units outside the deck face.
			Vector3 local = new Vector3(-(planet.realRadius + 2f), 0f, 0f);
			VectorLF3 expected = planet.uPosition + local;
			double distance = (player.uPosition - expected).magnitude;
			VectorLF3 expectedVelocity = planet.GetUniversalVelocityAtLocalPoint(GameMain.gameTime, local);
			VectorLF3 relative = player.uVelocity - expectedVelocity;
			float speed = (float)relative.magnitude;
			if (!player.sailing && player.movementState != EMovementState.Sail && speed <= 60f && (distance <= 60.0 || speed <= 20f))
			{
				landingTarget = null;
				return;
			}

			player.uPosition = expected;
			player.uVelocity = expectedVelocity;
			player.warpState = 0f;
			player.warpCommand = false;
			player.movementState = EMovementState.Walk;
			player.planetId = planet.id;
			player.transform.localPosition = local;
			player.uRotation = planet.runtimeRotation * player.transform.localRotation;
			if (player.controller != null)
			{
				player.controller.velocity = Vector3.zero;
				player.controller.velocityOnLanding = Vector3.zero;
				player.controller.movementStateInFrame = EMovementState.Walk;
			}

			// Enters the planet again if the game switched to a different local planet meanwhile.
			if (GameMain.localPlanet != planet)
			{
				GameMain.data.ArrivePlanet(planet);
			}

			Plugin.Log.LogWarning("[Starport] 落站纠偏：" + landingTarget.Label + " dist=" + distance.ToString("0.#") + " speed=" + speed.ToString("0.#") + " remaining=" + (landingLockUntil - GameMain.gameTick));
		}

		private void DoTeleport(StarportPlanet station)
		{
			PlanetData planet = station.Planet;
			Player player = GameMain.mainPlayer;
			if (player == null || planet == null)
			{
				RestoreGateTransitController();
				return;
			}

			for (int i = 0; i < Starports.Count; i++)
			{
				StarportPlanet other = Starports[i];
				if (other != null && !ReferenceEquals(other, station) && other.Planet != null)
				{
					ReleaseStationRenderers(other.Planet);
					ClearStationUi(other.Planet);
				}
			}

			Vector3 landing = new Vector3(-(planet.realRadius + 2f), 0f, 0f);
			player.uPosition = planet.uPosition + landing;
			player.uVelocity = planet.GetUniversalVelocityAtLocalPoint(GameMain.gameTime, landing);
			player.transform.localPosition = landing;
			player.movementState = EMovementState.Walk;
			player.warpState = 0f;
			player.warpCommand = false;
			if (player.controller != null)
			{
				player.controller.movementStateInFrame = EMovementState.Walk;
			}

			GameMain.data.ArrivePlanet(planet);
			player.planetId = planet.id;
			player.uVelocity = planet.GetUniversalVelocityAtLocalPoint(GameMain.gameTime, landing);
			player.warpState = 0f;
			player.warpCommand = false;
			player.movementState = EMovementState.Walk;
			RebuildStationRenderers(planet);
			SelectStation(station);
			Vector3 up = GetStationUp(planet);
			// If world forward is parallel to the station's up axis, world right is projected
			// instead.
			Vector3 forward = Vector3.ProjectOnPlane(Vector3.forward, up);
			if (forward.sqrMagnitude < 0.001f)
			{
				forward = Vector3.ProjectOnPlane(Vector3.right, up);
			}

			if (forward.sqrMagnitude > 0.001f)
			{
				player.transform.localRotation = Quaternion.LookRotation(forward.normalized, up);
			}

			player.transform.localPosition = landing;
			player.uRotation = planet.runtimeRotation * player.transform.localRotation;
			if (player.controller != null)
			{
				player.controller.velocity = Vector3.zero;
				player.controller.velocityOnLanding = Vector3.zero;
			}

			landingTarget = station;
			landingLockUntil = GameMain.gameTick + 300L;
			RestoreGateTransitController();
			Notify("已传送到站 id=" + planet.id + " factoryLoaded=" + planet.factoryLoaded);
		}

		public void LogDiagnostics()
		{
			StarportPlanet station = GetSelectedOrFirst();
			if (station == null)
			{
				Notify("还没有站，先建站");
				return;
			}

			PlanetData planet = station.Planet;
			Player player = GameMain.mainPlayer;
			string localPlanetId = GameMain.data.localPlanet != null ? GameMain.data.localPlanet.id.ToString() : "null";
			ThemeProto theme = LDB.themes.Select(planet.theme);
			// Counts entities that have an id but no model, as a sign of a lost render rebuild.
			int missingModels = 0;
			if (planet.factory != null)
			{
				for (int i = 1; i < planet.factory.entityCursor; i++)
				{
					ref EntityData entity = ref planet.factory.entityPool[i];
					if (entity.id != 0 && entity.modelId == 0)
					{
						missingModels++;
					}
				}
			}

			string deckState = "deck=null";
			if (station.Deck != null)
			{
				MeshRenderer r = station.Deck.GetComponent<MeshRenderer>();
				deckState = "deckActive=" + station.Deck.activeInHierarchy + " deckVisible=" + (r != null && r.isVisible) + " deckPos=" + station.Deck.transform.position + " camPos=" + (GameCamera.main != null ? GameCamera.main.transform.position.ToString() : "null");
			}

			Notify("[Starport] id=" + planet.id + " realR=" + planet.realRadius + " " + deckState + " theme=" + planet.theme + " themeCulling=" + (theme != null ? theme.CullingRadius : -1f) + " loaded=" + planet.loaded + " factoryLoaded=" + planet.factoryLoaded + " factoryLoading=" + planet.factoryLoading + " factory=" + (planet.factory != null) + " physics=" + (planet.physics != null) + " aux=" + (planet.aux != null) + " factoryModel=" + (planet.factoryModel != null) + " entities=" + (planet.factory != null ? planet.factory.entityCount : 0) + " missingModels=" + missingModels + " localPlanet=" + localPlanetId + " player=" + player.uPosition + " distToDeck=" + ((player.uPosition - planet.uPosition).magnitude - planet.realRadius));
		}

		public void UpgradeStation()
		{
			UpgradeStation(GetSelectedOrFirst());
		}

		public void UpgradeStation(StarportPlanet station)
		{
			if (station == null)
			{
				Notify("还没有选中的站");
				return;
			}

			int levelLimit = MaxLevelFor(station);
			if (station.Level >= levelLimit)
			{
				Notify(station.Label + " 已是最高等级 L" + station.Level);
				return;
			}

			string reason;
			if (!StarportCosts.Consume(0.5, out reason))
			{
				Notify("升级资源不足：" + reason);
				return;
			}

			int newLevel = station.Level + 1;
			float newDeckHalf = DeckSizeForLevel(newLevel) * 0.5f;
			float oldDeckHalf = station.DeckHalf;
			station.Level = newLevel;
			station.DeckHalf = newDeckHalf;
			// Capacity only grows with level, so this leaves an in-range store unchanged.
			station.EnergyStoredGj = Math.Min(station.EnergyStoredGj, StationEnergyCapacityForLevel(newLevel));
			if (newDeckHalf != oldDeckHalf)
			{
				if (station.Deck != null)
				{
					Object.Destroy(station.Deck);
					station.Deck = null;
				}

				station.Deck = DeckMesh.Build(station.Planet, newDeckHalf);
				Transform gridTransform = station.Deck.transform.Find("StarportDeckGrid");
				station.DeckGrid = gridTransform != null ? gridTransform.gameObject : null;
				// Positions the new deck immediately rather than waiting for the next frame.
				UpdateOrbit();
			}

			if (station.Planet.factory != null)
			{
				StarportPlasma.Clear(station, station.Planet.factory);
			}

			StarportInfrastructure.Refresh(station);
			RebuildStationRenderers(station.Planet);
			Notify("升级完成：" + station.Label + " → L" + newLevel + "（甲板 " + (newDeckHalf * 2f).ToString("0") + "×" + (newDeckHalf * 2f).ToString("0") + " m，储能上限 " + StationEnergyCapacityForLevel(newLevel).ToString("0") + " GJ）");
		}

		public void DestroyStation()
		{
			DestroyStation(GetSelectedOrFirst());
		}

		private static void RetireStationFactory(PlanetData planet)
		{
			if (planet == null || planet.factory == null)
			{
				return;
			}

			PlanetFactory factory = planet.factory;
			if (!RetiredPlanets.Contains(planet))
			{
				RetiredPlanets.Add(planet);
			}

			if (factory.entityPool != null)
			{
				for (int i = factory.entityCursor - 1; i >= 1; i--)
				{
					if (factory.entityPool[i].id != i)
					{
						continue;
					}

					try
					{
						factory.RemoveEntityWithComponents(i, false);
					}
					catch (Exception ex)
					{
						Plugin.Log.LogWarning("[Starport] 退役工厂清实体失败 entity=" + i + "：" + ex.Message);
					}
				}
			}

			try
			{
				factory.UnloadDisplay();
				factory.FlushPools();
			}
			catch (Exception ex)
			{
				Plugin.Log.LogWarning("[Starport] 退役工厂清显示失败：" + ex.Message);
			}

			if (planet.factoryModel != null && planet.factoryModel.gameObject != null)
			{
				planet.factoryModel.gameObject.SetActive(false);
			}

			if (planet.gameObject != null)
			{
				planet.gameObject.SetActive(false);
			}

			Plugin.Log.LogInfo("[Starport] 退役工厂占位 planet=" + planet.id + " factoryIndex=" + planet.factoryIndex);
		}

		public void DestroyStation(StarportPlanet station)
		{
			if (station == null)
			{
				return;
			}

			PlanetData planet = station.Planet;
			StarportSpaceLabels.Remove(station);
			for (int i = 0; i < Starports.Count; i++)
			{
				if (Starports[i] != null && ReferenceEquals(Starports[i].Parent, station))
				{
					Starports[i].Parent = null;
				}
			}

			ReleaseStationRenderers(planet);
			Unregister(station);
			if (ReferenceEquals(GameMain.data.localPlanet, planet))
			{
				ClearLocalPlanet();
				if (GameMain.mainPlayer != null)
				{
					GameMain.mainPlayer.planetId = 0;
					GameMain.mainPlayer.movementState = EMovementState.Sail;
				}
			}

			try
			{
				ClearStationUi(planet);
				StarportStarmap.Remove(planet);
				// Do not GameObject.Destroy/Unload/Load a DSP planet; that corrupts the live shared registry for the
				// rest of the session. Retire only this dead factory slot. The old pseudo-star/port stops ticking,
				// rendering and taking new cargo, while every other factory and PlanetData remains in place.
				RetireStationFactory(planet);
				if (GameMain.data.galaxy != null && GameMain.data.galaxy.astrosData != null && planet.id >= 0 && planet.id < GameMain.data.galaxy.astrosData.Length)
				{
					AstroData empty = GameMain.data.galaxy.astrosData[planet.id];
					// The entry keeps its id but gets type None, and the matching astrosFactory
					// slot is set to null below.
					empty.id = planet.id;
					empty.type = EAstroType.None;
					GameMain.data.galaxy.astrosData[planet.id] = empty;
				}

				if (GameMain.data.galaxy != null && GameMain.data.galaxy.astrosFactory != null && planet.id >= 0 && planet.id < GameMain.data.galaxy.astrosFactory.Length)
				{
					GameMain.data.galaxy.astrosFactory[planet.id] = null;
				}
			}
			catch (Exception ex)
			{
				Plugin.Log.LogError("[Starport] 销毁异常：" + ex);
			}

			if (station.Deck != null)
			{
				Object.Destroy(station.Deck);
				station.Deck = null;
			}

			if (planet.gameObject != null)
			{
				planet.gameObject.SetActive(false);
			}

			if (ReferenceEquals(Selected, station))
			{
				// With the selection cleared, GetSelectedOrFirst below moves it to the first
				// remaining station.
				Selected = null;
			}

			StarportPlanet next = GetSelectedOrFirst();
			Plugin.Log.LogInfo("[Starport] 已销毁" + (next != null ? "，当前选中 " + next.Label : ""));
		}

		// The selected station, falling back to the first one. Every action reads this.
		public static StarportPlanet GetSelectedOrFirst()
		{
			if (Instance != null && Instance.Selected != null && Starports.Contains(Instance.Selected))
			{
				return Instance.Selected;
			}

			if (Starports.Count > 0)
			{
				if (Instance != null)
				{
					Instance.Selected = Starports[0];
				}

				return Starports[0];
			}

			return null;
		}
	}
}
