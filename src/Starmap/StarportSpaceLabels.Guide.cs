/*
 * Keeps one space-guide label for each station of the local star, built from the game's guide
 * entry prefab. Labels are hidden on a planet surface unless sailing, in fullscreen GUI, while
 * planet detail or the starmap is open, and for stations of other stars. Otherwise each label is
 * created if missing or attached to another guide, placed at the deck centre relative to the view,
 * and refreshed. Each station holds its own label, which RemoveGuideLabel destroys.
 */
using UnityEngine;

namespace PelleRex.Starport.Starmap
{
    public static partial class StarportSpaceLabels
    {
        public static void UpdateGuideLabels()
        {
            UIGame uiGame = UIRoot.instance != null ? UIRoot.instance.uiGame : null;
            if (uiGame == null || uiGame.spaceGuide == null || uiGame.spaceGuide.entryPrefab == null) return;
            Player player = GameMain.mainPlayer;
            if (player == null || GameMain.data == null) return;
            UISpaceGuide guide = uiGame.spaceGuide;
            // Shown in space, or on a planet only while sailing.
            bool visible = GameMain.localPlanet == null || player.sailing;
            if (VFInput.inFullscreenGUI || (uiGame.planetDetail != null && uiGame.planetDetail.active) || (uiGame.starmap != null && uiGame.starmap.active)) visible = false;
            for (int i = 0; i < StarportManager.Starports.Count; i++)
            {
                StarportPlanet station = StarportManager.Starports[i];
                PlanetData planet = station != null ? station.Planet : null;
                if (planet == null) continue;
                if (!visible || station.Star != GameMain.localStar) { Close(station); continue; }
                UISpaceGuideEntry label = station.SpaceLabel;
                // A label whose parent is not the current guide is destroyed and rebuilt on it.
                if (label == null || label.parent != guide) { Destroy(station); label = Create(guide); station.SpaceLabel = label; }
                VectorLF3 center = StarportManager.StationDeckCenter(station);
                // Subtracts the view position, then applies the inverse of the view rotation to
                // get a position in view space.
                Vector3 relative = (Vector3)Maths.QInvRotateLF(GameMain.data.relativeRot, center - GameMain.data.relativePos);
                label._Open();
                // Uses the deck half-size as the label size, with a floor of 1.
                label.Set(ESpaceGuideType.Planet, planet.id, 0, relative, Mathf.Max(1f, station.DeckHalf));
                // Forces a refresh when the shown name differs from displayName, as after a
                // rename.
                if (label.nameText != null && label.nameText.text != planet.displayName) label.forceRefresh = true;
                label._LateUpdate();
            }
        }

        private static UISpaceGuideEntry Create(UISpaceGuide guide)
        {
            Transform parent = guide.entryPrefab.transform.parent != null ? guide.entryPrefab.transform.parent : guide.rectTrans;
            UISpaceGuideEntry label = Object.Instantiate(guide.entryPrefab, parent);
            label.parent = guide; label.name = "StarportSpaceLabel"; label._Create(); label._Init(GameMain.data); return label;
        }

        private static void Close(StarportPlanet station)
        {
            // Only active labels are closed, so repeated calls for an already hidden label do
            // nothing.
            if (station != null && station.SpaceLabel != null && station.SpaceLabel.gameObject.activeSelf) station.SpaceLabel._Close();
        }

        private static void Destroy(StarportPlanet station)
        {
            if (station != null && station.SpaceLabel != null) { station.SpaceLabel._Destroy(); station.SpaceLabel = null; }
        }

        public static void RemoveGuideLabel(StarportPlanet station) { Destroy(station); }
    }
}
