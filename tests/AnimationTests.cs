/*
 * Builds small games in code, runs them frame by frame in a Scene, and checks what animation, line
 * walking and control-screen kernels leave on the screens, in globals and in a saved screenshot,
 * plus what the control panel buttons switch. TinyGame assembles resources and bytecode, Write
 * turns them into game data, and Start must run before RunTo or Frame advance it. Play code copies
 * values into globals that the asserts read through scene.Global. Off supplies property offsets
 * for raw instructions, and Screenshot and Rgb turn PNG pixels and palette colours into comparable
 * triples. Every test ends by requiring an empty Errors list.
 */
using static Jalsanix.Tests.SceneExtensions;
using System;
using System.Collections.Generic;
using System.IO;
using BigGustave;
using Host;
using UnityEngine;

namespace Jalsanix.Tests
{
    public class AnimationTests
    {
        // Byte offset of a property in objects of class c, for pToa/aTop/ipToa.
        static byte Off(ObjDef c, string selector) => (byte)(2 * c.Props.FindIndex(p => p.Sel == selector));

        // Clicks SaveScreenshot with a fresh working directory and decodes the SCI-Capture.png it writes there.
        static Png Screenshot(Scene scene)
        {
            // The working directory is saved first so the finally block can restore it even when
            // the press or the read fails; without that, later tests would run inside the
            // temporary folder.
            string cwd = Directory.GetCurrentDirectory();
            // A new subdirectory per call means the PNG read here can never be one left by an
            // earlier screenshot.
            string dir = Directory.CreateTempSubdirectory("shot").FullName;
            // The button writes SCI-Capture.png relative to the working directory, so the
            // directory is switched rather than passed in.
            Directory.SetCurrentDirectory(dir);
            try
            {
                // PressButton returns a bool; asserting it makes a failed press fail here, rather
                // than later as a missing file.
                Assert.True(scene.PressButton("SaveScreenshot"));
                return Png.Open(File.ReadAllBytes(Path.Combine(dir, "SCI-Capture.png")));
            }
            finally
            {
                Directory.SetCurrentDirectory(cwd);
            }
        }

        /// <summary>
        /// Alpha is dropped so a PNG pixel can be compared with a palette colour as a plain RGB
        /// triple.
        /// </summary>
        internal static (byte, byte, byte) Rgb(Pixel p) => (p.R, p.G, p.B);

        /// <summary>
        /// Each 0..1 channel is scaled to a byte with rounding: 0.5 gives 127.5, which Math.Round's
        /// default round-to-even rule turns into 128.
        /// </summary>
        internal static (byte, byte, byte) Rgb(Color c) => ((byte)Math.Round(c.r * 255), (byte)Math.Round(c.g * 255), (byte)Math.Round(c.b * 255));

