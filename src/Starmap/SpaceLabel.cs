using UnityEngine;
using UnityEngine.UI;

namespace PelleRex.Starport.Starmap
{
    /// <summary>
    /// A floating text label in the starmap: its root sits in the star map's frame, and the label is
    /// projected to the screen through the star map camera.
    /// </summary>
    public class SpaceLabel
    {
        public GameObject root;
        public Text text;
        public Vector3 ScreenPoint;
        private bool visible = true;
        private bool inFront = true;
        private float externalAlpha = 1f;

        public Transform transform => root.transform;

        public static SpaceLabel Create(string style, string content)
        {
            UIStarmap starmap = UIRoot.instance != null && UIRoot.instance.uiGame != null ? UIRoot.instance.uiGame.starmap : null;
            GameObject go = new GameObject("SpaceLabel " + style);
            if (starmap != null && starmap.galaxyGroup != null) { go.transform.SetParent(starmap.galaxyGroup.transform, false); }
            GameObject textObject = new GameObject("Text", typeof(RectTransform), typeof(Text));
            textObject.transform.SetParent(go.transform, false);
            SpaceLabel label = new SpaceLabel { root = go, text = textObject.GetComponent<Text>() };
            label.text.text = content;
            label.text.alignment = TextAnchor.MiddleCenter;
            label.text.raycastTarget = false;
            return label;
        }

        public void Setup(float scale, float fontSize, Vector3 position)
        {
            root.transform.localPosition = position;
            root.transform.localScale = Vector3.one * scale;
            text.fontSize = Mathf.RoundToInt(fontSize);
        }

        public void SetVisible(bool value)
        {
            visible = value;
            Apply();
        }

        /// <summary>
        /// Projects the label through the camera, with frame as its parent's local-to-world matrix;
        /// a label behind the camera is not drawn.
        /// </summary>
        public void SetStarmapOverlayFrame(Camera camera, Matrix4x4 frame)
        {
            Vector3 world = frame.MultiplyPoint(root.transform.localPosition);
            ScreenPoint = camera != null ? camera.WorldToScreenPoint(world) : world;
            inFront = camera == null || ScreenPoint.z > 0f;
            Apply();
        }

        public void SetExternalAlpha(float alpha)
        {
            externalAlpha = Mathf.Clamp01(alpha);
            Color color = text.color;
            color.a = externalAlpha;
            text.color = color;
        }

        private void Apply()
        {
            root.SetActive(visible && inFront && externalAlpha > 0f);
        }
    }
}
