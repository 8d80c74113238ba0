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
            var g = new TinyGame().PlayCode(a => a.LdI(1234).Sag(7).K("Wait", 1).LdI(-5).Sag(8).Ret());
            var scene = new Scene(g.Write());
            scene.Start();

            int frames = scene.Run(maxFrames: 100);

            Assert.True(scene.Quit);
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
            Input.KeysHeld.UnionWith(new[] { KeyCode.LeftControl, KeyCode.LeftShift });
            scene.Frame();
            Input.KeysHeld.Clear();

            Assert.True(scene.Interpreter.IsPaused);
            Assert.True(scene.Console.gameObject.activeSelf);
            string stop = scene.NewConsoleOutput();
            Assert.Contains("acc:", stop);
            Assert.Contains("object:", stop);
            int count = scene.Global(3);
            Assert.Equal(5, scene.Run(maxFrames: 5));
            Assert.Equal(count, scene.Global(3));

            scene.Command("g");
            scene.Run(maxFrames: 5);

            Assert.False(scene.Interpreter.IsPaused);
            Assert.False(scene.Console.gameObject.activeSelf);
            Assert.True(scene.Global(3) > count);
            Assert.False(scene.Quit);
            Assert.Empty(scene.Errors);
        }

        [Fact]
        public void BreakAtStartupAndTheBreakButtonShowTheStopLine()
        {
            var g = new TinyGame().PlayCode(a => a.Label("loop").K("Wait", 1).Jmp("loop"));
            var scene = new Scene(g.Write());
            scene.DebugSettings.BreakAtStartup = true;
            scene.Start();
            scene.Frame();
            Assert.True(scene.Interpreter.IsPaused);
            Assert.Contains("acc:", scene.NewConsoleOutput());

            scene.Command("g");
            scene.Run(maxFrames: 3);
            scene.PressButton("Break");
            scene.Frame();
            Assert.True(scene.Console.gameObject.activeSelf);
            Assert.Contains("acc:", scene.NewConsoleOutput());
        }
    }
}