        // A green picture and ego (view 0: loop 0 has a red 6 x 4 cel and a blue one) at (60, 100).
        // Ego's doit flips its cel and moves it 10 right; play animates every frame, then copies
        // ego's cel and x to g1 and g2 and counts the frames in g0.
        static Scene WalkingEgo()
        {
            // Picture 1 is flood-filled in colour 2 from (10, 10), and view 0 has one loop of two
            // cels, each 6 wide and 4 high, in colours 4 and 1.
            var g = new TinyGame()
                .Add(ResourceType.Pic, 1, Res.Pic(Res.Visual(2), Res.Fill(10, 10)))
                .Add(ResourceType.View, 0, Res.View(new[] { (6, 4, 4), (6, 4, 1) }));
            // Off reads property positions from this definition, so doit's operands follow any
            // change made to this property list.
            ObjDef act = g.Main.Class("Act", "Obj", "x", "y", "view", "loop", "cel", "priority", "signal", "lsTop", "lsLeft", "lsBottom", "lsRight");
            byte cel = Off(act, "cel"), x = Off(act, "x");
            // The raw instructions take the cel and x offsets as operands, so they reach the right
            // property words without naming selectors.
            act.Method("doit", a => a.Raw(0x6B, cel).Push().LdI(2).Raw(0x0A, 0x65, cel)
                .Raw(0x63, x).Push().LdI(10).Add().Raw(0x65, x).Ret());
            // Ego starts at cel 0 and x 60; each doit alternates the cel and adds 10, so after
            // frame n, x is 60 + 10n.
            g.Main.Instance("ego", "Act").Prop("x", 60).Prop("y", 100);
            g.PlayCode(a =>
            {
                // Global 4 holds the cast list for the whole play loop.
                a.K("DrawPic", 1).K("NewList").Sag(4);
                // Ego goes into the list in g4 as a node made from ego twice.
                a.PushI(2).Lsg(4).PushI(2).Lofss("ego").Lofss("ego").CallK("NewNode", 2).Push().CallK("AddToEnd", 2);
                a.Label("loop").PushI(2).Lsg(4).Push1().CallK("Animate", 2);
                // Animate has already run in this pass, so g1 and g2 hold the values that were
                // just drawn.
                a.Send("ego", "cel").Sag(1).Send("ego", "x").Sag(2);
                // The one-tick Wait ends each pass, so one pass is one frame and g0 rises by one
                // per frame.
                a.Var(0xC0, 0).K("Wait", 1).Jmp("loop");
            });
            var scene = new Scene(g.Write());
            scene.Start();
            return scene;
        }

        [Fact]
        public void AnimateDrawsTheActorOverThePictureAsItsDoitCyclesTheCelAndMovesIt()
        {
            var scene = WalkingEgo();
            // Held once and read after each RunTo; the asserts rely on this Screen object being
            // updated in place.
            Screen v = scene.Gfx().VisualScreen;

            scene.RunTo(1);
            // Cel 1 (blue) at x 70: columns 67..72, rows 97..100 of the picture, 10 lower on screen.
            Assert.Equal((1, 70), (scene.Global(1), scene.Global(2)));
            // 24 of 24 is the whole 6 x 4 cel. 0x11 is colour 1 in both halves of the byte, just
            // as 0x22 is the picture's colour 2.
            Assert.Equal((24, 24), Count(v, 0x11, 67, 107, 72, 110));
            Assert.Equal((0, 0), Count(v, 0x44, 0, 0, 0, 0));
            // Column 66, one left of the cel, still shows the picture.
            Assert.Equal(0x22, v.Get(66, 108));
            // PresentationData holds one byte per pixel at x + y * width, so this reads (70, 108)
            // inside the cel, shown as colour 1.
            Assert.Equal(1, scene.Gfx().PresentationData[70 + 108 * v.Width]);

            // A second frame flips the cel back to 0 (red) and moves x to 80, putting the cel in
            // columns 77..82 on the same rows.
            scene.RunTo(2);
            Assert.Equal((0, 80), (scene.Global(1), scene.Global(2)));
            Assert.Equal((24, 24), Count(v, 0x44, 77, 107, 82, 110));
            Assert.Equal((0, 0), Count(v, 0x11, 0, 0, 0, 0));
            // Once ego has moved on, x 70 shows the picture's colour 2 where the blue cel was, and
            // x 80 shows red, colour 4.
            Assert.Equal(2, scene.Gfx().PresentationData[70 + 108 * v.Width]);
            Assert.Equal(4, scene.Gfx().PresentationData[80 + 108 * v.Width]);
            Assert.Empty(scene.Errors);
        }

