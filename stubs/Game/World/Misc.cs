// Stands in for small game parts the mod reads: LocalizationChangedEvent (on a label: puts the
// label's text, in the game's language, back whenever the label is shown), GameplayManager (gameplay
// settings: names over dead players' heads) and Map (the map tool, open or not).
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
