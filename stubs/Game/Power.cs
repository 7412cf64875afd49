// Stand-in for the game (Assembly-CSharp): a factory's power grid (generators, nodes, consumers, networks), written from how src/ calls it.
using System;
using System.Collections.Generic;
using UnityEngine;

public struct PowerGeneratorComponent
{
    public int id, entityId, networkId;
    public bool wind, photovoltaic, gamma, geothermal;
    public long genEnergyPerTick;
    public long generateCurrentTick;
}

public struct PowerNodeComponent
{
    public int id, entityId, networkId;
    public float connectDistance, coverRadius;
    public Vector3 powerPoint;
}

public struct PowerConsumerComponent
{
    public int id, entityId, networkId;
    public long workEnergyPerTick, idleEnergyPerTick;
    public long requiredEnergy, servedEnergy;
    public bool working;

    public void SetRequiredEnergy(double energy) { requiredEnergy = (long)Math.Max(0.0, energy); }
}

public class PowerNetwork
{
    public int id;
    public readonly List<int> nodes = new List<int>();
    public readonly List<int> generators = new List<int>();
    public readonly List<int> consumers = new List<int>();
    public long energyRequired, energyCapacity;
    public double consumerRatio;
}

// Nodes within each other's connect distance form one network; a generator or consumer joins the network of a node covering it.
public class PowerSystem
{
    public PlanetFactory factory;
    public PowerGeneratorComponent[] genPool = new PowerGeneratorComponent[8];
    public int genCursor = 1;
    public PowerNodeComponent[] nodePool = new PowerNodeComponent[8];
    public int nodeCursor = 1;
    public PowerConsumerComponent[] consumerPool = new PowerConsumerComponent[8];
    public int consumerCursor = 1;
    public PowerNetwork[] netPool = new PowerNetwork[1];
    public int netCursor = 1;

    public PowerSystem(PlanetFactory factory) { this.factory = factory; }

    private static int Next<T>(ref T[] pool, ref int cursor)
    {
        int id = cursor++;
        if (id >= pool.Length) Array.Resize(ref pool, pool.Length * 2);
        return id;
    }

    public int NewGeneratorComponent(int entityId, PrefabDesc desc)
    {
        int id = Next(ref genPool, ref genCursor);
        genPool[id] = new PowerGeneratorComponent { id = id, entityId = entityId, photovoltaic = desc.photovoltaic, wind = desc.windForcedPower, genEnergyPerTick = desc.genEnergyPerTick };
        factory.entityPool[entityId].powerGenId = id;
        return id;
    }

    public int NewNodeComponent(int entityId, float conn, float cover)
    {
        int id = Next(ref nodePool, ref nodeCursor);
        nodePool[id] = new PowerNodeComponent { id = id, entityId = entityId, connectDistance = conn, coverRadius = cover, powerPoint = factory.entityPool[entityId].pos };
        factory.entityPool[entityId].powerNodeId = id;
        return id;
    }

    public int NewConsumerComponent(int entityId, long work, long idle)
    {
        int id = Next(ref consumerPool, ref consumerCursor);
        consumerPool[id] = new PowerConsumerComponent { id = id, entityId = entityId, workEnergyPerTick = work, idleEnergyPerTick = idle, requiredEnergy = work, working = true };
        factory.entityPool[entityId].powerConId = id;
        return id;
    }

    public void RemoveGeneratorComponent(int id) { if (id > 0 && id < genCursor) genPool[id] = default; }
    public void RemoveNodeComponent(int id) { if (id > 0 && id < nodeCursor) nodePool[id] = default; }
    public void RemoveConsumerComponent(int id) { if (id > 0 && id < consumerCursor) consumerPool[id] = default; }

    private Vector3 PosOf(int entityId) => factory.entityPool[entityId].pos;

