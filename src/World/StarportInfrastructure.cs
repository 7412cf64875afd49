/*
 * Adds power and shield machinery to a station's planet factory and keeps it in step with the
 * station. Ensure builds or rebuilds a generator entity with a power node and, when a shield
 * prototype exists, a shield entity with a power consumer and a field generator. Refresh moves
 * those entities to match the deck and reapplies the values that depend on level and deck size.
 * LimitShieldToIdle caps the shield's power request. The methods share state through the station's
 * SolarEntity, ShieldEntity, InfrastructureReady and RenderVersion fields, and Ensure and Refresh
 * both end by calling StarportPlasma.Ensure.
 */
using System;
using UnityEngine;

namespace PelleRex.Starport.World
{
    // 星港电网/护盾基础设施：程序化的太阳能发电机 + 护盾发电机注入各站 PlanetFactory。
    //   1. 发电机实体按等级给出 genEnergyPerTick；
    //   2. 护盾发电机充电请求为原版×100；
    //   3. 一个电力节点覆盖发电机与护盾；
    //   4. 护盾初始能量直接充满。
    public static class StarportInfrastructure
    {
        // 每 tick 发电量随等级平方增长。
        private static long SolarEnergyPerTick(int level) => 500000L * Mathf.Max(1, level) * Mathf.Max(1, level);

