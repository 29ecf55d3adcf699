// Stand-in for the Unity engine (not Unity's code): the UI components, UnityEvent and the
// TextMesh Pro components that src/ uses. They hold their values; nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    [Serializable]
    public class UnityEvent
    {
        readonly List<UnityAction> listeners = new List<UnityAction>();

        public void AddListener(UnityAction call) => listeners.Add(call);

        public void Invoke()
        {
            foreach (UnityAction listener in listeners.ToArray()) listener();
        }

        // For Instantiate: a listener on an object of the copied hierarchy calls its copy.
        internal UnityEvent CopyWith(Dictionary<Object, Object> map)
        {
            // Listeners added with AddListener are copied too, though Unity's copy keeps only
            // persistent listeners.
            var copy = (UnityEvent)Activator.CreateInstance(GetType());
            foreach (UnityAction listener in listeners)
            {
                copy.listeners.Add(listener.Target is Object target && map.TryGetValue(target, out Object mapped)
                    ? (UnityAction)Delegate.CreateDelegate(typeof(UnityAction), mapped, listener.Method)
                    : listener);
            }
            return copy;
        }
    }
}

namespace UnityEngine.UI
{
    public class Button : MonoBehaviour
    {
        [Serializable]
        public class ButtonClickedEvent : Events.UnityEvent { }

        public ButtonClickedEvent onClick = new ButtonClickedEvent();
    }

    public class InputField : MonoBehaviour
    {
        public string text;
    }

    public class RawImage : MonoBehaviour
    {
        public Texture texture;
    }

    public class Slider : MonoBehaviour
    {
        [SerializeField]
        float m_Value;

        public float value
        {
            get => m_Value;
            // Clamped to a fixed 0 to 1; Unity clamps to the slider's minValue and maxValue.
            set => m_Value = Math.Clamp(value, 0f, 1f);
        }
    }

    public class ScrollRect : MonoBehaviour
    {
        public Vector2 normalizedPosition;
    }

    public class GridLayoutGroup : MonoBehaviour
    {
        public Vector2 cellSize;
    }
}

namespace TMPro
{
    using UnityEngine;

    public enum TextAlignmentOptions { Center = 514 }

    public class TMP_Text : MonoBehaviour
    {
        public string text;
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TextMeshPro : TMP_Text
    {
        public TextAlignmentOptions alignment;
        public float fontSize;
        public Color color;
    }
}
