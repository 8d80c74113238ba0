using System.Linq;
using System.Text;
using Host;
using UnityEngine;

namespace Jalsanix.Tests
{
    public class InputTests
    {
        /// <summary>Font 0 (4 x 8 blocks) and an event object ev.</summary>
        static TinyGame Game()
        {
            var g = new TinyGame().Add(ResourceType.Font, 0, Res.Font(4, 8));
            g.Main.Class("Event", "Obj", "type", "message", "modifiers", "x", "y", "claimed");
            g.Main.Instance("ev", "Event");
            return g;
        }

        static Scene Start(TinyGame g)
        {
            var scene = new Scene(g.Write());
            scene.Start();
            scene.Run(maxFrames: 3);
            return scene;
        }

        /// <summary>Sets this frame's input, runs the frame, then a few more for the script to react.</summary>
        static void WithInput(Scene scene, System.Action input)
        {
            input();
            scene.Frame();
            scene.Run(maxFrames: 10);
        }

        /// <summary>
        /// The screen point over game pixel (gx, gy): the picture plane is 10 world units high
        /// around the origin and as wide as its scale's aspect, game (0, 0) at its top left.
        /// </summary>
        static Vector3 ScreenAt(Scene scene, int gx, int gy)
        {
            Vector3 scale = scene.Game.regularRenderer.transform.lossyScale;
            float half = 5 * scale.x / scale.y;
            return scene.Camera.WorldToScreenPoint(new Vector3(-half + 2 * half * gx / SCIHelper.PicWidth, 5 - 10f * gy / SCIHelper.PicHeight, 0));
        }

        [Fact]
        public void ATypedKeyAndAMouseClickReachTheScriptThroughGetEvent()
        {
            var g = Game().PlayCode(a => a.NextEvent(0x7FFF, "key").Store(1).NextEvent(0x7FFF, "click").Store(6).Ret());
            var scene = Start(g);

            WithInput(scene, () => Input.inputString = "a");
            WithInput(scene, () =>
            {
                Input.mousePosition = ScreenAt(scene, 100, 50);
                Input.MouseButtonsDown.Add(0);
            });
            scene.Run(maxFrames: 10);

            Assert.True(scene.Quit);
            // type, message, modifiers, x, y
            Assert.Equal(new[] { 4, 'a', 0 }, Enumerable.Range(1, 3).Select(scene.Global).ToArray());
            Assert.Equal(new[] { 1, 0, 0, 100, 50 }, Enumerable.Range(6, 5).Select(scene.Global).ToArray());
            Assert.Empty(scene.Errors);
        }

        [Fact]
        public void APeekedEventStaysQueuedForTheNextGetEvent()
        {
            // Peek (0x8000 | all) until an event shows, then take it.
            var g = Game().PlayCode(a => a.NextEvent(0xFFFF, "peek").Store(1)
                .PushI(2).PushI(0x7FFF).Lofss("ev").CallK("GetEvent", 2).Sag(10).Store(5).Ret());
            var scene = Start(g);

            WithInput(scene, () => Input.inputString = "q");

            Assert.True(scene.Quit);
            Assert.Equal(new[] { 4, 'q', 1, 4, 'q' }, new[] { 1, 2, 10, 5, 6 }.Select(scene.Global).ToArray());
            Assert.Empty(scene.Errors);
        }

        [Fact]
        public void ArrowAndKeypadKeysBecomeDirectionsThroughMapKeyToDir()
        {
            // Each key event goes through MapKeyToDir; type and message land in g1, g2 then g6, g7.
            var g = Game().PlayCode(a => a.NextEvent(0x7FFF, "up").MapKeyToDir().Store(1)
                .NextEvent(0x7FFF, "downLeft").MapKeyToDir().Store(6).Ret());
            var scene = Start(g);

            WithInput(scene, () => Input.KeysDown.Add(KeyCode.UpArrow));
            WithInput(scene, () => Input.KeysDown.Add(KeyCode.Keypad1));

            Assert.True(scene.Quit);
            Assert.Equal(new[] { 0x40, 1, 0x40, 6 }, new[] { 1, 2, 6, 7 }.Select(scene.Global).ToArray());
            Assert.Empty(scene.Errors);
        }

