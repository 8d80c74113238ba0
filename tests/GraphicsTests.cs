using static Jalsanix.Tests.SceneExtensions;
using System.Linq;
using Host;
using UnityEngine;

namespace Jalsanix.Tests
{
    public class GraphicsTests
    {
        // A green picture with a blue row at pic y 45 (screen y 55).
        static readonly byte[] Backdrop = Res.Pic(Res.Visual(2), Res.Fill(10, 10), Res.Visual(1), Res.AbsLine(0, 45, 319, 45));

        static Scene Start(TinyGame g)
        {
            var scene = new Scene(g.Write());
            scene.Start();
            return scene;
        }

        // play stores each phase in g0, then waits a frame.
        static Asm Phase(Asm a, int phase) => a.LdI(phase).Sag(0).K("Wait", 1);

        [Fact]
        public void NewWindowDrawsFrameTitleBackgroundAndTextAndDisposeWindowRestoresTheScreen()
        {
            var g = new TinyGame().Add(ResourceType.Pic, 1, Backdrop).Add(ResourceType.Font, 0, Res.Font(4, 6));
            g.PlayCode(a =>
            {
                a.K("DrawPic", 1).K("Animate", 0, 0);
                Phase(a, 1);
                // NewWindow(top 40, left 50, bottom 70, right 150, "T", title, priority -1, fore 0, back 15)
                a.PushI(9).PushI(40).PushI(50).PushI(70).PushI(150).Lofss(a.Str("T")).PushI(4).PushI(-1).PushI(0).PushI(15).CallK("NewWindow", 9).Sag(1);
                a.PushI(3).Lofss(a.Str("AB")).PushI((int)DisplayOps.colors).PushI(4).CallK("Display", 3);
                Phase(a, 2);
                a.PushI(1).Lsg(1).CallK("DisposeWindow", 1);
                Phase(a, 3).Ret();
            });
            var scene = Start(g);
            var gfx = scene.Gfx();

            scene.RunTo(1);
            byte[] visual = (byte[])gfx.VisualScreen.GetBytes().Clone();
            byte[] shown = (byte[])gfx.PresentationData.Clone();
            Assert.Equal(0x22, gfx.VisualScreen.Get(100, 70));
            Assert.Equal(0x11, gfx.VisualScreen.Get(100, 55));

            scene.RunTo(2);
            // The client rect is (50, 50)-(150, 80) on screen, below the 10-row menu bar; the frame
            // is one pixel outside it, the title bar the 10 rows above, the shadow right and below.
            Screen v = gfx.VisualScreen;
            Assert.Equal(0x00, v.Get(49, 39));
            Assert.Equal(0x00, v.Get(150, 60));
            Assert.Equal(0x00, v.Get(151, 60));
            Assert.Equal(0x00, v.Get(100, 81));
            Assert.Equal(0x88, v.Get(60, 44));
            Assert.Equal(0xFF, v.Get(99, 42));
            Assert.Equal(0xFF, v.Get(100, 55));
            Assert.Equal((48, 48), Count(v, 0x44, 50, 50, 57, 55));
            Assert.Equal(visual[152 + 60 * v.Width], v.Get(152, 60));
            Assert.Equal(8, gfx.PresentationData[60 + 44 * v.Width]);

            scene.RunTo(3);
            Assert.Equal(visual, gfx.VisualScreen.GetBytes());
            Assert.Equal(shown, gfx.PresentationData);
            Assert.Empty(scene.Errors);
        }

        [Fact]
        public void DisplaySaveReturnsAHandleAndRestorePutsTheBitsBack()
        {
            var g = new TinyGame().Add(ResourceType.Pic, 1, Backdrop).Add(ResourceType.Font, 0, Res.Font(4, 6));
            g.PlayCode(a =>
            {
                a.K("DrawPic", 1).K("Animate", 0, 0);
                Phase(a, 1);
                a.PushI(4).Lofss(a.Str("AB")).PushI((int)DisplayOps.save).PushI((int)DisplayOps.colors).PushI(4).CallK("Display", 4).Sag(1);
                Phase(a, 2);
                a.PushI(3).Lofss(a.Str("")).PushI((int)DisplayOps.restore).Lsg(1).CallK("Display", 3);
                Phase(a, 3).Ret();
            });
            var scene = Start(g);
            var gfx = scene.Gfx();

            scene.RunTo(1);
            byte[] visual = (byte[])gfx.VisualScreen.GetBytes().Clone();
            byte[] shown = (byte[])gfx.PresentationData.Clone();

            scene.RunTo(2);
            Assert.NotEqual(0, scene.Global(1));
            // The text is at the picture window's (0, 0), which is screen (0, 10).
            Assert.Equal((48, 48), Count(gfx.VisualScreen, 0x44, 0, 10, 7, 15));
            Assert.Equal(4, gfx.PresentationData[3 + 12 * gfx.VisualScreen.Width]);

            scene.RunTo(3);
            Assert.Equal(visual, gfx.VisualScreen.GetBytes());
            Assert.Equal(shown, gfx.PresentationData);
            Assert.Empty(scene.Errors);
        }

