// Stand-in for the game (Assembly-CSharp): the instanced building renderer and the factory model, written from how src/ calls them.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

// Building instances by model index; Render draws those of one planet (specifyPlanet, else the local planet).
public class GPUInstancingManager
{
    public struct Instance { public bool alive; public Vector3 pos; }

    public PlanetData specifyPlanet;
    public PlanetData activePlanet;
    public int renderedCount;
    private readonly Dictionary<int, List<Instance>> models = new Dictionary<int, List<Instance>>();

    // Returns the instance id within its model (from 1), 0 for a building without a model.
    public int AddModel(int modelIndex, int objId, Vector3 pos, Quaternion rot, bool setBuffer)
    {
        if (modelIndex <= 0) return 0;
        if (!models.TryGetValue(modelIndex, out List<Instance> list)) { list = new List<Instance> { default }; models[modelIndex] = list; }
        Instance inst = new Instance { alive = true, pos = pos };
        for (int i = 1; i < list.Count; i++)
            if (!list[i].alive) { list[i] = inst; return i; }
        list.Add(inst);
        return list.Count - 1;
    }

    public void RemoveModel(int modelIndex, int modelId, bool setBuffer)
    {
        if (models.TryGetValue(modelIndex, out List<Instance> list) && modelId > 0 && modelId < list.Count) list[modelId] = default;
    }

    public int InstanceCount
    {
        get { int n = 0; foreach (List<Instance> list in models.Values) foreach (Instance i in list) if (i.alive) n++; return n; }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Reset()
    {
        models.Clear();
        renderedCount = 0;
    }

    // Counts the instances in the planet's surface shell (theme culling radius); a planet whose theme is unknown draws nothing.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Render()
    {
        PlanetData planet = specifyPlanet ?? GameMain.localPlanet;
        activePlanet = planet;
        renderedCount = 0;
        ThemeProto theme = planet != null ? LDB.themes.Select(planet.theme) : null;
        if (theme == null) return;
        float shell = theme.CullingRadius + 100f;
        foreach (List<Instance> list in models.Values)
            foreach (Instance inst in list)
                if (inst.alive && Mathf.Abs(inst.pos.magnitude - planet.realRadius) <= shell) renderedCount++;
    }
}

// The terrain-side model of a loaded factory; its material takes the planet theme's colour.
public class FactoryModel : MonoBehaviour
{
    public PlanetData planet;
    public Material[] materials;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InitMaterial()
    {
        ThemeProto theme = LDB.themes.Select(planet.theme);
        Material material = new Material(Shader.Find("Standard")) { name = "FactoryModel_" + theme.name };
        material.color = theme.terrainColor;
        materials = new[] { material };
    }
}