        // 幂等：已 Ready 则校验实体存活；损坏则清理 + 重建。
        public static void Ensure(StarportPlanet station)
        {
            // Nothing is built until the planet's factory is loaded, so a station on an unloaded
            // planet stays not ready and is retried on a later call.
            if (station == null || station.Planet == null || !station.Planet.factoryLoaded || station.Planet.factory == null) return;
            var factory = station.Planet.factory;
            if (station.InfrastructureReady)
            {
                // A SolarEntity of 0 marks a build skipped below (no power/defense system or solar
                // prototype); it is not tried again.
                if (station.SolarEntity == 0) return;
                bool solarValid = IsValidEntity(factory, station.SolarEntity);
                // The shield is optional, so a ShieldEntity of 0 counts as valid here.
                bool shieldValid = station.ShieldEntity == 0 || IsValidEntity(factory, station.ShieldEntity);
                if (solarValid && shieldValid)
                {
                    StarportPlasma.Ensure(station, factory); // 炮塔属于基础设施；补旧站/重载
                    return;                           // 完好
                }
                // 被毁或失效 → 清理 + 重建
                try
                {
                    // Only entities that still pass the id check are removed; a destroyed slot no
                    // longer holds its own id.
                    if (solarValid) factory.RemoveEntityWithComponents(station.SolarEntity, false);
                    if (shieldValid && station.ShieldEntity != 0) factory.RemoveEntityWithComponents(station.ShieldEntity, false);
                }
                catch (Exception e) { Plugin.Log.LogWarning("[Starport] 清理被毁基础设施失败：" + e.Message); }
                station.SolarEntity = 0;
                station.ShieldEntity = 0;
                station.InfrastructureReady = false;
            }
            station.SolarEntity = 0;   // stays 0 when the build below is skipped
            var power = factory.powerSystem;
            var defense = factory.defenseSystem;
            if (power == null || defense == null)
            {
                station.InfrastructureReady = true; // 标一次，不再无意义重试
                Plugin.Log.LogError("[Starport] 站工厂缺少 PowerSystem/DefenseSystem，跳过基础设施");
                return;
            }
            // Each search returns the first matching prototype in the item table's order. The
            // solar search needs a photovoltaic prefab that generates power; the shield search
            // needs a field-generator capacity.
            var solarItem = FindItem(desc => desc != null && desc.modelIndex > 0 && desc.photovoltaic && desc.genEnergyPerTick > 0);
            var shieldItem = FindItem(desc => desc != null && desc.modelIndex > 0 && desc.fieldGenEnergyCapacity > 0);
            // A missing solar prototype stops the whole build, while a missing shield prototype
            // only skips the shield.
            if (solarItem == null)
            {
                station.InfrastructureReady = true;
                Plugin.Log.LogError("[Starport] 找不到电网站/太阳能道具原型，跳过基础设施");
                return;
            }
            // The site is a point on the planet's local -X axis at the planet's real radius.
            var siteLocal = new Vector3(-station.Planet.realRadius, 0f, 0f);
            station.Planet.windStrength = 1f;
            // Kept only for the log line below; the node takes its own CoverRadius call.
            float coverRadius = CoverRadius(station.DeckHalf);

            var deckRot = station.Deck != null ? station.Deck.transform.rotation : Quaternion.identity;
            // Turns the entity's up axis onto the deck normal, which is the deck's rotated +X
            // axis.
            var vertRot = Quaternion.FromToRotation(Vector3.up, deckRot * Vector3.right);
            // The generator and shield sit 20 m on either side of the deck centre along the deck's
            // Z axis.
            var solarPos = siteLocal + deckRot * new Vector3(0f, 0f, -20f); // 甲板 -Z 侧
            var shieldPos = siteLocal + deckRot * new Vector3(0f, 0f, 20f); // 甲板 +Z 侧
            // The entity must exist first, because the generator, node, consumer and field
            // components are all created against its id.
            int solarEntityId = AddInfrastructureEntity(factory, solarItem, solarPos, vertRot);
            station.SolarEntity = solarEntityId;
            // 发电机：genEnergyPerTick 按当前等级（随升级重算）。
            int genId = power.NewGeneratorComponent(solarEntityId, solarItem.prefabDesc);
            // Taken by ref so that the changes below are written into the pool entry, not into a
            // copy.
            ref var genComponent = ref power.genPool[genId];
            // The prefab's type flags are overridden so the generator counts only as wind. This
            // matches windStrength being set to 1 above.
            genComponent.wind = true;
            genComponent.photovoltaic = false;
            genComponent.gamma = false;
            genComponent.geothermal = false;
            genComponent.genEnergyPerTick = SolarEnergyPerTick(station.Level);
            // 电力节点：覆盖发电机与护盾。
            int nodeId = power.NewNodeComponent(solarEntityId, 0f, CoverRadius(station.DeckHalf));

            if (shieldItem != null)
            {
                int shieldEntityId = AddInfrastructureEntity(factory, shieldItem, shieldPos, vertRot);
                station.ShieldEntity = shieldEntityId;
                long shieldRequest = shieldItem.prefabDesc.workEnergyPerTick;
                long shieldIdle = shieldItem.prefabDesc.idleEnergyPerTick;
                // The request saturates at long.MaxValue instead of overflowing when it is
                // multiplied by 100.
                long boostedRequest = shieldRequest > long.MaxValue / 100L ? long.MaxValue : shieldRequest * 100L;
                power.NewConsumerComponent(shieldEntityId, boostedRequest, shieldIdle);
                int fieldGenId = defense.NewFieldGeneratorComponent(shieldEntityId, shieldItem.prefabDesc);
                ref var field = ref defense.fieldGenerators.buffer[fieldGenId];
                // 初始 energy = capacity，让护盾立刻激活。
                long initialEnergy = field.energyCapacity;
                field.energy = initialEnergy;
                Plugin.Log.LogInfo("[Starport] 护盾实体=" + shieldEntityId + " 容量=" + initialEnergy + " 充电=原版×100（请求 " + boostedRequest + "/tick，空闲电力封顶）");
            }

            // Reset to -1, its initial value, so the render token no longer matches.
            station.RenderVersion = -1;
            // Ready is set only here, after a full build, or on the earlier skip paths.
            station.InfrastructureReady = true;
            StarportPlasma.Ensure(station, factory);
            Plugin.Log.LogInfo("[Starport] 已注入电网/太阳能/护盾：gen=" + genId + " node=" + nodeId +
                               " 覆盖=" + coverRadius.ToString("0.0") + "m" +
                               " 太阳能=" + SolarEnergyPerTick(station.Level) + "/tick" +
                               " 模型位置=" + solarPos.ToString("0.0") + " / " + shieldPos.ToString("0.0"));
        }

