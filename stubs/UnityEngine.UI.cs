// Stand-in for Unity's UI module, not Unity itself: only the members that the plugins call.
namespace UnityEngine.UI
{
    public sealed class RawImage : MonoBehaviour
    {
        public Texture2D texture;
        public Rect uvRect;
        public Color color;
        public bool raycastTarget = true;
    }

    public sealed class CanvasScaler : MonoBehaviour
    {
        public enum ScaleMode
        {
            ScaleWithScreenSize
        }

        public enum ScreenMatchMode
        {
            MatchWidthOrHeight
        }

        public ScaleMode uiScaleMode;
        public Vector2 referenceResolution;
        public ScreenMatchMode screenMatchMode;
        public float matchWidthOrHeight;
    }

    public sealed class GraphicRaycaster : MonoBehaviour
    {
    }
}