        [Fact]
        public void AnimateDrawsAnActorScaledBelowItsSmallestMipLevel()
        {
            // A 6 x 4 cel has mip levels of 8 x 4, 4 x 2 and 2 x 1; scale 10 asks for a fourth.
            var g = new TinyGame()
                .Add(ResourceType.Pic, 1, Res.Pic(Res.Visual(2), Res.Fill(10, 10)))
                .Add(ResourceType.View, 0, Res.View(new[] { (6, 4, 4) }));
            // scale must be declared as a property before the instance can set it to 10.
            g.Main.Class("Act", "Obj", "x", "y", "view", "loop", "cel", "priority", "signal", "lsTop", "lsLeft", "lsBottom", "lsRight", "scale");
            g.Main.Instance("ego", "Act").Prop("x", 60).Prop("y", 100).Prop("scale", 10);
            g.PlayCode(a =>
            {
                a.K("DrawPic", 1).K("NewList").Sag(4);
                a.PushI(2).Lsg(4).PushI(2).Lofss("ego").Lofss("ego").CallK("NewNode", 2).Push().CallK("AddToEnd", 2);
                // Animate is called once with the cast only. Setting g0 to 1 afterwards gives
                // RunTo(1) its end point, and the Wait loop keeps the game running.
                a.PushI(1).Lsg(4).CallK("Animate", 1).LdI(1).Sag(0).Label("end").K("Wait", 1).Jmp("end");
            });
            var scene = new Scene(g.Write());
            scene.Start();

            scene.RunTo(1);

            // A point far from ego at (60, 100) still shows picture colour 2, and no error is
            // logged, so drawing past the smallest mip level leaves the frame intact.
            Assert.Equal(0x22, scene.Gfx().VisualScreen.Get(20, 50));
            Assert.Empty(scene.Errors);
        }

        [Fact]
        public void SaveScreenshotWritesThePictureAndTheActorInTheirEgaColours()
        {
            var scene = WalkingEgo();
            scene.RunTo(1);

            // Taken after the first frame, when blue cel 1 stands at x 70.
            Png png = Screenshot(scene);

            // The PNG has the full shown size, with 356 as the same row length used for
            // PresentationData in the control panel test.
            Assert.Equal((356, 200), (png.Width, png.Height));
            // PNG coordinates match the screen's, including the 10-row offset, so (70, 108) lies
            // in the cel and (66, 108) lies just beside it.
            Assert.Equal(Rgb(PaletteHelper.g_egaColors[1]), Rgb(png.GetPixel(70, 108)));
            Assert.Equal(Rgb(PaletteHelper.g_egaColors[2]), Rgb(png.GetPixel(20, 50)));
            Assert.Equal(Rgb(PaletteHelper.g_egaColors[2]), Rgb(png.GetPixel(66, 108)));
            Assert.Empty(scene.Errors);
        }

        [Fact]
        public void ControlPanelButtonsSwitchTheShownScreenThePaletteTableAndThePlane()
        {
            // Palette entry 1 becomes the mixed colour 0x42 (red over green); the whole picture is
            // drawn with it, priority 9 and control 3.
            var g = new TinyGame().Add(ResourceType.Pic, 1, Res.Pic(new byte[] { 0xFE, 0x00, 0x01, 0x42 },
                Res.Visual(1), Res.Priority(9), Res.Control(3), Res.Fill(10, 10)));
            // Animate gets two zero arguments and no cast list. g0 becomes 1 only after it
            // returns, which is what RunTo(1) waits for.
            g.PlayCode(a => a.K("DrawPic", 1).K("Animate", 0, 0).LdI(1).Sag(0).Label("loop").K("Wait", 1).Jmp("loop"));
            var scene = new Scene(g.Write());
            scene.Start();
            scene.RunTo(1);
            scene.Frame();
            // The same array is read throughout. ShowControl and ShowVisual are checked without a
            // Frame, so those presses must rewrite it at once; the other presses are followed by a
            // Frame.
            byte[] shown = scene.Gfx().PresentationData;
            // This is pixel (100, 51). at and at + 1 are an even and an odd column, which hold
            // different halves of a dithered colour.
            int at = 100 + 51 * 356;

            // 16 colours: the two halves of the mixed byte in a checkerboard.
            Assert.Equal((2, 4), (shown[at], shown[at + 1]));
            // The screenshot shows colour 2 at even x 100, the same half that shown[at] holds.
            Assert.Equal(Rgb(PaletteHelper.g_egaColors[2]), Rgb(Screenshot(scene).GetPixel(100, 51)));

            // 256 colours: the byte itself, through the undithered table.
            scene.PressButton("Toggle256");
            scene.Frame();
            // Both columns now hold 0x42 itself, which is looked up as a single colour.
            Assert.Equal((0x42, 0x42), (shown[at], shown[at + 1]));
            Assert.Equal(Rgb(PaletteHelper.g_egaColorsUnditheredGamma[0x42]), Rgb(Screenshot(scene).GetPixel(100, 51)));

            // The priority and control planes are shown as they are, in the 16 EGA colours.
            scene.PressButton("ShowPriority");
            scene.Frame();
            Assert.Equal((9, 9), (shown[at], shown[at + 1]));
            Assert.Equal(Rgb(PaletteHelper.g_egaColors[9]), Rgb(Screenshot(scene).GetPixel(100, 51)));
            scene.PressButton("ShowControl");
            Assert.Equal((3, 3), (shown[at], shown[at + 1]));
            scene.PressButton("ShowVisual");
            Assert.Equal((0x42, 0x42), (shown[at], shown[at + 1]));

            // The CRT plane replaces the flat one.
            Assert.False(scene.Game.ourRenderer.gameObject.activeSelf);
            scene.PressButton("ToggleCRT");
            scene.Frame();
            Assert.True(scene.Game.ourRenderer.gameObject.activeSelf);
            Assert.False(scene.Game.regularRenderer.gameObject.activeSelf);
            Assert.Empty(scene.Errors);
        }

