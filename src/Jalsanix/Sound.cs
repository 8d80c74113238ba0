/*
 * Parses a sound resource into MIDI-style events. One leading byte is skipped, then 15 channel
 * header words and a terminator word are read. After that come events made of a delta time, a
 * status and parameters, until a 0xFC status. Data bytes without a status reuse the previous
 * event's status. Each event keeps its own delta and the running total, and GetChannelMask reads a
 * flag from the channel header words.
 */
#region

using System.Collections.Generic;
using System.IO;


#endregion

namespace Jalsanix {
    internal struct SoundEvent {
        public int DeltaTime;
        public int TotalTime;
        public byte Status;
        public byte Param1;
        public byte Param2;

        /// <summary>
        /// Status 0x93 gives command value 0x90 and channel 3.
        /// </summary>
        public SoundCommand Command {
            get { return (SoundCommand)(Status & 0xF0); }
        }

        public int Channel {
            get {
                // Special statuses report channel 15, since their low nibble is not a channel.
                if (Command == SoundCommand.Special) {
                    return 15;
                } else {
                    return Status & 0b1111;
                }
            }
        }
    }

    internal class Sound {
        public Sound(byte[] data) : this(new MemoryStream(data)) {
        }

        /// <summary>
        /// Flag tested in the high byte of each channel header word.
        /// </summary>
        public static byte PCSpeakerFlag = 0b100000;
        ushort[] channels = new ushort [15];
        public List<SoundEvent> Events = new List<SoundEvent>();

        public Sound(Stream stream) {
            stream.ReadByte();
            // header. This is just stream of words, with 15 channels, each of which has a channel number and in its highests bits flags
            for (int i = 0; i < channels.Length; i++) {
                channels[i] = SCIHelper.ReadWord(stream);
            }
            // last word is the terminator.
            SCIHelper.ReadWord(stream);

            int totalTime = 0;
            bool stop = false;

            // we then get loads of events that look like this
            // delta (one byte, but add multiple values together until it's not 0xF8, which increases the value by 0xF0
            // one byte, if it is no 0x80 or above, join it with the previous event and continue
            // status id for the next event
            // 1-2 bytes for the parameters of this event
            while (!stop) {
                SoundEvent soundEvent;
                soundEvent = new SoundEvent();
                int delta = GetDeltaTime(stream);
                soundEvent.DeltaTime = delta;
                totalTime += delta;
                soundEvent.TotalTime = totalTime;
                // A byte with the high bit clear is a data byte. The previous status is reused,
                // and the stream backs up one byte so the byte is read again as Param1. The first
                // event cannot do this, so it throws.
                byte tempByte = (byte)stream.ReadByte();
                if (IsStatusByte(tempByte)) {
                    soundEvent.Status = tempByte;
                } else {
                    if (Events.Count > 0) {
                        soundEvent.Status = Events[Events.Count - 1].Status;
                    } else {
                        throw new System.Exception("bad sound");
                    }
                    stream.Position -= 1;
                }
                switch (soundEvent.Command) {
                    case SoundCommand.Control:
                    case SoundCommand.NoteOn:
                    case SoundCommand.NoteOff:
                    case SoundCommand.KeyPressure:
                    case SoundCommand.PitchWheel:
                        soundEvent.Param1 = (byte)stream.ReadByte();
                        soundEvent.Param2 = (byte)stream.ReadByte();
                        break;
                    case SoundCommand.ProgramChange:
                    case SoundCommand.Pressure:
                        soundEvent.Param1 = (byte)stream.ReadByte();
                        break;
                    case SoundCommand.Special:
                        switch (soundEvent.Status) {
                            case 0xF0:
                                // not seen this before
                                bool stopSysex = true;
                                // Skips bytes up to 0xF7, then backs up so that byte is read next,
                                // by GetDeltaTime on the following pass.
                                while (stopSysex) {
                                    byte val = (byte)stream.ReadByte();
                                    stopSysex = val != 0xF7;
                                }
                                stream.Position -= 1;
                                break;
                            case 0xFC:
                                stop = true;
                                break;
                            // Any special status other than 0xF0 and 0xFC throws.
                            default:
                                throw new System.Exception("bad sound");
                        }
                        break;
                }
                Events.Add(soundEvent);
            }
        }

        private bool IsStatusByte(byte b) {
            return (b & 0b10000000) == 0b10000000;
        }

        /// <summary>
        /// Bit i is set when channel word i has PCSpeakerFlag in its high byte: 0x2005 in slot 2
        /// sets bit 2, giving 0x0004.
        /// </summary>
        public ushort GetChannelMask() {
            ushort ret = 0;
            for (int i = 0; i < channels.Length; i++) {
                if ((channels[i] >> 8 & Sound.PCSpeakerFlag) != 0) {
                    ret |= (ushort)(1 << i);
                }
            }
            return ret;
        }

        /// <summary>
        /// Each 0xF8 adds 240, and the first other byte adds its own value and ends the delta, so
        /// F8 F8 10 gives 496. At end of stream the sum so far is returned.
        /// </summary>
        private int GetDeltaTime(Stream stream) {
            int deltaTime = 0;
            while (stream.Position < stream.Length) {
                byte temp = (byte)stream.ReadByte();
                if (temp == 0xF8) {
                    deltaTime = deltaTime + 240;
                } else {
                    deltaTime = deltaTime + temp;
                    break;
                }
            }
            return deltaTime;
        }
    }
}
