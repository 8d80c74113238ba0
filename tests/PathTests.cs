using System.Collections.Generic;
using Host;

namespace Jalsanix.Tests
{
    public class PathTests
    {
        const int PolyList = 10, Points = 11, Node = 12, Route = 13, StraightRoute = 14;
        const int Barred = 2, Contained = 3;

        // A barred box from (100,80) to (220,120), its points clockwise on the screen (y down).
        static readonly int[] Box = { 100, 80, 220, 80, 220, 120, 100, 120 };

        /// <summary>
        /// A game whose play builds the polygons (type, x y pairs) as a room script would:
        /// the points in Memory, each polygon object in a NewList; then it asks AvoidPath for a
        /// route with optimisation (global Route) and without (global StraightRoute), and idles.
        /// </summary>
        static Scene Run(int xs, int ys, int xe, int ye, params (int Type, int[] Xy)[] polys)
        {
            var g = new TinyGame();
            g.Main.Class("Polygon", "Obj", "points", "size", "type");
            for (int i = 0; i < polys.Length; i++)
            {
                g.Main.Instance("poly" + i, "Polygon").Prop("size", polys[i].Xy.Length / 2).Prop("type", polys[i].Type);
            }
            g.PlayCode(a =>
            {
                a.K("NewList").Sag(PolyList);
                for (int i = 0; i < polys.Length; i++)
                {
                    int[] xy = polys[i].Xy;
                    a.K("Memory", 1, 2 * xy.Length).Sag(Points);
                    for (int k = 0; k < xy.Length; k++)
                    {
                        a.PushI(3).PushI(6).Lsg(Points).LdI(2 * k).Add().Push().PushI(xy[k]).CallK("Memory", 3);
                    }
                    a.PushSel("points").PushI(1).Lsg(Points).Lofsa("poly" + i).Send(3);
                    a.PushI(2).Lofss("poly" + i).Lofss("poly" + i).CallK("NewNode", 2).Sag(Node);
                    a.PushI(2).Lsg(PolyList).Lsg(Node).CallK("AddToEnd", 2);
                }
                foreach (var (optimise, global) in new[] { (1, Route), (0, StraightRoute) })
                {
                    a.PushI(7).PushI(xs).PushI(ys).PushI(xe).PushI(ye).Lsg(PolyList).PushI(polys.Length).PushI(optimise);
                    a.CallK("AvoidPath", 7).Sag(global);
                }
                a.Label("idle").K("Wait", 1).Jmp("idle");
            });
            var scene = new Scene(g.Write());
            scene.Start();
            scene.Run(maxFrames: 5);
            Assert.Empty(scene.Errors);
            Assert.False(scene.Quit);
            return scene;
        }

        /// <summary>The points array a global points to, read up to the 0x7777 marker.</summary>
        static List<(int X, int Y)> Read(Scene scene, int global)
        {
            Reg at = scene.Interpreter.GetHeapBySegmentId(1000).ReadWord((ushort)(1000 + 2 * global));
            HeapBase heap = scene.Interpreter.GetHeapBySegmentId(at.Segment);
            var route = new List<(int, int)>();
            for (ushort p = at.Value; heap.ReadWord(p).Value != 0x7777; p += 4)
            {
                route.Add(((short)heap.ReadWord(p).Value, (short)heap.ReadWord((ushort)(p + 2)).Value));
            }
            return route;
        }

        /// <summary>True if some segment of the route passes through the inside of the box.</summary>
        static bool CrossesBox(List<(int X, int Y)> route)
        {
            for (int i = 1; i < route.Count; i++)
            {
                for (float t = 0; t <= 1; t += 0.005f)
                {
                    float x = route[i - 1].X + t * (route[i].X - route[i - 1].X);
                    float y = route[i - 1].Y + t * (route[i].Y - route[i - 1].Y);
                    if (x > Box[0] + 0.5f && x < Box[2] - 0.5f && y > Box[1] + 0.5f && y < Box[5] - 0.5f)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        [Fact]
        public void AvoidPathRoutesRoundABarredPolygonAndTheStraightWalkStopsAtIt()
        {
            var scene = Run(60, 100, 260, 100, (Barred, Box));

            var route = Read(scene, Route);
            Assert.Equal((60, 100), route[0]);
            Assert.Equal((260, 100), route[route.Count - 1]);
            Assert.True(route.Count > 2);
            Assert.False(CrossesBox(route));
            // Without optimisation the walk goes straight and stops where it meets the polygon.
            Assert.Equal(new List<(int, int)> { (60, 100), (100, 100) }, Read(scene, StraightRoute));
        }

        [Fact]
        public void AnEndInsideABarredPolygonMovesToItsNearestEdge()
        {
            var scene = Run(60, 100, 212, 100, (Barred, Box));

            var route = Read(scene, Route);
            Assert.Equal((60, 100), route[0]);
            Assert.Equal((220, 100), route[route.Count - 1]);
            Assert.False(CrossesBox(route));
        }

        [Fact]
        public void PolygonsCountOnlyInTheWindingOrderOfTheirType()
        {
            // Clipper fills barred polygons of positive winding and contained ones of negative:
            // the box given counter-clockwise is no obstacle, and a contained area given
            // counter-clockwise keeps the route inside it.
            int[] reversed = { 100, 120, 220, 120, 220, 80, 100, 80 };
            var scene = Run(60, 100, 260, 100, (Barred, reversed));
            Assert.Equal(new List<(int, int)> { (60, 100), (260, 100) }, Read(scene, Route));
            // With no polygons at all, on the game's first request, the whole picture is walkable.
            Assert.Equal(new List<(int, int)> { (60, 100), (260, 100) }, Read(Run(60, 100, 260, 100), Route));

            // A room with a notch from its top edge down to y 110 between x 130 and 150.
            int[] room = { 40, 140, 280, 140, 280, 60, 150, 60, 150, 110, 130, 110, 130, 60, 40, 60 };
            scene = Run(60, 100, 260, 100, (Contained, room));
            Assert.Equal(new List<(int, int)> { (60, 100), (130, 110), (150, 110), (260, 100) }, Read(scene, Route));
        }

        [Fact]
        public void ThePathButtonDrawsTheLastGraphAndThePolysButtonTheWalkableRings()
        {
            var scene = Run(60, 100, 260, 100, (Barred, Box));
            Screen screen = scene.Interpreter.Kernel.Graphics.VisualScreen;

            // The graph links the corners of the picture-sized walkable ring too, which lie off the screen.
            scene.PressButton("TogglePath");
            scene.PressButton("TogglePolys");

            Assert.Empty(scene.Errors);
            // In the picture port, 10 rows down: the link from the start to the box's top-left corner...
            Assert.Equal(0xEE, screen.Get(60, 110));
            Assert.Equal(0xEE, screen.Get(80, 100));
            // ...and the box's top edge as a ring of the solution.
            Assert.Equal(0xFF, screen.Get(160, 90));
        }
    }
}
