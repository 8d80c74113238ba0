// A stand-in for the Unity engine (the host, not rebuilt here): only what src calls.
// Audio: clips, sources, the listener and the reverb filter only store values; nothing plays.

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        /// <summary>
        /// Stand-in addition for the host (Unity makes clips from imported files): an empty clip;
        /// set its name ("&lt;number&gt;_&lt;anything&gt;") for SoundPlayer.allAudioClips.
        /// </summary>
        public AudioClip()
        {
        }
    }

    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }

        public float volume { get; set; } = 1f;

        public float pitch { get; set; } = 1f;

        public bool loop { get; set; }

        // Play sets it and Stop clears it; a clip never ends by itself here.
        public bool isPlaying { get; private set; }

        public void Play()
        {
            isPlaying = true;
        }

        public void Stop()
        {
            isPlaying = false;
        }
    }

    public sealed class AudioListener : Behaviour
    {
        public static bool pause { get; set; }

        public static float volume { get; set; } = 1f;
    }

    public enum AudioReverbPreset
    {
    }

    public sealed class AudioReverbFilter : Behaviour
    {
        public AudioReverbPreset reverbPreset { get; set; }
    }
}