        [Fact]
        public void InitBresenAndDoBresenWalkTheActorAlongTheLineToTheTargetAndDirLoopFacesIt()
        {
            var g = new TinyGame();
            // canBeHere returns 1 every time, so nothing blocks DoBresen and the walk can reach
            // the target.
            g.Main.Class("Act", "Obj", "x", "y", "loop", "signal", "xStep", "yStep", "moveSpeed")
                .Method("canBeHere", a => a.LdI(1).Ret());
            g.Main.Instance("ego", "Act").Prop("x", 100).Prop("y", 100).Prop("loop", 2).Prop("xStep", 4).Prop("yStep", 2);
            // These are the properties InitBresen and DoBresen work on; x and y give the target,
            // (140, 120).
            g.Main.Class("Mover", "Obj", "client", "x", "y", "dx", "dy", "b-moveCnt", "b-i1", "b-i2", "b-di", "b-xAxis", "b-incr");
            g.Main.Instance("mover", "Mover").Prop("x", 140).Prop("y", 120);
            g.PlayCode(a =>
            {
                // Sets mover's client to ego: the selector, one argument, the value, then the
                // receiver.
                a.PushSel("client").Push1().Lofss("ego").Lofsa("mover").Send(3);
                a.PushI(1).Lofss("mover").CallK("InitBresen", 1);
                // DirLoop gets ego and the heading from (100, 100) to (140, 120), then sets ego's
                // loop. The loop starts at 2 so that a change shows.
                a.PushI(2).Lofss("ego").K("GetAngle", 100, 100, 140, 120).Push().CallK("DirLoop", 2);
                a.Send("ego", "loop").Sag(3);
                // DoBresen takes one step per frame, and g0 counts the steps as in the other play
                // loops.
                a.Label("loop").PushI(1).Lofss("mover").CallK("DoBresen", 1).Var(0xC0, 0);
                a.Send("ego", "x").Sag(1).Send("ego", "y").Sag(2).K("Wait", 1);
                // play returns once x equals 140, which ends the game and stops the test's loop
                // through scene.Quit; the 40-frame cap ends it otherwise.
                a.Lsg(1).LdI(140).Ne().Bt("loop").Ret();
            });
            var scene = new Scene(g.Write());
            scene.Start();

            var path = new List<(int X, int Y)>();
            while (!scene.Quit && path.Count < 40)
            {
                scene.Frame();
                path.Add((scene.Global(1), scene.Global(2)));
            }

            // 40 right and 20 down: x-major, 3 right a step, down by 1 or 2, the last step onto the target.
            Assert.Equal((103, 102), path[0]);
            Assert.Equal((140, 120), path[path.Count - 1]);
            // 13 steps of 3 reach 139 and a 14th lands on 140, so 14 frames are counted.
            Assert.Equal(14, scene.Global(0));
            // 2(y - 100) - (x - 100) is zero on the line to the target. At (103, 102) it is 4 - 3
            // = 1, and every point must stay within 3 of the line.
            Assert.All(path, p => Assert.InRange(2 * (p.Y - 100) - (p.X - 100), -3, 3));
            // Heading 116 degrees (east-south-east): loop 0, the one facing right.
            Assert.Equal(0, scene.Global(3));
            Assert.Empty(scene.Errors);
        }

