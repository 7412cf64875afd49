/*
 * Places and feeds a station's plasma turrets, which are built as ordinary factory entities
 * tracked by entity id in station.PlasmaTurrets. Turret and ammo item ids are searched once in
 * LDB.items and cached. Ensure builds the turret set and needs the deck, power system and defense
 * system to exist. Update does nothing until turrets exist; each call reloads empty turrets from
 * PlasmaAmmoReserve, retargets them and turns stored energy into reserve capsules. Clear returns
 * loaded ammo to the reserve before removing entities. StationPlasmaRangeHelper tells station
 * turrets apart and checks targets against AttackRange around the deck center.
 */
using UnityEngine;

namespace PelleRex.Starport.World
{
    /// <summary>
    /// Station plasma batteries. Turret count follows the station level.
    /// Each physical defense turret has a reserve of 3 antimatter capsules.
    /// </summary>
    public static class StarportPlasma
    {
        /// <summary>
        /// This is an upper bound: AssignFallbackTarget uses the smaller of this and the
        /// prototype's space range, while HasValidTarget uses this value alone.
        /// </summary>
        public const float AttackRange = 6500f;
        /// <summary>
        /// Each auto-charge costs this much stored energy per capsule, and it happens only while
        /// stored energy is strictly above AutoChargeMinEnergyGj.
        /// </summary>
        public const double AutoChargeGj = 0.5;
        public const double AutoChargeMinEnergyGj = 5.0;
        public const int AmmoReservePerTurret = 3;
        /// <summary>
        /// Auto-charging runs only on ticks divisible by 30, so at most one capsule is added per 30
        /// ticks.
        /// </summary>
        private const int ScanInterval = 30;

        /// <summary>
        /// Each cached id is paired with a flag. A flag set to true stops further searches only
        /// when the found id is positive.
        /// </summary>
        private static int turretItemId;
        private static bool turretSearched;
        private static int ammoItemId;
        private static bool ammoSearched;

        public static int TurretItemId
        {
            get
            {
                if (!turretSearched)
                {
                    turretSearched = true;
                    turretItemId = FindTurretItemId();
                    // Do not latch failure forever; items/prefabDesc can be appended by other mods after first use.
                    if (turretItemId <= 0) turretSearched = false;
                }
                return turretItemId;
            }
        }

        /// <summary>
        /// Returns the first Plasma turret whose name matches, otherwise the first Plasma turret in
        /// dataArray order, otherwise 0.
        /// </summary>
        private static int FindTurretItemId()
        {
            if (LDB.items == null || LDB.items.dataArray == null) return 0;
            // Prefer explicitly Magnetron/磁化电浆炮 when present; otherwise any prefabDesc Plasma turret.
            int fallback = 0;
            for (int i = 0; i < LDB.items.dataArray.Length; i++)
            {
                var item = LDB.items.dataArray[i];
                if (item == null || item.prefabDesc == null) continue;
                if (item.prefabDesc.turretType != ETurretType.Plasma) continue;

                var name = item.name ?? string.Empty;
                if (name.Contains("磁化") || name.ToLowerInvariant().Contains("magnetic"))
                {
                    Plugin.Log.LogInfo($"[Starport] 电浆炮原型：{item.ID} {name} range={item.prefabDesc.turretMaxAttackRange} vs={item.prefabDesc.turretVSCaps}");
                    return item.ID;
                }
                if (fallback == 0) fallback = item.ID;
            }

            if (fallback != 0)
            {
                var item = LDB.items.Select(fallback);
                Plugin.Log.LogInfo($"[Starport] 电浆炮原型（首个 Plasma）：{fallback} {(item != null ? item.name : "?")}");
            }
            return fallback;
        }

        /// <summary>
        /// Cached the same way as TurretItemId: a result of 0 leaves the flag false, so the next
        /// read searches again.
        /// </summary>
        public static int AmmoItemId
        {
            get
            {
                if (!ammoSearched)
                {
                    ammoSearched = true;
                    ammoItemId = FindAmmoItemId();
                    if (ammoItemId <= 0) ammoSearched = false;
                }
                return ammoItemId;
            }
        }

