// Stand-in for the game (Assembly-CSharp): planet, vein, marker and shield detail windows, the build menu and the building grid, written from how src/ calls them.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

// Shows one planet through the planet view camera (PlanetPoser).
public class UIPlanetDetail : ManualBehaviour
{
    public PlanetData planet;
    public PlanetPoser poser;

    protected override void _OnOpen()
    {
        poser.planet = planet;
        poser.planetRadius = planet.realRadius;
        poser.ResetVars();
    }

    protected override void _OnLateUpdate()
    {
        if (planet != null) poser.Calculate();
    }
}

public class UIVeinDetail : ManualBehaviour
{
    public void SetInspectPlanet(PlanetData planet)
    {
        if (planet == null) _Close(); else _Open();
    }
}

public class UIMarkerDetail : ManualBehaviour
{
    public void SetInspectPlanet(PlanetData planet)
    {
        if (planet == null) _Close(); else _Open();
    }
}

public class UIShieldDetail : ManualBehaviour
{
    public PlanetData planet;
}

public class UIBuildMenu : ManualBehaviour
{
    public int currentCategory;

    public void SetCurrentCategory(int category) { currentCategory = category; }
}

// The planet's building grid, drawn while a build tool is held on a planet.
public class UIBuildingGrid : MonoBehaviour
{
    public MeshRenderer gridRenderer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        PlayerController controller = GameMain.mainPlayer != null ? GameMain.mainPlayer.controller : null;
        gridRenderer.enabled = GameMain.localPlanet != null && controller != null && controller.actionBuild.activeTool != null;
    }
}
