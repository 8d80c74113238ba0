/*
 * Plays game sounds in Unity. Play turns a sound object into a PlayingSound, driven by a recorded
 * AudioClip whose name starts with the sound number or, failing that, by the sound resource's
 * events on one shared MIDI AudioSource. Each frame, Update advances every sound's tick counter
 * and UpdateSound steps it. Finished or stopped sounds have their object marked stopped and their
 * AudioSource returned to a pool. Save and Load carry the playing list through the save game's
 * SoundState bytes.
 */
using System;
using System.IO;
using System.Collections.Generic;
using UnityEngine;

namespace Jalsanix {
	public class SoundPlayer : MonoBehaviour {
		private List<PlayingSound> playingSounds = new List<PlayingSound>();
		public AudioSource midiAudioSource;
		private Interpreter interpreter;
		public AudioReverbFilter reverbFilter;
		System.Random random = new System.Random();
		public void SetReverb(UInt16 preset) {
			reverbFilter.reverbPreset = (AudioReverbPreset)preset;
		}

		public AudioClip[] allAudioClips;
		private List<AudioSource> audioSourcePool = new List<AudioSource>();
		/// <summary>
		/// Keyed by the number prefix of each clip name and filled in Awake; when several clips
		/// share a number, one is picked at random.
		/// </summary>
		private Dictionary<int, List<AudioClip>> numberToClip = new Dictionary<int, List<AudioClip>>();
		/// <summary>
		/// Finished sounds are gathered here and removed after iteration, since changing
		/// playingSounds inside foreach would throw.
		/// </summary>
		private List<PlayingSound> workerListToRemove = new List<PlayingSound>();
		public GameObject soundObject;
		

		public string DebugString() {
			string result = string.Format("{0} playing sounds:\n", playingSounds.Count);
			foreach (PlayingSound loadedSound in playingSounds) {
				result += loadedSound.DebugString();
				result += "\n";
			}
			return result;
		}

		internal void Load(SaveGame saveGame, ClassHelper classHelper) {
			MemoryStream saveGameStream = new MemoryStream(saveGame.SoundState);
			BinaryReader reader = new BinaryReader(saveGameStream);
			// Reads the count written by Save, then each sound's record; loaded sounds are
			// appended to the current list.
			int soundCount = reader.ReadInt32();
			for (int i = 0; i < soundCount; i++) {
				var loadedSound = new PlayingSound();
				loadedSound.Load(reader, classHelper);
				playingSounds.Add(loadedSound);

				// try finding this sound on the music
				List<AudioClip> clips;
				// Clips are not saved, so one is picked again by number and may differ from the
				// one that was playing; otherwise the sound resource is reloaded.
				if (!numberToClip.TryGetValue((int)loadedSound.Obj.number, out clips)) {
					loadedSound.Sound = (Sound)interpreter.LoadResource(ResourceType.Sound, loadedSound.Obj.number);
				} else {
					loadedSound.Clip = clips[random.Next(0, clips.Count)];
				}
			}
		}

		public void Save(SaveGame saveGame) {
			MemoryStream saveGameStream = new MemoryStream();
			BinaryWriter writer = new BinaryWriter(saveGameStream);
			writer.Write(playingSounds.Count);
			foreach (var loadedSound in playingSounds) {
				loadedSound.Save(writer);
			}
			writer.Close();
			saveGame.SoundState = saveGameStream.ToArray();
		}

		AudioSource BorrowFromPool() {
			AudioSource result = null;
			// Takes the most recently returned source. An empty pool adds a new AudioSource to
			// soundObject, and the pool never shrinks.
			if (audioSourcePool.Count > 0) {
				result = audioSourcePool[audioSourcePool.Count - 1];
				audioSourcePool.RemoveAt(audioSourcePool.Count - 1);
			} else {
				result = soundObject.AddComponent<AudioSource>();
			}

			return result;
		}

		void ReturnToPool(AudioSource audioSource) {
			audioSourcePool.Add(audioSource);
		}

