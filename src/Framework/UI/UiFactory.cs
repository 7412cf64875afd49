/*
 * Builds bare UI widgets. Place anchors and pivots every widget at its parent's top-left, so x and
 * y are offsets of the widget's top-left corner. MakeBox gives a coloured Image plus one widget
 * component, and MakeText gives a white label. MakeButton and MakeInputField combine the two. Font
 * stays null until EnsureFont runs, and texts made before that have no font.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace PelleRex.Framework.UI
{
    /// <summary>
    /// Builds plain widgets under a parent. Positions are offsets of the widget's top-left corner
    /// from the parent's top-left corner, y growing downwards as negative values.
    /// </summary>
    public static class UiFactory
    {
        private static readonly Color ButtonColor = new Color(0.16f, 0.22f, 0.3f, 0.95f);
        private static readonly Color InputColor = new Color(0.04f, 0.06f, 0.08f, 0.95f);
        public static Font Font { get; private set; }

        public static void EnsureFont()
        {
            // The built-in font is loaded once and then reused.
            if (Font == null) { Font = Resources.GetBuiltinResource<Font>("Arial.ttf"); }
        }

        /// <summary>
        /// For example, Place(rt, 12, -40, 100, 20) puts a 100 × 20 box 12 right of and 40 below
        /// the parent's top-left corner.
        /// </summary>
        public static RectTransform Place(RectTransform rt, float x, float y, float width, float height)
        {
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = new Vector2(x, y);
            rt.sizeDelta = new Vector2(width, height);
            return rt;
        }

        // A coloured rectangle carrying one widget component.
        private static GameObject MakeBox(string name, Transform parent, float x, float y, float width, float height, Color color, System.Type widget)
        {
            // The widget component is added together with the Image, so the callers' GetComponent
            // finds it straight away.
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(Image), widget);
            go.transform.SetParent(parent, false);
            Place((RectTransform)go.transform, x, y, width, height);
            go.GetComponent<Image>().color = color;
            return go;
        }

        public static Text MakeText(string name, Transform parent, float x, float y, float width, float height, int fontSize = 14, TextAnchor alignment = TextAnchor.MiddleLeft)
        {
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(Text));
            go.transform.SetParent(parent, false);
            Place((RectTransform)go.transform, x, y, width, height);
            Text text = go.GetComponent<Text>();
            text.font = Font;
            text.fontSize = fontSize;
            text.alignment = alignment;
            text.color = Color.white;
            // Plain labels let hover fall through to what lies beneath.
            text.raycastTarget = false;
            return text;
        }

        /// <summary>
        /// Returns the label; the Button sits on the label's parent, the object named <paramref name="name"/>.
        /// </summary>
        public static Text MakeButton(string name, Transform parent, float x, float y, float width, float height, string label, UnityAction onClick)
        {
            GameObject go = MakeBox(name, parent, x, y, width, height, ButtonColor, typeof(Button));
            Button button = go.GetComponent<Button>();
            // With the box's Image as target graphic, the button's state colours tint the box.
            button.targetGraphic = go.GetComponent<Image>();
            // With a null callback the button still exists but does nothing when clicked.
            if (onClick != null) { button.onClick.AddListener(onClick); }
            // The label covers the whole button, centred, in size 13.
            Text text = MakeText("Label", go.transform, 0f, 0f, width, height, 13, TextAnchor.MiddleCenter);
            text.text = label;
            return text;
        }

        public static InputField MakeInputField(string name, Transform parent, float x, float y, float width, float height, string placeholder, int fontSize)
        {
            GameObject go = MakeBox(name, parent, x, y, width, height, InputColor, typeof(InputField));
            // The text is inset 6 units on each side, hence width - 12.
            Text text = MakeText("Text", go.transform, 6f, 0f, width - 12f, height, fontSize);
            // Rich text is off so that typed tags show as typed.
            text.supportRichText = false;
            // The placeholder covers the same area as the text, in italic grey. InputField shows
            // it only while the field is empty.
            Text hint = MakeText("Placeholder", go.transform, 6f, 0f, width - 12f, height, fontSize);
            hint.text = placeholder;
            hint.fontStyle = FontStyle.Italic;
            hint.color = new Color(0.55f, 0.6f, 0.66f, 1f);
            InputField input = go.GetComponent<InputField>();
            input.targetGraphic = go.GetComponent<Image>();
            input.textComponent = text;
            input.placeholder = hint;
            return input;
        }
    }
}
