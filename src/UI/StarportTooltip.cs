/*
 * Forwards pointer enter and exit on this object to Owner, which shows Text as a tooltip or hides
 * it. Without an owner both events do nothing.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace PelleRex.Starport.UI
{
    public class StarportTooltip : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        public StarportPanel Owner;
        public string Text;

        public void OnPointerEnter(PointerEventData eventData)
        {
            if (Owner != null) Owner.ShowTooltip(Text);
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            if (Owner != null) Owner.HideTooltip();
        }
    }
}
