// Stand-in for the game (Assembly-CSharp): a planet's build snapping on its latitude/longitude grid, written from how src/ calls it.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public class PlanetAuxData
{
    public const float gridStep = 1.3333333f;   // ground length of one grid cell

    public PlanetData planet;

    public PlanetAuxData(PlanetData planet)
    {
        this.planet = planet;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector3 Snap(Vector3 pos, bool onTerrain)
    {
        return Snap(pos, onTerrain, 1);
    }

    // Rounds latitude to the grid, then longitude to the cells of that latitude ring; onTerrain puts the point on the ground.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector3 Snap(Vector3 pos, bool onTerrain, int gridSize)
    {
        float r = pos.magnitude;
        if (r < 0.0001f) return pos;
        float step = AngleStep(gridSize);
        float lat = Mathf.Round(Lat(pos) / step) * step;
        // Each latitude ring gets its own cell count from its circumference here, while the game's
        // grid keeps one longitude count over whole bands of latitude.
        float lonStep = Mathf.PI * 2f / Mathf.Max(1, Mathf.RoundToInt(Mathf.PI * 2f * Mathf.Cos(lat) / step));
        float lon = Mathf.Round(Lon(pos) / lonStep) * lonStep;
        Vector3 dir = FromLatLon(lat, lon);
        float height = !onTerrain ? r : planet.data != null ? planet.data.QueryModifiedHeight(dir * planet.realRadius) : planet.realRadius;
        return dir * height;
    }

    // Grid points from begin to end: geodesic along the great circle, else an L along the grid (path 2: latitude first).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int SnapLineNonAlloc(Vector3 begin, Vector3 end, int path, bool geodesic, Vector3[] snaps, ref float maxGridSlope)
    {
        int count = 0;
        float step = AngleStep(1);
        if (geodesic)
        {
            int n = Mathf.Max(1, Mathf.RoundToInt(Vector3.Angle(begin, end) * Mathf.Deg2Rad / step));
            for (int i = 0; i <= n; i++) count = Add(snaps, count, Snap(Vector3.Lerp(begin, end, i / (float)n), true));
        }
        else
        {
            float latA = Lat(begin), lonA = Lon(begin), latB = Lat(end), lonB = lonA + Mathf.Repeat(Lon(end) - lonA + Mathf.PI, Mathf.PI * 2f) - Mathf.PI;
            if (path == 2)
            {
                count = Leg(snaps, count, latA, lonA, latB, lonA, step);
                count = Leg(snaps, count, latB, lonA, latB, lonB, step);
            }
            else
            {
                count = Leg(snaps, count, latA, lonA, latA, lonB, step);
                count = Leg(snaps, count, latA, lonB, latB, lonB, step);
            }
        }

        maxGridSlope = 0f;
        for (int i = 1; i < count; i++)
        {
            float run = (snaps[i] - snaps[i - 1]).magnitude;
            if (run > 0.0001f) maxGridSlope = Mathf.Max(maxGridSlope, Mathf.Abs(snaps[i].magnitude - snaps[i - 1].magnitude) / run);
        }
        return count;
    }

    private int Leg(Vector3[] snaps, int count, float lat0, float lon0, float lat1, float lon1, float step)
    {
        float span = Mathf.Max(Mathf.Abs(lat1 - lat0), Mathf.Abs(lon1 - lon0) * Mathf.Cos((lat0 + lat1) * 0.5f));
        int n = Mathf.RoundToInt(span / step);
        for (int i = 0; i <= n; i++)
        {
            float t = n == 0 ? 0f : i / (float)n;
            count = Add(snaps, count, Snap(FromLatLon(Mathf.Lerp(lat0, lat1, t), Mathf.Lerp(lon0, lon1, t)) * planet.realRadius, true));
        }
        return count;
    }

    private static int Add(Vector3[] snaps, int count, Vector3 point)
    {
        if (count < snaps.Length && (count == 0 || (snaps[count - 1] - point).sqrMagnitude > 0.0001f)) snaps[count++] = point;
        return count;
    }

    private float AngleStep(int gridSize) => gridStep * Mathf.Max(1, gridSize) / planet.realRadius;

    private static float Lat(Vector3 p) => Mathf.Asin(Mathf.Clamp(p.y / p.magnitude, -1f, 1f));

    private static float Lon(Vector3 p) => Mathf.Atan2(p.z, p.x);

    private static Vector3 FromLatLon(float lat, float lon) => new Vector3(Mathf.Cos(lat) * Mathf.Cos(lon), Mathf.Sin(lat), Mathf.Cos(lat) * Mathf.Sin(lon));
}
