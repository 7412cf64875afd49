// Stand-in for the game (Assembly-CSharp): the player's build action and its click, path, add-on and inserter tools, written from how src/ calls them.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// A held tool works from a planet-local cursor point set through HoldTool and MoveCursor. GameTick
/// recomputes the active tool's previews and cursor text from scratch each tick until the tool is
/// released or the local planet changes. Only distance and missing-belt conditions are ever set,
/// and the object under the cursor is simply the nearest entity within one unit.
/// </summary>
public enum EBuildCondition
{
    Ok,
    TooClose,
    TooFar,
    NeedBelt
}

public enum EAddonType
{
    None,
    Belt
}

public class BuildModel
{
    public int cursorState;
    public string cursorText = "";
}

public class BuildPreview
{
    public ItemProto item;
    public Vector3 lpos;
    public Vector3 lpos2;
    public int inputObjId;
    public int outputObjId;
    public EBuildCondition condition;
}

// The held tool; its cursor is a planet-local point (the host's stand-in for the mouse ray).
public class PlayerAction_Build
{
    public BuildModel model = new BuildModel();
    public BuildTool activeTool;
    public BuildTool_Click clickTool = new BuildTool_Click();
    public BuildTool_Path pathTool = new BuildTool_Path();
    public BuildTool_Addon addonTool = new BuildTool_Addon();
    public BuildTool_Inserter inserterTool = new BuildTool_Inserter();

    public PlayerAction_Build(PlayerController controller)
    {
        foreach (BuildTool tool in new BuildTool[] { clickTool, pathTool, addonTool, inserterTool })
        {
            tool.actionBuild = this;
            tool.controller = controller;
        }
    }

    // kind: "click", "path", "addon" or "inserter"; a path or inserter drags from localPos to where MoveCursor puts the cursor.
    public void HoldTool(string kind, ItemProto item, Vector3 localPos)
    {
        BuildTool tool = kind switch
        {
            "click" => clickTool,
            "path" => pathTool,
            "addon" => addonTool,
            "inserter" => inserterTool,
            _ => throw new ArgumentException("unknown build tool: " + kind)
        };
        ReleaseTool();
        tool.handItem = item;
        tool.handPrefabDesc = item != null ? item.prefabDesc : null;
        tool.cursorPos = localPos;
        tool.Open();
        activeTool = tool;
    }

    public void MoveCursor(Vector3 localPos)
    {
        if (activeTool != null) activeTool.cursorPos = localPos;
    }

    public void ReleaseTool()
    {
        if (activeTool == null) return;
        activeTool.Close();
        activeTool = null;
        model.cursorState = 0;
        model.cursorText = "";
    }

    // Leaving the planet ends building.
    public void GameTick(long time)
    {
        if (activeTool == null) return;
        if (activeTool.planet != GameMain.localPlanet) { ReleaseTool(); return; }
        activeTool.UpdateTool();
    }
}

public abstract class BuildTool
{
    public const float hitRadius = 1f;   // an entity this close to the cursor is the object under it

    public PlayerAction_Build actionBuild;
    public PlayerController controller;
    public PlanetData planet;
    public PlanetFactory factory;
    public ItemProto handItem;
    public PrefabDesc handPrefabDesc;
    public List<BuildPreview> buildPreviews = new List<BuildPreview>();
    public Vector3 cursorPos;
    public Vector3 startPos;
    public bool cursorValid;
    public bool castGround;
    public bool castTerrain;
    public Vector3 castGroundPos;
    public Vector3 castGroundPosSnapped;
    public int castObjectId;
    public Vector3 castObjectPos;
    public Vector3 cursorTarget;

    public virtual void Open()
    {
        planet = GameMain.localPlanet;
        factory = planet != null ? planet.factory : null;
        startPos = cursorPos;
        buildPreviews.Clear();
    }

    public virtual void Close()
    {
        buildPreviews.Clear();
        castGround = cursorValid = false;
        castObjectId = 0;
    }

    public abstract void UpdateTool();

