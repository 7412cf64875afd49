// Stand-in for the game engine (UnityEngine): Camera, its perspective projection to the screen, written from how src/ and the other stand-ins call them.
using System;

namespace UnityEngine
{
    public sealed class Camera : Behaviour
    {
        public float fieldOfView = 60f;
        private float aspectOverride = -1f;

        public float aspect { get => aspectOverride > 0f ? aspectOverride : (float)pixelWidth / pixelHeight; set => aspectOverride = value; }
        public int pixelWidth => Screen.width;
        public int pixelHeight => Screen.height;

        // The enabled, active camera tagged MainCamera.
        public static Camera main
        {
            get
            {
                foreach (Camera c in FindObjectsOfType<Camera>()) if (c.enabled && c.CompareTag("MainCamera")) return c;
                return null;
            }
        }

        // Screen pixels from the bottom left; z is the distance in front of the camera.
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 p = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float t = MathF.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad), z = p.z != 0f ? p.z : 1e-6f;
            float nx = p.x / (z * t * aspect), ny = p.y / (z * t);
            return new Vector3((nx * 0.5f + 0.5f) * pixelWidth, (ny * 0.5f + 0.5f) * pixelHeight, p.z);
        }

    }
}
