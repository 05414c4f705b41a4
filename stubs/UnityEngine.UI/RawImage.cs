// Stand-in for Unity UI (UnityEngine.UI): RawImage, a canvas graphic showing a texture (nothing is rendered).
namespace UnityEngine.UI {
    [RequireComponent(typeof(RectTransform))]
    public class RawImage : MonoBehaviour {
        public Texture texture { get; set; }
        public Rect uvRect { get; set; } = new Rect(0, 0, 1, 1);
        public Material material { get; set; }
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
    }
}