    // The mouse ray: the ground is hit at the cursor, and an entity there is the object hit.
    protected void Raycast()
    {
        // The ground counts as hit wherever a local planet exists, so any cursor point is valid.
        // In the game, the ray from the camera through the mouse can miss the planet.
        castGround = castTerrain = cursorValid = planet != null;
        castGroundPos = cursorPos;
        castObjectId = ObjectAt(cursorPos);
        castObjectPos = castObjectId != 0 ? factory.entityPool[castObjectId].pos : Vector3.zero;
    }

    protected int ObjectAt(Vector3 pos)
    {
        int best = 0;
        float bestDist = hitRadius * hitRadius;
        if (factory == null) return 0;
        for (int i = 1; i < factory.entityCursor; i++)
        {
            if (factory.entityPool[i].id != i) continue;
            float dist = (factory.entityPool[i].pos - pos).sqrMagnitude;
            if (dist < bestDist) { bestDist = dist; best = i; }
        }
        return best;
    }

    // The cursor targets the snapped ground point, or with onObject the object hit.
    protected void CastAndSnap(bool onObject)
    {
        Raycast();
        if (!castGround) return;
        castGroundPosSnapped = planet.aux.Snap(castGroundPos, castTerrain);
        cursorTarget = onObject && castObjectId != 0 ? castObjectPos : castGroundPosSnapped;
        controller.cmd.test = cursorTarget;
        controller.cmd.target = cursorTarget;
    }

    protected BuildPreview AddPreview(Vector3 lpos)
    {
        BuildPreview preview = new BuildPreview { item = handItem, lpos = lpos, lpos2 = lpos };
        buildPreviews.Add(preview);
        return preview;
    }

    // The cursor text shows the first failed condition, or the build prompt.
    protected bool ShowConditions()
    {
        for (int i = 0; i < buildPreviews.Count; i++)
        {
            if (buildPreviews[i].condition == EBuildCondition.Ok) continue;
            actionBuild.model.cursorState = -1;
            actionBuild.model.cursorText = Localization.Translate(ConditionText(buildPreviews[i].condition));
            return false;
        }
        actionBuild.model.cursorState = 0;
        actionBuild.model.cursorText = Localization.Translate("点击鼠标建造");
        return buildPreviews.Count > 0;
    }

    private static string ConditionText(EBuildCondition condition) => condition switch
    {
        EBuildCondition.TooClose => "距离太近",
        EBuildCondition.TooFar => "距离太远",
        EBuildCondition.NeedBelt => "需要传送带",
        _ => ""
    };
}

// One building at the snapped cursor.
public class BuildTool_Click : BuildTool
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateRaycast() { CastAndSnap(false); }

    public override void UpdateTool()
    {
        UpdateRaycast();
        buildPreviews.Clear();
        if (castGround) AddPreview(castGroundPosSnapped);
        ShowConditions();
    }
}

// Belts along the snapped line from the drag start to the cursor.
public class BuildTool_Path : BuildTool
{
    public Vector3[] pathPoints = new Vector3[512];
    public int pathPointCount;
    public float maxGridSlope;

    public void UpdateRaycast() { CastAndSnap(false); }

    public override void UpdateTool()
    {
        UpdateRaycast();
        buildPreviews.Clear();
        pathPointCount = 0;
        if (!castGround) return;
        Vector3 start = planet.aux.Snap(startPos, true);
        pathPointCount = planet.aux.SnapLineNonAlloc(start, castGroundPosSnapped, 0, false, pathPoints, ref maxGridSlope);
        for (int i = 0; i < pathPointCount; i++) AddPreview(pathPoints[i]);
        ShowConditions();
    }
}

// An add-on at the snapped ground point: each preview looks for the belts within its area.
public class BuildTool_Addon : BuildTool
{
    public const int previewCapacity = 8;
    public const float addonRadius = 1f;

    private int[][] potentialBeltObjIdArray = Jagged(previewCapacity, 16);
    private int[][] addonAreaBeltObjIdArray = Jagged(previewCapacity, 8);
    private int[] potentialBeltCursorArray = new int[previewCapacity];