        [Fact]
        public void ATypedLineGoesIntoAnEditControlAndIsDrawn()
        {
            var g = Game();
            g.Main.Class("Ctl", "Obj", "type", "state", "text", "max", "cursor", "font", "nsTop", "nsLeft", "nsBottom", "nsRight");
            g.Main.Instance("edit", "Ctl").Prop("type", 3).Prop("max", 20).Prop("nsTop", 50).Prop("nsLeft", 20).Prop("nsBottom", 58).Prop("nsRight", 120);
            // edit text = @g20; draw it; then each key goes to EditControl until Enter.
            g.PlayCode(a => a
                .PushSel("text").PushI(1).Lea(20).Push().Lofsa("edit").Send(3)
                .PushI(1).Lofss("edit").CallK("DrawControl", 1)
                .NextEvent(4, "key")
                .Send("ev", "message").PushI(13).Eq().Bt("done")
                .PushI(2).Lofss("edit").Lofss("ev").CallK("EditControl", 2)
                .Jmp("key")
                .Label("done").Ret());
            var scene = Start(g);

            WithInput(scene, () => Input.inputString = "look");
            WithInput(scene, () => Input.KeysDown.Add(KeyCode.Return));

            Assert.True(scene.Quit);
            Assert.Equal("look", scene.GlobalText(20));
            // Four 4 x 8 blocks in the foreground colour from the control's (20, 50), screen (20, 60),
            // and the one-pixel text cursor after them.
            Screen v = scene.Gfx().VisualScreen;
            Assert.Equal(17 * 8, Enumerable.Range(20, 100).Sum(x => Enumerable.Range(60, 8).Count(y => v.Get(x, y) == 0)));
            Assert.Equal(0, v.Get(35, 67));
            Assert.Equal(0xFF, v.Get(37, 63));
            Assert.Empty(scene.Errors);
        }

        [Fact]
        public void TheCursorHidesWhileTheMouseIsIdleAndWhenSetCursorHidesIt()
        {
            // SetCursor(3); after a key, SetCursor(3, 0).
            var g = Game().Add(ResourceType.Cursor, 3, Res.Cursor(0, 0));
            g.PlayCode(a => a.K("SetCursor", 3).NextEvent(4, "key").K("SetCursor", 3, 0).Label("end").K("Wait", 1).Jmp("end"));
            var scene = Start(g);

            WithInput(scene, () => Input.mousePosition = new Vector3(10, 10, 0));
            Assert.True(UnityEngine.Cursor.visible);
            // Over CursorHideSeconds (3) without a move.
            scene.Frame(2);
            scene.Frame(2);
            Assert.False(UnityEngine.Cursor.visible);
            WithInput(scene, () => Input.mousePosition = new Vector3(20, 10, 0));
            Assert.True(UnityEngine.Cursor.visible);

            WithInput(scene, () => Input.inputString = "x");
            WithInput(scene, () => Input.mousePosition = new Vector3(30, 10, 0));
            Assert.False(UnityEngine.Cursor.visible);
            Assert.Empty(scene.Errors);
        }

        /// <summary>The colour the frame shows at game pixel (x, y).</summary>
        static Color Shown(Scene scene, int x, int y) => scene.Presented()[y * SCIHelper.PicWidth + x];

