/*
 * These tests start the game host in two ways and check how it behaves. The first is a Scene built
 * from a TinyGame folder: it is started, then stepped with Frame or Run, and the tests read its
 * globals, Quit flag, pause state and console output. The second is Program.Main, called through
 * the Host helper with redirected console streams and a fresh working directory. Some tests type
 * simulated keys into Unity's static Input sets, so a test clears its held keys after the frame
 * that uses them.
 */
using System.IO;
using BigGustave;
using Host;
using UnityEngine;

// Scenes share Unity's static state (Input, Time, Application, Resources), so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Jalsanix.Tests
{
    public class HostTests
    {
        [Fact]
        public void PlayRunsAndTheHostLoopEndsWhenPlayReturns()
        {
            // Play code stores 1234 in g7, waits one frame, stores -5 in g8 and returns, so both
            // stores show that play ran past the Wait before it returned.
            var g = new TinyGame().PlayCode(a => a.LdI(1234).Sag(7).K("Wait", 1).LdI(-5).Sag(8).Ret());
            var scene = new Scene(g.Write());
            scene.Start();

            // Run returns the number of frames it stepped; 100 is only a ceiling in case Quit
            // never comes.
            int frames = scene.Run(maxFrames: 100);

            Assert.True(scene.Quit);
            // The Wait splits play across frames, so play cannot finish in a single frame; the
            // upper bound checks that the loop ends soon after play returns.
            Assert.InRange(frames, 2, 5);
            Assert.Equal(1234, scene.Global(7));
            Assert.Equal(-5, scene.Global(8));
            Assert.Empty(scene.Errors);
        }

        [Fact]
        public void CtrlDPausesShowsTheStopLineAndGResumes()
        {
            // play: loop { g3++; Wait(1) }
            var g = new TinyGame().PlayCode(a => a.Label("loop").Var(0xC0, 3).K("Wait", 1).Jmp("loop"));
            var scene = new Scene(g.Write());
            scene.Start();
            scene.Run(maxFrames: 5);
            Assert.False(scene.Interpreter.IsPaused);

            // What Program makes of a typed Ctrl+D.
            Input.KeysDown.Add(KeyCode.D);
            // Control and Shift are held during the frame in which D goes down. They are cleared
            // afterwards because Input is static and would leak into the later frames.
            Input.KeysHeld.UnionWith(new[] { KeyCode.LeftControl, KeyCode.LeftShift });
            scene.Frame();
            Input.KeysHeld.Clear();

            Assert.True(scene.Interpreter.IsPaused);
            Assert.True(scene.Console.gameObject.activeSelf);
            string stop = scene.NewConsoleOutput();
            Assert.Contains("acc:", stop);
            Assert.Contains("object:", stop);
            // While the game is paused, Run still steps all five frames instead of stopping early,
            // yet the counter in g3 does not move.
            int count = scene.Global(3);
            Assert.Equal(5, scene.Run(maxFrames: 5));
            Assert.Equal(count, scene.Global(3));

            scene.Command("g");
            scene.Run(maxFrames: 5);

            Assert.False(scene.Interpreter.IsPaused);
            Assert.False(scene.Console.gameObject.activeSelf);
            // After "g", the loop increments g3 again and the console is hidden.
            Assert.True(scene.Global(3) > count);
            Assert.False(scene.Quit);
            Assert.Empty(scene.Errors);
        }

        [Fact]
        public void BreakAtStartupAndTheBreakButtonShowTheStopLine()
        {
            var g = new TinyGame().PlayCode(a => a.Label("loop").K("Wait", 1).Jmp("loop"));
            var scene = new Scene(g.Write());
            // The setting is made before Start, so one Frame is enough to reach the first stop.
            scene.DebugSettings.BreakAtStartup = true;
            scene.Start();
            scene.Frame();
            Assert.True(scene.Interpreter.IsPaused);
            Assert.Contains("acc:", scene.NewConsoleOutput());

            scene.Command("g");
            scene.Run(maxFrames: 3);
            // The Break button pauses a running game; it takes one more frame before the console
            // and the stop line appear.
            scene.PressButton("Break");
            scene.Frame();
            Assert.True(scene.Console.gameObject.activeSelf);
            Assert.Contains("acc:", scene.NewConsoleOutput());
        }

        // Program.Main with these lines as standard input, in a fresh working directory; its exit
        // code and what it printed to standard output and standard error.
        static (int Code, string Out, string Error, string Dir) Host(string input, params string[] args)
        {
            TextReader stdin = System.Console.In;
            TextWriter stdout = System.Console.Out, stderr = System.Console.Error;
            string cwd = Directory.GetCurrentDirectory();
            // Each call gets its own temporary directory, so files the run writes (the screenshot
            // read later) never collide between runs.
            string dir = Directory.CreateTempSubdirectory("host").FullName;
            var output = new StringWriter();
            var error = new StringWriter();
            try
            {
                Directory.SetCurrentDirectory(dir);
                System.Console.SetIn(new StringReader(input));
                System.Console.SetOut(output);
                System.Console.SetError(error);
                // Main runs, and its output is read, while the redirection is still in place; the
                // finally block then restores the saved streams and directory even if Main throws.
                return (Program.Main(args), output.ToString(), error.ToString(), dir);
            }
            finally
            {
                System.Console.SetIn(stdin);
                System.Console.SetOut(stdout);
                System.Console.SetError(stderr);
                Directory.SetCurrentDirectory(cwd);
            }
        }

        [Fact]
        public void WhilePausedTheHostRunsFramesSoStopLinesAndButtonsShowBeforeTheNextLine()
        {
            // A green picture of priority 9, then loop { Wait(1) }.
            var g = new TinyGame().Add(ResourceType.Pic, 1, Res.Pic(Res.Visual(2), Res.Priority(9), Res.Fill(10, 10)));
            g.PlayCode(a => a.K("DrawPic", 1).K("Animate", 0, 0).Label("loop").K("Wait", 1).Jmp("loop"));

            // The last argument is a setting, not a file. With BreakAtStartup the first stop line
            // comes before any input is read, which is why it lands in parts[0].
            var run = Host("bp Wait\ng\np\nToggle256\nShowPriority\nSaveScreenshot\n", g.Write(), "BreakAtStartup=true");

            Assert.Equal(0, run.Code);
            // Every stop line comes before the next prompt (the host's "> ", then the console's echo).
            string[] parts = run.Out.Split("> > ");
            Assert.Contains("acc:", parts[0]);
            // parts[1] holds the output after "bp Wait". After "g", the next output is the
            // breakpoint report rather than a new prompt.
            Assert.StartsWith("g\nBreakpoint 0 hit: ", parts[2]);
            Assert.StartsWith("p\n", parts[3]);
            Assert.Contains("acc:", parts[3]);
            Png png = Png.Open(File.ReadAllBytes(Path.Combine(run.Dir, "SCI-Capture.png")));
            // ShowPriority switches the view to priorities, so the capture shows the fill in the
            // colour for priority 9 rather than visual colour 2.
            Assert.Equal(AnimationTests.Rgb(PaletteHelper.g_egaColors[9]), AnimationTests.Rgb(png.GetPixel(100, 51)));
        }

        [Fact]
        public void SettingsOnTheCommandLineSetTheScenesFieldsAndOthersAreAUsageError()
        {
            string folder = new TinyGame().PlayCode(a => a.Label("loop").K("Wait", 1).Jmp("loop")).Write();

            // With empty input, the stop line in the output shows that BreakAtStartup=true took
            // effect; the other two settings only have to be accepted.
            var run = Host("", folder, "BreakAtStartup=true", "CursorHideSeconds=0.5", "Widescreen=false");
            Assert.Equal(0, run.Code);
            Assert.Contains("acc:", run.Out);

            // The rejected cases are an unknown name, a number out of the field's range, a boolean
            // given as 1, an unknown value, and a word without "=". Each one must give exit code
            // 2, a usage line on standard error, and nothing on standard output.
            foreach (string wrong in new[] { "Frob=1", "RoomNumber=70000", "BreakAtStartup=1", "console=x", "Strict" })
            {
                run = Host("", folder, wrong);
                Assert.Equal(2, run.Code);
                Assert.StartsWith("usage: ", run.Error);
                Assert.Equal("", run.Out);
            }
        }
    }
}
