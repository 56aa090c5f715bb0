using System;
using System.IO;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.Audio;
using SharePermissions.Core;
namespace SharePermissions.UI
{
  /// <summary>Plays one of three Christmas tunes in turn when a winter snowflake is clicked, if the mod's sounds are on (<see cref="ModConfig.ModSounds"/>).</summary>
  internal static class WinterJingle
  {
    private const float Volume = 0.5f;
    /// <summary>The tunes in the order they are played: a jingle built from bell and sleigh recordings, then two carol recordings.</summary>
    private static readonly (string Name, string Recording)[] Tunes =
    {
      ("SP Jingle", null),
      ("SP Yolochka", "yolochka.pcm"),
      ("SP Sugar Plum Fairy", "sugar-plum-fairy.pcm"),
    };
    private static readonly AudioClip[] Clips = new AudioClip[Tunes.Length];
    private static AudioSource source;
    private static int nextTune;
    private static bool failed;

    /// <summary>Plays the next tune in the row through the menu's own sound group; each clip is built once, the first time it is asked for.</summary>
    internal static void Play()
    {
      if (failed)
        return;
      try
      {
        // A click while a tune is playing is ignored and does not advance to the next tune.
        if (!ModConfig.ModSounds.Value || Playing)
          return;
        AudioClip audioClip = Clips[nextTune];
        if (audioClip == null)
        {
          (string name, string recording) = Tunes[nextTune];
          // A tune with no recording is built from the bell and sleigh recordings.
          float[] samples = (recording != null) ? Recording(recording) : JingleTune.Samples(Recording("bell.pcm"), Recording("sleigh.pcm"));
          // Samples are interleaved stereo at 44.1 kHz, so the frame count is half the sample
          // count: 88,200 samples make one second.
          audioClip = AudioClip.Create(name, samples.Length / 2, 2, 44100, false);
          if (!audioClip.SetData(samples, 0))
          {
            // The clip is destroyed, and the failure below silences every later click.
            UnityEngine.Object.Destroy(audioClip);
            throw new InvalidOperationException("Could not load the snowflake audio");
          }
          audioClip.hideFlags = HideFlags.HideAndDontSave;
          Clips[nextTune] = audioClip;
        }
        if (source == null)
        {
          GameObject gameObject = new GameObject("SP Winter Jingle")
          {
            hideFlags = HideFlags.HideAndDontSave
          };
          // The source is created once and survives scene loads.
          UnityEngine.Object.DontDestroyOnLoad(gameObject);
          source = gameObject.AddComponent<AudioSource>();
          source.playOnAwake = false;
          source.loop = false;
          source.spatialBlend = 0.0f;
          // Plays even while AudioListener.pause is set.
          source.ignoreListenerPause = true;
        }
        // The mixer group is read again on each play. When it is null, the sound goes straight to
        // the listener.
        source.outputAudioMixerGroup = MenuMixerGroup();
        source.volume = Volume;
        source.clip = audioClip;
        source.Play();
        // Advances to the next tune only after a successful play, cycling back to the first.
        nextTune = (nextTune + 1) % Clips.Length;
      }
      catch (Exception ex)
      {
        failed = true;
        WinterDecor.LogFailure("the snowflake's tune", ex);
      }
    }

    /// <summary>Whether a tune is still sounding; the snowflake turns while it is.</summary>
    internal static bool Playing
    {
      get
      {
        return source != null && source.isPlaying;
      }
    }

    /// <summary>Reads one of the mod's embedded 16-bit PCM recordings as samples.</summary>
    private static float[] Recording(string file)
    {
      using (Stream manifestResourceStream = typeof (WinterJingle).Assembly.GetManifestResourceStream("SharePermissions.Sounds." + file) ?? throw new InvalidOperationException("the recording " + file + " is not in the mod"))
      {
        byte[] buffer = new byte[(int) manifestResourceStream.Length];
        int offset = 0;
        // Stream.Read may return fewer bytes than asked for, so it loops. If the stream ends
        // early, the rest of the buffer stays zero.
        while (offset < buffer.Length)
        {
          int count = manifestResourceStream.Read(buffer, offset, buffer.Length - offset);
          if (count <= 0)
            break;
          offset += count;
        }
        return JingleTune.FromPcm16(buffer);
      }
    }

    /// <summary>The menu's own sound group, read off a component already in the menu's hierarchy; null when there is none.</summary>
    private static AudioMixerGroup MenuMixerGroup()
    {
      try
      {
        MenuManager instance = MenuManager.instance;
        if (instance == null)
          return null;
        foreach (AudioSource childSource in instance.GetComponentsInChildren<AudioSource>(true))
        {
          // The first source that has a group wins.
          if (childSource != null && childSource.outputAudioMixerGroup != null)
            return childSource.outputAudioMixerGroup;
        }
      }
      catch
      {
      }
      return null;
    }
  }
}
