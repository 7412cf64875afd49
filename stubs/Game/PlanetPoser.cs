// Stand-in for the game (Assembly-CSharp): the planet view camera of the planet detail, written from how src/ calls it.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

// Orbits the viewed planet at dist, easing toward distWanted (set from planetRadius on reset).
public class PlanetPoser : MonoBehaviour
{
    public PlanetData planet;
    public float planetRadius;
    public float dist;
    public float distWanted;
    public float yaw;
    public float pitch;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetVars()
    {
        dist = planetRadius * 3f;
        distWanted = dist;
        yaw = 0f;
        pitch = 20f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Calculate()
    {
        dist = Mathf.Lerp(dist, distWanted, 0.2f);
        Vector3 center = Maths.QInvRotateLF(GameMain.data.relativeRot, planet.uPosition - GameMain.data.relativePos);
        Vector3 position = center + Quaternion.Euler(pitch, yaw, 0f) * new Vector3(0f, 0f, -dist);
        transform.position = position;
        transform.rotation = Quaternion.LookRotation(center - position);
    }
}