        [Fact]
        public void MenusPickItemsByShortcutByKeysByMouseAndByTheQuitKey()
        {
            // Each MenuSelect result goes to g1 and counts in g2.
            var g = Game().PlayCode(a => a
                .AddMenu(" File ", "Save`^s:Quit`^q").AddMenu(" Do ", "Look`@l:--!:Go`#3:Back`^h:Hide`^x")
                .K("SetMenu", 0x0205, 112, 0)
                .PushI(1).Lofss(a.Str(" Score ")).CallK("DrawStatus", 1)
                .K("DrawMenuBar", 1)
                .NextEvent(0x7FFF, "loop")
                .PushI(1).Lofss("ev").CallK("MenuSelect", 1).Bnt("loop")
                .Sag(1).Var(0xC0, 2).Jmp("loop"));
            var scene = Start(g);
            GraphicsSystem gfx = scene.Gfx();
            int w = gfx.VisualScreen.Width;

            // The status line: "Score" (five 4 x 8 blocks from x 4, y 1) on the white bar, the line below.
            Assert.Equal(5 * 4 * 8, Enumerable.Range(0, w * 9).Count(i => gfx.VisualScreen.GetBytes()[i] != 0xFF));
            Assert.Equal(0, gfx.VisualScreen.Get(5, 4));
            Assert.Equal(0, gfx.PresentationData[5 + 4 * w]);
            Assert.Equal(15, gfx.PresentationData[30 + 4 * w]);

            WithInput(scene, () =>
            {
                Input.KeysHeld.Add(KeyCode.LeftControl);
                Input.KeysDown.Add(KeyCode.A + 18);
            });
            Input.KeysHeld.Clear();
            Assert.Equal((0x0101, 1), (scene.Global(1), scene.Global(2)));
            // A plain Backspace is not Back's Ctrl+H; Alt+L picks Look; Ctrl+X picks nothing, as Hide is disabled.
            WithInput(scene, () => Input.inputString = "\b");
            foreach (var (held, letter) in new[] { (KeyCode.LeftAlt, 11), (KeyCode.LeftControl, 23) })
            {
                WithInput(scene, () =>
                {
                    Input.KeysHeld.Add(held);
                    Input.KeysDown.Add(KeyCode.A + letter);
                });
                Input.KeysHeld.Clear();
            }
            Assert.Equal((0x0201, 2), (scene.Global(1), scene.Global(2)));

            // Esc opens the bar at File, its first item lit; the titles replace the status line.
            // The open title is white on a black box, the others black on white.
            WithInput(scene, () => Input.KeysDown.Add(KeyCode.Escape));
            Color black = PaletteHelper.g_egaColors[0], white = PaletteHelper.g_egaColors[15];
            Assert.Equal(new[] { black, white, white, black, black, white, black }, new[] { (9, 4), (13, 4), (34, 4), (37, 4), (9, 12), (9, 20), (17, 20) }.Select(p => Shown(scene, p.Item1, p.Item2)).ToArray());
            // Left wraps to Do; Down skips the divider to Go; Enter picks it. Up from Look wraps to
            // the disabled Hide, which Enter does not pick.
            foreach (KeyCode key in new[] { KeyCode.LeftArrow, KeyCode.DownArrow, KeyCode.Return, KeyCode.Escape, KeyCode.LeftArrow, KeyCode.UpArrow, KeyCode.Return })
            {
                WithInput(scene, () => Input.KeysDown.Add(key));
            }
            Assert.Equal((0x0203, 3), (scene.Global(1), scene.Global(2)));

            // A click on the Do title, a move to Look, the release.
            WithInput(scene, () =>
            {
                Input.mousePosition = ScreenAt(scene, 40, 4);
                Input.MouseButtonsDown.Add(0);
            });
            WithInput(scene, () => Input.mousePosition = ScreenAt(scene, 40, 13));
            WithInput(scene, () => Input.MouseButtonsUp.Add(0));
            Assert.Equal((0x0201, 4), (scene.Global(1), scene.Global(2)));

            // Quitting the application sends the key of the item named Quit.
            Assert.True(scene.PressButton("TestApplicationQuit"));
            scene.Run(maxFrames: 10);
            Assert.Equal((0x0102, 5), (scene.Global(1), scene.Global(2)));
            Assert.False(scene.Quit);
            Assert.Empty(scene.Errors);
        }
    }

    internal static class InputAsm
    {
        /// <summary>Waits a frame at a time until GetEvent(mask, ev) gives an event.</summary>
        public static Asm NextEvent(this Asm a, int mask, string label) =>
            a.Label(label).K("Wait", 1).PushI(2).PushI(mask).Lofss("ev").CallK("GetEvent", 2).Bnt(label);

        /// <summary>ev's type, message, modifiers, x and y into g[at]..g[at + 4].</summary>
        public static Asm Store(this Asm a, int at) => a.Send("ev", "type").Sag(at).Send("ev", "message").Sag(at + 1)
            .Send("ev", "modifiers").Sag(at + 2).Send("ev", "x").Sag(at + 3).Send("ev", "y").Sag(at + 4);

        public static Asm AddMenu(this Asm a, string title, string items) => a.PushI(2).Lofss(a.Str(title)).Lofss(a.Str(items)).CallK("AddMenu", 2);

        public static Asm MapKeyToDir(this Asm a) => a.PushI(1).Lofss("ev").CallK("MapKeyToDir", 1);
    }
}
