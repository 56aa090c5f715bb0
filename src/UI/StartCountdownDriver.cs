/*
 * Keeps one hidden object that survives scene loads and whose Update calls StartCountdown.Tick
 * every frame; Init builds it only when no instance exists, and OnDestroy clears the static slot
 * so a later Init can build another.
 */
using SharePermissions.Net;
using UnityEngine;

namespace SharePermissions.UI;

/// <summary>
/// Persistent MonoBehaviour that drives <see cref="StartCountdown"/> forward
/// every frame.
/// </summary>
internal sealed class StartCountdownDriver : MonoBehaviour
{
    private static StartCountdownDriver instance;

    internal static void Init()
    {
        if (instance != null) return;

        var go = new GameObject("StartCountdownDriver") { hideFlags = HideFlags.HideAndDontSave };
        Object.DontDestroyOnLoad(go);
        instance = go.AddComponent<StartCountdownDriver>();
    }

    private void Update() { StartCountdown.Tick(); }
    private void OnDestroy() { if (instance == this) instance = null; }
}