        public static int CountForLevel(int level)
        {
            // Levels below 1 give 1 turret and levels above 7 give 7; for example, level 9 gives
            // 7.
            return Mathf.Clamp(level, 1, 7);
        }

        public static int ReserveCapacity(StarportPlanet station)
        {
            if (station == null) return 0;
            // With 4 turrets, the capacity is 12 capsules.
            return Mathf.Max(0, station.PlasmaTurrets.Count) * AmmoReservePerTurret;
        }

        /// <summary>
        /// Bullets and loaded items of each turret are added back to PlasmaAmmoReserve, which can
        /// then exceed ReserveCapacity. Entity ids are dropped from the list even when removal
        /// throws.
        /// </summary>
        public static void Clear(StarportPlanet station, PlanetFactory factory)
        {
            if (station == null || factory == null) return;

            for (int i = 0; i < station.PlasmaTurrets.Count; i++)
            {
                int entityId = station.PlasmaTurrets[i];
                if (StarportInfrastructure.IsValidEntity(factory, entityId))
                {
                    int turretId = factory.entityPool[entityId].turretId;
                    var defense = factory.defenseSystem;
                    if (defense != null && turretId > 0 && turretId < defense.turrets.buffer.Length)
                    {
                        var turret = defense.turrets.buffer[turretId];
                        // The id match skips turret slots whose stored id differs from turretId,
                        // so counts are taken only from the matching turret.
                        if (turret.id == turretId)
                            station.PlasmaAmmoReserve += Mathf.Max(0, turret.bulletCount) + Mathf.Max(0, turret.itemCount);
                    }

                    try
                    {
                        factory.RemoveEntityWithComponents(entityId, false);
                    }
                    catch (System.Exception ex)
                    {
                        Plugin.Log.LogWarning($"[Starport] 清理电浆炮失败：{ex.Message}");
                    }
                }
            }

            station.PlasmaTurrets.Clear();
            station.RenderVersion = -1;
        }

        /// <summary>
        /// Works all-or-nothing. If the count differs from the level's count or any entity is
        /// invalid, every turret is cleared and rebuilt. For example, level 3 with 2 live turrets
        /// clears both and builds 3.
        /// </summary>
        public static void Ensure(StarportPlanet station, PlanetFactory factory)
        {
            if (station == null || factory == null || station.Deck == null) return;
            if (factory.powerSystem == null || factory.defenseSystem == null) return;

            int needed = CountForLevel(station.Level);
            bool ok = station.PlasmaTurrets.Count == needed;
            if (ok)
            {
                for (int i = 0; i < station.PlasmaTurrets.Count; i++)
                {
                    if (!StarportInfrastructure.IsValidEntity(factory, station.PlasmaTurrets[i]))
                    {
                        ok = false;
                        break;
                    }
                }
            }
            if (ok) return;

            // Clear runs before the prototype lookup, so a failed lookup below leaves the station
            // with no turrets.
            Clear(station, factory);
            int itemId = TurretItemId;
            var item = itemId > 0 && LDB.items != null ? LDB.items.Select(itemId) : null;
            if (item == null || item.prefabDesc == null)
            {
                Plugin.Log.LogError($"[Starport] 找不到对太空 Plasma 炮塔原型，turretItemId={itemId}");
                return;
            }

            var prefab = item.prefabDesc;
            if (prefab.turretType != ETurretType.Plasma)
            {
                Plugin.Log.LogError($"[Starport] {itemId} 不是 Plasma 炮塔，type={prefab.turretType}");
                return;
            }

            // Take the position straight from the station deck.
            var deckRot = station.Deck.transform.rotation;
            // Every turret gets the same spot: the deck point at -realRadius on X, raised 20 units
            // along the deck's up axis. The turret faces the deck's forward direction, with the
            // deck's right axis as its up.
            var pos = new Vector3(-station.Planet.realRadius, 0f, 0f) + deckRot * new Vector3(0f, 20f, 0f);
            var rot = Quaternion.LookRotation(deckRot * Vector3.forward, deckRot * Vector3.right);

            int ammoId = AmmoItemId;
            for (int i = 0; i < needed; i++)
            {
                int entityId = StarportInfrastructure.AddInfrastructureEntity(factory, item, pos, rot);
                // A failed entity is skipped, so the list can end up shorter than needed. The next
                // Ensure then sees the mismatch and rebuilds everything.
                if (entityId <= 0) continue;

                long workE = System.Math.Max(0L, prefab.workEnergyPerTick);
                long idleE = System.Math.Max(0L, prefab.idleEnergyPerTick);
                factory.powerSystem.NewConsumerComponent(entityId, workE, idleE);
                int turretId = factory.defenseSystem.NewTurretComponent(entityId, prefab);
                if (turretId > 0 && turretId < factory.defenseSystem.turrets.buffer.Length)
                {
                    ref var turret = ref factory.defenseSystem.turrets.buffer[turretId];
                    // Count 0 sets only the ammo type; capsules come later from the reserve in
                    // Update.
                    if (ammoId > 0) turret.SetNewItem(ammoId, 0, 0);
                }
                station.PlasmaTurrets.Add(entityId);
            }

            station.RenderVersion = -1;
            Plugin.Log.LogInfo($"[Starport] 电浆炮 L{station.Level} 台数={station.PlasmaTurrets.Count} 弹药={ammoId} 原型={item.name} 射程={prefab.turretMaxAttackRange} 对空={prefab.turretVSCaps}");
        }

