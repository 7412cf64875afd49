// Stand-in for the game (Assembly-CSharp): the starmap window and its planet icons, written from how src/ calls them.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public class UIStarmap : ManualBehaviour
{
    public const double viewScale = 1.0 / 4000.0;   // 1 AU = 10 starmap units
    public const float ClusterViewDistance = 60f;

    public UIStarmapPlanet planetUIPrefab;
    public UIStarmapPlanet[] planetUIs = new UIStarmapPlanet[0];
    public StarData viewStar;
    public PlanetData viewPlanet;
    public UIStarmapPlanet focusPlanet;
    public GameObject galaxyGroup;
    public Camera mainCamera;

    // One icon per planet of the star; a null star views the whole cluster.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetViewStar(StarData star)
    {
        viewStar = star;
        viewPlanet = null;
        focusPlanet = null;
        ClearPlanetUIs();
        galaxyGroup.SetActive(star == null);
        if (star == null)
        {
            // The cluster view: the camera steps back from the middle of the stars, looking along +z.
            Vector3 middle = Vector3.zero;
            foreach (StarData s in GameMain.galaxy.stars) middle += s.position / GameMain.galaxy.stars.Length;
            mainCamera.transform.position = middle + new Vector3(0f, 0f, -ClusterViewDistance);
            mainCamera.transform.rotation = Quaternion.identity;
            return;
        }
        planetUIs = new UIStarmapPlanet[star.planetCount];
        for (int i = 0; i < star.planetCount; i++)
        {
            UIStarmapPlanet ui = Instantiate(planetUIPrefab, planetUIPrefab.transform.parent);
            ui.starmap = this;
            ui._Create();
            ui._Init(star.planets[i]);
            ui._Open();
            planetUIs[i] = ui;
        }
    }

    // Starmap position of a universe position, relative to the viewed star.
    public Vector3 UPosToStarmap(VectorLF3 uPos)
    {
        VectorLF3 origin = viewStar != null ? viewStar.uPosition : VectorLF3.zero;
        return (Vector3)((uPos - origin) * viewScale);
    }

    private void ClearPlanetUIs()
    {
        for (int i = 0; i < planetUIs.Length; i++)
            if (planetUIs[i] != null) planetUIs[i]._Destroy();
        planetUIs = new UIStarmapPlanet[0];
    }

    protected override void _OnClose()
    {
        ClearPlanetUIs();
        galaxyGroup.SetActive(false);
        viewStar = null;
    }

    protected override void _OnLateUpdate()
    {
        for (int i = 0; i < planetUIs.Length; i++)
            if (planetUIs[i] != null) planetUIs[i]._LateUpdate();
    }
}

public class UIStarmapPlanet : ManualBehaviour
{
    public PlanetData planet;
    public UIStarmap starmap;
    public MeshRenderer planetRenderer;

    // The sphere is drawn only for a planet whose mesh is loaded.
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void _OnInit()
    {
        planet = data as PlanetData;
        if (planetRenderer != null) planetRenderer.enabled = planet != null && planet.loaded;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void _OnFree()
    {
        planet = null;
        if (planetRenderer != null) planetRenderer.enabled = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void _OnLateUpdate()
    {
        if (planet == null || starmap == null) return;
        transform.localPosition = starmap.UPosToStarmap(planet.uPosition);
    }
}
