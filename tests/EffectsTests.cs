/*
 * Tests of the sound player, screen effects, debug overlays and two small Unity components. Most
 * tests build a TinyGame around picture 100 and add views, fonts or sound resources. They then
 * start a Scene, run it for some frames and check the presented frame, the sound player's audio
 * source, transforms or globals. At turns each presented Color back into its EGA index. Forever
 * and AnimateForever keep the play code looping on Wait so the scene can be run again between
 * checks, and WatchSound copies snd's signal and state into g1 and g2 every frame. The probe
 * classes record each instance in static lists; tests clear these first and later skip the first
 * entry, the prefab's own component.
 */
using System.Collections.Generic;
using System.Linq;
using Host;
using UnityEngine;

namespace Jalsanix.Tests
{
    public class EffectsTests
    {
        // Picture 100 paints the 320x190 picture area blue (EGA 1); the screen rows 10..199 show it.
        static TinyGame BluePicGame()
        {
            // Visual colour 1, then a fill at (100, 100), floods the whole empty picture area.
            return new TinyGame().Add(ResourceType.Pic, 100, Res.Pic(Res.Visual(1), Res.Fill(100, 100)));
        }

        static Asm ShowBluePic(Asm a) => a.K("DrawPic", 100).K("Animate");

        /// <summary>
        /// The loop never leaves play, so the game still has code to run for as many frames as a
        /// test asks.
        /// </summary>
        static Asm Forever(Asm a) => a.Label("forever").K("Wait", 1).Jmp("forever");

        // A game's main loop: (Animate) each cycle.
        static Asm AnimateForever(Asm a) => a.Label("cycle").K("Animate").K("Wait", 1).Jmp("cycle");

        // The EGA colour (0..15) presented at x, y; -1 for any other colour.
        static int At(Color[] frame, int x, int y) => System.Array.IndexOf(PaletteHelper.g_egaColors, frame[y * SCIHelper.PicWidth + x]);

        // The EGA colours presented in a rectangle.
        static int[] Colors(Color[] frame, int x, int y, int width, int height) =>
            Enumerable.Range(y, height).SelectMany(r => Enumerable.Range(x, width).Select(c => At(frame, c, r))).Distinct().OrderBy(c => c).ToArray();

        // The colours of the picture area (x < 320, rows 10..199).
        static int[] PicColors(Color[] frame) => Colors(frame, 0, 10, 320, 190);

        static Scene Started(TinyGame g)
        {
            // Started but not run, so each test picks how many frames pass before each check.
            var scene = new Scene(g.Write());
            scene.Start();
            return scene;
        }

        // A sound object "snd" of a class with the sound properties.
        static TinyGame SoundGame(int number, int vol)
        {
            var g = new TinyGame();
            g.Main.Class("Sound", "Obj", "number", "state", "signal", "handle", "loop", "vol");
            g.Main.Instance("snd", "Sound").Prop("number", number).Prop("vol", vol).Prop("loop", 1);
            return g;
        }

        static Asm DoSound(Asm a, int command, params int[] args)
        {
            // The first word is the argument count, 2 plus any extras, then the sub-command and
            // the snd object.
            a.PushI(2 + args.Length).PushI(command).Lofss("snd");
            foreach (int v in args)
            {
                a.PushI(v);
            }
            return a.CallK("DoSound", 2 + args.Length);
        }

        // Each frame: g1 = (snd signal?), g2 = (snd state?).
        static Asm WatchSound(Asm a) =>
            a.Label("watch").Send("snd", "signal").Sag(1).Send("snd", "state").Sag(2).K("Wait", 1).Jmp("watch");