        [Fact]
        public void OnControlAndCanBeHereReadTheControlScreenAndDoBresenStopsTheActorAtAWall()
        {
            // A wall of control colour 3 from (100, 40) to (140, 80).
            byte[] pic = Res.Pic(Res.Control(3), Res.AbsLine(100, 40, 140, 40), Res.AbsLine(140, 40, 140, 80),
                Res.AbsLine(140, 80, 100, 80), Res.AbsLine(100, 80, 100, 40), Res.Fill(120, 60));
            var g = new TinyGame().Add(ResourceType.Pic, 1, pic).Add(ResourceType.View, 0, Res.View(new[] { (6, 4, 4) }));
            g.Main.Class("Act", "Obj", "x", "y", "view", "loop", "cel", "signal", "xStep", "yStep", "moveSpeed", "illegalBits",
                "brTop", "brLeft", "brBottom", "brRight")
                .Method("canBeHere", a => a.PushI(1).PushSelf().CallK("BaseSetter", 1).PushI(1).PushSelf().CallK("CanBeHere", 1).Ret());
            // illegalBits 8 is bit 3, which matches control colour 3; OnControl reports 8 inside
            // the wall.
            g.Main.Instance("ego", "Act").Prop("x", 60).Prop("y", 60).Prop("xStep", 4).Prop("yStep", 2).Prop("illegalBits", 8);
            g.Main.Class("Mover", "Obj", "client", "x", "y", "dx", "dy", "b-moveCnt", "b-i1", "b-i2", "b-di", "b-xAxis", "b-incr");
            // The target (200, 60) lies straight right, past the wall, so only the wall can stop
            // the walk.
            g.Main.Instance("mover", "Mover").Prop("x", 200).Prop("y", 60);
            g.PlayCode(a =>
            {
                a.K("DrawPic", 1).K("Animate", 0, 0);
                // Three samples are taken before the walk: inside the wall at (120, 60), open
                // ground at (10, 10), and a rectangle spanning both. They go into g5, g6 and g7.
                a.K("OnControl", 4, 120, 60).Sag(5).K("OnControl", 4, 10, 10).Sag(6).K("OnControl", 4, 90, 55, 110, 65).Sag(7);
                a.PushSel("client").Push1().Lofss("ego").Lofsa("mover").Send(3);
                a.PushI(1).Lofss("mover").CallK("InitBresen", 1);
                a.Label("loop").PushI(1).Lofss("mover").CallK("DoBresen", 1).Var(0xC0, 0);
                a.Send("ego", "x").Sag(1).Send("ego", "signal").Sag(2).K("Wait", 1).Jmp("loop");
            });
            var scene = new Scene(g.Write());
            scene.Start();

            scene.RunTo(20, 40);

            // Control colour c sets bit 1 << c, so colour 3 gives 8, colour 0 gives 1, and the
            // spanning rectangle gives 1 | 8 = 9.
            Assert.Equal((8, 1, 9), (scene.Global(5), scene.Global(6), scene.Global(7)));
            // Steps of 4 from 60: at 96 the base (93..98) is clear; at 100 it would reach the wall.
            Assert.Equal(96, scene.Global(1));
            // Ego's signal is expected to have bit 0x400 set once the wall has blocked it.
            Assert.Equal(0x400, scene.Global(2) & 0x400);
            Assert.Empty(scene.Errors);
        }
    }
}
