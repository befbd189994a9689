// Stand-in for UnityEngine.Sprite: an image asset, known by its name.
namespace UnityEngine
{
    public partial class Sprite : Object
    {
    }
}
