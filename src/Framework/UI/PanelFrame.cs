/*
 * Builds a window under a parent. It is centred vertically, anchored to the left, centre or right,
 * scaled, and moved in by an edge margin. Its header bar holds the title, an optional hint and a
 * close button, placed in UiFactory's top-left coordinates. With DragOnly, a UiDrag on the bar
 * moves the whole window, and KeepOnScreen pulls it back inside its parent after every drag.
 * EnsureFont runs first so the texts created here have a font.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PelleRex.Framework.UI
{
    public enum PanelAnchor { Left, Center, Right }

    public enum PanelHeader { None, DragOnly }

    /// <summary>
    /// A window: background, title bar (drag handle with DragOnly), hint, close button. Root is the
    /// window's object; widgets are placed under it from its top-left corner.
    /// </summary>
    public sealed class PanelFrame
    {
        public const float HeaderHeight = 32f;
        public GameObject Root { get; private set; }
        public Text Title { get; private set; }
        public Text Hint { get; private set; }

        public static PanelFrame Create(Transform parent, string name, float width, float height, PanelAnchor anchor, string title,
            UnityAction onClose, PanelHeader header, string hint, bool closeButton, Color? background, float scale, float edgeMargin, Vector2 offset)
        {
            UiFactory.EnsureFont();
            GameObject root = new GameObject(name, typeof(RectTransform), typeof(Image));
            RectTransform rt = (RectTransform)root.transform;
            rt.SetParent(parent, false);
            // Left gives 0, Right gives 1 and Center gives 0.5. Using this for both anchor and
            // pivot puts the window's own left or right edge on the parent's matching edge.
            float side = anchor == PanelAnchor.Left ? 0f : (anchor == PanelAnchor.Right ? 1f : 0.5f);
            rt.anchorMin = new Vector2(side, 0.5f);
            rt.anchorMax = new Vector2(side, 0.5f);
            rt.pivot = new Vector2(side, 0.5f);
            rt.sizeDelta = new Vector2(width, height);
            // The scale applies to the window and everything in it, while sizeDelta stays
            // unscaled. KeepOnScreen multiplies the two back together.
            rt.localScale = new Vector3(scale, scale, 1f);
            // The margin keeps the window off the screen edge it is anchored to.
            float margin = anchor == PanelAnchor.Left ? edgeMargin : (anchor == PanelAnchor.Right ? -edgeMargin : 0f);
            // For example, Right with edgeMargin 20 and offset (0, 10) gives (-20, 10): the right
            // edge sits 20 units in and the window 10 units up. A centred window ignores the
            // margin.
            rt.anchoredPosition = new Vector2(margin + offset.x, offset.y);
            // A null background uses a dark default.
            root.GetComponent<Image>().color = background ?? new Color(0.07f, 0.09f, 0.12f, 0.96f);

            PanelFrame frame = new PanelFrame { Root = root };
            GameObject bar = new GameObject("Header", typeof(RectTransform), typeof(Image));
            bar.transform.SetParent(rt, false);
            UiFactory.Place((RectTransform)bar.transform, 0f, 0f, width, HeaderHeight);
            bar.GetComponent<Image>().color = new Color(0.12f, 0.17f, 0.23f, 1f);
            // Only DragOnly makes the bar draggable. Dragging moves the window's root, not the
            // bar.
            if (header == PanelHeader.DragOnly) { bar.AddComponent<UiDrag>().Target = rt; }
            frame.Title = UiFactory.MakeText("Title", bar.transform, 12f, 0f, width * 0.5f, HeaderHeight, 15);
            frame.Title.text = title;
            if (!string.IsNullOrEmpty(hint))
            {
                // The hint fills the right half except the last 48 units, which leaves room for
                // the close button at width - 40.
                frame.Hint = UiFactory.MakeText("Hint", bar.transform, width * 0.5f, 0f, width * 0.5f - 48f, HeaderHeight, 11, TextAnchor.MiddleRight);
                frame.Hint.text = hint;
            }
            // A close button needs both the flag and a callback.
            if (closeButton && onClose != null)
            {
                // The button is 24 high and starts 4 below the header's top, so it sits inside the
                // 32-high bar.
                UiFactory.MakeButton("Close", bar.transform, width - 40f, -4f, 32f, 24f, "×", onClose);
            }
            return frame;
        }
    }

    /// <summary>
    /// Drags its Target by the pointer movement and keeps it on screen.
    /// </summary>
    public class UiDrag : MonoBehaviour, IDragHandler
    {
        public RectTransform Target;

        public void OnDrag(PointerEventData eventData)
        {
            if (Target == null) { return; }
            Target.anchoredPosition += eventData.delta;
            KeepOnScreen(Target);
        }

        /// <summary>
        /// Moves the window back inside its parent's area (the screen when the parent has no size).
        /// </summary>
        public static void KeepOnScreen(RectTransform rt)
        {
            if (rt == null) { return; }
            RectTransform parent = rt.parent as RectTransform;
            // A parent with zero width has no laid-out size yet, so the screen size is used
            // instead.
            Vector2 area = parent != null && parent.rect.width > 0f ? new Vector2(parent.rect.width, parent.rect.height) : new Vector2(Screen.width, Screen.height);
            float width = rt.sizeDelta.x * rt.localScale.x;
            float height = rt.sizeDelta.y * rt.localScale.y;
            // Left and bottom edges are measured from the parent's lower-left corner. The anchor
            // point, plus anchoredPosition, minus the pivot's share of the scaled size, gives the
            // edge.
            float left = rt.anchorMin.x * area.x + rt.anchoredPosition.x - rt.pivot.x * width;
            float bottom = rt.anchorMin.y * area.y + rt.anchoredPosition.y - rt.pivot.y * height;
            // Overflow on the left wins over overflow on the right. For example, area 1920, left
            // 1800 and width 200 give dx = -80. A window wider than the area ends up with its left
            // edge at 0.
            float dx = left < 0f ? -left : (left + width > area.x ? area.x - left - width : 0f);
            // Overflow at the top wins over overflow at the bottom, so a window taller than the
            // area keeps its header visible.
            float dy = bottom + height > area.y ? area.y - bottom - height : (bottom < 0f ? -bottom : 0f);
            rt.anchoredPosition += new Vector2(dx, dy);
        }
    }
}
