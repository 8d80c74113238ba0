/*
 * Runs a script virtual machine inside a Unity component. Initialize builds the heaps, helpers,
 * kernel and opcode table. Start loads script 0 and pushes a state frame for the game object's
 * play method. Each Update steps the execution context until it yields, then turns mouse, keyboard
 * and controller input into kernel events. Scripts load lazily into per-script heaps keyed by
 * segment number, with their locals in a second heap 1000 segments higher, and unloading cascades
 * through scripts that were waiting on each other. Decoding reads operand sizes from tables built
 * once at setup and checks breakpoints; frames pass through vignette and menu overlays, and saves
 * carry a version and resource-hash header.
 */
using Clipper = ClipperLib.Clipper;
using Path = System.Collections.Generic.List<ClipperLib.IntPoint>;
using Paths = System.Collections.Generic.List<System.Collections.Generic.List<ClipperLib.IntPoint>>;

using Jalsanix;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace Jalsanix {
	public class Interpreter : MonoBehaviour {
		/// <summary>
		/// Written first in every save header and compared by CheckSaveGame, so changing it makes
		/// every earlier save fail to load.
		/// </summary>
		public const uint InterpreterVersion = 0;

		public Transform PlaneShakeTransform;
		public AnimationCurve ShakeDieOff;
		public Transform MoveScreenTransform;
		public AnimationCurve SlideTransitionEase;
		public ThreeDCameraScript ThreeDCamera;

		/// <summary>
		/// Seconds the vignette takes to sweep the whole 0 to 1 range; Update divides each frame's
		/// delta time by it to get the step.
		/// </summary>
		public float VignettePeriod = 1.0f;
		/// <summary>
		/// Animated vignette strength that Update moves toward vignetteTarget each frame and passes
		/// to PushVignette.
		/// </summary>
		private float currentVignetteAmount;
		/// <summary>
		/// Holds +1, -1 or 0; Update multiplies each frame's step by it, so 0 keeps the amount
		/// where it is.
		/// </summary>
		private float currentVignetteDirection;

		/// <summary>
		/// Update clamps the animated amount to this value, so a sweep stops exactly on it instead
		/// of overshooting.
		/// </summary>
		private float vignetteTarget;
		/// <summary>
		/// Chooses which edges ApplyVignette darkens; SetVignetteAmount only replaces it when given
		/// something other than NoChange.
		/// </summary>
		private VignetteVisible vignetteVisible;

		/// <summary>
		/// Gates all mouse, keyboard and controller polling in Update; while false no input events
		/// are queued, but the engine still steps.
		/// </summary>
		public bool AcceptInput { get; set; }

		public GameSettings Settings { get; private set; }

		/// <summary>
		/// Clamps the amount to [0,1], so 1.4 becomes 1. With force the amount jumps there at once
		/// and the display is marked dirty; otherwise only the sweep direction is set and Update
		/// animates toward the target. If the target equals the current amount the direction is
		/// left as it was, and Update's clamp holds the amount on the target anyway.
		/// </summary>
		public void SetVignetteAmount(float amount, bool force, VignetteVisible vignetteVisible) {
			amount = Mathf.Clamp01(amount);
			if (vignetteVisible != VignetteVisible.NoChange) {
				this.vignetteVisible = vignetteVisible;
			}
			vignetteTarget = amount;
			if (force) {
				currentVignetteDirection = 0;
				currentVignetteAmount = vignetteTarget;
				PushVignette(currentVignetteAmount);
			} else {
				if (vignetteTarget > currentVignetteAmount) {
					currentVignetteDirection = 1;
				} else if (vignetteTarget < currentVignetteAmount) {
					currentVignetteDirection = -1;
				}
			}
		}

		/// <summary>
		/// Rows darkened on each edge in Normal mode at full strength; the single-edge modes use
		/// twice this, so the total darkened height is the same in every mode.
		/// </summary>
		private const int VignetteSize = 22;

		/// <summary>
		/// Scratch buffer reused by ApplyVignette; the array it returns is overwritten by the next
		/// call that darkens anything, so a caller must consume it before then.
		/// </summary>
		byte[] vignetteVersion;

		/// <summary>
		/// Strength actually applied to frames. Only PushVignette changes it, and StartGame resets
		/// it to 0.
		/// </summary>
		float lastVignetteAmount;

		/// <summary>
		/// Returns rawData itself when nothing is darkened, otherwise a copy with whole rows
		/// zeroed, so the input is not modified. The index y * width + x treats the buffer as one
		/// byte per pixel in rows of width bytes.
		/// </summary>
		public byte[] ApplyVignette(byte[] rawData) {
			int width = kernel.Graphics.DisplayBuffer.Display.Width;
			int height = kernel.Graphics.DisplayBuffer.Display.Height;

			int topHalf = 0;
			int bottomHalf = 0;
			switch (vignetteVisible) {
				case VignetteVisible.Bottom:
					bottomHalf = VignetteSize * 2;
					break;
				case VignetteVisible.Top:
					topHalf = VignetteSize * 2;
					break;
				case VignetteVisible.Normal:
					topHalf = VignetteSize;
					bottomHalf = VignetteSize;
					break;
			}

			// For example, Normal at amount 0.5 gives RoundToInt(22 * 0.5) = 11 rows at top and
			// bottom; Bottom at 0.25 gives RoundToInt(44 * 0.25) = 11 rows at the bottom and none
			// at the top.
			topHalf = Mathf.RoundToInt(topHalf * lastVignetteAmount);
			bottomHalf = Mathf.RoundToInt(bottomHalf * lastVignetteAmount);

			if (topHalf > 0 || bottomHalf > 0) {
				// Allocated from the length of the first frame that needs darkening, then reused
				// for later frames.
				if (vignetteVersion == null) {
					vignetteVersion = new byte[rawData.Length];
				}
				Buffer.BlockCopy(rawData, 0, vignetteVersion, 0, rawData.Length);
				for (int y = 0; y < topHalf; y++) {
					for (int x = 0; x < width; x++) {
						vignetteVersion[y * width + x] = 0;
					}
				}
				// Walks upward from the last row; with height 200 and bottomHalf 3 it clears rows
				// 199, 198 and 197.
				for (int y = height - 1; y > height - 1 - bottomHalf; y--) {
					for (int x = 0; x < width; x++) {
						vignetteVersion[y * width + x] = 0;
					}
				}
				return vignetteVersion;
			} else {
				return rawData;
			}
		}

		/// <summary>
		/// Only a real change marks the display dirty, so the per-frame call from Update does not
		/// force a redraw while the amount is steady.
		/// </summary>
		private void PushVignette(float amount) {
			if (amount != this.lastVignetteAmount) {
				kernel.Graphics.DisplayDirty = true;
			    this.lastVignetteAmount = amount;
			}
		}

		/// <summary>
		/// While the menu is showing, copies the frame into menuScreen's buffer and draws the menu
		/// bar and open menu over it. The returned array belongs to menuScreen and is reused every
		/// frame; the buffer is created on first use.
		/// </summary>
		public byte[] DrawMenuOnTop(byte[] rawData) {
			if (kernel.menuShowing) {
				if (menuScreen == null) {
					menuScreen = new Screen();
				}
				byte[] menuVersion = menuScreen.GetBytes();
				Buffer.BlockCopy(rawData, 0, menuVersion, 0, rawData.Length);
				kernel.Graphics.DrawMenuBar(kernel.Menus, kernel.menuIndex, menuScreen);
				kernel.Graphics.DrawMenu(kernel.Menus, kernel.menuIndex, kernel.itemIndex, menuScreen);
				return menuVersion;
			} else {
				return rawData;
			}
		}

		/// <summary>
		/// Pairs a Unity key with the code the kernel receives as the message of a keyboard event.
		/// </summary>
		private struct KeyMapping {
			public KeyCode unityCode;
			public ushort jalsanixCode;
			public KeyMapping(KeyCode unityCode, ushort jalsanixCode) {
				this.unityCode = unityCode;
				this.jalsanixCode = jalsanixCode;
			}
		}
		/// <summary>
		/// Filled in Awake from keyMappingBase plus the function keys; Update checks every entry
		/// each frame.
		/// </summary>
		private List<KeyMapping> keyMapping = new List<KeyMapping>();
		private KeyMapping[] keyMappingBase = new KeyMapping[] {
			new KeyMapping(KeyCode.RightArrow, SCIHelper.KeyRight),
			new KeyMapping(KeyCode.LeftArrow, SCIHelper.KeyLeft),
			new KeyMapping(KeyCode.PageDown, SCIHelper.KeyPageDown),
			new KeyMapping(KeyCode.PageUp, SCIHelper.KeyPageUp),
			new KeyMapping(KeyCode.UpArrow, SCIHelper.KeyUp),
			new KeyMapping(KeyCode.DownArrow, SCIHelper.KeyDown),
			new KeyMapping(KeyCode.Delete, SCIHelper.KeyDelete),
			new KeyMapping(KeyCode.Insert, SCIHelper.KeyInsert),
			new KeyMapping(KeyCode.Return, SCIHelper.KeyReturn),
			new KeyMapping(KeyCode.Tab, SCIHelper.KeyTab),
			new KeyMapping(KeyCode.Escape, SCIHelper.KeyEscape),

			new KeyMapping(KeyCode.Keypad0, SCIHelper.KeyNumPad0),
			new KeyMapping(KeyCode.Keypad1, SCIHelper.KeyNumPad1),
			new KeyMapping(KeyCode.Keypad2, SCIHelper.KeyNumPad2),
			new KeyMapping(KeyCode.Keypad3, SCIHelper.KeyNumPad3),
			new KeyMapping(KeyCode.Keypad4, SCIHelper.KeyNumPad4),
			new KeyMapping(KeyCode.Keypad5, SCIHelper.KeyNumPad5),
			new KeyMapping(KeyCode.Keypad6, SCIHelper.KeyNumPad6),
			new KeyMapping(KeyCode.Keypad7, SCIHelper.KeyNumPad7),
			new KeyMapping(KeyCode.Keypad8, SCIHelper.KeyNumPad8),
			new KeyMapping(KeyCode.Keypad9, SCIHelper.KeyNumPad9),
		};

		/// <summary>
		/// Unity calls Awake before Start, so the settings, sound player and key table exist before
		/// StartGame runs.
		/// </summary>
		void Awake() {
			Settings = GetComponent<GameSettings>();
			soundPlayer = GetComponent<SoundPlayer>();
			keyMapping.AddRange(keyMappingBase);

			// Covers F1 through F9, since the loop stops before F10. Each code puts (index + 59)
			// in the high byte, so F1 gives 59 << 8 = 0x3B00 and F9 gives 67 << 8 = 0x4300.
			for (KeyCode c = KeyCode.F1; c < KeyCode.F10; c++) {
				ushort code = (ushort)(((int)c - (int)KeyCode.F1 + 59) << 8);
				keyMapping.Add(new KeyMapping(c, code));
			}
		}

		/// <summary>
		/// Debug overlay objects keyed by each cast entry's heap pointer; CopyCastInfo creates,
		/// updates and destroys them to mirror the current cast.
		/// </summary>
		private Dictionary<Reg, GameObject> _debugCast = new Dictionary<Reg, GameObject>();
		/// <summary>
		/// Heap pointers in the same order as the cast list given to CopyCastInfo, refilled on
		/// every call while cast debugging is on.
		/// </summary>
		public List<Reg> castDrawOrder = new List<Reg>();

		public GameObject DebugCastPrefab;

		/// <summary>
		/// Screen-pixel corners of the drawn game plane, set through SetPlaneBoundaries; Update
		/// maps the mouse position through them.
		/// </summary>
		private Vector2 pixelTopLeft;
		private Vector2 pixelBottomRight;
		/// <summary>
		/// World-space corners of the plane; ShakeScreen scales the shake offset from the distance
		/// between them.
		/// </summary>
		private Vector3 worldTopLeft;
		private Vector3 worldBottomRight;

		public void SetPlaneBoundaries(Vector2 topLeft, Vector2 bottomRight) {
			this.pixelTopLeft = topLeft;
			this.pixelBottomRight = bottomRight;
		}

		public void SetPlaneWorldBoundaries(Vector3 topLeft, Vector3 bottomRight) {
			this.worldTopLeft = topLeft;
			this.worldBottomRight = bottomRight;
		}

		internal Vocabulary Vocabulary { get; private set; }
		internal VocabularyAutocomplete VocabAutocomplete { get; private set; }

		Screen menuScreen;

		public DebugSettings GetDebugSettings() {
			return debugSettings;
		}

		/// <summary>
		/// With cast debugging on, it records the draw order, indexes the cast by heap pointer (a
		/// duplicated pointer keeps its last entry), finds overlays whose pointer has left the
		/// cast, creates or updates one overlay per entry with its rectangle, name and signal, and
		/// then destroys the stale ones. With debugging off, every overlay is destroyed and the map
		/// emptied.
		/// </summary>
		internal void CopyCastInfo(List<AnimateEntry> cast) {
			if (debugSettings.DebugCast) {
				castDrawOrder.Clear();
				foreach (var e in cast) {
					castDrawOrder.Add(e.accessor.HeapPtr);
				}
				Dictionary<Reg, AnimateEntry> castByHeapPtr = new Dictionary<Reg, AnimateEntry>();
				foreach (var e in cast) {
					castByHeapPtr[e.accessor.HeapPtr] = e;
				}
				List<Reg> toRemove = new List<Reg>();
				// Stale keys are gathered here and removed after the update loop, because removing
				// from a Dictionary while enumerating it throws.
				foreach (var e in _debugCast) {
					if (!castByHeapPtr.ContainsKey(e.Key)) {
						toRemove.Add(e.Key);
					}
				}
				foreach (var e in castByHeapPtr) {
					GameObject entry;
					if (!_debugCast.TryGetValue(e.Key, out entry)) {
						entry = GameObject.Instantiate(DebugCastPrefab);
						_debugCast[e.Key] = entry;

					}
					Rectangle rect = e.Value.celRect;
					DebugCast dc = entry.GetComponent<DebugCast>();
					dc.SetBounds(rect);
					dc.SetText(ReadString(e.Value.accessor.ObjectName), e.Value.signal);
				}
				foreach (var e in toRemove) {
					GameObject.Destroy(_debugCast[e]);
					_debugCast.Remove(e);
				}
			} else {
				foreach (var e in _debugCast.Values) {
					GameObject.Destroy(e);
				}
				_debugCast.Clear();
			}
		}

		/// <summary>
		/// Indexed by row * 3 + column of the stick position, with row 0 up, 1 centre, 2 down and
		/// column 0 left, 1 centre, 2 right. Centre (1, 1) gives index 4 and direction 0; up-right
		/// (0, 2) gives index 2 and direction 2; down-left (2, 0) gives index 6 and direction 6.
		/// </summary>
		ushort[] arrowsToDirection = new ushort[] { 8, 1, 2, 7, 0, 3, 6, 5, 4 };

		int lastDirection;

		/// <summary>
		/// Reads the key-only axes when newControlsSettingCache is set, otherwise the combined
		/// axes. Values within 0.1 of zero count as centred. For example, vertical 0.5 and
		/// horizontal -0.3 give v = 0 and h = 0, so index 0 and direction 8.
		/// </summary>
		internal ushort GetDirectionFromController() {
            float horizontal = Input.GetAxis(kernel.newControlsSettingCache ? "HorizontalKey" : "Horizontal");
            float vertical = Input.GetAxis(kernel.newControlsSettingCache ? "VerticalKey" : "Vertical");
			int v = 1;
			if (vertical < -0.1f) {
				v += 1;
			}
			if (vertical > 0.1f) {
				v -= 1;
			}
			int h = 1;
			if (horizontal < -0.1f) {
				h -= 1;
			}
			if (horizontal > 0.1f) {
				h += 1;
			}
			return arrowsToDirection[v * 3 + h];
		}

		/// <summary>
		/// Sends a movement event only when the stick direction changes, and turns the Cancel,
		/// Submit, Next and Previous buttons into Escape, Return and Tab keyboard events on the
		/// frame they are pressed.
		/// </summary>
		void MaybeAddJoystickEvent() {
			Event e = new Event();
			e.Message = GetDirectionFromController();
			// Holding the stick still therefore sends one event, and returning it to centre sends
			// direction 0 once. LoadGame resets lastDirection to 0, so a held direction is sent
			// again after loading.
			if (lastDirection != e.Message) {
				e.Type = EventType.Movement;
				lastDirection = e.Message;
				Kernel.AddEvent(e);
			}

			if (Input.GetButtonDown("Cancel")) {
				Event escape = new Event();
				escape.Type = EventType.Keyboard;
				escape.Message = SCIHelper.KeyEscape;
				kernel.AddEvent(escape);
			}
			if (Input.GetButtonDown("Submit")) {
				Event submit = new Event();
				submit.Type = EventType.Keyboard;
				submit.Message = SCIHelper.KeyReturn;
				kernel.AddEvent(submit);
			}

			if (Input.GetButtonDown("Next")) {
				Debug.Log("next");
				Event tab = new Event();
				tab.Type = EventType.Keyboard;
				tab.Message = SCIHelper.KeyTab;
				kernel.AddEvent(tab);
			}
			// Previous sends Tab with the Shift modifier, while Shift+Tab on the keyboard is sent
			// in Update as the separate KeyShiftTab message.
			if (Input.GetButtonDown("Previous")) {
				Debug.Log("prev");
				Event tab = new Event();
				tab.Type = EventType.Keyboard;
				tab.Message = SCIHelper.KeyTab;
				tab.Modifiers = EventModifiers.Shift;
				kernel.AddEvent(tab);
			}

		}

		/// <summary>
		/// A press and a release each become their own event, and both carry the given modifier,
		/// which is how the kernel tells the buttons apart; Update passes Shift for the right
		/// button.
		/// </summary>
		void MaybeAddMouseEvent(int mouseButton, EventModifiers mouseMessage) {
			if (Input.GetMouseButtonDown(mouseButton)) {
				Event mouseClick = new Event();
				mouseClick.Type = EventType.MouseButton;
				mouseClick.Modifiers = mouseMessage;
				this.Kernel.AddEvent(mouseClick);
			}

			if (Input.GetMouseButtonUp(mouseButton)) {
				Event mouseClick = new Event();
				mouseClick.Type = EventType.MouseButtonRelease;
				mouseClick.Modifiers = mouseMessage;
				this.Kernel.AddEvent(mouseClick);
			}
		}

		/// <summary>
		/// Captured at the start of Update, before stepping, so it reports whether the previous
		/// frame ended paused.
		/// </summary>
		public bool WasPaused { get; private set; }

		/// <summary>
		/// Times each Update; the elapsed ticks are read back through GetPerfCounter.
		/// </summary>
		System.Diagnostics.Stopwatch sw = new System.Diagnostics.Stopwatch();

		void Update() {
			// Reset each frame so the InstructionCount counter reports instructions run in one
			// frame.
			InstructionOperationFrame.g_instructionCount = 0;

			sw.Reset();
			sw.Start();

			WasPaused = IsPaused;

			// Ticks is a ushort, so in the default unchecked context it wraps to 0 after 65535.
			Ticks++;

			CurrentTime = System.DateTime.Now;

			kernel.UpdateAudioPause();

			kernel.ResetCycleState();
			// Does nothing while paused; a fatal error raised during the step pauses the engine
			// before the frame goes on.
			StepEngine();
			if (this.FatalError != null) {
				IsPaused = true;
			}
			// Restore and restart requests act after the step has finished. If both are set,
			// restore wins because shouldRestore is what gets passed. With nothing pending and no
			// state frame left, the game has run out and the application quits.
			if (this.shouldRestore || this.shouldRestart) {
				this.StartGame(this.shouldRestore);
				shouldRestore = false;
				shouldRestart = false;
			} else if (context.CurrentStateFrame == null) {
				Application.Quit();
			}

			AudioListener.volume = kernel.GetEffectiveGlobalVolume();

			// Mouse buttons
			if (AcceptInput) {
				Vector2 mouse = Input.mousePosition;
				// For example, with pixelTopLeft.x 100, a draw range 640 wide and an SCI width of
				// 320, a mouse x of 200 gives 100 * 0.5 = 50, and the horizontal mirror gives mx =
				// 320 - 50 = 270.
				Vector2 ourMouse = mouse - pixelTopLeft;
				Vector2 drawRange = pixelBottomRight - pixelTopLeft;
				ourMouse.x *= SCIHelper.SCIRect.Width / drawRange.x;
				ourMouse.y *= SCIHelper.SCIRect.Height / drawRange.y;
				int mx = Mathf.RoundToInt(ourMouse.x);
				int my = Mathf.RoundToInt(ourMouse.y);
				mx = SCIHelper.SCIRect.Width - mx;
				Kernel.SetMousePosition(mx, my);

				// A click on a Unity UI element is not queued as a game click; controller and
				// keyboard input below are still polled.
				if (!UnityEngine.EventSystems.EventSystem.current.IsPointerOverGameObject()) {
					MaybeAddMouseEvent(0, EventModifiers.None);
					MaybeAddMouseEvent(1, EventModifiers.Shift);
				}
				MaybeAddJoystickEvent();

				// Tab is sent as KeyShiftTab while either Shift key is held; every other mapped
				// key is sent as its table code with no modifiers.
				foreach (var k in keyMapping) {
					if (Input.GetKeyDown(k.unityCode)) {
						Event keyEvent = new Event();
						keyEvent.Type = EventType.Keyboard;
						keyEvent.Message = k.jalsanixCode;
						if (keyEvent.Message == SCIHelper.KeyTab) {
							if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)) {
								keyEvent.Message = SCIHelper.KeyShiftTab;
							}
						}
						Kernel.AddEvent(keyEvent);
					}
				}

				// Printable characters are sent as their own char codes. Control characters are
				// dropped except backspace, and Left and Right Shift are reported as separate
				// modifier flags.
				if (Input.inputString.Length > 0) {
					string inputString = Input.inputString;
					for (int i = 0; i < inputString.Length; i++) {
						char inputChar = inputString[i];
						ushort code = 0;
						if (!char.IsControl(inputChar)) {
							code = (ushort)inputChar;
						} else if (inputChar == SCIHelper.KeyBackspace) {
							code = SCIHelper.KeyBackspace;
						}
						if (code != 0) {
							Event keyEvent = new Event();
							keyEvent.Type = EventType.Keyboard;
							keyEvent.Message = code;
							if (Input.GetKey(KeyCode.LeftShift)) {
								keyEvent.Modifiers |= EventModifiers.LeftShift;
							}
							if (Input.GetKey(KeyCode.RightShift)) {
								keyEvent.Modifiers |= EventModifiers.RightShift;
							}
							Kernel.AddEvent(keyEvent);
						}
					}
				}

				// Ctrl+letter sends the letter's position in the alphabet, so Ctrl+A gives 1,
				// Ctrl+C gives 3 and Ctrl+Z gives 26, tagged with Ctrl.
				if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)) {
					for (int k = 0; k < 26; k++) {
						if (Input.GetKeyDown(KeyCode.A + k)) {
							Event keyEvent = new Event();
							keyEvent.Type = EventType.Keyboard;
							keyEvent.Message = (ushort)(k + 1);
							keyEvent.Modifiers = EventModifiers.Ctrl;
							Kernel.AddEvent(keyEvent);
						}
					}
				}

				if (Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt)) {
					for (int k = 0; k < 26; k++) {
						if (Input.GetKeyDown(KeyCode.A + k)) {
							Event keyEvent = new Event();
							keyEvent.Type = EventType.Keyboard;
							// Alt+letter sends the letter's scan code in the high byte, so Alt+A
							// becomes 0x1E00. It is tagged with Alt.
							keyEvent.Message = (ushort)(AltKeys[k] << 8);
							keyEvent.Modifiers = EventModifiers.Alt;
							Kernel.AddEvent(keyEvent);
						}
					}
				}
			}

			{
				// With VignettePeriod 1 and a frame time of 0.02, each frame moves the amount by
				// 0.02, so a sweep from 0 to a target of 0.5 takes 25 frames.
				float tickAmount = Time.deltaTime / VignettePeriod;
				// The amount moves toward the target and stops there.
				currentVignetteAmount += tickAmount * currentVignetteDirection;
				currentVignetteAmount = currentVignetteDirection > 0 ? Mathf.Min(currentVignetteAmount, vignetteTarget) : Mathf.Max(currentVignetteAmount, vignetteTarget);
				PushVignette(currentVignetteAmount);
			}

			// Active post-processing changes the output every frame, so the display is marked
			// dirty each Update even when nothing else changed.
			if (kernel.Graphics.HasActivePostProcess()) {
				kernel.Graphics.DisplayDirty = true;
			}

			sw.Stop();
			lastUpdateTicks = sw.ElapsedTicks;
		}

		long lastUpdateTicks;

		/// <summary>
		/// The Update value is in Stopwatch ticks, whose length depends on Stopwatch.Frequency; an
		/// unrecognised counter returns 0.
		/// </summary>
		public long GetPerfCounter(PerfCounter counter) {
			long ret = 0;
			switch (counter) {
			case PerfCounter.Update:
				ret = lastUpdateTicks;
				break;
			case PerfCounter.DrawPic:
				ret = Pic.GetLastRenderPicTime();
				break;
			case PerfCounter.InstructionCount:
				ret = InstructionOperationFrame.g_instructionCount;
				break;
			}
			return ret;
		}

		/// <summary>
		/// These flags only record the request; Update acts on them after the current step, so the
		/// running code finishes its slice first.
		/// </summary>
		bool shouldRestore = false;
		bool shouldRestart = false;
		public void MarkForRestore() {
			shouldRestore = true;
		}
		public void MarkForRestart() {
			shouldRestart = true;
		}

		/// <summary>
		/// Runs the same quit handling that Unity's quit callback would, without actually quitting.
		/// </summary>
		public void TestApplicationQuit() {
			OnApplicationQuit();
		}

		/// <summary>
		/// While a state frame exists, the quit is cancelled and the game's quit key is queued
		/// instead, so the scripts decide how to finish. Update calls Application.Quit only once no
		/// frames remain, and that quit then goes through.
		/// </summary>
		void OnApplicationQuit() {
			if (this.context.CurrentStateFrame != null) {
				Application.CancelQuit();
				SendQuitEvent();
			}
		}

		Event quitEvent;
		/// <summary>
		/// Builds the single event that every later SendQuitEvent call queues again.
		/// </summary>
		internal void SetQuitKey(ushort quitKey, EventModifiers quitModifiers) {
			quitEvent = new Event();
			quitEvent.Message = quitKey;
			quitEvent.Modifiers = quitModifiers;
			quitEvent.Type = EventType.Keyboard;
		}

		internal void SendQuitEvent() {
			kernel.AddEvent(quitEvent);
		}

		void Start() {
			StartGame(false);
		}

		/// <summary>
		/// Keeps running the current state frame, popping it when it finishes, until a frame yields
		/// or none remain; returns Done when there was nothing to run.
		/// </summary>
		internal StepResult StepTheEngine() {
			StepResult stepResult = StepResult.Done;
			while (context.CurrentStateFrame != null && stepResult != StepResult.Yield) {
				stepResult = context.ContinueAndPopCurrentStateFrameIfDone();
			}
			return stepResult;
		}

		void StepEngine() {
			if (IsPaused) {
				return;
			}

			StepTheEngine();
		}

		private SoundPlayer soundPlayer;
		public SoundPlayer SoundPlayer {
			get {
				return soundPlayer;
			}
		}

		/// <summary>
		/// Created on first request, so the two breakpoint checks in
		/// GetInstructionAndCheckBreakpoints only see a temporary breakpoint after something asks
		/// for one.
		/// </summary>
		internal TemporaryBreakpoint GetTemporaryBreakpoint() {
			if (TemporaryBreakpoint == null) {
				TemporaryBreakpoint = new TemporaryBreakpoint();
			}
			return TemporaryBreakpoint;
		}

		private DebugSettings debugSettings;
		/// <summary>
		/// The order matters: selectors and the class table come first, ResetMemory then clears
		/// kernel objects and the holding list, the heaps are created, then the context and helpers
		/// that the kernel's constructor receives, and finally the opcode table, whose instructions
		/// need all of those.
		/// </summary>
		internal void Initialize(GraphicsSystem graphics, ResourceLoader loader) {
			debugSettings = GetComponent<DebugSettings>();

			BreakpointHit = -1;
			// We need to keep running in the background for AL to work.
			Application.runInBackground = debugSettings.runInBackground;

			this.loader = loader;

			// Selector names are parsed from vocab resource 997; the numbers of the three failure
			// selectors are stored in the fields below.
			ResourceData vocab997 = loader.GetResource(ResourceType.Vocab, 997);
			selectors = new Selectors(new MemoryStream(vocab997.DecompressedData));

			selectors.GetNumber("syntaxFail", out syntaxFailSelector);
			selectors.GetNumber("wordFail", out wordFailSelector);
			selectors.GetNumber("pragmaFail", out pragmaFailSelector);

			classTable = new ClassTable(loader);

			ResetMemory();

			heaps[SegmentIds.Clones] = new TypedHeap<Object>(SegmentIds.Clones, debugSettings);
			heaps[SegmentIds.Nodes] = new TypedHeap<LinkedListNode<NodeData>>(SegmentIds.Nodes, debugSettings);
			heaps[SegmentIds.Lists] = new TypedHeap<SCILinkedList>(SegmentIds.Lists, debugSettings);
			heaps[SegmentIds.Stack] = new FixedHeap(SegmentIds.Stack, 31768, pointerBase);
			heaps[SegmentIds.SaveDir] = new FixedHeap(SegmentIds.SaveDir, 150, pointerBase);

			// The dynamic memory heap gets a reference to this interpreter, unlike the other
			// heaps.
			heaps[SegmentIds.Memory] = new DynamicHeap(this, SegmentIds.Memory);

			context = new ExecutionContext(this);
			classHelper = new ClassHelper(this, context);
			Vocabulary = new Vocabulary(loader);
			VocabAutocomplete = new VocabularyAutocomplete(Vocabulary.WordTable);
			scriptHelper = new ScriptHelper(this, context);
			kernel = new Kernel(soundPlayer, loader, graphics, this, context, classHelper, debugSettings);

			// One cache per resource type, indexed by (int)ResourceType in LoadResource.
			for (int i = 0; i < allResources.Length; i++) {
				allResources[i] = new Dictionary<ushort, object>();
			}

			SetUpOpcodes();
		}

		/// <summary>
		/// Base address of the fixed heap made in Initialize for the save directory.
		/// </summary>
		public Reg GetSaveDirectoryHeapOffset() {
			return ((FixedHeap)heaps[SegmentIds.SaveDir]).BasePointer;
		}

		/// <summary>
		/// Bottom of the fixed stack heap. InitializeExecutionContext points the stack and
		/// temporaries here.
		/// </summary>
		public Reg StackBase {
			get {
				return ((FixedHeap)heaps[SegmentIds.Stack]).BasePointer;
			}
		}

		public Reg StackTop {
			get {
				return ((FixedHeap)heaps[SegmentIds.Stack]).MaxPointer;
			}
		}

		internal Kernel Kernel {
			get {
				return kernel;
			}
		}

		/// <summary>
		/// Each getter casts with as, so a heap slot of some other type gives null rather than an
		/// exception.
		/// </summary>
		public TypedHeap<Object> GetCloneHeap() {
			return heaps[SegmentIds.Clones] as TypedHeap<Object>;
		}

		public DynamicHeap GetMemoryHeap() {
			return heaps[SegmentIds.Memory] as DynamicHeap;
		}

		public TypedHeap<LinkedListNode<NodeData>> GetNodeHeap() {
			return heaps[SegmentIds.Nodes] as TypedHeap<LinkedListNode<NodeData>>;
		}

		/// <summary>
		/// Checked variant: a handle from another segment sets FatalError, which pauses the engine
		/// at the next check, and returns null.
		/// </summary>
		public TypedHeap<LinkedListNode<NodeData>> GetNodeHeap(Reg node) {
			if (node.GetSegment() != SegmentIds.Nodes) {
				FatalError = "Invalid node handle: " + node;
				return null;
			}
			return heaps[SegmentIds.Nodes] as TypedHeap<LinkedListNode<NodeData>>;
		}

		public TypedHeap<SCILinkedList> GetListHeap() {
			return heaps[SegmentIds.Lists] as TypedHeap<SCILinkedList>;
		}

		public TypedHeap<SCILinkedList> GetListHeap(Reg list) {
			if (list.GetSegment() != SegmentIds.Lists) {
				FatalError = "Invalid list handle: " + list;
				return null;
			}
			return heaps[SegmentIds.Lists] as TypedHeap<SCILinkedList>;
		}

		internal ClassHelper ClassHelper {
			get {
				return classHelper;
			}
		}

		internal ScriptHelper ScriptHelper {
			get {
				return scriptHelper;
			}
		}

		public ushort Ticks {
			get;
			set;
		}

		public DateTime CurrentTime {
			get;
			set;
		}

		internal Selectors Selectors {
			get {
				return selectors;
			}
		}

		internal ClassTable ClassTable {
			get {
				return classTable;
			}
		}

		/// <summary>
		/// Each character is truncated to its low byte, followed by a zero terminator. Writing "ab"
		/// at offset 10 stores bytes at 10 and 11 and the terminator at 12; offsets are ushort, so
		/// they wrap past 65535.
		/// </summary>
		public void WriteString(Reg location, string s) {
			HeapBase heap = GetHeapBySegmentId(location.GetSegment());
			int i = 0;
			for (; i < s.Length; i++) {
				heap.WriteByte((ushort)(location.Value + i), (byte)s[i]);
			}
			heap.WriteByte((ushort)(location.Value + i), 0);
		}

		public string ReadString(Reg location) {
			return ReadString(location, 65535);
		}
		
		/// <summary>
		/// Reads bytes until a zero or until max characters have been read, turning each byte value
		/// into a char of the same code. Reg.Null gives an empty string, and an unknown segment
		/// throws.
		/// </summary>
		public string ReadString(Reg location, int max) {
			if (location == Reg.Null) {
				return String.Empty;
			}
			HeapBase heap = GetHeapBySegmentId(location.GetSegment());
			if (heap == null) {
				throw new InvalidOperationException("Invalid heap segment in ReadString: " + location);
			}
			StringBuilder sb = new StringBuilder(200);
			byte c = heap.ReadByte(location.Value);
			while (c != 0 && max > 0) {
				sb.Append((char)c);
				location++;
				max--;
				c = heap.ReadByte(location.Value);
			}
			return sb.ToString();
		}

		/// <summary>
		/// Script heaps are asked for the object at the address's offset, and the clone heap for a
		/// kernel object at the full address; any other heap gives null. With throwIfNotValid set,
		/// a missing object sets FatalError instead of throwing and still returns null.
		/// </summary>
		public Object GetObject(Reg classAddress, bool throwIfNotValid = true) {
			Object o = null;
			HeapBase heap = GetHeapBySegmentId(classAddress.GetSegment());
			ScriptHeap scriptHeap = heap as ScriptHeap;
			if (scriptHeap != null) {
				o = scriptHeap.GetObject(classAddress.Value, false);
			} else {
				TypedHeap<Object> typedHeap = heap as TypedHeap<Object>;
				if (typedHeap != null) {
					o = typedHeap.GetKernelObject(classAddress, false);
				}
			}
			if (throwIfNotValid && o == null) {
				FatalError = "Invalid class address " + classAddress;
			}
			return o;
		}

		public Reg GetSuperClassAddress(Reg objectAddress) {
			Object o = GetObject(objectAddress);
			return o.GetSuperClassAddress();
		}

		public bool IsClone(Reg objectAddress) {
			Object o = GetObject(objectAddress);
			return o.IsClone();
		}

		public bool IsClass(Reg objectAddress) {
			Object o = GetObject(objectAddress);
			return o.IsClass();
		}

		public bool IsInstance(Reg objectAddress) {
			Object o = GetObject(objectAddress);
			return o.IsInstance();
		}

		/// <summary>
		/// Passes false so that probing an address never sets FatalError.
		/// </summary>
		public bool IsValidObject(Reg objectAddress) {
			Object o = GetObject(objectAddress, false);
			return o != null;
		}

		internal ExecutionContext ExecutionContext {
			get {
				return context;
			}
		}

		List<Breakpoint> breakpoints = new List<Breakpoint>();

		internal List<Breakpoint> Breakpoints {
			get {
				return breakpoints;
			}
		}

		public int BreakpointHit { get; set; }

		/// <summary>
		/// Resets every register for a fresh call: empty accumulator, stack and temporaries at the
		/// stack base, no parameters, globals taken from script 0's local variables, and locals
		/// from the class at classAddress. Send frames and state frames are cleared as well.
		/// </summary>
		void InitializeExecutionContext(Reg firstInstruction, Reg currentObject, Reg classAddress, ushort methodSelector) {
			context.ResetStack();

			context.Acc = Reg.Null;
			context.SetInstructionPtr(firstInstruction);
			context.StackPtr = StackBase;
			context.StackBase = StackBase;
			context.Prev = Reg.Null;
			context.RestModifier = 0;
			int size;
			context.VarGlobal = scriptHelper.GetLocalVarAddress(LoadScript(0).LoadAddress, out size);
			// size is in bytes and variables are words, so 200 bytes gives a MaxGlobal of 100.
			context.MaxGlobal = (ushort)(size / 2);
			context.VarLocal = classHelper.GetLocalVarAddress(classAddress);
			context.MaxLocal = GetNumberOfLocalVars(context.VarLocal);
			context.VarParam = Reg.Null;
			context.MaxParam = 0;
			context.VarTemp = StackBase;
			context.MaxTemp = 0;
			context.CurrentObject = currentObject;
			context.DebugInfo = new DebugInfo() { Type = DebugInfoType.Send, CodeObject = currentObject, MethodSelector = methodSelector, FunctionAddress = context.InstructionPtr };
			context.SendFrames.Clear();
			context.ClearAllStateFrames();
		}

		internal Instruction NextInstruction {
			get {
				return nextInstruction;
			}
		}

		/// <summary>
		/// Decodes the opcode byte at instructionPtr and up to three operands whose count and sizes
		/// come from the tables filled in SetUpOpcodes. A size of 2 reads a word; any other size
		/// reads one byte. nextPtr points just past the operands, and an unknown opcode returns
		/// null with nextPtr one byte on.
		/// </summary>
		internal Instruction GetInstructionAt(ScriptHeap instructionHeap, Reg instructionPtr, out ushort op1, out ushort op2, out ushort op3, out Reg nextPtr) {
			op1 = 0;
			op2 = 0;
			op3 = 0;

			byte opCodeByte = instructionHeap.ReadByte(instructionPtr.Value);
			Reg operandPtr = instructionPtr + 1;
			Instruction instruction = instructions[opCodeByte];
			if (instruction != null) {
				int opCount = operandCount[opCodeByte];
				if (opCount > 0) {
					int sizeType = operandSize0[opCodeByte];
					if (sizeType == 2) {
						op1 = instructionHeap.ReadWord(operandPtr.Value).Value;
					} else {
						byte b = instructionHeap.ReadByte(operandPtr.Value);
						// A byte operand is sign-extended unless the instruction is unsigned: 0xFF
						// becomes 0xFFFF (that is, -1) when signed, and 0x00FF when unsigned.
						op1 = instruction.Unsigned ? b : (ushort)(sbyte)b;
					}
					operandPtr += (ushort)sizeType;
				}
				if (opCount > 1) {
					int sizeType = operandSize1[opCodeByte];
					if (sizeType == 2) {
						op2 = instructionHeap.ReadWord(operandPtr.Value).Value;
					} else {
						byte b = instructionHeap.ReadByte(operandPtr.Value);
						op2 = instruction.Unsigned ? b : (ushort)(sbyte)b;
					}
					operandPtr += (ushort)sizeType;
				}
				if (opCount > 2) {
					int sizeType = operandSize2[opCodeByte];
					if (sizeType == 2) {
						op3 = instructionHeap.ReadWord(operandPtr.Value).Value;
					} else {
						byte b = instructionHeap.ReadByte(operandPtr.Value);
						op3 = instruction.Unsigned ? b : (ushort)(sbyte)b;
					}
					operandPtr += (ushort)sizeType;
				}
			}
			nextPtr = operandPtr;

			return instruction;
		}

		Instruction currentInstruction;
		Instruction prevInstruction;
		/// <summary>
		/// Make it break the next time GetInstructionAndCheckBreakpoints is called with a hit. 
		/// </summary>
		[HideInInspector]
		public bool CheckNextBreakpointBefore;
		bool temporaryBreakpointHit;
		Reg breakpointStoppedAt = Reg.Null;
		Instruction nextInstruction;
		internal TemporaryBreakpoint TemporaryBreakpoint;
		/// <summary>
		/// Decodes like GetInstructionAt while also tracking the previous and current instruction
		/// and checking the temporary breakpoint and the user breakpoints. Any hit, or a pending
		/// fatal error, sets IsPaused; the decoded instruction is returned either way and the
		/// caller decides what to run.
		/// </summary>
		internal Instruction GetInstructionAndCheckBreakpoints(ScriptHeap instructionHeap, Reg instructionPtr, out ushort op1, out ushort op2, out ushort op3, out Reg nextPtr) {
			// Check breakpoints AFTER the bit that is about to execute.
			temporaryBreakpointHit = CheckNextBreakpointBefore && TemporaryBreakpoint != null && TemporaryBreakpoint.ShouldBreak(false, this.prevInstruction, this.ExecutionContext);
			CheckNextBreakpointBefore = false;

			Instruction instruction = GetInstructionAt(instructionHeap, instructionPtr, out op1, out op2, out op3, out nextPtr);
			prevInstruction = currentInstruction;
			currentInstruction = instruction;

			// The second temporary check is always made, this time against the newly decoded
			// instruction with true, and is ORed with the first.
			temporaryBreakpointHit = temporaryBreakpointHit || TemporaryBreakpoint != null && TemporaryBreakpoint.ShouldBreak(true, instruction, this.ExecutionContext);

			// The instruction a breakpoint stopped at runs when the game resumes.
			if (instruction != null && context.InstructionPtr != breakpointStoppedAt) {
				foreach (Breakpoint breakpoint in Breakpoints) {
					if (breakpoint.Active) {
						// The first active breakpoint that matches stops the search; its index is
						// stored only as a flag and cleared again below.
						if ((breakpoint.Type & BreakpointType.Instruction) != 0) {
							if (breakpoint.Address == context.InstructionPtr) {
								BreakpointHit = Breakpoints.IndexOf(breakpoint);
								break;
							}
						} else if ((breakpoint.Type & BreakpointType.Kernel) != 0) {
							// A kernel breakpoint matches a callk whose first operand equals the
							// breakpoint address's value.
							if (instruction.GetType() == typeof(callk)) {
								if (op1 == breakpoint.Address.Value) {
									BreakpointHit = Breakpoints.IndexOf(breakpoint);
									break;
								}
							}
						}
					}
				}
			}

			// Cleared on every call, so the exemption above covers only the very next decode after
			// a stop.
			breakpointStoppedAt = Reg.Null;
			if (BreakpointHit != -1) {
				BreakpointHit = -1;
				IsPaused = true;
				breakpointStoppedAt = context.InstructionPtr;
			}
			if (temporaryBreakpointHit) {
				temporaryBreakpointHit = false;
				IsPaused = true;
			}
			if (FatalError != null) {
				IsPaused = true;
			}

			return instruction;
		}

		public bool IsGameRestarting {
			get;
			set;
		}

		/// <summary>
		/// Reads the first export of mainScript and subtracts 8, so StartGame must have loaded
		/// script 0 first.
		/// </summary>
		public Reg GetGameObjectClassAddress() {
			Reg exportedObjectAddress = mainScript.Exports[0];
			return exportedObjectAddress - 8;
		}

		/// <summary>
		/// Loads script 0, resets the vignette to none and visible, and looks up "replay" for a
		/// restore or "play" otherwise. When the method is found, the context is reset for it and a
		/// pooled instruction frame is pushed for Update to run. A missing export or selector is
		/// only logged, which leaves no frame, so the next Update quits.
		/// </summary>
		private void StartGame(bool restore) {
			mainScript = LoadScript(0);
			SetVignetteAmount(0.0f, true, VignetteVisible.Normal);
			lastVignetteAmount = 0.0f;
			if (GetComponent<DebugSettings>().BreakAtStartup) {
				IsPaused = true;
			}
			if (mainScript.Exports.Count > 0) {
				Reg gameObjectClassAddress = GetGameObjectClassAddress();
				string methodName = restore ? "replay" : "play";
				ushort selector;
				if (Selectors.GetNumber(methodName, out selector)) {
					Reg classAddress;
					Reg classMethod = classHelper.GetCodeAddressForMethod(gameObjectClassAddress, selector, out classAddress);
					if (classMethod != Reg.Null) {
						InitializeExecutionContext(classMethod, gameObjectClassAddress, classAddress, selector);
						var instructionOperation = poolInstructionOperationFrame.BorrowTyped();
						instructionOperation.Initialize(this);
						context.PushStateFrame(instructionOperation);
					}
				} else {
					Debug.Log("Can't find " + methodName + " method");
				}
			} else {
			    Debug.Log("Can't find Game object");
			}
		}

        /// <summary>
        /// Yields each occupied slot with its index as the handle that AllocateSavePixels returned
        /// for it.
        /// </summary>
        internal IEnumerable<KeyValuePair<ushort, SavePixels>> EnumerateSavePixels() {
            for (int i = 0; i < kernelObject.Length; i++) {
                SavePixels obj = kernelObject[i];
                if (obj != null) {
                    yield return new KeyValuePair<ushort, SavePixels>((ushort)i, obj);
                }
            }
        }

        /// <summary>
        /// Takes the lowest free slot, then scans forward to the next empty one. With slots 1 to 3
        /// in use and 2 freed, lowestFreeKO is 2, so the next call returns handle 2 and moves on to
        /// 4. Throws once the table is full; the handle is an immediate value holding the index.
        /// </summary>
        internal Reg AllocateSavePixels(SavePixels o) {
            ushort addr = 0;
            if (lowestFreeKO < kernelObject.Length) {
                addr = (ushort)lowestFreeKO;
                kernelObject[lowestFreeKO] = o;
                lowestFreeKO++;

                while (lowestFreeKO < kernelObject.Length && kernelObject[lowestFreeKO] != null) {
                    lowestFreeKO++;
                }
            } else {
                throw new System.OutOfMemoryException("Out of kernel object space");
            }
            return Reg.MakeImmediate(addr);
        }

		public int GameVersion {
			get {
				return 685;
			}
		}

		/// <summary>
		/// Handles past the table or on an empty slot throw. Slot 0 is never filled here, so handle
		/// 0 always throws.
		/// </summary>
		internal SavePixels GetSavePixels(Reg handle) {
			object o = null;
			if (handle.Value < kernelObject.Length) {
				o = kernelObject[handle.Value];
			}
			if (o == null) {
				throw new InvalidOperationException("Invalid save pixels handle " + handle);
			}
			return (SavePixels)o;
		}

		/// <summary>
		/// Handle 0 is ignored; other handles must be live or it throws. Freeing below lowestFreeKO
		/// lowers it so the slot is reused next.
		/// </summary>
		public void FreeSavePixels(Reg handle) {
			if (handle.Value == 0) {
				return;
			}

			object o = null;
			if (handle.Value < kernelObject.Length) {
				o = kernelObject[handle.Value];
			}
			if (o == null) {
				throw new InvalidOperationException("Invalid kernel handle " + handle);
			}

			kernelObject[handle.Value] = null;

			if (lowestFreeKO > handle.Value) {
				lowestFreeKO = handle.Value;
			}
		}

		/// <summary>
		/// Table of live save-pixels objects indexed by handle; lowestFreeKO starts at 1, so handle
		/// 0 is never handed out.
		/// </summary>
		private SavePixels[] kernelObject = new SavePixels[400];
		int lowestFreeKO = 1;

		Dictionary<ushort, Script> loadedScripts = new Dictionary<ushort, Script>();

		internal void GetLoadedScripts(List<Script> scripts) {
			foreach (KeyValuePair<ushort, Script> e in loadedScripts) {
				scripts.Add(e.Value);
			}
		}

		/// <summary>
		/// The room number is used as a script number; a room whose script is not loaded gives
		/// false.
		/// </summary>
		internal bool IsWordLoadedAndInRoom(ushort room, string word) {
			ushort wordGroup = (ushort)this.Vocabulary.WordTable.GetWordGroup(word);
			Script script;
			if (loadedScripts.TryGetValue(room, out script)) {
				if (script.WordGroups.Contains(wordGroup)) {
					return true;
				}
			}
			return false;
		}

		internal bool IsWordLoaded(string word) {
			ushort wordGroup = (ushort)this.Vocabulary.WordTable.GetWordGroup(word);
			foreach (KeyValuePair<ushort, Script> e in loadedScripts) {
				if (e.Value.WordGroups.Contains(wordGroup)) {
					return true;
				}
			}
			return false;
		}

		internal Script GetLoadedScript(ushort number) {
			Script ret = null;
			loadedScripts.TryGetValue(number, out ret);
			return ret;
		}

		/// <summary>
		/// An address's segment equals the number of the script that owns it, so this is a single
		/// dictionary lookup.
		/// </summary>
		internal Script GetScriptThatHasObjectAddress(Reg address) {
			ushort scriptSegment = address.GetSegment();
			Script script;
			if (loadedScripts.TryGetValue(scriptSegment, out script)) {
				return script;
			}
			return null;
		}

		public HeapBase GetHeapBySegmentId(ushort segmentId) {
			return heaps[segmentId];
		}

		private HeapBase GetHeap(Reg address) {
			return heaps[address.GetSegment()];
		}

		/// <summary>
		/// Clears the script's heap, drops it from loadedScripts and lets it run its own unload
		/// handling.
		/// </summary>
		private void UnloadScriptHelper(Script script) {
			GetHeap(script.LoadAddress).ResetMemory();
			loadedScripts.Remove((ushort)script.Number);
			script.OnUnload();
		}

		/// <summary>
		/// A script that cannot be deleted yet is only marked. One that can is removed, and then
		/// every pass removes the marked scripts that have become deletable, until a pass finds
		/// none. Each pass gathers its list first, since unloading changes loadedScripts during
		/// enumeration.
		/// </summary>
		public void UnloadScript(ushort number) {
			unloadScriptWorker.Clear();

			Script script = null;
			if (loadedScripts.TryGetValue(number, out script)) {
				if (script.CanDelete()) {
					UnloadScriptHelper(script);
					// Since something else might be dependent on the first script we're unloading, we have to keep
					// going until we've deleted all the scripts that are marked for delete for whom the reason
					// they weren't deleted is because they were waiting for another scrip that just got deleted.
					do {
						unloadScriptWorker.Clear();
						foreach (KeyValuePair<ushort, Script> e in loadedScripts) {
							if (e.Value.MarkedForDelete && e.Value.CanDelete()) {
								unloadScriptWorker.Add(e.Value);
							}
						}
						foreach (Script s in unloadScriptWorker) {
							UnloadScriptHelper(s);
						}
					} while (unloadScriptWorker.Count > 0);
				} else {
					script.MarkedForDelete = true;
				}
			}
		}

		/// <summary>
		/// Keys are copied first because unloading edits loadedScripts. Scripts still loaded
		/// afterwards are logged with their dependencies, and the node, list, clone and memory
		/// heaps are then reset regardless.
		/// </summary>
		public void UnloadAllScripts() {
			List<ushort> toRemove = new List<ushort>();
			foreach (KeyValuePair<ushort, Script> e in loadedScripts) {
				toRemove.Add(e.Key);
			}
			foreach (ushort e in toRemove) {
				UnloadScript(e);
			}

			foreach (KeyValuePair<ushort, Script> e in loadedScripts) {
				Debug.Log(string.Format("{0}: {1}", e.Key, e.Value.DebugDependencies()));
			}

			GetNodeHeap().ResetMemory();
			GetListHeap().ResetMemory();
			GetCloneHeap().ResetMemory();
			GetMemoryHeap().ResetMemory();
		}

		/// <summary>
		/// Offsets the plane along offset by a sine with one cycle per shakePeriod, scaled by
		/// ShakeDieOff evaluated at the fraction of time left (1 at the start, toward 0 at the
		/// end). The plane returns to zero when time runs out.
		/// </summary>
		IEnumerator ShakeRoutine(float totalTime, Vector3 offset, float shakePeriod, float magnitude) {
			float currentTime = totalTime;
			while (currentTime > 0) {
				float progress = totalTime - currentTime;
				float amount = Mathf.Sin(progress / shakePeriod * 2 * Mathf.PI) * magnitude;
				float dieOff = ShakeDieOff.Evaluate(currentTime / totalTime);

				Vector3 currentOffset = offset * (amount * dieOff);
				PlaneShakeTransform.localPosition = currentOffset;

				currentTime -= Time.deltaTime;
				yield return null;
			}
			PlaneShakeTransform.localPosition = Vector3.zero;
		}

		private const float PercentOffset = 0.04f;
		public const ushort ScriptSegmentToLocalSegment = 1000;

		/// <summary>
		/// Frequency is raised to at least 1. For example, times 4 and frequency 2 give 0.5 s per
		/// shake and 2 s in total, which is returned. Bit 0 of directions keeps the vertical part
		/// of the offset and bit 1 the horizontal; the offset is 4% of the plane's world extent.
		/// </summary>
		public float ShakeScreen(int times, uint directions, uint frequency, float magnitude) {
			frequency = Math.Max(frequency, 1);
			float singleTime = 1.0f / frequency;
			float totalTime = singleTime * times;
			Vector3 offset = (this.worldTopLeft - this.worldBottomRight) * PercentOffset;
			if ((directions & 1) == 0) {
				offset.y = 0;
			}
			if ((directions & 2) == 0) {
				offset.x = 0;
			}
			StartCoroutine(ShakeRoutine(totalTime, offset, singleTime, magnitude));
			return totalTime;
		}

		public void TogglePath() {
			showPath = !showPath;
			ShowPathFindingStuff();
		}

		public void TogglePolys() {
			showPolys = !showPolys;
			ShowPathFindingStuff();
		}

		bool showPolys;
		bool showPath;

		/// <summary>
		/// Shows either path or polys.
		/// </summary>
		public void ShowPathFindingStuff() {
			Rectangle poly = new Rectangle(0, 0, SCIHelper.PicWidth, 190);
			kernel.Graphics.RedrawBox(poly, kernel);
			if (showPath) {
				List<PolyNode> lastGraphDebug = Polygons.lastGraphDebug;
				if (lastGraphDebug != null) {
					foreach (PolyNode e in lastGraphDebug) {
						int x1 = Mathf.RoundToInt(e.Point.x);
						int y1 = Mathf.RoundToInt(e.Point.y);
						foreach (PolyNode z in e.Links) {
							int x2 = Mathf.RoundToInt(z.Point.x);
							int y2 = Mathf.RoundToInt(z.Point.y);
							kernel.Graphics.DrawLine(x1, y1, x2, y2, 0xEE, -1, -1, -1);
						}
					}
				}
			}
			if (showPolys) {
                if (PathKernels.lastSolutionDebug != null) {
					foreach (Path p in PathKernels.lastSolutionDebug) {
						for (int i = 0; i < p.Count; i++) {
							// Wraps the last point back to the first, so a four-point path draws
							// edges 0-1, 1-2, 2-3 and 3-0.
							int j = (i + 1) % p.Count;

							kernel.Graphics.DrawLine((int)p[i].X, (int)p[i].Y, (int)p[j].X, (int)p[j].Y, 0xFF, -1, -1, -1);
						}
					}
				}
			}
			kernel.Graphics.BitsShow(poly, true);
		}

		/// <summary>
		/// Returns the cached script if present. Otherwise it loads the resource, registers the
		/// script before PreFlight and LoadAt run (so a request for the same number during them
		/// gets this entry), makes sure its heaps exist, loads it at offset 1000 of its own
		/// segment, and builds its said strings. A missing resource gives null.
		/// </summary>
		internal Script LoadScript(ushort number) {
			Script script = null;
			if (!loadedScripts.TryGetValue(number, out script)) {
				ResourceData data = loader.GetResource(ResourceType.Script, number);
				if (data != null) {
					script = new Script(number);

					loadedScripts[number] = script;
					script.PreFlight(this, data.DecompressedData);

					EnsureScriptHeap(number, data.DecompressedData);
					Reg loadAddress = new Reg(number, pointerBase);
					script.LoadAt(classHelper, ((ScriptHeap)heaps[number]), loadAddress, data.DecompressedData, false);

					foreach (var said in script.Saids) {
						said.GenerateString(Vocabulary.WordTable);
					}
				}
			}
			return script;
		}

		/// <summary>
		/// Creates the script heap only once. Locals go in a fixed heap at segment number + 1000,
		/// so script 12's locals live in segment 1012, linked from the script heap.
		/// </summary>
		private void EnsureScriptHeap(ushort number, byte[] data) {
			if (heaps[number] == null) {
				heaps[number] = new ScriptHeap((ushort)data.Length, pointerBase, number);
				ushort numLocs = scriptHelper.GetNumberOfLocalsRaw(new MemoryStream(data, 0, data.Length, false, true));
				if (numLocs > 0) {
					heaps[number + pointerBase] = new FixedHeap((ushort)(number + pointerBase), numLocs, pointerBase);
					((ScriptHeap)heaps[number]).Locals = (FixedHeap)heaps[number + pointerBase];
				}
			}
		}

		internal List<Said> GetAllLoadedSaids() {
			List<Said> said = new List<Said>();
			foreach (KeyValuePair<ushort, Script> e in loadedScripts) {
				Script script = e.Value;
				foreach (Said e2 in script.Saids) {
					said.Add(e2);
				}
			}
			return said;
		}

		public void FreeMemory(Reg address, bool blankOut) {
			GetHeap(address).FreeMemory(address.Value, blankOut);
		}

		/// <summary>
		/// Results are cached per type and number. A missing resource throws. A type without a case
		/// here gives null, is not cached, and in strict mode sets FatalError.
		/// </summary>
		internal object LoadResource(ResourceType type, ushort number) {
			object ret;
			Dictionary<ushort, object> resources = allResources[(int)type];
			if (!resources.TryGetValue(number, out ret)) {
				ResourceData data = loader.GetResource(type, number);
				if (data == null) {
					throw new InvalidOperationException(string.Format("Can't find {0} {1}", type, number));
				}
				if (type == ResourceType.Pic) {
					Pic pic = new Pic(data.DecompressedData);
					resources[number] = pic;
					ret = pic;
				} else if (type == ResourceType.View) {
					View view = new View(data.DecompressedData, true);
					resources[number] = view;
					ret = view;
				} else if (type == ResourceType.Font) {
					SCIFont font = new SCIFont(data.DecompressedData);
					resources[number] = font;
					ret = font;
				} else if (type == ResourceType.Text) {
					Text text = new Text(number, data.DecompressedData);
					resources[number] = text;
					ret = text;
				} else if (type == ResourceType.Sound) {
					Sound sound = new Sound(data.DecompressedData);
					resources[number] = sound;
					ret = sound;
				} else if (type == ResourceType.Cursor) {
					Cursor cursor = new Cursor(data.DecompressedData);
					resources[number] = cursor;
					ret = cursor;
				}
				if (ret == null && Settings.Strict) {
					FatalError = "Unable to load " + type + " #" + number;
				}
			}
			return ret;
		}

		public Reg GetScriptAddress(ushort number) {
			Script script = LoadScript(number);
			if (script == null) {
				throw new InvalidOperationException(String.Format("Unable to load script {0:x4}", number));
			}
			return script.LoadAddress;
		}

		/// <summary>
		/// Returns the first match in the dictionary's enumeration order, or Reg.Null.
		/// </summary>
		public Reg SearchForClassAddress(string className) {
			foreach (KeyValuePair<ushort, Script> e in loadedScripts) {
				ScriptHeap heap = ((ScriptHeap)heaps[e.Key]);
				if (heap != null) {
					Reg addr = heap.GetObjectByName(this, className);
					if (addr != Reg.Null) {
						return addr;
					}
				}
			}
			return Reg.Null;
		}

		/// <summary>
		/// The return value of FindScriptFileForSpecies, not its out parameter, picks the script to
		/// load; -1 gives Reg.Null. The script is loaded before asking for the address.
		/// </summary>
		public Reg FindClassAddress(ushort classNumber) {
			ushort scriptNumber;
			int i = classTable.FindScriptFileForSpecies(classNumber, out scriptNumber);
			if (i != -1) {
				LoadScript((ushort)i);
				return classTable.GetSpeciesAddress(classNumber);
			}
			return Reg.Null;
		}

		/// <summary>
		/// The address must lie in a fixed heap or the cast throws; the result is that heap's size
		/// in words.
		/// </summary>
		public ushort GetNumberOfLocalVars(Reg localVarAddress) {
			FixedHeap heap = (FixedHeap)GetHeapBySegmentId(localVarAddress.GetSegment());
			if (heap != null) {
				return (ushort)heap.GetWordCount();
			}
			return 0;
		}

		/// <summary>
		/// Reused frame objects for the execution context; StartGame borrows an instruction frame
		/// from the second pool.
		/// </summary>
		internal Pool<CallOperationFrame> poolCallOperationFrame = new Pool<CallOperationFrame>();
		internal Pool<InstructionOperationFrame> poolInstructionOperationFrame = new Pool<InstructionOperationFrame>();
		internal Pool<PicTransitionOperationFrame> poolPicTransitionOperationFrame = new Pool<PicTransitionOperationFrame>();
		internal Pool<SendOperationFrame> poolSendOperationFrame = new Pool<SendOperationFrame>();

		/// <summary>
		/// Instructions are created in list order. Each one is initialized with the context and
		/// helpers and placed into the 256-entry table through Register. Call and send instructions
		/// are excluded from profiling.
		/// </summary>
		private void SetUpOpcodes() {
			// Yeah this is where we initialize our Instruction objects.
			List<Instruction> instructions = new List<Instruction>();

			instructions.Add(new bnot()); //0
			instructions.Add(new add());
			instructions.Add(new sub());
			instructions.Add(new mul());
			instructions.Add(new div());
			instructions.Add(new mod()); //5
			instructions.Add(new shr());
			instructions.Add(new shl());
			instructions.Add(new xor());
			instructions.Add(new and());
			instructions.Add(new or()); //10
			instructions.Add(new neg());
			instructions.Add(new not());
			instructions.Add(new eq());
			instructions.Add(new ne());
			instructions.Add(new gt()); //15
			instructions.Add(new ge());
			instructions.Add(new lt());
			instructions.Add(new le());
			instructions.Add(new ugt());
			instructions.Add(new uge()); //20
			instructions.Add(new ult());
			instructions.Add(new ule());
			instructions.Add(new bt());
			instructions.Add(new bnt());
			instructions.Add(new jmp()); //25
			instructions.Add(new push());
			instructions.Add(new pushi());
			instructions.Add(new ldi());
			instructions.Add(new toss());
			instructions.Add(new dup()); //30
			instructions.Add(new link());
			instructions.Add(new call()); instructions[instructions.Count - 1].Profile = false;
			instructions.Add(new callk()); instructions[instructions.Count - 1].Profile = false;
			instructions.Add(new callb()); instructions[instructions.Count - 1].Profile = false;
			instructions.Add(new calle()); instructions[instructions.Count - 1].Profile = false;
			instructions.Add(new SendInstruction()); instructions[instructions.Count - 1].Profile = false;
			instructions.Add(new ReturnInstruction());
			instructions.Add(new classInstruction());
			instructions.Add(new SendToSelfInstruction()); instructions[instructions.Count - 1].Profile = false;
			instructions.Add(new superSend()); instructions[instructions.Count - 1].Profile = false;
			instructions.Add(new RestInstruction());
			instructions.Add(new LoadAddressInstruction());
			instructions.Add(new selfID());
			instructions.Add(new pprev());
			instructions.Add(new PropToAccInstruction());
			instructions.Add(new aTop());
			instructions.Add(new PropToStackInstruction());
			instructions.Add(new sTop());
			instructions.Add(new IncPropToAccInstruction());
			instructions.Add(new DecPropToAccInstruction());
			instructions.Add(new IncPropToStackInstruction());
			instructions.Add(new DecPropToStackInstruction());
			instructions.Add(new lofsa());
			instructions.Add(new lofss());
			instructions.Add(new pushSelf());
			instructions.Add(new push0());
			instructions.Add(new push1());
			instructions.Add(new push2());
			instructions.Add(new LoadGlobalInstruction()); //08 h0
			instructions.Add(new LoadLocalInstruction()); //09 h0
			instructions.Add(new LoadTempInstruction()); //0a h0
			instructions.Add(new LoadParamInstruction()); //0b h0
			instructions.Add(new PushGlobalInstruction()); //0c h0
			instructions.Add(new PushLocalInstruction()); //0d h0
			instructions.Add(new PushTempInstruction()); //0e h0
			instructions.Add(new PushParamInstruction()); //0f h0
			instructions.Add(new LoadGlobalIndexedInstruction()); //08 h1
			instructions.Add(new LoadLocalIndexedInstruction()); //09 h1
			instructions.Add(new LoadTempIndexedInstruction()); //0a h1
			instructions.Add(new LoadParamIndexedInstruction()); //0b h1
			instructions.Add(new PushGlobalIndexedInstruction()); //0c h1
			instructions.Add(new PushLocalIndexedInstruction()); //0d h1
			instructions.Add(new PushTempIndexedInstruction()); //0e h1
			instructions.Add(new PushParamIndexedInstruction()); //0f h1
			instructions.Add(new StoreGlobalInstruction()); //10 h0
			instructions.Add(new StoreLocalInstruction()); //11 h0
			instructions.Add(new StoreTempInstruction()); //12 h0
			instructions.Add(new StoreParamInstruction()); //13 h0
			instructions.Add(new PopToGlobalInstruction()); //14 h0
			instructions.Add(new PopToLocalInstruction()); //15 h0
			instructions.Add(new PopToTempInstruction()); //16 h0
			instructions.Add(new PopToParamInstruction()); //17 h0
			instructions.Add(new StoreGlobalIndexedInstruction()); //10 h1
			instructions.Add(new StoreLocalIndexedInstruction()); //11 h1
			instructions.Add(new StoreTempIndexedInstruction()); //12 h1
			instructions.Add(new StoreParamIndexedInstruction()); //13 h1
			instructions.Add(new PopToGlobalIndexedInstruction()); //14 h1
			instructions.Add(new PopToLocalIndexedInstruction()); //15 h1
			instructions.Add(new PopToTempIndexedInstruction()); //16 h1
			instructions.Add(new PopToParamIndexedInstruction()); //17 h1
			instructions.Add(new Ilag()); //18 h0
			instructions.Add(new Ilal()); //19 h0
			instructions.Add(new Ilat()); //1a h0
			instructions.Add(new Ilap()); //1b h0
			instructions.Add(new Dlag()); //1c h0
			instructions.Add(new Dlal()); //1d h0
			instructions.Add(new Dlat()); //1e h0
			instructions.Add(new Dlap()); //1f h0
			instructions.Add(new Ilsg()); //18 h1
			instructions.Add(new Ilsl()); //19 h1
			instructions.Add(new Ilst()); //1a h1
			instructions.Add(new Ilsp()); //1b h1
			instructions.Add(new DecGlobalPushInstruction()); //1c h1
			instructions.Add(new DecLocalPushInstruction()); //1d h1
			instructions.Add(new DecTempPushInstruction()); //1e h1
			instructions.Add(new DecParamPushInstruction()); //1f h1
			instructions.Add(new Dagi()); //18 h2
			instructions.Add(new Dali()); //19 h2
			instructions.Add(new Dati()); //1a h2
			instructions.Add(new Dapi()); //1b h2
			instructions.Add(new Iagi()); //1c h2
			instructions.Add(new Iali()); //1d h2
			instructions.Add(new Iati()); //1e h2
			instructions.Add(new Iapi()); //1f h2
			instructions.Add(new DecGlobalIndexedPushInstruction()); //18 h3
			instructions.Add(new Dsli()); //19 h3
			instructions.Add(new Dsti()); //1a h3
			instructions.Add(new Dspi()); //1b h3
			instructions.Add(new IncGlobalIndexedPushInstruction()); //1c h3
			instructions.Add(new Isli()); //1d h3
			instructions.Add(new Isti()); //1e h3
			instructions.Add(new Ispi()); //1f h3
			instructions.Add(new Irestore()); //Breaking
			instructions.Add(new YieldInstruction()); //Breaking

			foreach (Instruction i in instructions) {
				i.Initialize(this, context, classHelper, scriptHelper);
				i.Register(this.instructions);
			}
			// Caches each opcode's operand count, operand sizes and exit flag so that
			// GetInstructionAt reads plain arrays instead of calling the instruction.
			for (int i = 0; i < 256; i++) {
				if (this.instructions[i] != null) {
					operandCount[i] = (sbyte)(this.instructions[i].NumberOfOperands);
					byte b = (byte)i;
					operandSize0[i] = (sbyte)(this.instructions[i].CalcOperandSize(b, 0));
					operandSize1[i] = (sbyte)(this.instructions[i].CalcOperandSize(b, 1));
					operandSize2[i] = (sbyte)(this.instructions[i].CalcOperandSize(b, 2));
					shouldExits[i] = this.instructions[i].ShouldExit;
				}
			}
		}

		public bool Exit {
			get;
			set;
		}

		/// <summary>
		/// Any non-null value pauses the engine: in Update after stepping, and in
		/// GetInstructionAndCheckBreakpoints before the instruction runs.
		/// </summary>
		public string FatalError {
			get;
			set;
		}

		private Instruction[] instructions = new Instruction[256];
		[HideInInspector]
		public sbyte[] operandCount = new sbyte[256];

		/// <summary>
		/// Frees every live save-pixels slot and replaces the holding list. This works before the
		/// heaps exist, which is why Initialize can call it early.
		/// </summary>
		private void ResetMemory() {
			for (int i = 0; i < kernelObject.Length; i++) {
				if (kernelObject[i] != null) {
					FreeSavePixels(Reg.MakeImmediate((ushort)i));
				}
			}

			HoldingList = new SCILinkedList();
		}

		private sbyte[] operandSize0 = new sbyte[256];
		private sbyte[] operandSize1 = new sbyte[256];
		private sbyte[] operandSize2 = new sbyte[256];
		[HideInInspector]
		public bool[] shouldExits = new bool[256];

		public SCILinkedList HoldingList { get; private set; }

		public bool IsPaused { get; set; }

		public int StepStackDepth { get; set; }

		Dictionary<ushort, object>[] allResources = new Dictionary<ushort, object>[10];

		private const ushort MinPointer = 1000;

		internal ushort syntaxFailSelector;
		internal ushort wordFailSelector;
		internal ushort pragmaFailSelector;

		const ushort hunkBase = 0;
		const ushort hunkTop = 400;
		const ushort pointerBase = 1000;

		private Kernel kernel;
		private ResourceLoader loader;
		private ClassHelper classHelper;
		private ScriptHelper scriptHelper;
		private Selectors selectors;
		private ClassTable classTable;
		private Script mainScript;
		private ExecutionContext context;

		/// <summary>
		/// Indexed by segment id: script heaps at their script number, their locals 1000 higher,
		/// and the kernel heaps at their SegmentIds slots.
		/// </summary>
		HeapBase[] heaps = new HeapBase[SegmentIds.SegmentMax];
		/// <summary>
		/// Reused by UnloadScript for each cascade pass, so it is cleared before every use.
		/// </summary>
		List<Script> unloadScriptWorker = new List<Script>();

		/// <summary>
		/// Lists objects from every loaded script heap, then the clones, each paired with its
		/// address.
		/// </summary>
		internal List<ObjectHolder> GetAllObjects() {
			List<ObjectHolder> ret = new List<ObjectHolder>();
			foreach (KeyValuePair<ushort, Script> e in loadedScripts) {
				ScriptHeap scriptHeap = (ScriptHeap)heaps[e.Key];
				if (scriptHeap != null) {
					foreach (var i in scriptHeap.EnumerateObjects()) {
						ret.Add(new ObjectHolder(i.Key, i.Value));
					}
				}
			}
			TypedHeap<Object> cloneHeap = (TypedHeap<Object>)heaps[SegmentIds.Clones];
			foreach (var i in cloneHeap.EnumerateObjects()) {
				ret.Add(new ObjectHolder(i.Key, i.Value));
			}
			return ret;
		}

		/// <summary>
		/// Writes the header that CheckSaveGame reads (interpreter version, then resource file
		/// hash) and then the serialized state: random generator, memory heap, objects, script
		/// locals, lists, loaded script numbers and sound. Leftover save-pixels objects are only
		/// logged. The stream is closed and true returned on success.
		/// </summary>
		public bool SaveGame(Stream stream) {
			int savePixelsLeft = 0;
			for (int i = 0; i < kernelObject.Length; i++) {
				if (kernelObject[i] != null) {
					savePixelsLeft++;
				}
			}
			if (savePixelsLeft > 0) {
				Debug.Log("Warning, savePixels left: " + savePixelsLeft);
			}

			BinaryWriter writer = new BinaryWriter(stream);

			writer.Write(InterpreterVersion);
			writer.Write(loader.ResourceFileHash);

			try {
				SaveGame saveGame = new SaveGame();

				saveGame.Mersenne = kernel.mersenne;
				saveGame.DynamicHeap = GetMemoryHeap();
				saveGame.Objects = GetAllObjects();
				
				saveGame.Locals = new List<LocalsHolder>();
				foreach (KeyValuePair<ushort, Script> e in loadedScripts) {
					ScriptHeap scriptHeap = (ScriptHeap)heaps[e.Key];
					if (scriptHeap.Locals != null) {
						saveGame.Locals.Add(new LocalsHolder(scriptHeap.Locals.BasePointer, scriptHeap.Locals.GetMemory()));
					}
				}

				saveGame.KernelLists = new List<ListHolder>();
				TypedHeap<SCILinkedList> listHeap = GetListHeap();
				foreach (KeyValuePair<Reg, SCILinkedList> e in listHeap.EnumerateObjects()) {
					saveGame.KernelLists.Add(new ListHolder(e.Value));
				}

				saveGame.LoadedScriptNumbers = new List<ushort>();
				foreach (KeyValuePair<ushort, Script> e in loadedScripts) {
					saveGame.LoadedScriptNumbers.Add(e.Key);
				}

				soundPlayer.Save(saveGame);

				saveGame.Serialize(writer);

				// The stream is closed here on success, and below after an exception, which is
				// logged before false is returned.
				stream.Close();

				return true;
			} catch (Exception e) {
				Debug.Log("Save error: " + e.Message + "\nstack: " + e.StackTrace);
				stream.Close();
				return false;
			}
		}

		/// <summary>
		/// Objects replace the number prefix with their name (up to 20 characters) plus an asterisk
		/// for clones. Other segments append a label: list or node details, stack, save directory,
		/// an offset within locals, or for a script segment its said string or up to 10 characters
		/// read there. fallbackToNumber applies only when none of these matched.
		/// </summary>
		public string GetFriendlyName(Reg address, bool prependNumber = true, bool fallbackToNumber = false) {
			string ret = prependNumber ? address.ToString() + " - " : string.Empty;

			Object targetObject = GetObject(address, false);
			if (targetObject != null) {
				ret = ReadString(targetObject.GetName(), 20);
				if (targetObject.IsClone()) {
					ret += "*";
				}
			} else if (address.Segment == SegmentIds.Lists) {
				SCILinkedList list = GetListHeap().GetKernelObject(address, false);
				if (list != null) {
					ret += string.Format("List ({0} items)", list.Count);
				} else {
					ret += "List (invalid)";
				}
			} else if (address.Segment == SegmentIds.Nodes) {
				LinkedListNode<NodeData> node = GetNodeHeap().GetKernelObject(address, false);
				if (node != null) {
					ret += string.Format("Node ({0}:{1} -> {2})", node.Value.Key, node.Value.Value, node.Next != null ? node.Next.Value.Handle.ToString() : "null");
				} else {
					ret += "Node (invalid)";
				}
			} else if (address.Segment == SegmentIds.Stack) {
				ret += "@stack";
			} else if (address.Segment == SegmentIds.SaveDir) {
				ret += "@savedir";
			} else if (address.Segment >= 1000 && address.Segment < 2000) {
				ret += string.Format("@local {0}", address.Value - 1000);
				if (heaps[address.Segment] == null) {
					ret += "(invalid)";
				}
			} else if (address.Segment < 1000) {
				bool emittedSaid = false;

				Script script;
				if (loadedScripts.TryGetValue(address.Segment, out script)) {
					foreach (Said said in script.Saids) {
						if (said.Addresses.Contains(address)) {
							emittedSaid = true;
							ret += said.SaidString;
							break;
						}
					}
				}
				if (!emittedSaid) {
					ret += string.Format("@script - \"{0}\"", ReadString(address, 10));
				}
			} else if (fallbackToNumber) {
				ret = address.ToString();
			}

			return ret;
		}

		/// <summary>
		/// Reads the two header words, leaving the stream just past them, and accepts it only when
		/// both the version and the resource hash match.
		/// </summary>
		public bool CheckSaveGame(Stream stream) {
			BinaryReader reader = new BinaryReader(stream);

			uint version = reader.ReadUInt32();
			uint resourceFileHash = reader.ReadUInt32();

			if (version != InterpreterVersion || loader.ResourceFileHash != resourceFileHash) {
				return false;
			}
			
			return true;
		}

		/// <summary>
		/// After CheckSaveGame consumes the header, the rest is deserialized into the existing
		/// memory heap. Kernel objects are cleared, lists and their nodes restored at their saved
		/// handles, scripts reloaded by number, saved objects written over the fresh ones, then
		/// sound and locals. Any exception is logged and gives false.
		/// </summary>
		public bool LoadGame(Stream stream) {
			if (!CheckSaveGame(stream)) {
				return false;
			}

			try {
				BinaryReader reader = new BinaryReader(stream);

				SaveGame saveGame = Jalsanix.SaveGame.Deserialize(reader, GetMemoryHeap(), kernel.mersenne);

				stream.Close();


				// Slot 1 is kept; every other save-pixels slot is emptied.
				for (int i = 0; i < kernelObject.Length; i++) {
					if (i != 1) {
						kernelObject[i] = null;
					}
				}

				List<ListHolder> listHolder = saveGame.KernelLists;

				TypedHeap<SCILinkedList> listHeap = GetListHeap();
				TypedHeap<LinkedListNode<NodeData>> nodeHeap = GetNodeHeap();
				foreach (ListHolder lh in listHolder) {
					lh.List.Handle = lh.Handle;
					listHeap.AllocateKernelObjectAt(lh.List.Handle, lh.List);
					for (LinkedListNode<NodeData> node = lh.List.First; node != null; node = node.Next) {
						nodeHeap.AllocateKernelObjectAt(node.Value.Handle, node);
					}
				}
				HoldingList.Clear();

				// Scripts are reloaded by number; heaps that already exist are reused, so LoadAt
				// runs on them again before the saved objects overwrite their contents.
				loadedScripts.Clear();
				foreach (ushort e in saveGame.LoadedScriptNumbers) {
					LoadScript(e);
				}

				// Property selectors are fetched again from the class table by species. Addresses
				// in a script heap are set in place, and all others are put back into the clone
				// heap at their saved handle.
				foreach (ObjectHolder e in saveGame.Objects) {
					Reg handle = e.Handle;
					e.Object.propertySelectors = classTable.GetSpeciesPropertySelectors(e.Object.speciesNumber);
					ScriptHeap scriptHeap = GetHeapBySegmentId(handle.GetSegment()) as ScriptHeap;
					if (scriptHeap != null) {
						scriptHeap.SetObject(handle.Value, e.Object);
					} else {
						GetCloneHeap().AllocateKernelObjectAt(e.Handle, e.Object);
					}
				}

				soundPlayer.Load(saveGame, classHelper);

				foreach (LocalsHolder entry in saveGame.Locals) {
					FixedHeap locals = (FixedHeap)GetHeapBySegmentId(entry.Handle.GetSegment());
					locals.SetMemory(entry.Values);
				}

				// Forgets the last stick direction so the current one is sent again on the next
				// frame.
				lastDirection = 0;

				return true;
			} catch (Exception e) {
				Debug.Log("Load error: " + e.Message + "\nstack: " + e.StackTrace);
				return false;
			}
		}


		// Keyboard scan codes for the letters A to Z.
		private static ushort[] AltKeys = new ushort[] {
			0x1e, 0x30, 0x2e, 0x20, 0x12, 0x21, 0x22, 0x23, 0x17, 0x24, 0x25, 0x26,
			0x32, 0x31, 0x18, 0x19, 0x10, 0x13, 0x1f, 0x14, 0x16, 0x2f, 0x11, 0x2d,
			0x15, 0x2c
		};
	}
}
