// Stand-in for the game's MenuManager (Assembly-CSharp), its sounds: the click of an action, the
// hover tick and the pop-up's opening sound, each a Sound on an AudioSource under the manager.
using UnityEngine;

public partial class MenuManager
{
    public Sound soundAction;
    public Sound soundDud;
    public Sound soundHover;
    public Sound soundPopUpOpen;

    // A click's sound; a pitch or volume below zero keeps the sound's own.
    public void MenuEffectClick(MenuClickEffectType effectType, MenuPage parentPage = null, float pitch = -1f,
        float volume = -1f, bool soundOnly = false)
    {
        Play(effectType == MenuClickEffectType.Dud ? soundDud : soundAction, pitch, volume);
    }

    public void MenuEffectHover(float pitch = -1f, float volume = -1f) => Play(soundHover, pitch, volume);

    public void MenuEffectPopUpOpen() => Play(soundPopUpOpen, -1f, -1f);

    static void Play(Sound sound, float pitch, float volume)
    {
        if (sound == null) return;
        if (pitch >= 0f) sound.Pitch = pitch;
        if (volume >= 0f) sound.Volume = volume;
        sound.Play();
        sound.RestoreDefault();
    }

    // Each sound gets a source of its own under the manager.
    internal static Sound NewSound(Transform parent, string name, float volume, float pitch)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        var sound = new Sound { Source = go.AddComponent<AudioSource>(), Volume = volume, Pitch = pitch };
        // A blank half-second effect, so a played sound is heard (isPlaying) for as long as one.
        sound.Sounds = new[] { AudioClip.Create(name, 24000, 1, 48000, false) };
        sound.Source.playOnAwake = false;
        sound.StoreDefault();
        return sound;
    }
}