        // 升/降级或移动后刷新基础设施：实体位置、节点覆盖、发电量、护盾位置。
        public static void Refresh(StarportPlanet station)
        {
            // A station that is not ready gets a full Ensure instead. A ready station without a
            // planet or factory is left untouched.
            if (station == null || station.Planet == null || station.Planet.factory == null || !station.InfrastructureReady)
            {
                if (station != null && !station.InfrastructureReady) Ensure(station);
                return;
            }
            var factory = station.Planet.factory;
            var power = factory.powerSystem;
            var defense = factory.defenseSystem;
            var siteLocal = new Vector3(-station.Planet.realRadius, 0f, 0f);
            var deckRot = station.Deck != null ? station.Deck.transform.rotation : Quaternion.identity;
            var vertRot = Quaternion.FromToRotation(Vector3.up, deckRot * Vector3.right);
            var solarPos = siteLocal + deckRot * new Vector3(0f, 0f, -20f); // 甲板 -Z 侧
            var shieldPos = siteLocal + deckRot * new Vector3(0f, 0f, 20f); // 甲板 +Z 侧
            // MoveEntity ignores ids that fail the validity check, so a shield id of 0 is skipped.
            MoveEntity(factory, station.SolarEntity, solarPos, vertRot);
            MoveEntity(factory, station.ShieldEntity, shieldPos, vertRot);
            // 节点半径随级重建，并更新发电量
            if (power != null && IsValidEntity(factory, station.SolarEntity))
            {
                ref var solarEntity = ref factory.entityPool[station.SolarEntity];
                int oldNode = solarEntity.powerNodeId;
                // The old node is removed only if its slot still holds that id. The new node uses
                // the current CoverRadius, and storing its id on the entity lets the next refresh
                // find it.
                if (oldNode > 0 && oldNode < power.nodePool.Length && power.nodePool[oldNode].id == oldNode)
                    power.RemoveNodeComponent(oldNode);
                int nodeId = power.NewNodeComponent(station.SolarEntity, 0f, CoverRadius(station.DeckHalf));
                solarEntity.powerNodeId = nodeId;
                int genId = solarEntity.powerGenId;
                if (genId > 0 && genId < power.genPool.Length)
                    power.genPool[genId].genEnergyPerTick = SolarEnergyPerTick(station.Level);
            }
            // 护盾发电机位置跟随实体；能量充满。
            if (defense != null && IsValidEntity(factory, station.ShieldEntity))
            {
                int fieldGenId = factory.entityPool[station.ShieldEntity].fieldGenId;
                if (fieldGenId > 0 && fieldGenId < defense.fieldGenerators.buffer.Length)
                {
                    ref var field = ref defense.fieldGenerators.buffer[fieldGenId];
                    // Copies the new position into the field generator's holder so the field's
                    // position follows the moved entity.
                    field.holder.x = shieldPos.x;
                    field.holder.y = shieldPos.y;
                    field.holder.z = shieldPos.z;
                    // The shield is refilled to capacity on every refresh, not only when it is
                    // first built.
                    if (field.energyCapacity > 0) field.energy = field.energyCapacity;
                }
                if (factory.planetATField != null)
                    factory.planetATField.SetPhysicsChangeSensitivity(10000f);
            }
            StarportPlasma.Ensure(station, factory);
            station.RenderVersion = -1;
        }

        internal static bool IsValidEntity(PlanetFactory factory, int entityId)
        {
            // A slot counts as live only when its stored id equals its index, which rules out 0,
            // out-of-range ids and removed slots.
            return factory != null && entityId > 0 && entityId < factory.entityPool.Length && factory.entityPool[entityId].id == entityId;
        }

