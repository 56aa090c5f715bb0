// Stands in for small game parts the mod reads: LocalizationChangedEvent (on a label: puts the
// label's text, in the game's language, back whenever the label is shown), GameplayManager (gameplay
// settings: names over dead players' heads), Map (the map tool, open or not), SessionManager (the
// crowned player) and TruckSafetySpawnPoint (the truck's safe spot in a level).
using TMPro;
using UnityEngine;

public partial class LocalizationChangedEvent : MonoBehaviour
{
    /// <summary>The label's text in the game's language; null leaves the label alone.</summary>
    public string localizedAsset;

    void Awake()
    {
        var text = GetComponent<TMP_Text>();
        if (localizedAsset == null && text != null) localizedAsset = text.text;
    }

    void OnEnable()
    {
        var text = GetComponent<TMP_Text>();
        if (text != null && localizedAsset != null) text.text = localizedAsset;
    }
}

public partial class GameplayManager : MonoBehaviour
{
    public static GameplayManager instance;

    /// <summary>Players' names are shown (over dead players' heads too).</summary>
    public bool playerNames = true;

    void Awake() { instance = this; }
}

public partial class Map : MonoBehaviour
{
    public static Map Instance;

    /// <summary>The map is held up (the player looks at it).</summary>
    public bool Active;

    void Awake() { Instance = this; }
}

/// <summary>The run's session: who wears the crown (the last arena's winner).</summary>
public partial class SessionManager : MonoBehaviour
{
    public static SessionManager instance;

    public string crownedPlayerSteamID = "";

    void Awake() { instance = this; }
}

/// <summary>The truck's safe spot: where players are put back in a level.</summary>
public partial class TruckSafetySpawnPoint : MonoBehaviour
{
    public static TruckSafetySpawnPoint instance;

    void Awake() { instance = this; }

    void OnDestroy() { if (instance == this) instance = null; }
}
