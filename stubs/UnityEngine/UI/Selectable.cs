// Stand-in for the game engine (UnityEngine.UI): the controls Selectable, Button and InputField, written from how src/ and the other stand-ins call them.
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class Selectable : UIBehaviour
    {
        public bool interactable { get; set; } = true;
        public Graphic targetGraphic { get; set; }
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }

    public class InputField : Selectable
    {
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name }
        public class OnChangeEvent : UnityEvent<string> { }

        private string value = "";
        private Graphic placeholderGraphic;
        private Text shownText;

        /// <summary>
        /// Only stored here; Unity's InputField validates the characters of text by its content
        /// type.
        /// </summary>
        public ContentType contentType { get; set; }
        public int characterLimit { get; set; }
        public bool isFocused { get; private set; }
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();

        public Text textComponent { get => shownText; set { shownText = value; Show(); } }
        public Graphic placeholder { get => placeholderGraphic; set { placeholderGraphic = value; Show(); } }

        // Cut to characterLimit, shown in textComponent, placeholder only while empty; a change fires onValueChanged.
        public string text
        {
            get => value;
            set
            {
                string v = value ?? "";
                if (characterLimit > 0 && v.Length > characterLimit) v = v.Substring(0, characterLimit);
                if (v == this.value) return;
                this.value = v;
                Show();
                onValueChanged.Invoke(v);
            }
        }

        private void Show()
        {
            if (shownText != null) shownText.text = value;
            // The placeholder's whole object is switched on and off here, while Unity's InputField
            // toggles the placeholder Graphic's enabled flag.
            if (placeholderGraphic != null) placeholderGraphic.gameObject.SetActive(value.Length == 0);
        }
    }
}