    // Networks are rebuilt from the node positions every tick.
    private void BuildNetworks()
    {
        int[] root = new int[nodeCursor];
        for (int i = 1; i < nodeCursor; i++) root[i] = i;
        for (int i = 1; i < nodeCursor; i++)
        {
            if (nodePool[i].id != i) continue;
            nodePool[i].powerPoint = PosOf(nodePool[i].entityId);
            for (int j = 1; j < i; j++)
            {
                if (nodePool[j].id != j) continue;
                float reach = Mathf.Max(nodePool[i].connectDistance, nodePool[j].connectDistance);
                if ((nodePool[i].powerPoint - nodePool[j].powerPoint).sqrMagnitude <= reach * reach) root[Find(root, i)] = Find(root, j);
            }
        }
        List<PowerNetwork> nets = new List<PowerNetwork> { null };
        int[] netOfRoot = new int[nodeCursor];
        for (int i = 1; i < nodeCursor; i++)
        {
            if (nodePool[i].id != i) continue;
            int r = Find(root, i);
            if (netOfRoot[r] == 0) { netOfRoot[r] = nets.Count; nets.Add(new PowerNetwork { id = nets.Count }); }
            nodePool[i].networkId = netOfRoot[r];
            nets[netOfRoot[r]].nodes.Add(i);
        }
        netPool = nets.ToArray();
        netCursor = netPool.Length;
        for (int i = 1; i < genCursor; i++)
            if (genPool[i].id == i && (genPool[i].networkId = NetAt(PosOf(genPool[i].entityId))) > 0) netPool[genPool[i].networkId].generators.Add(i);
        for (int i = 1; i < consumerCursor; i++)
            if (consumerPool[i].id == i && (consumerPool[i].networkId = NetAt(PosOf(consumerPool[i].entityId))) > 0) netPool[consumerPool[i].networkId].consumers.Add(i);
    }

    private static int Find(int[] root, int i) { while (root[i] != i) i = root[i] = root[root[i]]; return i; }

    private int NetAt(Vector3 pos)
    {
        for (int i = 1; i < nodeCursor; i++)
            if (nodePool[i].id == i && (pos - nodePool[i].powerPoint).sqrMagnitude <= nodePool[i].coverRadius * nodePool[i].coverRadius) return nodePool[i].networkId;
        return 0;
    }

    private void SumRequired()
    {
        for (int n = 1; n < netCursor; n++)
        {
            long sum = 0;
            foreach (int c in netPool[n].consumers) sum += consumerPool[c].requiredEnergy;
            netPool[n].energyRequired = sum;
        }
    }

    // Requests, the field generators' charge states, then supply shared out by ratio; shields charge from what they are served.
    public void GameTick(long time)
    {
        BuildNetworks();
        DataPool<FieldGeneratorComponent> fields = factory.defenseSystem != null ? factory.defenseSystem.fieldGenerators : null;
        for (int i = 1; i < consumerCursor; i++)
            if (consumerPool[i].id == i) consumerPool[i].requiredEnergy = consumerPool[i].working ? consumerPool[i].workEnergyPerTick : consumerPool[i].idleEnergyPerTick;
        if (fields != null)
            for (int i = 1; i < fields.cursor; i++)
                if (fields.buffer[i].id == i && fields.buffer[i].pcId > 0 && fields.buffer[i].pcId < consumerCursor)
                    consumerPool[fields.buffer[i].pcId].requiredEnergy = fields.buffer[i].ChargeRequest(consumerPool[fields.buffer[i].pcId]);
        SumRequired();
        if (fields != null)
            for (int i = 1; i < fields.cursor; i++)
                if (fields.buffer[i].id == i) fields.buffer[i].SetPCState(consumerPool);
        SumRequired();
        float wind = factory.planet != null ? factory.planet.windStrength : 0f;
        for (int n = 1; n < netCursor; n++)
        {
            PowerNetwork net = netPool[n];
            long supply = 0;
            foreach (int g in net.generators)
            {
                // A photovoltaic generator always yields its full genEnergyPerTick here whatever
                // the light, while in the game solar output follows sunlight. Only wind output is
                // scaled, by the planet's wind strength.
                genPool[g].generateCurrentTick = genPool[g].wind ? (long)(genPool[g].genEnergyPerTick * wind) : genPool[g].genEnergyPerTick;
                supply += genPool[g].generateCurrentTick;
            }
            net.energyCapacity = supply;
            net.consumerRatio = net.energyRequired > 0 ? Math.Min(1.0, supply / (double)net.energyRequired) : 1.0;
            foreach (int c in net.consumers)
            {
                consumerPool[c].servedEnergy = (long)(consumerPool[c].requiredEnergy * net.consumerRatio);
            }
        }
        for (int i = 1; i < consumerCursor; i++)
            if (consumerPool[i].id == i && consumerPool[i].networkId == 0) consumerPool[i].servedEnergy = 0;
        if (fields != null)
            for (int i = 1; i < fields.cursor; i++)
            {
                ref FieldGeneratorComponent f = ref fields.buffer[i];
                if (f.id == i && f.pcId > 0 && f.pcId < consumerCursor) f.energy = Math.Min(f.energyCapacity, f.energy + consumerPool[f.pcId].servedEnergy);
            }
    }
}
