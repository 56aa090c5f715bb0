// Stand-in for the game's Sound (Assembly-CSharp): one sound effect of the game, its pitch and
// volume (which a caller may change and put back from the defaults it stored), played through an
// AudioSource.
using System;
using UnityEngine;

[Serializable]
public partial class Sound
{
    public AudioSource Source;
    public AudioClip[] Sounds = new AudioClip[0];
    public float Volume = 0.5f;
    public float Pitch = 1f;

    float volumeDefault = 0.5f;
    float pitchDefault = 1f;

    // Keeps the current pitch and volume as the ones to go back to.
    public void StoreDefault()
    {
        volumeDefault = Volume;
        pitchDefault = Pitch;
    }

    // Plays one of the clips at the current pitch and volume.
    public void Play()
    {
        if (Source == null) return;
        Source.pitch = Pitch;
        Source.volume = Volume;
        Source.PlayOneShot(Sounds.Length > 0 ? Sounds[UnityEngine.Random.Range(0, Sounds.Length)] : Source.clip);
    }

    internal void RestoreDefault()
    {
        Volume = volumeDefault;
        Pitch = pitchDefault;
    }
}