		void Awake() {
			interpreter = GetComponent<Interpreter>();
			foreach (AudioClip item in allAudioClips) {
				int number;
				// A name like 12_door maps to 12. A name without an underscore gives an empty
				// prefix, fails to parse and is only logged.
				int underscoreLoc = item.name.IndexOf('_');
				string numberPart = item.name.Substring(0, Math.Max(underscoreLoc, 0));
				if (int.TryParse(numberPart, out number)) {
					if (!numberToClip.ContainsKey(number)) {
						numberToClip[number] = new List<AudioClip>();
					}
					numberToClip[number].Add(item);
				} else {
					Debug.Log("Audio clip needs to be prefixed by a number: " + item.name);
					continue;
				}
			}
		}

		void Update() {
			foreach (var sound in playingSounds) {
				// UpdateSCISound times events against this counter, so one tick is one frame.
				++sound.TicksForCurrentSound;
			}
			UpdateSound();
		}

		internal void Stop(Accessor handle) {
			foreach (var item in playingSounds) {
				if (handle.handle == item.Obj.handle) {
					UpdateKernelSoundStopped(item);
					// Removing inside foreach works only because the loop breaks before the
					// enumerator moves on.
					playingSounds.Remove(item);
					break;
				}
			}
		}

		internal void StopAllSounds() {
			foreach (var item in playingSounds) {
				UpdateKernelSoundStopped(item);
			}
			playingSounds.Clear();
		}

		internal void Fade(Accessor handle) {
			foreach (var item in playingSounds) {
				if (handle.handle == item.Obj.handle) {
					// Fades to silence over two seconds, starting from the current source volume,
					// or from 1 before a source exists.
					item.TargetVolume = 0;
					item.TargetSeconds = 2;
					item.TargetSecondsEllapsed = 0;
					float initialVolume = 1;
					if (item.AudioSource != null) {
						initialVolume = item.AudioSource.volume;
					}
					item.InitialVolume = initialVolume;
					break;
				}
			}
		}

		internal void Play(Accessor handle) {
			Sound sound = null;
			AudioClip clip = null;
			List<AudioClip> clips;
			// A recorded clip wins over the sound resource; only one of sound and clip is set.
			if (!numberToClip.TryGetValue((int)handle.number, out clips)) {
				sound = (Sound)interpreter.LoadResource(ResourceType.Sound, handle.number);
			} else {
				clip = clips[random.Next(0, clips.Count)];
			}

			// stop duplicate object
			foreach (var item in playingSounds) {
				if (item.Obj.HeapPtr == handle.HeapPtr) {
					UpdateKernelSoundStopped(item);
					playingSounds.Remove(item);
					break;
				}
			}

			var loadedSound = new PlayingSound();
			loadedSound.Sound = sound;
			loadedSound.Clip = clip;
			loadedSound.Obj = handle;
			playingSounds.Add(loadedSound);
		}

		float _GetVolume(Accessor soundObject) {
			float volume = 1;
			if (soundObject.HasSelector("vol")) {
				// Volume is vol/127, so 64 gives about 0.5; objects without vol play at 1.
				volume = soundObject.Volume / 127f;
			}
			return volume;
		}

		private void UpdateDigitalAudio(PlayingSound loadedSound, AudioClip clip) {
			if (loadedSound.AudioSource == null) {
				loadedSound.AudioSource = BorrowFromPool();
				loadedSound.AudioSource.volume = _GetVolume(loadedSound.Obj);
				loadedSound.AudioSource.clip = clip;
				loadedSound.AudioSource.loop = ((short)loadedSound.Obj.loop == -1);  // YES, this is how SCI works :/
				loadedSound.AudioSource.Play();
			} else {
				float volume = 1;
				// The fade is linear: going from 0.8 toward 0 with 0.5 of 2 seconds gone, the
				// volume is 0.6. A finished fade to zero stops the source, and the isPlaying check
				// below then queues the sound for removal.
				if (loadedSound.TargetSeconds != 0) {
					loadedSound.TargetSecondsEllapsed += Time.deltaTime;
					volume = Mathf.Lerp(loadedSound.InitialVolume, loadedSound.TargetVolume, loadedSound.TargetSecondsEllapsed / loadedSound.TargetSeconds);
					if (loadedSound.TargetVolume == 0 && loadedSound.TargetSecondsEllapsed >= loadedSound.TargetSeconds) {
						loadedSound.AudioSource.Stop();
					}
				}
				loadedSound.AudioSource.volume = volume * _GetVolume(loadedSound.Obj);
				if (!loadedSound.AudioSource.isPlaying) {
					workerListToRemove.Add(loadedSound);
				}
			}
		}

