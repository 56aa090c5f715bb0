// Stand-in for UnityEngine.EventSystems.UIBehaviour: the base of every UI component (a plain
// MonoBehaviour here; the mod only needs the namespace and the base of Graphic and the controls).
namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
    }
}