        [Fact]
        public void DoSoundPlaysASoundResourceEventByEventAndSignalsItsEnd()
        {
            // Note on at tick 10, note off and the end at tick 20.
            var g = SoundGame(5, 127).Add(ResourceType.Sound, 5, Res.Sound(10, 10));
            // Command 0, then command 1, on snd, followed by the watch loop.
            g.PlayCode(a => WatchSound(DoSound(DoSound(a, 0), 1)));
            var scene = Started(g);

            scene.Run(maxFrames: 5);
            // Five frames in, the note-on at tick 10 has not been reached, so the MIDI source is
            // silent, though snd's state already reads 3.
            Assert.False(scene.SoundPlayer.midiAudioSource.isPlaying);
            Assert.Equal(3, scene.Global(2));
            // Fifteen frames in, the note sounds at pitch 1, and with vol 127 at volume 1; the end
            // has not yet been signalled.
            scene.Run(maxFrames: 10);
            Assert.True(scene.SoundPlayer.midiAudioSource.isPlaying);
            Assert.Equal(1f, scene.SoundPlayer.midiAudioSource.pitch);
            Assert.Equal(1f, scene.SoundPlayer.midiAudioSource.volume);
            Assert.Equal(0, scene.Global(1));

            scene.Run(maxFrames: 10);
            // After the note-off and the end, the source is at volume 0, signal -1 marks the end,
            // state is back to 0 and no sound is left playing.
            Assert.Equal(0f, scene.SoundPlayer.midiAudioSource.volume);
            Assert.Equal(-1, scene.Global(1));
            Assert.Equal(0, scene.Global(2));
            Assert.StartsWith("0 playing sounds", scene.SoundPlayer.DebugString());
            Assert.Empty(scene.Errors);
        }

        [Fact]
        public void DoSoundSuspendResumeStopAndVolumeChangeTheState()
        {
            // 100 ticks pass before the note-on, so the sound is still in progress while commands
            // 6, 7 and 5 run.
            var g = SoundGame(5, 127).Add(ResourceType.Sound, 5, Res.Sound(100, 100));
            g.PlayCode(a =>
            {
                DoSound(DoSound(a, 0), 1).K("Wait", 2);
                DoSound(a, 6).Send("snd", "state").Sag(3);
                DoSound(a, 7).Send("snd", "state").Sag(4);
                // (DoSound 8 6) returns the former volume, 15, into g5; (DoSound 8) alone then
                // returns the current 6 into g6.
                a.K("DoSound", 8, 6).Sag(5).K("DoSound", 8).Sag(6);
                DoSound(a, 5).Send("snd", "state").Sag(7).Send("snd", "signal").Sag(8);
                Forever(a);
            });
            var scene = Started(g);

            scene.Run(maxFrames: 5);

            Assert.Equal(2, scene.Global(3));
            Assert.Equal(3, scene.Global(4));
            Assert.Equal(15, scene.Global(5));
            Assert.Equal(6, scene.Global(6));
            // The listener volume is the game volume over 15: 6 / 15 = 0.4.
            Assert.Equal(6 / 15f, AudioListener.volume, 3);
            Assert.Equal(0, scene.Global(7));
            Assert.Equal(-1, scene.Global(8));
            Assert.StartsWith("0 playing sounds", scene.SoundPlayer.DebugString());
            Assert.Empty(scene.Errors);
        }

        [Fact]
        public void ANumberedClipPlaysInPlaceOfTheSoundResourceAndFadesOut()
        {
            // No Sound resource 7: the clip "7_door" stands for it.
            var g = SoundGame(7, 64);
            // Init, play, five frames of Wait, then command 10, whose fade the checks below time.
            g.PlayCode(a => WatchSound(DoSound(DoSound(DoSound(a, 0), 1).K("Wait", 5), 10)));
            var scene = new Scene(g.Write());
            // Set before Start, so the clip list is in place when the play command looks for
            // number 7.
            scene.SoundPlayer.allAudioClips = new[] { new AudioClip { name = "7_door" } };
            scene.Start();

            scene.Run(maxFrames: 3);
            string playing = scene.SoundPlayer.DebugString();
            Assert.Contains("DIGI", playing);
            // The clip volume is vol over 127: 64 / 127, about 0.504.
            Assert.Contains("number: 7, playing: True, volume: " + (64 / 127f), playing);
            // The digital clip plays while the MIDI source stays off.
            Assert.False(scene.SoundPlayer.midiAudioSource.isPlaying);

            // The fade takes two seconds, then the clip stops.
            scene.Run(maxFrames: 60);
            // 63 frames in, the clip is still fading and its state still reads 3.
            Assert.Equal(3, scene.Global(2));
            // By 153 frames the fade has ended: signal -1, state 0, and nothing is playing.
            scene.Run(maxFrames: 90);
            Assert.Equal(-1, scene.Global(1));
            Assert.Equal(0, scene.Global(2));
            Assert.StartsWith("0 playing sounds", scene.SoundPlayer.DebugString());
            Assert.Empty(scene.Errors);
        }