        /// <summary>
        /// Runs in three passes: reload empty turrets from the reserve, then drop invalid targets
        /// and pick a fallback, then possibly convert energy into one reserve capsule.
        /// </summary>
        public static void Update(StarportPlanet station)
        {
            if (station == null || station.Planet == null || !station.Planet.factoryLoaded || station.Planet.factory == null || station.PlasmaTurrets.Count == 0) return;

            var factory = station.Planet.factory;
            var def = factory.defenseSystem;
            if (def == null) return;
            int ammoId = AmmoItemId;
            if (ammoId <= 0) return;

            // When production stats are not reachable, a fresh array is used, so recorded
            // consumption goes nowhere.
            var consume = GetConsumeRegister(factory);
            int ammoReserveCapacity = ReserveCapacity(station);

            // Per-turret ammo management
            for (int i = 0; i < station.PlasmaTurrets.Count; i++)
            {
                int entityId = station.PlasmaTurrets[i];
                if (!StarportInfrastructure.IsValidEntity(factory, entityId)) continue;
                int turretId = factory.entityPool[entityId].turretId;
                if (turretId <= 0 || turretId >= def.turrets.buffer.Length) continue;
                ref var turret = ref def.turrets.buffer[turretId];
                if (turret.id != turretId) continue;

                // Ensure the loaded item type is antimatter
                if (turret.itemId == 0)
                    turret.SetNewItem(ammoId, 0, 0);

                // Reload from reserve when empty
                if (turret.bulletCount <= 0 && turret.itemCount <= 0 && station.PlasmaAmmoReserve > 0)
                {
                    if (turret.SetNewItem(ammoId, 1, 0))
                    {
                        turret.LoadAmmo(consume);
                        station.PlasmaAmmoReserve--;
                    }
                }
            }

            for (int i = 0; i < station.PlasmaTurrets.Count; i++)
            {
                int entityId = station.PlasmaTurrets[i];
                if (!StarportInfrastructure.IsValidEntity(factory, entityId)) continue;
                int turretId = factory.entityPool[entityId].turretId;
                if (turretId <= 0 || turretId >= def.turrets.buffer.Length) continue;
                ref var turret = ref def.turrets.buffer[turretId];
                if (turret.id != turretId) continue;

                // A target that has died, become invincible or left AttackRange around the deck is
                // cleared and replaced with the nearest enemy.
                if (turret.target.id != 0 && !StationPlasmaRangeHelper.HasValidTarget(factory, turret.target))
                    turret.target.id = 0;
                if (turret.target.id == 0)
                    AssignFallbackTarget(station, ref turret);
            }

            // For example, with reserve 5, capacity 6 and 5.2 GJ stored on a tick divisible by 30,
            // energy becomes 4.7 and the reserve 6. After that, 4.7 is not above 5.0, so charging
            // stops.
            if (station.PlasmaAmmoReserve >= ammoReserveCapacity) return;
            if (GameMain.gameTick % ScanInterval != 0) return;
            if (station.EnergyStoredGj <= AutoChargeMinEnergyGj) return;

            station.EnergyStoredGj -= AutoChargeGj;
            station.PlasmaAmmoReserve++;
            Plugin.Log.LogInfo($"[Starport] 电浆炮自动装填 1 个反物质胶囊，库存 {station.PlasmaAmmoReserve}/{ammoReserveCapacity}，储能剩 {station.EnergyStoredGj:0.###} GJ");
        }

