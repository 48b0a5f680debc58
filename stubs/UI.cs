// Stand-in for Unity's UI package: the Image and Button components that the plug-in sets.
using System.Collections.Generic;

namespace UnityEngine.UI
{
    public class Image : Behaviour
    {
        public enum Type
        {
            Simple,
            Sliced
        }

        public Sprite sprite { get; set; }
        public Color color { get; set; } = new Color(1f, 1f, 1f, 1f);
        public Type type { get; set; }
        public Material material { get; set; }
        public bool raycastTarget { get; set; } = true;
    }

    public class Button : Behaviour
    {
        public class ButtonClickedEvent
        {
            internal readonly List<System.Action> listeners = new List<System.Action>();

            public void RemoveAllListeners() => listeners.Clear();
        }

        public bool interactable { get; set; } = true;
        public ButtonClickedEvent onClick { get; private set; } = new ButtonClickedEvent();

        // A copy gets its own listener list, so clearing it leaves the original's alone.
        internal override Component Copy()
        {
            Button copy = (Button)base.Copy();
            copy.onClick = new ButtonClickedEvent();
            copy.onClick.listeners.AddRange(onClick.listeners);
            return copy;
        }
    }
}
