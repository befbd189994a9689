// Stand-in for UnityEngine.UI's Image: shows a sprite; it holds what is set on it.
namespace UnityEngine.UI
{
    public partial class Image : MonoBehaviour
    {
        public Sprite sprite { get; set; }
        public bool raycastTarget { get; set; } = true;
    }
}