    private static int[][] Jagged(int count, int length)
    {
        int[][] arrays = new int[count][];
        for (int i = 0; i < count; i++) arrays[i] = new int[length];
        return arrays;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateRaycast() { CastAndSnap(true); }

    // The belt under the cursor is searched strictly; otherwise any belt in the add-on's area.
    public override void UpdateTool()
    {
        UpdateRaycast();
        buildPreviews.Clear();
        if (!castGround || handPrefabDesc == null) { ShowConditions(); return; }
        AddPreview(castGroundPosSnapped);
        for (int i = 0; i < buildPreviews.Count; i++)
        {
            if (castObjectId != 0) FindPotentialBeltStrict(i);
            else FindPotentialBelt(i);
            BuildPreview preview = buildPreviews[i];
            bool found = potentialBeltCursorArray[i] > 0;
            preview.inputObjId = found ? potentialBeltObjIdArray[i][0] >> 4 : 0;
            preview.condition = handPrefabDesc.addonType == EAddonType.Belt && !found ? EBuildCondition.NeedBelt : EBuildCondition.Ok;
        }
        ShowConditions();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FindPotentialBelt(int bpIndex)
    {
        ClearSlot(bpIndex);
        for (int i = 1; i < factory.entityCursor; i++) AddBelt(bpIndex, i);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FindPotentialBeltStrict(int bpIndex)
    {
        ClearSlot(bpIndex);
        if (castObjectId > 0 && castObjectId < factory.entityCursor) AddBelt(bpIndex, castObjectId);
    }

    private void ClearSlot(int bpIndex)
    {
        potentialBeltCursorArray[bpIndex] = 0;
        Array.Clear(potentialBeltObjIdArray[bpIndex], 0, potentialBeltObjIdArray[bpIndex].Length);
        Array.Clear(addonAreaBeltObjIdArray[bpIndex], 0, addonAreaBeltObjIdArray[bpIndex].Length);
    }

    // A belt entity within the area is a candidate (its id shifted left by 4).
    private void AddBelt(int bpIndex, int entityId)
    {
        EntityData entity = factory.entityPool[entityId];
        if (entity.id != entityId || entity.beltId <= 0) return;
        if ((entity.pos - buildPreviews[bpIndex].lpos).sqrMagnitude > addonRadius * addonRadius) return;
        int n = potentialBeltCursorArray[bpIndex];
        if (n >= potentialBeltObjIdArray[bpIndex].Length) return;
        potentialBeltObjIdArray[bpIndex][n] = entityId << 4;
        if (n < addonAreaBeltObjIdArray[bpIndex].Length) addonAreaBeltObjIdArray[bpIndex][n] = entityId;
        potentialBeltCursorArray[bpIndex] = n + 1;
    }
}

// An inserter from the object at the drag start to the object (or ground) under the cursor.
public class BuildTool_Inserter : BuildTool
{
    public const float minLength = 1.5f;
    public const float maxLength = 4.5f;

    public void UpdateRaycast() { CastAndSnap(true); }

    public override void UpdateTool()
    {
        UpdateRaycast();
        buildPreviews.Clear();
        if (!castGround) return;
        int input = ObjectAt(startPos);
        BuildPreview preview = AddPreview(input != 0 ? factory.entityPool[input].pos : planet.aux.Snap(startPos, true));
        preview.lpos2 = cursorTarget;
        preview.inputObjId = input;
        preview.outputObjId = castObjectId;
        CheckBuildConditions();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CheckBuildConditions()
    {
        for (int i = 0; i < buildPreviews.Count; i++)
        {
            BuildPreview preview = buildPreviews[i];
            float length = (preview.lpos2 - preview.lpos).magnitude;
            preview.condition = length < minLength ? EBuildCondition.TooClose : length > maxLength ? EBuildCondition.TooFar : EBuildCondition.Ok;
        }
        return ShowConditions();
    }
}
