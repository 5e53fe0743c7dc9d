// Stand-in for Unity's UI package (UnityEngine.UI), which can't be had here: the image fields that
// CharmCore's slot view sets. Nothing is drawn.
namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;

        public RectTransform rectTransform
        {
            get { return transform as RectTransform; }
        }
    }

    public class Image : Graphic
    {
        public enum Type
        {
            Simple,
            Filled,
        }

        public enum FillMethod
        {
            Horizontal,
            Vertical,
        }

        public enum OriginVertical
        {
            Bottom,
            Top,
        }

        public Sprite sprite;
        public Type type;
        public FillMethod fillMethod;
        public int fillOrigin;
        public float fillAmount = 1f;
    }
}
