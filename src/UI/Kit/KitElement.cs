/*
 * Base for kit UI components that exposes their RectTransform to subclasses.
 */
using UnityEngine;

namespace SharePermissions.UI.Kit;

internal abstract class KitElement : MonoBehaviour
{
    public RectTransform rectTransform { get; protected set; } = null!;
}
