// A stand-in for the Unity engine (the host, not rebuilt here): only what src calls.
// UnityEngine.UI and UnityEngine.EventSystems: stored values only; nothing is shown.

namespace UnityEngine.UI
{
    public class Text : MonoBehaviour
    {
        public string text { get; set; } = string.Empty;
    }

    public class Image : MonoBehaviour
    {
        public Sprite sprite { get; set; }
    }
}

namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour
    {
        // As in Unity, an event system becomes current when there is none.
        public EventSystem()
        {
            if (current == null)
            {
                current = this;
            }
        }

        public static EventSystem current { get; set; }

        // No UI is drawn, so the pointer is never over any.
        public bool IsPointerOverGameObject()
        {
            return false;
        }
    }
}