        [Fact]
        public void SetCursorShowsTheCursorTextureWithItsHotspot()
        {
            UnityEngine.Cursor.SetCursor(null, Vector2.zero, CursorMode.Auto);
            var g = new TinyGame().Add(ResourceType.Cursor, 3, Res.Cursor(5, 2));
            g.PlayCode(a => Phase(a.K("SetCursor", 3), 1).Ret());
            var scene = Start(g);
            // The cursor shows only while the mouse has moved lately.
            Input.mousePosition = new Vector3(17, 23, 0);

            scene.RunTo(1);
            // Game shows the cursor on the frame after the script sets it.
            scene.Frame();

            Assert.True(UnityEngine.Cursor.visible);
            Assert.Equal(new Vector2(5, 2), UnityEngine.Cursor.CurrentHotspot);
            Texture2D texture = UnityEngine.Cursor.CurrentTexture;
            Assert.NotNull(texture);
            // Texture rows go bottom up: the hotspot pixel is white, the rest of its row clear.
            Color[] pixels = texture.GetPixels();
            Assert.Equal(PaletteHelper.g_egaColors[15], pixels[(15 - 2) * 16 + 5]);
            Assert.Equal(0f, pixels[(15 - 2) * 16 + 4].a);
            Assert.Equal(0f, pixels[15 * 16 + 5].a);
            Assert.Empty(scene.Errors);
        }

        [Fact]
        public void AnimateWithoutACastListShowsThePictureAndKeepsTheCursorShown()
        {
            var g = new TinyGame().Add(ResourceType.Cursor, 3, Res.Cursor(0, 0)).Add(ResourceType.Pic, 1, Backdrop);
            g.PlayCode(a => Phase(a.K("SetCursor", 3).K("DrawPic", 1).K("Animate"), 1).Ret());
            var scene = Start(g);
            Input.mousePosition = new Vector3(17, 23, 0);

            scene.RunTo(1);
            scene.Frame();

            Assert.True(UnityEngine.Cursor.visible);
            Assert.Equal(2, scene.Gfx().PresentationData[100 + 70 * scene.Gfx().VisualScreen.Width]);
            Assert.Empty(scene.Errors);
        }

        [Fact]
        public void AnUnknownTransitionStyleShowsThePictureAtOnceAndAnimateReturns()
        {
            var g = new TinyGame().Add(ResourceType.Pic, 1, Backdrop);
            g.PlayCode(a => Phase(a.K("DrawPic", 1, 20).K("Animate"), 1).Ret());
            var scene = Start(g);

            scene.RunTo(1);

            Assert.Equal(2, scene.Gfx().PresentationData[100 + 70 * scene.Gfx().VisualScreen.Width]);
            Assert.Empty(scene.Errors);
        }

        [Fact]
        public void DrawCelDrawsACelWithAnOverlongLastRunAtItsPlaceInThePictureWindow()
        {
            // Two red 6 x 4 cels whose one run is stretched to 30 pixels: a fill run in cel 0, a
            // transparent run in cel 1.
            byte[] view = Res.View(new[] { (6, 4, 4), (6, 4, 4) });
            view[view.Length - 12] = 0x80 | 30;
            view[view.Length - 2] = 0xC0 | 30;
            var g = new TinyGame().Add(ResourceType.View, 0, view);
            g.PlayCode(a => Phase(a.K("DrawCel", 0, 0, 0, 100, 100, 15), 1).Ret());
            var scene = Start(g);
            var gfx = scene.Gfx();

            scene.RunTo(1);

            // Columns 97..102, picture rows 97..100, which are screen rows 107..110.
            Assert.Equal((24, 24), Count(gfx.VisualScreen, 0x44, 97, 107, 102, 110));
            Assert.Equal(4, gfx.PresentationData[100 + 108 * gfx.VisualScreen.Width]);
            Assert.Empty(scene.Errors);
        }

