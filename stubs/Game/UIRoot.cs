// Stand-in for the game (Assembly-CSharp): the UI root, UIGame with its windows, the manually driven UI base and the game camera, written from how src/ calls them.
// Per-frame calls for GameMain.Tick (helper "world"), after the engine's frame step:
//   GameMain.mainPlayer.controller.GameTick(GameMain.gameTick)  - movement by mode (ApplyGravity, PlayerMove_Sail/Fly.GameTick) and the active build tool
//   UIRoot.instance.uiGame.GameTick()                            - starmap icons while the starmap is open, PlanetPoser.Calculate while planet detail is open
// UIBuildingGrid.Update is a MonoBehaviour Update that the engine loop runs every frame. UIRoot.Create() builds UIRoot.instance (GameMain.NewGame calls it).
// The Player sets controller.player to itself; each PlanetData the player can build on carries an aux (new PlanetAuxData(planet)).
using System;
using UnityEngine;
using UnityEngine.UI;

public class UIRoot : MonoBehaviour
{
    public static UIRoot instance;
    public UIGame uiGame;

    // Builds the UI once: the main camera and UIGame filling the screen with its windows; a new game finds them closed.
    public static UIRoot Create()
    {
        if (instance != null)
        {
            instance.uiGame.CloseStarmap();
            instance.uiGame.ClosePlanetDetail();
            return instance;
        }
        GameObject cameraObject = new GameObject("Main Camera", typeof(Camera));
        cameraObject.tag = "MainCamera";
        Camera camera = cameraObject.GetComponent<Camera>();

        instance = new GameObject("UI Root").AddComponent<UIRoot>();
        UIGame game = Add<UIGame>("UI Game", instance.transform);
        RectTransform rect = (RectTransform)game.transform;
        rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0.5f, 0.5f);
        rect.sizeDelta = new Vector2(Screen.width, Screen.height);
        instance.uiGame = game;

        UIStarmap starmap = Add<UIStarmap>("Starmap", game.transform);
        Transform planetGroup = Add<RectTransform>("Planet Group", starmap.transform);
        UIStarmapPlanet planetUI = Add<UIStarmapPlanet>("Planet UI", planetGroup);
        GameObject sphere = new GameObject("Sphere", typeof(MeshFilter), typeof(MeshRenderer));
        sphere.transform.SetParent(planetUI.transform, false);
        planetUI.planetRenderer = sphere.GetComponent<MeshRenderer>();
        planetUI.gameObject.SetActive(false);
        starmap.planetUIPrefab = planetUI;
        starmap.galaxyGroup = Add<RectTransform>("Galaxy Group", starmap.transform).gameObject;
        starmap.galaxyGroup.SetActive(false);
        starmap.mainCamera = camera;
        game.starmap = Window(starmap);

        UIPlanetDetail planetDetail = Add<UIPlanetDetail>("Planet Detail", game.transform);
        planetDetail.poser = new GameObject("Planet View Camera", typeof(Camera)).AddComponent<PlanetPoser>();
        game.planetDetail = Window(planetDetail);

        UISpaceGuide guide = Add<UISpaceGuide>("Space Guide", game.transform);
        guide.rectTrans = (RectTransform)guide.transform;
        UISpaceGuideEntry entry = Add<UISpaceGuideEntry>("Entry", guide.transform);
        entry.nameText = Add<Text>("Name", entry.transform);
        entry.gameObject.SetActive(false);
        guide.entryPrefab = entry;
        game.spaceGuide = Window(guide);
        guide._Open();

        game.buildMenu = Window(Add<UIBuildMenu>("Build Menu", game.transform));
        game.veinDetail = Window(Add<UIVeinDetail>("Vein Detail", game.transform));
        game.markerDetail = Window(Add<UIMarkerDetail>("Marker Detail", game.transform));
        game.shieldDetail = Window(Add<UIShieldDetail>("Shield Detail", game.transform));

        game.buildingGrid = new GameObject("Building Grid", typeof(MeshFilter), typeof(MeshRenderer)).AddComponent<UIBuildingGrid>();
        game.buildingGrid.gridRenderer = game.buildingGrid.GetComponent<MeshRenderer>();
        game.buildingGrid.gridRenderer.enabled = false;
        return instance;
    }

    private static T Add<T>(string name, Transform parent) where T : Component
    {
        GameObject go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        return typeof(T) == typeof(RectTransform) ? (T)(Component)go.transform : go.AddComponent<T>();
    }

    // A window starts created and closed.
    private static T Window<T>(T window) where T : ManualBehaviour
    {
        window._Create();
        window.gameObject.SetActive(false);
        return window;
    }
}

public class UIGame : MonoBehaviour
{
    public UIStarmap starmap;
    public UIPlanetDetail planetDetail;
    public UISpaceGuide spaceGuide;
    public UIBuildMenu buildMenu;
    public UIVeinDetail veinDetail;
    public UIMarkerDetail markerDetail;
    public UIShieldDetail shieldDetail;
    public UIBuildingGrid buildingGrid;

    // The open windows' per-frame work.
    public void GameTick()
    {
        starmap._LateUpdate();
        planetDetail._LateUpdate();
    }

    // Views the given star, or the local star; starmap.SetViewStar(null) shows the cluster.
    public void OpenStarmap(StarData star = null)
    {
        starmap._Open();
        starmap.SetViewStar(star ?? GameMain.localStar);
    }

    public void CloseStarmap() { starmap._Close(); }

    public void OpenPlanetDetail(PlanetData planet) { SetPlanetDetail(planet); }

    public void ClosePlanetDetail() { SetPlanetDetail(null); }

    // null closes the planet detail; its planet stays until the next one is set.
    public void SetPlanetDetail(PlanetData planet)
    {
        planetDetail._Close();
        if (planet == null) return;
        planetDetail.planet = planet;
        planetDetail._Open();
    }

    public void SetZScreenDetail(PlanetData planet) { }
}

// The game's UI base: its owner drives the lifecycle by hand; the _On* hooks do the work.
public class ManualBehaviour : MonoBehaviour
{
    public bool active;
    public bool created;
    public object data;

    public void _Create() { if (created) return; created = true; _OnCreate(); }
    public void _Init(object _data) { data = _data; _OnInit(); }
    public void _Free() { _Close(); _OnFree(); data = null; }
    public void _Open() { if (active) return; active = true; gameObject.SetActive(true); _OnOpen(); }
    public void _Close() { if (!active) return; active = false; _OnClose(); gameObject.SetActive(false); }
    public void _Destroy() { _Free(); _OnDestroy(); Destroy(gameObject); }
    public void _LateUpdate() { if (active) _OnLateUpdate(); }

    protected virtual void _OnCreate() { }
    protected virtual void _OnInit() { }
    protected virtual void _OnFree() { }
    protected virtual void _OnOpen() { }
    protected virtual void _OnClose() { }
    protected virtual void _OnDestroy() { }
    protected virtual void _OnLateUpdate() { }
}

public static class GameCamera
{
    public static Camera main => Camera.main;
}
