using PelleRex.Starport.World;
using UnityEngine;

namespace PelleRex.Starport.Starmap
{
    // Floating label above each star port in the starmap; shown in the cluster view only.
    public static class StarportSpaceLabels
    {
        private static int lastGpuResetVersion;

        public static void Remove(StarportPlanet station)
        {
            if (station == null)
            {
                return;
            }

            if (station.SpaceLabel != null)
            {
                Object.Destroy(station.SpaceLabel.root);
                station.SpaceLabel = null;
            }

            station.SpaceLabelAstroCursor = -1;
        }

        public static void RemoveAll()
        {
            for (int i = 0; i < StarportManager.Starports.Count; i++)
            {
                Remove(StarportManager.Starports[i]);
            }
        }

        public static void UpdateAll()
        {
            int resetVersion = StarportManager.GpuResetVersion;
            bool rebuiltLabels = lastGpuResetVersion != resetVersion;
            lastGpuResetVersion = resetVersion;
            if (rebuiltLabels)
            {
                RemoveAll();
            }

            UIStarmap starmap = UIRoot.instance?.uiGame?.starmap;
            GameObject galaxyGroup = starmap?.galaxyGroup;
            bool atCluster = galaxyGroup != null && galaxyGroup.activeInHierarchy;

            for (int i = 0; i < StarportManager.Starports.Count; i++)
            {
                StarportPlanet station = StarportManager.Starports[i];
                if (station.Star == null)
                {
                    continue;
                }

                if (!atCluster)
                {
                    if (station.SpaceLabel != null)
                    {
                        station.SpaceLabel.SetVisible(false);
                    }

                    continue;
                }

                if (station.SpaceLabel == null)
                {
                    station.SpaceLabel = SpaceLabel.Create("INFO_FONT_STYLE_2", StarportManager.StationDisplayName(station));
                    station.SpaceLabelAstroCursor = -1;
                }

                EntityData entityData = station.Planet != null ? station.Planet.entityData : default(EntityData);
                if (station.SpaceLabelAstroCursor != entityData.srid)
                {
                    station.SpaceLabelAstroCursor = entityData.srid;
                    Vector3 vector = Vector3.up * ((float)(station.Star.isBincompact ? 11.0 : 7.0) + station.OrbitRadiusAu * 40000f + 0.05f);
                    Quaternion rha = station.Planet != null ? station.Planet.runtimeOrbitRotation : Quaternion.identity;
                    Quaternion right = station.Star.runtimeRotation * rha;
                    Vector3 p = station.Star.position + right * vector;
                    station.SpaceLabel.Setup(1f, 15f, p);
                }

                bool starFacing = Vector3.Dot(starmap.mainCamera.transform.forward, station.SpaceLabel.transform.position - station.Star.position) > 0f;
                StarNebulaVisibility.LabelState labelState = StarNebulaVisibility.NodeLabelState(station.Star, starFacing);
                bool visible = labelState != StarNebulaVisibility.LabelState.Hidden;
                Matrix4x4 localToWorldMatrix = station.SpaceLabel != null && station.SpaceLabel.transform.parent != null
                    ? station.SpaceLabel.transform.parent.localToWorldMatrix
                    : Matrix4x4.identity;
                station.SpaceLabel.SetStarmapOverlayFrame(Camera.main, localToWorldMatrix);

                if (station.SpaceLabel != null)
                {
                    station.SpaceLabel.SetExternalAlpha(labelState == StarNebulaVisibility.LabelState.Greyed ? 0.22f : 1f);
                    station.SpaceLabel.SetVisible(visible);
                }
            }
        }
    }
}