        /// <summary>Total antimatter capsules available: central reserve + the ammo loaded in each defense turret.</summary>
        public static int TotalAmmo(StarportPlanet station)
        {
            if (station == null) return 0;
            // Without a factory or defense system, only the reserve is counted.
            int total = Mathf.Max(0, station.PlasmaAmmoReserve);
            var planet = station.Planet;
            if (planet == null || planet.factory == null || planet.factory.defenseSystem == null) return total;
            var def = planet.factory.defenseSystem;
            for (int i = 0; i < station.PlasmaTurrets.Count; i++)
            {
                int entityId = station.PlasmaTurrets[i];
                if (!StarportInfrastructure.IsValidEntity(planet.factory, entityId)) continue;
                int turretId = planet.factory.entityPool[entityId].turretId;
                if (turretId <= 0 || turretId >= def.turrets.buffer.Length) continue;
                var turret = def.turrets.buffer[turretId];
                if (turret.id != turretId) continue;
                total += Mathf.Max(0, turret.bulletCount) + Mathf.Max(0, turret.itemCount);
            }
            return total;
        }

        /// <summary>Load up to one antimatter capsule from player inventory into central reserve.</summary>
        public static bool LoadFromPlayer(StarportPlanet station, out string message)
        {
            message = "";
            if (station == null) { message = "没有选中的星港"; return false; }
            int ammoId = AmmoItemId;
            if (ammoId <= 0) { message = "找不到反物质胶囊原型"; return false; }
            var player = GameMain.mainPlayer;
            if (player == null || player.package == null) { message = "玩家背包不可用"; return false; }
            // The lookup runs only when the package holds none. It is not capped by
            // ReserveCapacity, unlike auto-charging in Update.
            if (player.package.GetItemCount(ammoId) <= 0)
            {
                message = "背包里没有 " + LDB.items.Select(ammoId).name;
                return false;
            }
            int inc;
            int taken = player.package.TakeItem(ammoId, 1, out inc);
            if (taken <= 0) { message = "装弹失败"; return false; }
            station.PlasmaAmmoReserve += taken;
            message = $"已装填 {taken} 个，库存 {station.PlasmaAmmoReserve}";
            return true;
        }

        /// <summary>
        /// Picks the nearest non-invincible enemy within range of the deck center using squared
        /// distances. Because the comparison is &lt;=, a later pool index wins a tie. Enemy slot 0
        /// is skipped.
        /// </summary>
        public static void AssignFallbackTarget(StarportPlanet station, ref TurretComponent turret)
        {
            if (station == null || station.Planet == null || turret.id <= 0) return;
            var sector = GameMain.spaceSector;
            if (sector == null || sector.enemyPool == null) return;

            var stationPos = StarportManager.StationDeckCenter(station);
            float range = AttackRange;
            int itemId = TurretItemId;
            if (itemId > 0)
            {
                var protoItem = LDB.items.Select(itemId);
                if (protoItem?.prefabDesc != null && protoItem.prefabDesc.turretSpaceAttackRange > 0f)
                    range = Mathf.Min(range, protoItem.prefabDesc.turretSpaceAttackRange);
            }

            int bestEnemyId = 0;
            double bestSqr = (double)range * range;
            for (int i = 1; i < sector.enemyPool.Length; i++)
            {
                var enemy = sector.enemyPool[i];
                if (enemy.id == 0 || enemy.isInvincible) continue;
                VectorLF3 enemyPos;
                // Converts the enemy's position from its astro frame into the same frame as the
                // deck center before measuring distance.
                sector.TransformFromAstro_ref(enemy.astroId, out enemyPos, ref enemy.pos);
                double sqr = (enemyPos - stationPos).sqrMagnitude;
                if (sqr <= bestSqr)
                {
                    bestSqr = sqr;
                    bestEnemyId = enemy.id;
                }
            }

            if (bestEnemyId <= 0) return;
            turret.target.id = bestEnemyId;
            // astroId 0 makes HasValidTarget look the enemy up in the space sector's pool.
            turret.target.astroId = 0;
            turret.target.type = ETargetType.Enemy;
            turret.isLockingTarget = false;
            Plugin.Log.LogInfo($"[Starport] 电浆炮索敌 target={bestEnemyId} 距甲板中心={Mathf.Sqrt((float)bestSqr):0} m");
        }