        [Fact]
        public void ShakeScreenMovesTheShakeTransformBothWaysAndSettles()
        {
            // Three shakes at 10 a second, both directions: 0.3 s, 18 ticks.
            var scene = Started(new TinyGame().PlayCode(a => Forever(a.K("ShakeScreen", 3, 3, 10).Sag(1))));
            Transform plane = scene.Interpreter.PlaneShakeTransform;

            float maxX = 0, maxY = 0;
            // Each of the first 15 frames samples the plane's offset, keeping the largest size
            // seen on each axis.
            for (int i = 0; i < 15; i++)
            {
                scene.Frame();
                maxX = Mathf.Max(maxX, System.Math.Abs(plane.localPosition.x));
                maxY = Mathf.Max(maxY, System.Math.Abs(plane.localPosition.y));
            }
            // Ten more frames let the shake run out.
            scene.Run(maxFrames: 10);

            Assert.Equal(18, scene.Global(1));
            // Both axes moved, since the shake goes both ways.
            Assert.True(maxX > 0.01f && maxY > 0.01f);
            // Settling puts the plane back exactly at zero.
            Assert.Equal(Vector3.zero, plane.localPosition);
            Assert.Empty(scene.Errors);
        }

        [Fact]
        public void TheVignetteBlacksOutTheBarsAndSlidesAwayWhenTurnedOff()
        {
            // (DoAvoider 17 on forced Normal), then after 20 frames (DoAvoider 17 off): a 1 s slide.
            var g = BluePicGame().PlayCode(a => Forever(ShowBluePic(a).K("DoAvoider", 17, 1, 1, 0).K("Wait", 20).K("DoAvoider", 17, 0)));
            var scene = Started(g);
            scene.Run(maxFrames: 10);

            // After 10 frames the bars are on: row 21 is black and row 22 blue at the top; row 177
            // is blue and row 178 black at the bottom.
            Color[] frame = scene.Presented();
            Assert.Equal(0, At(frame, 100, 21));
            Assert.Equal(1, At(frame, 100, 22));
            Assert.Equal(1, At(frame, 100, 177));
            Assert.Equal(0, At(frame, 100, 178));

            scene.Run(maxFrames: 40);
            frame = scene.Presented();
            // The count starts at row 0, so the ten menu-bar rows count too; a full top bar gives
            // 22.
            int bar = Enumerable.Range(0, 22).TakeWhile(y => At(frame, 100, y) == 0).Count();
            // After 50 frames the bars have been turned off and are part way through the slide.
            Assert.InRange(bar, 11, 21);

            // By 110 frames the slide is over, and the picture reaches rows 10 and 199 again.
            scene.Run(maxFrames: 60);
            frame = scene.Presented();
            Assert.Equal(1, At(frame, 100, 10));
            Assert.Equal(1, At(frame, 100, 199));
            Assert.Empty(scene.Errors);
        }

