// Stand-in for UnityEngine.UI.Image (minimal, for the mapping module: the map's selected-icon
// fields are Images). Storage's stubs/UnityEngine/UI.cs declares the members; merge into it.
namespace UnityEngine.UI
{
    public partial class Image : MonoBehaviour
    {
    }
}