        /// <summary>
        /// Any exception while reading statistics is swallowed, and the method falls back to a
        /// fresh array.
        /// </summary>
        private static int[] GetConsumeRegister(PlanetFactory factory)
        {
            try
            {
                if (GameMain.statistics != null && GameMain.statistics.production != null &&
                    GameMain.statistics.production.factoryStatPool != null &&
                    factory.index >= 0 && factory.index < GameMain.statistics.production.factoryStatPool.Length)
                {
                    return GameMain.statistics.production.factoryStatPool[factory.index].consumeRegister;
                }
            }
            catch { }
            return new int[12000];
        }

        /// <summary>
        /// The fixed id is accepted only if it has a prefab and Plasma ammo type. Otherwise the
        /// method takes the first Plasma ammo whose name matches, else the first Plasma ammo in
        /// dataArray order, else 0.
        /// </summary>
        private static int FindAmmoItemId()
        {
            if (LDB.items == null || LDB.items.dataArray == null) return 0;

            // Prefer 反物质胶囊, else first Plasma-type ammo.
            var direct = LDB.items.Select(1608);
            if (direct != null && direct.prefabDesc != null && direct.AmmoType == EAmmoType.Plasma)
                return direct.ID;

            int first = 0;
            for (int i = 0; i < LDB.items.dataArray.Length; i++)
            {
                var item = LDB.items.dataArray[i];
                if (item == null || item.prefabDesc == null) continue;
                if (item.AmmoType != EAmmoType.Plasma) continue;
                if (first == 0) first = item.ID;
                var name = item.name ?? "";
                if (name.Contains("反物质") || name.IndexOf("Antimatter", System.StringComparison.OrdinalIgnoreCase) >= 0)
                    return item.ID;
            }
            return first;
        }
    }

    internal static class StationPlasmaRangeHelper
    {
        /// <summary>
        /// A turret counts as a station turret when its entity id is in the PlasmaTurrets list of
        /// the station found for the factory's planet.
        /// </summary>
        public static bool IsStationPlasma(TurretComponent turret, PlanetFactory factory)
        {
            if (factory == null || factory.planet == null) return false;
            var station = StarportManager.Find(factory.planet);
            return station != null && station.PlasmaTurrets.Contains(turret.entityId);
        }

        /// <summary>
        /// Target id 0 or below is never valid. An astroId of 0 or a sector astro selects the
        /// sector's enemy pool; any other astroId selects the enemy pool of the factory stored at
        /// that index. The enemy must still carry the same id, not be invincible, and lie within
        /// AttackRange of the deck center.
        /// </summary>
        public static bool HasValidTarget(PlanetFactory factory, SkillTarget target)
        {
            if (factory == null || factory.sector == null || target.id <= 0) return false;
            EnemyData[] enemyPool;
            if (target.astroId == 0 || SpaceSector.IsSectorAstro(target.astroId))
            {
                enemyPool = factory.sector.enemyPool;
            }
            else
            {
                var factories = factory.sector.galaxy.astrosFactory;
                if (factories == null || target.astroId < 0 || target.astroId >= factories.Length || factories[target.astroId] == null)
                    return false;
                enemyPool = factories[target.astroId].enemyPool;
            }
            if (enemyPool == null || target.id >= enemyPool.Length) return false;
            var enemy = enemyPool[target.id];
            if (enemy.id != target.id || enemy.isInvincible) return false;

            var station = StarportManager.Find(factory.planet);
            if (station == null) return false;
            factory.sector.TransformFromAstro_ref(enemy.astroId, out var enemyPos, ref enemy.pos);
            var center = StarportManager.StationDeckCenter(station);
            double range = StarportPlasma.AttackRange;
            return (enemyPos - center).sqrMagnitude <= range * range;
        }
    }
}