        [Fact]
        public void TheRainPostProcessDrawsItsDropsUntilSwitchedOff()
        {
            // (PostProcess 0 on 50 drops of view 200), a white 1x4 drop; off after 10 frames.
            var g = BluePicGame().Add(ResourceType.View, 200, Res.View(new[] { (1, 4, 15) }));
            g.PlayCode(a => AnimateForever(ShowBluePic(a).K("PostProcess", 0, 1, 50, 200).K("Wait", 10).K("PostProcess", 0, 0)));
            var scene = Started(g);

            scene.Run(maxFrames: 5);
            Color[] first = scene.Presented();
            scene.Frame();
            Color[] second = scene.Presented();
            Assert.Contains(15, PicColors(first));
            // Consecutive frames differ because the drops move between them.
            Assert.False(first.SequenceEqual(second));

            // Ten frames after the switch-off no drop remains, so only blue shows in the picture
            // area.
            scene.Run(maxFrames: 15);
            Assert.Equal(new[] { 1 }, PicColors(scene.Presented()));
            Assert.Empty(scene.Errors);
        }

        [Fact]
        public void AColorMapChangesThePresentedColoursOfWhatIsDrawnUnderIt()
        {
            // (SetColorMap (DefineColorMap 0 -255 -255 -255)): every channel inverted. Then a green
            // box (Graph 11 ...) is drawn and shown (Graph 12 ...).
            var g = BluePicGame().PlayCode(a => Forever(ShowBluePic(a)
                .PushI(1).PushI(4).PushI(0).PushI(-255).PushI(-255).PushI(-255).CallK("DefineColorMap", 4).Push().CallK("SetColorMap", 1)
                .K("Graph", 11, 50, 50, 80, 100, 1, 2).K("Graph", 12, 50, 50, 80, 100)));
            var scene = new Scene(g.Write());
            scene.Settings.UnditherTo256 = true;
            scene.Start();
            scene.Run(maxFrames: 5);

            Color[] frame = scene.Presented();
            // Green (0, 2/3, 0) inverted is light magenta (1, 1/3, 1).
            Assert.Equal(13, At(frame, 70, 70));
            // (40, 70) lies left of the box and still shows the picture's blue.
            Assert.Equal(1, At(frame, 40, 70));
            Assert.Empty(scene.Errors);
        }

        [Fact]
        public void CgaEmulationMapsThePresentedColoursToTheCgaPalette()
        {
            // (DoAvoider 18 TRUE) takes effect at the next Animate.
            var g = BluePicGame().PlayCode(a => Forever(ShowBluePic(a).K("Wait", 3).K("DoAvoider", 18, 1).K("DrawPic", 100).K("Animate")));
            var scene = Started(g);
            // Two frames in, before the switch that follows Wait 3, blue still presents as EGA 1.
            scene.Run(maxFrames: 2);
            Assert.Equal(1, At(scene.Presented(), 100, 100));

            // By frame 10, the switch and the DrawPic and Animate after it have run.
            scene.Run(maxFrames: 8);

            Assert.True(scene.Settings.CGAEmulation);
            // Blue dithers to magenta on both tables.
            Assert.Equal(new[] { 13 }, PicColors(scene.Presented()));
            Assert.Empty(scene.Errors);
        }

        [Fact]
        public void The3DSubCallsMoveTheCameraAndResetIt()
        {
            // (DoAvoider 26 1 TRUE) enable, 2 rotate 90, 3 forward, 4 up 5; later 5 reset.
            var g = BluePicGame().PlayCode(a => Forever(ShowBluePic(a).K("DoAvoider", 26, 1, 1).K("DoAvoider", 26, 2, 90).K("DoAvoider", 26, 3)
                .K("DoAvoider", 26, 4, 5).K("Wait", 10).K("DoAvoider", 26, 5)));
            var scene = Started(g);
            Transform camera = scene.Interpreter.ThreeDCamera.transform;

            scene.Run(maxFrames: 3);
            Assert.True(scene.Interpreter.Kernel.Enable3D);
            // After the 90-degree turn the camera faces +x.
            Vector3 facing = camera.localRotation * Vector3.forward;
            Assert.Equal(1f, facing.x, 4);
            Assert.Equal(0f, facing.z, 4);
            // One forward step moved it 0.1 along the new facing, and up 5 moved it 0.5, so each
            // unit of these sub-calls is 0.1.
            Assert.Equal(0.1f, camera.localPosition.x, 4);
            Assert.Equal(0.5f, camera.localPosition.y, 4);
            // The 3D layer is laid over the picture, which still shows where it is clear.
            Assert.Equal(1, At(scene.Presented(), 100, 100));

            scene.Run(maxFrames: 15);
            // After the reset, the position is zero and the rotation is the identity (w 1).
            Assert.Equal(Vector3.zero, camera.localPosition);
            Assert.Equal(1f, camera.localRotation.w);
            Assert.Empty(scene.Errors);
        }

