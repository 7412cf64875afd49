// Stand-in for the game (Assembly-CSharp): the in-space guide labels, written from how src/ calls them.
using System;
using UnityEngine;
using UnityEngine.UI;

public enum ESpaceGuideType
{
    None,
    Star,
    Planet
}

public class UISpaceGuide : ManualBehaviour
{
    public UISpaceGuideEntry entryPrefab;
    public RectTransform rectTrans;
}

// One label: the object's name, placed on screen over its camera-relative position when in front of the camera.
public class UISpaceGuideEntry : ManualBehaviour
{
    public UISpaceGuide parent;
    public Text nameText;
    public bool forceRefresh;
    public ESpaceGuideType guideType;
    public int objId;
    public Vector3 pos;
    private int shownObjId;

    public void Set(ESpaceGuideType _guideType, int _objId, int _param, Vector3 _pos, float _radius)
    {
        guideType = _guideType;
        objId = _objId;
        pos = _pos;
    }

    protected override void _OnOpen() { forceRefresh = true; }

    protected override void _OnLateUpdate()
    {
        if (forceRefresh || shownObjId != objId)
        {
            forceRefresh = false;
            shownObjId = objId;
            PlanetData planet = guideType == ESpaceGuideType.Planet && GameMain.galaxy != null ? GameMain.galaxy.PlanetByAstroId(objId) : null;
            if (nameText != null) nameText.text = planet != null ? planet.displayName : "";
        }

        Camera camera = GameCamera.main;
        if (camera == null) return;
        Vector3 screen = camera.WorldToScreenPoint(pos);
        if (screen.z > 0f) ((RectTransform)transform).anchoredPosition = new Vector2(screen.x, screen.y);
    }
}