		private void UpdateSCISound(PlayingSound loadedSound, Sound sound) {
			// Handles, in order, every event whose TotalTime has been reached; after the last
			// event, the next call queues the sound for removal.
			ushort mask = sound.GetChannelMask();
			if (loadedSound.CurrentEvent < sound.Events.Count) {
				while (loadedSound.CurrentEvent < sound.Events.Count) {
					SoundEvent evt = sound.Events[loadedSound.CurrentEvent];
					if (evt.TotalTime > loadedSound.TicksForCurrentSound) {
						break;
					}

					// Channel 15 carries control data: a program change below 127 sets the
					// object's soundSignal.
					if (evt.Channel == 15) {
						switch (evt.Command) {
							case SoundCommand.ProgramChange:
								if (evt.Param1 < 127) {
									loadedSound.Obj.soundSignal = evt.Param1;
								} else if (evt.Param1 == 127) {
								}
								break;
							default:
								// empty
								break;
						}
					} 

					if ((mask & (1 << evt.Channel)) != 0) {
						// we don't actually care about the actual EventChannel (0-15)
						switch (evt.Command) {
							case SoundCommand.NoteOn:
								if (!loadedSound.Playing) {
									midiAudioSource.Play();
									loadedSound.Playing = true;
								}
								byte note = evt.Param1;
								loadedSound.NotePlaying = note;
								int comparedToMiddleC = note - 60;
								// Pitch is relative to middle C (note 60): note 72 gives 2 and
								// note 48 gives 0.5. Velocity/127 sets the volume.
								float pitch = Mathf.Pow(2, (comparedToMiddleC / 12f));
								midiAudioSource.pitch = pitch;
								byte volume = evt.Param2;
								midiAudioSource.volume = volume / 127f;
								break;
							case SoundCommand.NoteOff:
								byte noteOff = evt.Param1;
								// Only a note-off for the last started note silences the shared
								// source.
								if (noteOff == loadedSound.NotePlaying) {
									midiAudioSource.volume = 0f;
								}
								break;
							case SoundCommand.Control:
								switch (evt.Param1) {
									case 75:
										break;
									case 96:
										break;
									default:
										break;
								}
								break;
							default:
								// do nothing
								break;
						}
					}
					++loadedSound.CurrentEvent;
				}
			} else {
				workerListToRemove.Add(loadedSound);
			}
		}

		private void UpdateSound() {
			foreach (var loadedSound in playingSounds) {
				var sound = loadedSound.Sound;
				if (sound != null) {
					UpdateSCISound(loadedSound, sound);
				} else {
					// Clip sounds are not stepped while the listener is paused, so their fades and
					// end detection wait too.
					if (!AudioListener.pause) {
						UpdateDigitalAudio(loadedSound, loadedSound.Clip);
					}
				}
			}

			foreach (var item in workerListToRemove) {
				UpdateKernelSoundStopped(item);
				playingSounds.Remove(item);
			}
			workerListToRemove.Clear();
		}

		void UpdateKernelSoundStopped(PlayingSound loadedSound) {
			if (loadedSound.Obj.IsObject) {
				// Only live objects are touched: the signal is overwritten with this fixed bit
				// set, and the state is set to Stopped.
				loadedSound.Obj.signal = SignalBits.StopUpdate |
					SignalBits.Updated |
					SignalBits.NoUpdate |
					SignalBits.Hidden |
					SignalBits.FixedPri |
					SignalBits.AlwaysUpdate |
					SignalBits.ForceUpdate |
					SignalBits.Remove |
					SignalBits.Frozen |
					SignalBits.IsExtra |
					SignalBits.HitObstacle |
					SignalBits.ActorDoesntTurn |
					SignalBits.NoCycler |
					SignalBits.IgnoreHorizon |
					SignalBits.IgnoreActor |
					SignalBits.DisposeMe;
				loadedSound.Obj.soundState = SoundState.Stopped;
			}
			// Clearing the clip before pooling keeps the next borrower from inheriting it.
			if (loadedSound.AudioSource != null) {
				loadedSound.AudioSource.Stop();
				loadedSound.AudioSource.clip = null;
				ReturnToPool(loadedSound.AudioSource);
				loadedSound.AudioSource = null;
			}
		}
	}
}
