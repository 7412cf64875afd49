/*
 * Adds starmap planet entries for the stations of the viewed star and appends them to
 * starmap.planetUIs. Remove takes a planet's entries out again. Ensure skips stations that already
 * have an entry, so repeated calls never add duplicates. RefreshOpen runs Ensure only while the
 * starmap is open.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PelleRex.Starport.Starmap
{
    public static class StarportStarmap
    {
        public static void RefreshOpen()
        {
            UIGame uiGame = UIRoot.instance != null ? UIRoot.instance.uiGame : null;
            if (uiGame == null || uiGame.starmap == null || !uiGame.starmap.active) return;
            Ensure(uiGame.starmap, uiGame.starmap.viewStar);
        }

        public static void Ensure(UIStarmap starmap, StarData star)
        {
            if (starmap == null || star == null || starmap.planetUIPrefab == null) return;
            for (int i = 0; i < StarportManager.Starports.Count; i++)
            {
                StarportPlanet station = StarportManager.Starports[i];
                if (station == null || station.Star != star || station.Planet == null || Contains(starmap, station.Planet)) continue;
                Create(starmap, station);
            }
        }

        public static void Remove(PlanetData planet)
        {
            UIGame uiGame = UIRoot.instance != null ? UIRoot.instance.uiGame : null;
            UIStarmap starmap = uiGame != null ? uiGame.starmap : null;
            if (starmap == null || planet == null) return;
            // The view and focus references are cleared before the UI is destroyed, so the starmap
            // keeps no pointer to a removed planet.
            if (starmap.viewPlanet == planet) starmap.viewPlanet = null;
            if (starmap.focusPlanet != null && starmap.focusPlanet.planet == planet) starmap.focusPlanet = null;
            if (starmap.planetUIs == null) return;
            // Rebuilds the array without that planet's entries. Null slots are dropped at the same
            // time.
            List<UIStarmapPlanet> kept = new List<UIStarmapPlanet>();
            for (int i = 0; i < starmap.planetUIs.Length; i++)
            {
                UIStarmapPlanet ui = starmap.planetUIs[i];
                if (ui != null && ui.planet == planet) { ui.gameObject.SetActive(false); UnityEngine.Object.Destroy(ui.gameObject); }
                else if (ui != null) kept.Add(ui);
            }
            starmap.planetUIs = kept.ToArray();
        }

        private static bool Contains(UIStarmap starmap, PlanetData planet)
        {
            if (starmap.planetUIs == null) return false;
            for (int i = 0; i < starmap.planetUIs.Length; i++) if (starmap.planetUIs[i] != null && starmap.planetUIs[i].planet == planet) return true;
            return false;
        }

        private static void Create(UIStarmap starmap, StarportPlanet station)
        {
            try
            {
                Transform parent = starmap.planetUIPrefab.transform.parent;
                UIStarmapPlanet ui = UnityEngine.Object.Instantiate(starmap.planetUIPrefab, parent);
                ui.gameObject.name = "StarportStarmap_" + station.Planet.id;
                ui.starmap = starmap; ui._Create(); ui._Init(station.Planet);
                // The planet renderer is hidden on the cloned entry.
                if (ui.planetRenderer != null) ui.planetRenderer.enabled = false;
                ui._Open();
                // The array grows by one slot for each station added.
                int index = starmap.planetUIs != null ? starmap.planetUIs.Length : 0;
                Array.Resize(ref starmap.planetUIs, index + 1);
                starmap.planetUIs[index] = ui;
                Plugin.Log.LogInfo("[Starport] 星图补站 UI：" + station.Label + " orbit=" + station.OrbitRadiusAu);
            }
            catch (Exception e) { Plugin.Log.LogError("[Starport] 星图补站 UI 异常：" + e); }
        }
    }
}
