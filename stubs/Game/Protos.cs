// Stand-in for the game (Assembly-CSharp): the prototype tables (items, building prefabs, planet themes), written from how src/ calls them.
using System;
using System.Collections.Generic;
using UnityEngine;

public enum EAmmoType { None, Bullet, Laser, Cannon, Plasma }

public enum ETurretType { None, Gauss, Laser, Cannon, Plasma }

public class Proto
{
    public int ID;
    public string name;
}

// One table; dataArray keeps the load order and Select finds a row by id (null when absent).
public class ProtoSet<T> where T : Proto
{
    public T[] dataArray = new T[0];
    private readonly Dictionary<int, T> byId = new Dictionary<int, T>();

    public void Init(T[] rows)
    {
        dataArray = rows;
        byId.Clear();
        foreach (T row in rows) byId[row.ID] = row;
    }

    public T Select(int id) => byId.TryGetValue(id, out T row) ? row : null;
}

public class ItemProto : Proto
{
    public int StackSize = 100;
    public EAmmoType AmmoType;
    public PrefabDesc prefabDesc;
}

public class ThemeProto : Proto
{
    public float CullingRadius;
    public Color terrainColor = Color.gray;
}

// What a building is made of and does; a modelIndex above 0 has a GPU model.
public class PrefabDesc
{
    public int modelIndex;
    public Mesh[] lodMeshes = new Mesh[0];
    public Material[][] lodMaterials = new Material[0][];
    public bool isBelt, isMonitor;
    public EAddonType addonType;
    public bool photovoltaic, windForcedPower;
    public long genEnergyPerTick;
    public long workEnergyPerTick, idleEnergyPerTick;
    public long fieldGenEnergyCapacity;
    public ETurretType turretType;
    public float turretMaxAttackRange, turretSpaceAttackRange;
    public float turretPitchDownMax = -10f, turretPitchUpMax = 80f;
    public int turretDamage;
    public int turretVSCaps;   // 1 ground, 2 space
}

public static class LDB
{
    public static ProtoSet<ItemProto> items;
    public static ProtoSet<ThemeProto> themes;

    // Fills the tables once (a new game calls it).
    public static void Load()
    {
        if (items != null) return;
        items = new ProtoSet<ItemProto>();
        // The table is a short fixed list built in code, unlike the game, whose item table holds
        // all its items. Any id not listed gives null from Select, so StorageComponent.StackOf
        // falls back to a stack of 1000 for it.
        items.Init(new[]
        {
            Item(1101, "铁块", 100), Item(1102, "钢材", 100), Item(1103, "钛合金", 100), Item(1104, "框架材料", 50), Item(1105, "处理器", 100),
            Item(1210, "空间翘曲器", 20),
            Item(1608, "反物质胶囊", 20, EAmmoType.Plasma, new PrefabDesc()),
            Item(2101, "传送带", 300, desc: new PrefabDesc { modelIndex = 1, isBelt = true }),
            Item(2102, "分拣器", 50, desc: new PrefabDesc { modelIndex = 2 }),
            Item(2103, "流速监测器", 20, desc: new PrefabDesc { modelIndex = 3, isMonitor = true, addonType = EAddonType.Belt }),
            Item(2104, "喷涂机", 50, desc: new PrefabDesc { modelIndex = 4, addonType = EAddonType.Belt, workEnergyPerTick = 1500, idleEnergyPerTick = 100 }),
            Item(2105, "电力感应塔", 50, desc: new PrefabDesc { modelIndex = 5 }),
            Item(2106, "太阳能板", 50, desc: new PrefabDesc { modelIndex = 6, photovoltaic = true, genEnergyPerTick = 6000 }),
            Item(2107, "电浆炮塔", 50, desc: new PrefabDesc { modelIndex = 7, turretType = ETurretType.Plasma, turretMaxAttackRange = 5000f, turretSpaceAttackRange = 6000f, turretDamage = 1200, turretVSCaps = 2, workEnergyPerTick = 200000, idleEnergyPerTick = 5000 }),
            Item(2108, "护盾发生器", 20, desc: new PrefabDesc { modelIndex = 8, fieldGenEnergyCapacity = 1200000000L, workEnergyPerTick = 250000, idleEnergyPerTick = 15000 }),
            Item(5002, "运输船", 50, desc: new PrefabDesc())
        });
        themes = new ProtoSet<ThemeProto>();
        themes.Init(new[]
        {
            Theme(1, "海洋丛林", new Color(0.3f, 0.6f, 0.4f)), Theme(2, "气态巨星", new Color(0.8f, 0.6f, 0.4f)),
            Theme(3, "戈壁", new Color(0.7f, 0.6f, 0.4f)), Theme(4, "冰原", new Color(0.8f, 0.9f, 1f)),
            Theme(5, "熔岩", new Color(0.6f, 0.2f, 0.1f))
        });
    }

    private static ItemProto Item(int id, string name, int stack, EAmmoType ammo = EAmmoType.None, PrefabDesc desc = null) =>
        new ItemProto { ID = id, name = name, StackSize = stack, AmmoType = ammo, prefabDesc = desc };

    private static ThemeProto Theme(int id, string name, Color color) =>
        new ThemeProto { ID = id, name = name, CullingRadius = 40f, terrainColor = color };
}
