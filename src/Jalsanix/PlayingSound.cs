#region

using System.IO;

using UnityEngine;


#endregion

namespace Jalsanix {
    /// <summary>
    /// Runtime state for one sound handle. Only the object handle and the timing and volume fields
    /// are saved; Sound, Clip, AudioSource and Playing are not.
    /// </summary>
    class PlayingSound {
        public PlayingSound() {
            NotePlaying = -1;
        }

        public Sound Sound;
        public AudioClip Clip;
        public Accessor Obj; // we hold this to be able to fill finished, nextSound and cue
        public bool Playing;
        public int NotePlaying; // last MIDI note played. Used to know which note to end when pausing. -1 if not
        public int TicksForCurrentSound; // how many ticks have passed on the sound. This is not exactly 1/60th of a second, and gets out of sync to compensate
        public int CurrentEvent; // index of the event we're processing right now
        public AudioSource AudioSource;
        public float TargetVolume;
        public float TargetSeconds;
        public float TargetSecondsEllapsed;
        public float InitialVolume;

        public string DebugString() {
            bool digi = Clip != null;
            bool playing = digi && AudioSource != null ? AudioSource.isPlaying : false;
            float volume = digi && AudioSource != null ? AudioSource.volume : 0;
            return string.Format("{0}: handle: {1:x4}, number: {4}, playing: {2}, volume: {3}, state: {5}", new object[] {
                digi ? "DIGI" : "MIDI",
                Obj.HeapPtr,
                playing,
                volume,
                Obj.number,
                Obj.soundState,
            });
        }

        /// <summary>
        /// Load reads the fields in this same order and with the same types, so any change here
        /// must be mirrored there.
        /// </summary>
        public void Save(BinaryWriter writer) {
            Obj.HeapPtr.Serialize(writer);
            writer.Write(TicksForCurrentSound);
            writer.Write(CurrentEvent);
            writer.Write(TargetVolume);
            writer.Write(TargetSeconds);
            writer.Write(TargetSecondsEllapsed);
            writer.Write(InitialVolume);

        }

        public void Load(BinaryReader reader, ClassHelper classHelper) {
            Obj = new Accessor(Reg.Deserialize(reader), classHelper);
            TicksForCurrentSound = reader.ReadInt32();
            CurrentEvent = reader.ReadInt32();
            TargetVolume = reader.ReadSingle();
            TargetSeconds = reader.ReadSingle();
            TargetSecondsEllapsed = reader.ReadSingle();
            InitialVolume = reader.ReadSingle();
        }
    }
}