        [Fact]
        public void DrawStatusDrawsTheBarAndItsTextInTheGivenColours()
        {
            var g = new TinyGame().Add(ResourceType.Font, 0, Res.Font(4, 6));
            g.PlayCode(a => Phase(a.PushI(3).Lofss(a.Str("A")).PushI(4).PushI(2).CallK("DrawStatus", 3), 1).Ret());
            var scene = Start(g);
            Screen v = scene.Gfx().VisualScreen;

            scene.RunTo(1);

            // "A" is a 4 x 6 block at (0, 1) on the bar (rows 0..8).
            Assert.Equal((24, 24), Count(v, 0x44, 0, 1, 3, 6));
            Assert.Equal(0x22, v.Get(10, 4));
            Assert.Empty(scene.Errors);
        }

        [Fact]
        public void DrawPicAndAnimateShowALineAndAFillOnTheVisualAndPriorityScreens()
        {
            // A red box of priority 7 from (20, 20) to (60, 40), filled green with priority 9.
            byte[] pic = Res.Pic(Res.Visual(4), Res.Priority(7),
                Res.AbsLine(20, 20, 60, 20), Res.AbsLine(60, 20, 60, 40), Res.AbsLine(60, 40, 20, 40), Res.AbsLine(20, 40, 20, 20),
                Res.Visual(2), Res.Priority(9), Res.Fill(40, 30));
            var g = new TinyGame().Add(ResourceType.Pic, 1, pic);
            g.PlayCode(a => Phase(a.K("DrawPic", 1).K("Animate", 0, 0), 1).Ret());
            var scene = Start(g);
            var gfx = scene.Gfx();

            scene.RunTo(1);

            // Drawn 10 rows down, below the menu bar.
            Assert.Equal((120, 120), Count(gfx.VisualScreen, 0x44, 20, 30, 60, 50));
            Assert.Equal((120, 120), Count(gfx.PriScreen, 7, 20, 30, 60, 50));
            Assert.Equal((39 * 19, 39 * 19), Count(gfx.VisualScreen, 0x22, 21, 31, 59, 49));
            Assert.Equal((39 * 19, 39 * 19), Count(gfx.PriScreen, 9, 21, 31, 59, 49));
            Assert.Equal(0xFF, gfx.VisualScreen.Get(10, 40));
            Assert.Equal(0, gfx.PriScreen.Get(10, 40));
            int w = gfx.VisualScreen.Width;
            Assert.Equal(4, gfx.PresentationData[20 + 30 * w]);
            Assert.Equal(2, gfx.PresentationData[40 + 40 * w]);
            Assert.Empty(scene.Errors);
        }

        [Fact]
        public void DisplayDrawsTextInTheFontAndWrapsAtTheWidth()
        {
            var g = new TinyGame().Add(ResourceType.Font, 3, Res.Font(3, 5));
            g.PlayCode(a =>
            {
                a.PushI(10).Lofss(a.Str("AB CD")).PushI((int)DisplayOps.text).PushI(10).PushI(20).PushI((int)DisplayOps.font).PushI(3)
                    .PushI((int)DisplayOps.colors).PushI(1).PushI((int)DisplayOps.width).PushI(8).CallK("Display", 10);
                Phase(a, 1).Ret();
            });
            var scene = Start(g);
            var gfx = scene.Gfx();

            scene.RunTo(1);

            // "AB" then "CD" below it, each 6 x 5, at the picture window's (10, 20) = screen (10, 30).
            Assert.Equal((60, 60), Count(gfx.VisualScreen, 0x11, 10, 30, 15, 39));
            Assert.Equal(1, gfx.PresentationData[12 + 37 * gfx.VisualScreen.Width]);
            Assert.Empty(scene.Errors);
        }

        [Fact]
        public void TextSizeWrapsAtSpacesAndInsideLongWordsAndMeasuresTheLongestLine()
        {
            var g = new TinyGame().Add(ResourceType.Font, 0, Res.Font(3, 5));
            g.PlayCode(a =>
            {
                // TextSize(@g10, text, font 0, width): g10..g13 = top, left, bottom, right.
                void Size(int global, string text, int width) => a.PushI(4).Raw(0x5B, 0, (byte)global).Push().Lofss(a.Str(text)).PushI(0).PushI(width).CallK("TextSize", 4);
                Size(10, "AB CDE", 0);
                Size(14, "AB CDE", 9);
                Size(18, "ABCDEFG", 8);
                Size(22, "AB\nC", -1);
                Phase(a, 1).Ret();
            });
            var scene = Start(g);

            scene.RunTo(1);

            int[] Rect(int at) => Enumerable.Range(at, 4).Select(scene.Global).ToArray();
            Assert.Equal(new[] { 0, 0, 5, 18 }, Rect(10));
            Assert.Equal(new[] { 0, 0, 10, 9 }, Rect(14));
            Assert.Equal(new[] { 0, 0, 20, 8 }, Rect(18));
            Assert.Equal(new[] { 0, 0, 10, 6 }, Rect(22));
            Assert.Empty(scene.Errors);
        }

