// Stand-in for UnityEngine.UI.ScrollRect: the game's hover test takes one (the mod passes none).
namespace UnityEngine.UI
{
    public class ScrollRect : EventSystems.UIBehaviour
    {
    }
}