        [Fact]
        public void InGamePerfDrawsItsGraphsTopLeftAndRestoresTheScreenWhenSwitchedOff()
        {
            var g = BluePicGame().Add(ResourceType.Font, 106, Res.Font(2, 5)).PlayCode(a => AnimateForever(ShowBluePic(a)));
            var scene = Started(g);
            scene.Run(maxFrames: 5);
            Color[] before = scene.Presented();

            Assert.True(scene.PressButton("InGamePerf"));
            scene.Run(maxFrames: 5);
            Color[] shown = scene.Presented();
            // The top-left 100 x 90 pixels, where the graphs are drawn.
            var corner = Colors(shown, 0, 0, 100, 90);
            // The graphs of update time (238: yellow), DrawPic time (136: grey) and instructions
            // (102: brown) on black, with white labels.
            Assert.Equal(new[] { 0, 6, 8, 14, 15 }, corner);
            // Outside that corner the picture still shows.
            Assert.Equal(1, At(shown, 150, 100));

            scene.PressButton("InGamePerf");
            scene.Run(maxFrames: 2);
            Color[] after = scene.Presented();
            // The picture rows (the menu bar rows were never shown by this game).
            Assert.Equal(before.Skip(10 * SCIHelper.PicWidth), after.Skip(10 * SCIHelper.PicWidth));
            Assert.Empty(scene.Errors);
        }

        // A DebugCast that notes every instance, so a test can find the overlays made from the prefab.
        class CastProbe : DebugCast
        {
            /// <summary>
            /// Static and shared between tests, so a test clears it before making its prefab.
            /// </summary>
            public static readonly List<CastProbe> Made = new List<CastProbe>();

            /// <summary>
            /// The constructor runs for the prefab's own component and for each clone made from it.
            /// </summary>
            public CastProbe()
            {
                Made.Add(this);
            }
        }

        [Fact]
        public void DebugCastMakesAnOverlayPerActorWithItsBoxAndName()
        {
            // ego: a 10x20 cel at (100, 80) in a cast list animated after the picture.
            var g = BluePicGame().Add(ResourceType.View, 300, Res.View(new[] { (10, 20, 4) }));
            g.Main.Class("Act", "Obj", "x", "y", "view", "loop", "cel", "priority", "signal", "nsTop", "nsLeft", "nsBottom", "nsRight", "underBits", "lsTop", "lsLeft", "lsBottom", "lsRight");
            g.Main.Instance("ego", "Act").Prop("x", 100).Prop("y", 80).Prop("view", 300);
            g.PlayCode(a => Forever(a.K("NewList").Sag(1).PushI(2).Lofss("ego").Lofss("ego").CallK("NewNode", 2).Sag(2)
                .PushI(2).Lsg(1).Lsg(2).CallK("AddToEnd", 2).K("DrawPic", 100).PushI(2).Lsg(1).Push0().CallK("Animate", 2)));
            var scene = new Scene(g.Write());
            // The setting and the prefab are both in place before Start.
            scene.DebugSettings.DebugCast = true;
            CastProbe.Made.Clear();
            scene.Interpreter.DebugCastPrefab = new GameObject("DebugCast");
            scene.Interpreter.DebugCastPrefab.AddComponent<CastProbe>();
            scene.Start();
            scene.Run(maxFrames: 5);

            // Skip(1) drops the prefab's own probe, and the one actor gives exactly one overlay.
            CastProbe overlay = Assert.Single(CastProbe.Made.Skip(1));
            Assert.Equal("ego", overlay.Label);
            // The 10 x 20 box is centred on x, so left = 100 - 10 / 2 = 95; its bottom row is y
            // 80, so top = 80 - 20 + 1 = 61.
            Assert.Equal(new Rectangle(95, 61, 10, 20), overlay.Bounds);
            Assert.Empty(scene.Errors);
        }

