// Stand-in for UnityEngine.UI.RectMask2D: marks a rect whose children are clipped to it (the
// host reads it when it decides what of a scrolled area is on screen).
namespace UnityEngine.UI
{
    public class RectMask2D : EventSystems.UIBehaviour
    {
    }
}
