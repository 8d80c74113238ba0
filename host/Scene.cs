using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Jalsanix;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Host
{
    /// <summary>
    /// Does Unity's part for one game: builds the objects a scene would hold, wires the inspector
    /// fields the components read, points Resources at the game folder, and sends the Unity
    /// messages in Unity's order. Input is whatever the caller puts into UnityEngine.Input before
    /// a frame; this class does no terminal I/O.
    /// </summary>
    public class Scene
    {
        public const float FrameSeconds = 1f / 60;

        public readonly GameObject Main;
        public readonly Camera Camera;
        public readonly Game Game;
        public readonly GameSettings Settings;
        public readonly DebugSettings DebugSettings;
        public readonly Interpreter Interpreter;
        public readonly SoundPlayer SoundPlayer;
        public readonly Jalsanix.Console Console;
        public readonly GameObject ControlPanel;
        public readonly InGamePerf Perf;
        public readonly VisualizeHeap HeapView;

        /// <summary>
        /// Exceptions thrown by Unity messages and button clicks: as Unity does, each is logged
        /// and the frame goes on. Tests can assert that none happened.
        /// </summary>
        public readonly List<Exception> Errors = new List<Exception>();

        /// <summary>Frames run so far.</summary>
        public int Frames { get; private set; }

        // Every behaviour of the scene, in the order Unity sends them messages (but Awake, which
        // Start sends to Interpreter first).
        readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        readonly HashSet<MonoBehaviour> disabled = new HashSet<MonoBehaviour>();
        readonly HashSet<MonoBehaviour> awake = new HashSet<MonoBehaviour>();
        readonly HashSet<MonoBehaviour> live = new HashSet<MonoBehaviour>();
        readonly HashSet<MonoBehaviour> started = new HashSet<MonoBehaviour>();
        readonly Dictionary<string, Action> buttons;
        int consoleShown;

        public Scene(string gameFolder)
        {
            Resources.GameFolder = gameFolder;
            Application.QuitRequested = false;
            Input.ClearFrame();
            Input.KeysHeld.Clear();

            Main = new GameObject("Main Camera");
            Camera = Main.AddComponent<Camera>();
            Camera.main = Camera;
            Game = Main.AddComponent<Game>();
            Settings = Main.AddComponent<GameSettings>();
            DebugSettings = Main.AddComponent<DebugSettings>();
            Interpreter = Main.AddComponent<Interpreter>();
            SoundPlayer = Main.AddComponent<SoundPlayer>();

            // The CRT plane and the flat plane, under one transform that the screen shake moves.
            GameObject planes = new GameObject("Planes");
            Game.ourRenderer = Plane("CRT Plane", planes.transform);
            Game.regularRenderer = Plane("Plane", planes.transform);
            Game.paletteMaterial = new Material();
            Game.paletteMaterial3D = new Material();
            Game.showPaletteIndexMaterial = new Material();
            Game.theDispayDrone3D = new RenderTexture(356, 200, 0, RenderTextureFormat.Default, RenderTextureReadWrite.Linear);

            GameObject consoleObject = new GameObject("Console");
            Console = consoleObject.AddComponent<Jalsanix.Console>();
            Console.game = Game;
            Console.output = consoleObject.AddComponent<UnityEngine.UI.Text>();
            consoleObject.SetActive(false);
            Game.console = Console;
            ControlPanel = new GameObject("Control Panel");
            ControlPanel.SetActive(false);
            Game.controlPanel = ControlPanel;

            Interpreter.PlaneShakeTransform = planes.transform;
            // Evaluated from 1 (start of a shake) down to 0 (its end).
            Interpreter.ShakeDieOff = AnimationCurve.Linear(0, 0, 1, 1);
            Interpreter.SlideTransitionEase = AnimationCurve.Linear(0, 0, 1, 1);
            Interpreter.ThreeDCamera = new GameObject("3D Camera").AddComponent<ThreeDCameraScript>();
            // A prefab: only ever instantiated, never part of the running scene.
            Interpreter.DebugCastPrefab = new GameObject("DebugCast");
            Interpreter.DebugCastPrefab.AddComponent<DebugCast>();

            SoundPlayer.soundObject = new GameObject("Sounds");
            SoundPlayer.midiAudioSource = SoundPlayer.soundObject.AddComponent<AudioSource>();
            SoundPlayer.reverbFilter = SoundPlayer.soundObject.AddComponent<AudioReverbFilter>();
            SoundPlayer.allAudioClips = new AudioClip[0];

            EventSystem eventSystem = new GameObject("EventSystem").AddComponent<EventSystem>();
            EventSystem.current = eventSystem;

            // The performance overlay: a component left disabled, switched on and off by hand.
            Perf = new GameObject("Perf").AddComponent<InGamePerf>();
            Perf.Interpreter = Interpreter;
            disabled.Add(Perf);

            GameObject heapObject = new GameObject("Heap");
            // The heap view's image: a one-row sprite, as VisualizeHeap fills only its first row.
            Texture2D heapTexture = new Texture2D(256, 1);
            heapObject.AddComponent<UnityEngine.UI.Image>().sprite = Sprite.Create(heapTexture, new Rect(0, 0, 256, 1), new Vector2(0.5f, 0.5f));
            HeapView = heapObject.AddComponent<VisualizeHeap>();
            HeapView.interpreter = Interpreter;
            heapObject.SetActive(false);

            // Game updates before Interpreter, so it sees the frame on which a pause begins
            // whether the pause came from a button, the start or the interpreter itself.
            behaviours.AddRange(new MonoBehaviour[] {
                Settings, DebugSettings, Game, Interpreter, SoundPlayer, Console,
                Interpreter.ThreeDCamera, eventSystem, Perf, HeapView });

            buttons = new Dictionary<string, Action>(StringComparer.OrdinalIgnoreCase) {
                { "Toggle256", Game.Toggle256 },
                { "ToggleCRT", Game.ToggleCRT },
                { "SaveScreenshot", Game.SaveScreenshot },
                { "ShowVisual", Game.ShowVisual },
                { "ShowPriority", Game.ShowPriority },
                { "ShowControl", Game.ShowControl },
                { "ShowRemap", Game.ShowRemap },
                { "ClearSaves", Game.ClearSaves },
                { "Break", Game.Break },
                { "TogglePath", Interpreter.TogglePath },
                { "TogglePolys", Interpreter.TogglePolys },
                { "TestApplicationQuit", Interpreter.TestApplicationQuit },
                { "ToggleVisualization", HeapView.ToggleVisualization },
                { "InGamePerf", SwitchPerf },
            };
        }

        // The InGamePerf switch: the overlay runs while its component is enabled.
        void SwitchPerf()
        {
            if (!disabled.Remove(Perf))
            {
                disabled.Add(Perf);
            }
        }

        static MeshRenderer Plane(string name, Transform parent)
        {
            GameObject plane = new GameObject(name);
            plane.transform.parent = parent;
            return plane.AddComponent<MeshRenderer>();
        }

        /// <summary>True once Application.Quit was called and not cancelled.</summary>
        public bool Quit
        {
            get { return Application.QuitRequested; }
        }

        /// <summary>Loads the scene: every Awake (and OnEnable), then every Start.</summary>
        public void Start()
        {
            // Interpreter's Awake must come before Game's, which initialises the interpreter.
            awake.Add(Interpreter);
            Call(Interpreter, "Awake");
            Sync();
            StartNew();
        }

        /// <summary>
        /// One frame: Start for behaviours enabled since, every Update, the coroutines, every
        /// LateUpdate and the camera's OnPreRender; then this frame's key presses are forgotten.
        /// If the frame asked to quit, OnApplicationQuit goes to every behaviour, which may cancel.
        /// </summary>
        public void Frame(float deltaTime = FrameSeconds)
        {
            Time.deltaTime = deltaTime;
            Sync();
            StartNew();
            Send("Update");
            MonoBehaviour.StepCoroutines();
            Send("LateUpdate");
            if (live.Contains(Game))
            {
                Call(Game, "OnPreRender");
            }
            Input.ClearFrame();
            Frames++;
            if (Application.QuitRequested)
            {
                Send("OnApplicationQuit");
            }
        }

        /// <summary>
        /// Runs frames until the game quits or maxFrames have run, calling beforeFrame (the input)
        /// before each. In real time the frames are paced at about 60 a second and deltaTime is
        /// the time that passed; otherwise every frame is FrameSeconds. Returns the frames run.
        /// </summary>
        public int Run(int maxFrames = int.MaxValue, Action beforeFrame = null, bool realTime = false)
        {
            Stopwatch clock = Stopwatch.StartNew();
            double last = 0;
            int count = 0;
            while (!Quit && count < maxFrames)
            {
                beforeFrame?.Invoke();
                if (Quit)
                {
                    break;
                }
                double now = clock.Elapsed.TotalSeconds;
                // As Unity's maximum deltaTime, a long stall (a pause at the console) counts as 1/3 s.
                Frame(realTime ? (float)Math.Min(now - last, 1.0 / 3) : FrameSeconds);
                last = now;
                count++;
                if (realTime)
                {
                    double wait = last + FrameSeconds - clock.Elapsed.TotalSeconds;
                    if (wait > 0)
                    {
                        Thread.Sleep(TimeSpan.FromSeconds(wait));
                    }
                }
            }
            return count;
        }

        /// <summary>
        /// Clicks the control panel button of that name (case ignored): Game's Toggle256,
        /// ToggleCRT, SaveScreenshot, ShowVisual, ShowPriority, ShowControl, ShowRemap,
        /// ClearSaves, Break; Interpreter's TogglePath, TogglePolys, TestApplicationQuit;
        /// VisualizeHeap's ToggleVisualization; InGamePerf switches the overlay. False if no such button.
        /// </summary>
        public bool PressButton(string name)
        {
            Action click;
            if (!buttons.TryGetValue(name.Trim(), out click))
            {
                return false;
            }
            Guard(click);
            Sync();
            return true;
        }

        /// <summary>A typed line: a button name clicks it, anything else goes to the console. Returns the console's new output.</summary>
        public string Command(string line)
        {
            if (!PressButton(line))
            {
                Console.OnSubmit(line);
            }
            return NewConsoleOutput();
        }

        /// <summary>What the console printed since the last call.</summary>
        public string NewConsoleOutput()
        {
            string text = Console.output.text ?? string.Empty;
            string added = text.Substring(Math.Min(consoleShown, text.Length));
            consoleShown = text.Length;
            return added;
        }

        void Call(MonoBehaviour m, string message)
        {
            Guard(() => HostMessages.Call(m, message));
        }

        void Guard(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                Errors.Add(e);
                UnityEngine.Debug.Log(e);
            }
        }

        void Send(string message)
        {
            foreach (MonoBehaviour m in behaviours)
            {
                if (live.Contains(m))
                {
                    Call(m, message);
                }
            }
        }

        // Behaviours enabled since the last frame get Start before their first Update.
        void StartNew()
        {
            foreach (MonoBehaviour m in behaviours)
            {
                if (live.Contains(m) && started.Add(m))
                {
                    Call(m, "Start");
                }
            }
        }

        // As Unity does when an object is activated or a behaviour enabled: Awake the first time
        // its object is active, then OnEnable; OnDisable when it stops being both.
        void Sync()
        {
            foreach (MonoBehaviour m in behaviours)
            {
                bool active = m.gameObject.activeSelf;
                if (active && awake.Add(m))
                {
                    Call(m, "Awake");
                }
                bool isLive = active && !disabled.Contains(m);
                if (isLive != live.Contains(m))
                {
                    if (isLive)
                    {
                        live.Add(m);
                    }
                    else
                    {
                        live.Remove(m);
                    }
                    Call(m, isLive ? "OnEnable" : "OnDisable");
                }
            }
        }
    }
}