        [Fact]
        public void AFillPassesTheWhiteDotsOfADitheredLineAndStopsAtItsColouredDots()
        {
            // Palette entry 1 is 0xF4: white where x ^ y is even, red where it is odd. A line of
            // it at pic row 45 (screen row 55), then a green fill from above.
            byte[] pic = Res.Pic(new byte[] { 0xFE, 0x00, 0x01, 0xF4 }, Res.Visual(1), Res.AbsLine(0, 45, 319, 45), Res.Visual(2), Res.Fill(10, 10));
            var g = new TinyGame().Add(ResourceType.Pic, 1, pic);
            g.PlayCode(a => Phase(a.K("DrawPic", 1).K("Animate"), 1).Ret());
            var scene = Start(g);
            var gfx = scene.Gfx();

            scene.RunTo(1);

            // (100, 55) shows red and (101, 55) white, which the fill takes.
            Assert.Equal(0xF4, gfx.VisualScreen.Get(100, 55));
            Assert.Equal(0x22, gfx.VisualScreen.Get(101, 55));
            Assert.Equal(0x22, gfx.VisualScreen.Get(100, 100));
            Assert.Equal((4, 2), (gfx.PresentationData[100 + 55 * gfx.VisualScreen.Width], gfx.PresentationData[101 + 55 * gfx.VisualScreen.Width]));
            Assert.Empty(scene.Errors);
        }

        [Fact]
        public void PicRelativeLinesPatternsAndPaletteEntriesDecode()
        {
            byte[] pic = new byte[][] {
                // Palette 0 entry 1 becomes yellow (0xEE); draw with it.
                new byte[] { 0xFE, 0x00, 0x01, 0xEE, 0xF0, 0x01 },
                // Short relative lines: (10,10) +3x -> (13,10) -3y -> (13,7) -4x -> (9,7).
                new byte[] { 0xF7 }, Res.Point(10, 10), new byte[] { 0x30, 0x0B, 0xC0 },
                // Medium relative lines: (100,50) -5y -> (100,45) -20x -> (80,45) +10y -> (80,55).
                new byte[] { 0xF5 }, Res.Point(100, 50), new byte[] { 0x85, 0x00, 0x00, 0xEC, 0x0A, 0x00 },
                // Size 0 rectangle patterns (2 x 1): absolute (200,20); short relative from (200,40)
                // by -1x +3y; medium relative from (250,40) by -2y +5x.
                new byte[] { 0xF9, 0x10, 0xFA }, Res.Point(200, 20),
                new byte[] { 0xF4 }, Res.Point(200, 40), new byte[] { 0x93 },
                new byte[] { 0xFD }, Res.Point(250, 40), new byte[] { 0x82, 0x05 },
                // A textured pattern reads its texture byte first: 4 selects a pattern whose first
                // bit is set and second clear.
                new byte[] { 0xF9, 0x30, 0xFA, 0x04 }, Res.Point(150, 100),
            }.SelectMany(p => p).Append((byte)0xFF).ToArray();
            var g = new TinyGame().Add(ResourceType.Pic, 1, pic);
            g.PlayCode(a => Phase(a.K("DrawPic", 1).K("Animate", 0, 0), 1).Ret());
            var scene = Start(g);
            Screen v = scene.Gfx().VisualScreen;

            scene.RunTo(1);

            // Screen y is pic y + 10.
            Assert.Equal(4 + 3 + 4, Count(v, 0xEE, 9, 17, 13, 20).Inside);
            Assert.Equal(0xEE, v.Get(9, 17));
            Assert.Equal(0xEE, v.Get(13, 20));
            Assert.Equal(6 + 20 + 10, Count(v, 0xEE, 80, 55, 100, 65).Inside);
            Assert.Equal(0xEE, v.Get(80, 65));
            Assert.Equal(0xEE, v.Get(100, 60));
            foreach (var (x, y) in new[] { (200, 30), (201, 30), (200, 50), (201, 50), (199, 53), (200, 53), (250, 50), (251, 50), (255, 48), (256, 48), (150, 110) })
            {
                Assert.Equal(0xEE, v.Get(x, y));
            }
            Assert.NotEqual(0xEE, v.Get(151, 110));
            Assert.Equal(11 + 36 + 11, Count(v, 0xEE, 0, 0, 0, 0).All);
            Assert.Empty(scene.Errors);
        }
    }
}
