/*
 * Keeps one floating text label per star port in the starmap's cluster view;
 * StarportManager.LateUpdate drives it each frame through UpdateAll. UpdateClusterLabels creates a
 * label the first time it is needed. It moves a label only when the host planet's entity srid
 * differs from the cached SpaceLabelAstroCursor, and hides every label whenever the galaxy group
 * is inactive. A change in StarportManager.GpuResetVersion destroys all labels, so the same pass
 * builds fresh ones. Removing a label also resets the cursor to -1, so a recreated label is always
 * placed again.
 */
using UnityEngine;

namespace PelleRex.Starport.Starmap
{
    // Floating label above each star port in the starmap; shown in the cluster view only.
    public static partial class StarportSpaceLabels
    {
        /// <summary>
        /// Last GpuResetVersion seen. It starts at 0, the same as the manager's counter before any
        /// reset, so the first pass rebuilds nothing.
        /// </summary>
        private static int lastGpuResetVersion;

        // Runs both parts: the cluster-view labels here and the in-space guide labels in StarportSpaceLabels.Guide.cs.
        public static void UpdateAll()
        {
            UpdateClusterLabels();
            UpdateGuideLabels();
        }

        public static void Remove(StarportPlanet station)
        {
            RemoveClusterLabel(station);
            RemoveGuideLabel(station);
        }

        public static void RemoveClusterLabel(StarportPlanet station)
        {
            if (station == null)
            {
                return;
            }

            if (station.ClusterLabel != null)
            {
                Object.Destroy(station.ClusterLabel.root);
                station.ClusterLabel = null;
            }

            // The cursor is compared with the planet's srid in UpdateClusterLabels. Resetting it
            // makes the next label created for this station get its position computed instead of
            // keeping a stale one.
            station.SpaceLabelAstroCursor = -1;
        }

        public static void RemoveAll()
        {
            for (int i = 0; i < StarportManager.Starports.Count; i++)
            {
                RemoveClusterLabel(StarportManager.Starports[i]);
            }
        }

        public static void UpdateClusterLabels()
        {
            int resetVersion = StarportManager.GpuResetVersion;
            // A changed version means StarportManager.OnGpuReset ran since the last frame. Every
            // label is destroyed here, and the loop below recreates the visible ones in this same
            // pass.
            bool rebuiltLabels = lastGpuResetVersion != resetVersion;
            lastGpuResetVersion = resetVersion;
            if (rebuiltLabels)
            {
                RemoveAll();
            }

            UIStarmap starmap = UIRoot.instance?.uiGame?.starmap;
            GameObject galaxyGroup = starmap?.galaxyGroup;
            // A missing UI chain counts as not being at the cluster view, so every label is hidden
            // rather than updated.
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
                    if (station.ClusterLabel != null)
                    {
                        station.ClusterLabel.SetVisible(false);
                    }

                    continue;
                }

                if (station.ClusterLabel == null)
                {
                    // The text is fixed when the label is created. ApplyStationName removes the
                    // label after a rename, so it is rebuilt here with the new name.
                    station.ClusterLabel = SpaceLabel.Create("INFO_FONT_STYLE_2", StarportManager.StationDisplayName(station));
                    station.SpaceLabelAstroCursor = -1;
                }

                // With no host planet, a default EntityData supplies the srid that is compared
                // below.
                EntityData entityData = station.Planet != null ? station.Planet.entityData : default(EntityData);
                if (station.SpaceLabelAstroCursor != entityData.srid)
                {
                    station.SpaceLabelAstroCursor = entityData.srid;
                    // Height along the rotated up axis is 11 or 7 depending on isBincompact, plus
                    // 40000 per AU of orbit, plus 0.05. For example, 1.5 AU around a star that is
                    // not isBincompact gives 7 + 60000 + 0.05 = 60007.05.
                    Vector3 offset = Vector3.up * ((float)(station.Star.isBincompact ? 11.0 : 7.0) + station.OrbitRadiusAu * 40000f + 0.05f);
                    Quaternion orbitRotation = station.Planet != null ? station.Planet.runtimeOrbitRotation : Quaternion.identity;
                    Quaternion rotation = station.Star.runtimeRotation * orbitRotation;
                    Vector3 position = station.Star.position + rotation * offset;
                    station.ClusterLabel.Setup(1f, 15f, position);
                }

                // A positive dot product means the label lies beyond the star along the camera's
                // view direction. StarNebulaVisibility uses this flag to choose the label state.
                bool behindStar = Vector3.Dot(starmap.mainCamera.transform.forward, station.ClusterLabel.transform.position - station.Star.position) > 0f;
                StarNebulaVisibility.LabelState labelState = StarNebulaVisibility.NodeLabelState(station.Star, behindStar);
                bool visible = labelState != StarNebulaVisibility.LabelState.Hidden;
                Matrix4x4 localToWorldMatrix = station.ClusterLabel != null && station.ClusterLabel.transform.parent != null
                    ? station.ClusterLabel.transform.parent.localToWorldMatrix
                    : Matrix4x4.identity;
                station.ClusterLabel.SetStarmapOverlayFrame(Camera.main, localToWorldMatrix);

                if (station.ClusterLabel != null)
                {
                    // Greyed labels stay shown at 0.22 alpha, and only Hidden turns a label off.
                    station.ClusterLabel.SetExternalAlpha(labelState == StarNebulaVisibility.LabelState.Greyed ? 0.22f : 1f);
                    station.ClusterLabel.SetVisible(visible);
                }
            }
        }
    }
}