        [Fact]
        public void ToggleVisualizationShowsTheHeapViewClearedWhiteAndHidesIt()
        {
            var scene = Started(new TinyGame().PlayCode(a => Forever(a)));
            // Taken before the first toggle, and checked after it.
            Texture2D texture = scene.HeapView.GetComponent<UnityEngine.UI.Image>().sprite.texture;

            Assert.True(scene.PressButton("ToggleVisualization"));
            Assert.True(scene.HeapView.gameObject.activeSelf);
            Assert.All(texture.GetPixels(), c => Assert.Equal(Color.white, c));

            scene.PressButton("ToggleVisualization");
            Assert.False(scene.HeapView.gameObject.activeSelf);
            Assert.Empty(scene.Errors);
        }

        // A component on the cube prefab that notes every instance, so the clones can be found.
        class CubeProbe : MonoBehaviour
        {
            public static readonly List<CubeProbe> Made = new List<CubeProbe>();

            public CubeProbe()
            {
                Made.Add(this);
            }
        }

        [Fact]
        public void TestPaletteColorsPlacesOneCubePerPaletteColourAtItsColour()
        {
            // Cleared first because the list is static.
            CubeProbe.Made.Clear();
            var prefab = new GameObject("Cube");
            prefab.AddComponent<MeshRenderer>();
            prefab.AddComponent<CubeProbe>();
            var cloud = new GameObject("Palette").AddComponent<TestPaletteColors>();
            cloud.LittleCubePrefab = prefab;

            // Start is invoked by name, as the engine would invoke it.
            HostMessages.Call(cloud, "Start");

            // The clones, in palette order, each coloured and placed at (r, g, b) under the cloud.
            var cubes = CubeProbe.Made.Skip(1).ToList();
            // One cube per colour, in the order of g_egaColorsUnditheredCompactGamma.
            Assert.Equal(PaletteHelper.g_egaColorsUnditheredCompactGamma, cubes.Select(c => c.GetComponent<MeshRenderer>().material.color));
            Assert.All(cubes, c =>
            {
                Color color = c.GetComponent<MeshRenderer>().material.color;
                Assert.Same(cloud.transform, c.transform.parent);
                // Each cube sits at its own colour's (r, g, b), read as a point.
                Assert.Equal(new Vector3(color.r, color.g, color.b), c.transform.position);
            });
        }

        [Fact]
        public void SpinCubeTurnsAt120DegreesASecondAboutWorldUp()
        {
            var cube = new GameObject("Cube").AddComponent<SpinCube>();
            cube.transform.rotation = Quaternion.AngleAxis(90, new Vector3(1, 0, 0));
            HostMessages.Call(cube, "Awake");
            // Three updates of 0.25 s make 0.75 s, and 0.75 × 120 gives 90 degrees.
            Time.deltaTime = 0.25f;
            for (int i = 0; i < 3; i++)
            {
                HostMessages.Call(cube, "Update");
            }

            // 90 degrees about up, on top of the start (which turned forward to down).
            Vector3 up = cube.transform.rotation * Vector3.up;
            Vector3 forward = cube.transform.rotation * Vector3.forward;
            // The start turned up to +z, and the turn about world up swings it to +x; forward
            // already points down that axis, so it stays at -y.
            Assert.Equal(1f, up.x, 4);
            Assert.Equal(-1f, forward.y, 4);
        }
    }
}