        private static void MoveEntity(PlanetFactory factory, int entityId, Vector3 pos, Quaternion rot)
        {
            if (!IsValidEntity(factory, entityId)) return;
            ref var e = ref factory.entityPool[entityId];
            e.pos = pos;
            e.rot = rot;
            // alt is the distance from the planet's centre, matching how AddInfrastructureEntity
            // sets it.
            e.alt = pos.magnitude;
        }

        /// <summary>
        /// Deck width plus 30 m, but never below 90 m: DeckHalf 50 gives 130, and DeckHalf 20 gives
        /// 90.
        /// </summary>
        private static float CoverRadius(float deckHalf) { return Mathf.Max(90f, deckHalf * 2f + 30f); }

        // 护盾充电限制：允许量 = 网内发电机出力总和 − 其余用电需求；不足则把护盾请求压低（≤0 时归零）。
        public static void LimitShieldToIdle(PlanetFactory factory, FieldGeneratorComponent field, PowerConsumerComponent[] consumerPool)
        {
            // Only field.pcId is read from the field. The consumer is changed by ref inside
            // consumerPool, so the cap persists in that array.
            if (factory == null || consumerPool == null || field.pcId <= 0 || field.pcId >= consumerPool.Length) return;
            var power = factory.powerSystem;
            if (power == null) return;
            ref var consumer = ref consumerPool[field.pcId];
            if (consumer.id == 0 || consumer.networkId <= 0 || consumer.requiredEnergy <= 0 ||
                power.netPool == null || consumer.networkId >= power.netPool.Length) return;
            var net = power.netPool[consumer.networkId];
            if (net == null || net.id != consumer.networkId || net.generators == null) return;
            long supply = 0;
            for (int i = 0; i < net.generators.Count; i++)
            {
                int g = net.generators[i];
                if (g > 0 && g < power.genPool.Length) supply += power.genPool[g].genEnergyPerTick;
            }
            // The net's requirement includes this shield's own request, so that request is
            // subtracted first.
            long otherDemand = net.energyRequired - consumer.requiredEnergy;
            if (otherDemand < 0) otherDemand = 0;
            // Example: generator supply 500000, net required 800000 and shield required 600000
            // give other demand 200000 and allowed 300000, so the shield is capped at 300000. If
            // other demand is at least the supply, the shield request drops to 0.
            long allowed = supply - otherDemand;
            if (allowed <= 0) { consumer.SetRequiredEnergy(0d); return; }
            if (consumer.requiredEnergy > allowed) consumer.SetRequiredEnergy(allowed);
        }

        // 程序化实体：手填 EntityData（modelIndex/protoId 来自道具原型）→ AddEntityData → CreateEntityDisplayComponents 建渲染实例。
        internal static int AddInfrastructureEntity(PlanetFactory factory, ItemProto item, Vector3 localPos, Quaternion localRot)
        {
            var entity = new EntityData
            {
                protoId = (short)item.ID,
                modelIndex = (short)item.prefabDesc.modelIndex,
                pos = localPos,
                rot = localRot,
                tilt = 0f,
                alt = localPos.magnitude,
            };
            int id = factory.AddEntityData(entity);
            // Display components are created only for a positive id, but the id is returned either
            // way.
            if (id > 0) factory.CreateEntityDisplayComponents(id);
            return id;
        }

        // 原型查找：返回第一个 prefabDesc 满足条件的道具。
        private static ItemProto FindItem(Func<PrefabDesc, bool> predicate)
        {
            // Returns null while the item table is not loaded, and Ensure treats that like a
            // missing prototype.
            if (LDB.items == null || LDB.items.dataArray == null) return null;
            for (int i = 0; i < LDB.items.dataArray.Length; i++)
            {
                var item = LDB.items.dataArray[i];
                if (item != null && item.prefabDesc != null && predicate(item.prefabDesc)) return item;
            }
            return null;
        }
    }
}
