/*
 * Drives the interpreter's debug console with typed commands and checks both the text it returns
 * and what it changes in the running game. Game builds one small script whose play loop calls an
 * exported procedure; that procedure bumps g3 through a Box object and then waits, so runs pause
 * at predictable instructions. Paused starts a game and breaks it inside that wait. Type sends a
 * line and then runs frames, so stops that happen later are caught. Lines drops the first output
 * line and blank ones. Several tests take Game and replace its play code or procedures to get more
 * to inspect.
 */
using System.Linq;
using Host;

namespace Jalsanix.Tests
{
    public class ConsoleTests
    {
        /// <summary>
        /// play: g5 = $1234, then loop { tick(0x77); ldi 2; bnt loop; jmp loop } where the procedure
        /// tick (export 1) sets temp 0 to 9, sends box tick: (g3++, box count: g3) and waits a tick.
        /// </summary>
        static TinyGame Game()
        {
            // Two vocabulary words for the parse test: look parses on its own, while door is known
            // but fails the syntax check.
            var g = new TinyGame().Word("look", 0x800, 1).Word("door", 0x100, 2);
            // tick bumps g3 and then sends count: g3 to self, so the box's count follows g3 and
            // changes on every call.
            g.Main.Class("Box", "Obj", "count").Method("tick", a => a.Var(0xC0, 3).PushSel("count").Push1().Lag(3).Push().Self(3).Ret());
            g.Main.Instance("box", "Box");
            // One temp, set to 9 so the temp command has a known value; the kernel Wait is where
            // Paused catches the game.
            g.Main.Proc("tick", a => a.Link(1).LdI(9).Sat(0).Send("box", "tick").K("Wait", 1).Ret());
            g.Main.Exports.Add("tick");
            // ldi 2 is never zero, so bnt never branches and jmp does the looping. The pair gives
            // the step commands a branch and a jump to stop on.
            g.PlayCode(a => a.LdI(0x1234).Sag(5).Label("loop").Push1().PushI(0x77).Call("tick", 1).LdI(2).Bnt("loop").Jmp("loop"));
            return g;
        }

        /// <summary>Starts the game and pauses it with the Break button while tick waits.</summary>
        static Scene Paused(TinyGame g)
        {
            var scene = new Scene(g.Write());
            scene.Start();
            // Three frames put the game inside tick's Wait, and Break takes effect on the
            // following Frame.
            scene.Run(maxFrames: 3);
            scene.PressButton("Break");
            scene.Frame();
            // Clears the output gathered so far, so later reads contain only what the commands
            // print.
            scene.NewConsoleOutput();
            return scene;
        }

        /// <summary>Types a line, then runs frames: the output and any stop line that follows.</summary>
        static string Type(Scene scene, string line, int frames = 5)
        {
            // Command returns what the line printed at once. The frames after it may print a stop
            // line, which NewConsoleOutput collects.
            string output = scene.Command(line);
            scene.Run(maxFrames: frames);
            return output + scene.NewConsoleOutput();
        }

        /// <summary>
        /// Drops the first line and any empty ones, leaving only the listing.
        /// </summary>
        static string[] Lines(string output) => output.Split('\n', System.StringSplitOptions.RemoveEmptyEntries).Skip(1).ToArray();

        [Fact]
        public void StepCommandsWalkTheCodeAndGResumes()
        {
            var scene = new Scene(Game().Write());
            // Pauses before play's first instruction, which r then shows as ldi $1234.
            scene.DebugSettings.BreakAtStartup = true;
            scene.Start();
            scene.Frame();
            Assert.Contains(": ldi $1234", scene.Command("r"));

            // pc runs to the next call, past the store into g5.
            Assert.Contains(": call $", Type(scene, "pc"));
            Assert.Equal(0x1234, scene.Global(5));
            // t steps into the call and stops at the procedure's link.
            Assert.Contains(": link $0001", Type(scene, "t"));
            string[] stack = Lines(Type(scene, "k"));
            Assert.Equal(2, stack.Length);
            Assert.Contains(": proc_", stack[0]);
            Assert.Contains(": theGame:play+", stack[1]);

            // gu runs until the procedure returns. By then Box tick has run once, making g3 1, and
            // one frame is left on the stack.
            Assert.Contains(": ldi $0002", Type(scene, "gu"));
            Assert.Equal(1, scene.Global(3));
            Assert.Single(Lines(Type(scene, "k")));
            // pb stops at the next branch, and p then steps one instruction to the jmp.
            Assert.Contains(": bnt $", Type(scene, "pb"));
            Assert.Contains(": jmp $", Type(scene, "p"));

            // p on a call runs the whole procedure, kernel wait included, and stops back in play.
            Assert.Contains(": call $", Type(scene, "pc"));
            Type(scene, "p");
            // The second call has bumped g3 to 2, and the game is paused back in play.
            Assert.Equal(2, scene.Global(3));
            Assert.Single(Lines(Type(scene, "k")));
            Assert.True(scene.Interpreter.IsPaused);

            // g resumes and hides the console, and the five frames Type runs add more ticks.
            Type(scene, "g");
            Assert.False(scene.Interpreter.IsPaused);
            Assert.False(scene.Console.gameObject.activeSelf);
            Assert.True(scene.Global(3) > 3);
            Assert.Empty(scene.Errors);
        }

        [Fact]
        public void StackRegistersAndVariablesShowTheSelectedFrame()
        {
            var scene = Paused(Game());

            string[] stack = Lines(scene.Command("k"));
            // Wait is the innermost frame. Under it are the procedure, called with 119 ($0077),
            // and play.
            Assert.Equal(3, stack.Length);
            Assert.Contains(": Wait(1 ($0001))", stack[0]);
            Assert.Contains(": proc_", stack[1]);
            Assert.EndsWith("(119 ($0077))", stack[1]);
            Assert.Contains(": theGame:play+", stack[2]);

            string[] r = Lines(scene.Command("r"));
            Assert.Contains("script 000 +", r[0]);
            Assert.StartsWith("acc:", r[1]);
            Assert.StartsWith("object:theGame ", r[2]);
            Assert.EndsWith(": ReturnInstruction", r[3]);

            Assert.Contains("(05): 4660 ($1234)", scene.Command("global 5"));
            // local lists script 000's variables, which show the same $1234 as global 5.
            Assert.Contains("(05): 4660 ($1234)", scene.Command("local"));
            // The new value is read as hex, so ab is 171.
            Assert.Contains("Set global to 171 ($00ab)", scene.Command("global 5 ab"));
            Assert.Equal(0xAB, scene.Global(5));
            // Temp 0 holds the 9 stored by tick.
            Assert.Contains("(00): 9 ($0009)", scene.Command("temp"));
            // Frame 0 is the Wait call, whose parameters do not include $0077.
            Assert.DoesNotContain("$0077", scene.Command("param"));

            // frame moves param and r's source line to a caller.
            scene.Command("frame 1");
            Assert.Contains("(01): 119 ($0077)", scene.Command("param"));
            scene.Command("frame 2");
            // Frame 2 is play, so r's source line differs from the one read at frame 0.
            Assert.NotEqual(r[0], Lines(scene.Command("r"))[0]);
            Assert.Empty(scene.Errors);
        }

        [Fact]
        public void DisassemblyAndMemoryDumps()
        {
            var g = Game();
            // Memory(1, 6) runs first, and allocates the block that dyn later lists.
            g.PlayCode(a => a.PushI(2).Push1().PushI(6).CallK("Memory", 2)
                .LdI(0x1234).Sag(5).Label("loop").Push1().PushI(0x77).Call("tick", 1).Jmp("loop"));
            var scene = Paused(g);

            // A bare u starts at the current instruction and the next one goes on from there.
            string[] listing = Lines(scene.Command("u"));
            // A bare u lists ten instructions, starting from the paused one.
            Assert.Equal(10, listing.Length);
            Assert.EndsWith(": ReturnInstruction", listing[0]);
            // A second bare u continues after the first listing, so none of its lines reappear.
            string next = Lines(scene.Command("u"))[0];
            Assert.DoesNotContain(next, listing);
            Assert.Contains(": callk $", Lines(scene.Command("u Game:play"))[3]);

            // Segment 3e8 from offset 3e8 holds the globals, eight words to a line. Global 5 at
            // 3e8 + 10 is 4660, and the next line starts at 3f8.
            string[] words = Lines(scene.Command("d 3e8:3e8"));
            Assert.Equal(4, words.Length);
            Assert.StartsWith("03e8:03e8: 0 ($0000) 0 ($0000) 0 ($0000) ", words[0]);
            Assert.Contains(" 4660 ($1234) ", words[0]);
            Assert.StartsWith("03e8:03f8:", words[1]);
            // db shows the same memory as bytes. Offset 6 is the low byte of g3, and 34 12 is
            // $1234 stored low byte first.
            Assert.StartsWith($"03e8:03e8: 00 00 00 00 00 00 {scene.Global(3):x2} 00 00 00 34 12 00 00", Lines(scene.Command("db 3e8:3e8"))[0]);
            // 3f2 is 3e8 + 2 × 5, the word of global 5. A bare dv then goes on to the next word,
            // 3f4.
            Assert.Equal("03e8:03f2: 1234", Lines(scene.Command("dv 3e8:3f2"))[0]);
            Assert.Equal("03e8:03f4: 0000", Lines(scene.Command("dv"))[0]);

            string mem = scene.Command("mem");
            Assert.Contains("Scripts loaded: 1", mem);
            Assert.Contains("Clone count: 0", mem);
            // Memory(1, 6): the first block of the dynamic heap, 2 bytes longer than asked.
            Assert.Equal("Block at $03e8 of length 8", Lines(scene.Command("dyn")).Single());
            Assert.Empty(scene.Errors);
        }

        [Fact]
        public void ObjectsStringsAndSelectors()
        {
            var g = Game();
            string hello = g.Main.Str("hello there");
            // Replaces tick so that it first stores the string's address in g7.
            g.Main.Proc("tick", a => a.Lofsa(hello).Sag(7).Link(1).LdI(9).Sat(0).Send("box", "tick").K("Wait", 1).Ret());
            var scene = Paused(g);

            // Without a symbol, do dumps the object running now.
            Assert.StartsWith("theGame (instance)", Lines(scene.Command("do"))[0]);
            string[] box = Lines(scene.Command("do box"));
            Assert.Equal("box (instance)", box[0]);
            Assert.Contains("species: Box", box);
            // count is shown in decimal and as four hex digits; it equals g3 because tick keeps
            // the two equal.
            Assert.Contains($"count: {scene.Global(3)} (${scene.Global(3):x4}) - ", box);
            string[] game = Lines(scene.Command("do Game"));
            Assert.Equal("Game (class)", game[0]);
            Assert.Contains("play()", game);

            // Reads g7 directly: 1000 is 3e8 in hex, the globals' segment and base seen in the
            // dumps, and 2 × 7 is g7's offset.
            string address = scene.Interpreter.GetHeapBySegmentId(1000).ReadWord(1000 + 2 * 7).ToString();
            Assert.Equal(address + ": hello there", Lines(scene.Command("ds " + address))[0]);
            // s takes the selector number in hex and prints its name.
            Assert.Equal("selector " + g.Sel("count").ToString("x") + ": count", Lines(scene.Command("s " + g.Sel("count").ToString("x")))[0]);
            Assert.Empty(scene.Errors);
        }

        [Fact]
        public void ClassesScriptsHeapAndSavePixels()
        {
            var g = Game();
            g.Script(1).Class("Far", "Obj").Method("doit", a => a.Ret());
            g.Script(1).Proc("go", a => a.Ret()).Exports.Add("go");
            // Calls script 1's export, which loads script 1. It then clones box and makes the
            // Graph call after which sp is expected to report one save.
            g.PlayCode(a => a.Push0().Calle(1, 0, 0).PushI(1).Lofss("box").CallK("Clone", 1)
                .K("Graph", 7, 10, 10, 20, 20, 1).LdI(0x1234).Sag(5).Label("loop").Push1().PushI(0x77).Call("tick", 1).Jmp("loop"));
            var scene = Paused(g);

            string[] classes = Lines(scene.Command("classes"));
            // Class numbers: Box is 2, and Far, from script 1, is 3.
            Assert.Contains(classes, l => l.EndsWith(":   Box (2)"));
            Assert.Contains(classes, l => l.EndsWith(":   Far (3)"));
            string[] scripts = Lines(scene.Command("scripts"));
            Assert.Equal(2, scripts.Length);
            Assert.StartsWith("n000:   0000:", scripts[0]);
            Assert.StartsWith("n001:   0001:", scripts[1]);
            string[] heap = Lines(scene.Command("h"));
            // The clone of box is listed with a trailing asterisk.
            Assert.Contains(heap, l => l.EndsWith(": box*"));
            Assert.Contains(heap, l => l.EndsWith(": Far"));
            Assert.Equal("7 total objects in memory.", heap.Last());
            string[] pixels = Lines(scene.Command("sp"));
            Assert.Equal("1 save pixels", pixels.Last());
            Assert.Empty(scene.Errors);
        }

        [Fact]
        public void CastListsTheAnimatedActorsInDrawOrderAndSoundsThePlayingSound()
        {
            var g = Game();
            g.Add(ResourceType.View, 5, Res.View(new[] { (4, 4, 2) }));
            g.Add(ResourceType.Sound, 7, Res.Sound(60, 60, 6000));
            g.Main.Class("Act", "Obj", "x", "y", "view", "loop", "cel", "priority", "signal", "nsTop", "nsLeft", "nsBottom", "nsRight", "underBits", "lsTop", "lsLeft", "lsBottom", "lsRight");
            // Ego is placed lower on screen than dog, at y 60 against 40.
            g.Main.Instance("ego", "Act").Prop("y", 60).Prop("view", 5);
            g.Main.Instance("dog", "Act").Prop("y", 40).Prop("view", 5);
            g.Main.Class("Snd", "Obj", "number", "state", "handle", "signal", "priority", "loop");
            g.Main.Instance("music", "Snd").Prop("number", 7);
            g.PlayCode(a =>
            {
                a.K("NewList").Sag(4);
                foreach (string actor in new[] { "ego", "dog" })
                {
                    a.PushI(2).Lsg(4).PushI(2).Lofss(actor).Lofss(actor).CallK("NewNode", 2).Push().CallK("AddToEnd", 2);
                }
                a.PushI(2).Lsg(4).Push0().CallK("Animate", 2);
                // DoSound is called with 0 and then 1 on music, after which the sounds command
                // finds it playing.
                a.PushI(2).Push0().Lofss("music").CallK("DoSound", 2).PushI(2).Push1().Lofss("music").CallK("DoSound", 2);
                a.Label("loop").Push1().PushI(0x77).Call("tick", 1).Jmp("loop");
            });
            var scene = new Scene(g.Write());
            scene.DebugSettings.DebugCast = true;
            scene.Start();
            scene.Run(maxFrames: 3);
            scene.PressButton("Break");
            scene.Frame();
            scene.NewConsoleOutput();

            // dog is listed first although it was added second, because cast lists the actors in
            // draw order.
            Assert.Equal(new[] { "dog", "ego" }, Lines(scene.Command("cast")));
            string sounds = scene.Command("sounds");
            Assert.Contains("1 playing sounds:", sounds);
            Assert.Contains("number: 7", sounds);
            Assert.Contains("state: Playing", sounds);
            Assert.Empty(scene.Errors);
        }

        [Fact]
        public void BreakpointsStopTheGameAndCanBeListedDisabledAndEnabled()
        {
            var scene = Paused(Game());

            // Breakpoints are numbered in order and start enabled; naming a method sets an
            // instruction breakpoint at its offset 0000.
            Assert.StartsWith("0 on  [Instruction] 0000:", Lines(scene.Command("bp Box:tick"))[0]);
            // Kernel 69 is $0045, the number the stop line later shows for Wait.
            Assert.Equal("1 on  [Kernel] kernel 69", Lines(scene.Command("bp Wait"))[0]);
            Assert.StartsWith("2 on  [Instruction] ", Lines(scene.Command("bp proc_0_1"))[0]);
            // A property-write breakpoint on box's count, which is written on every tick.
            Assert.Equal("3 on  [PropertyWrite] property 4", Lines(scene.Command("bpw box:count"))[0]);
            // 3ee is 3e8 + 6, the word holding global 3.
            Assert.Equal("4 on  [Memory] 03e8:03ee", Lines(scene.Command("bpw 3e8:3ee"))[0]);
            Assert.Equal(5, Lines(scene.Command("bl")).Length);

            // All breakpoints are turned off and only 0 is turned back on, so g stops at Box:tick
            // alone.
            scene.Command("bd *");
            scene.Command("be 0");
            string stop = Type(scene, "g");
            Assert.Contains("Breakpoint 0 hit: on  [Instruction]", stop);
            Assert.Contains(": Box:tick+0()", Lines(scene.Command("k"))[0]);
            // g runs the instruction it stopped at, so the next tick stops again.
            int ticks = scene.Global(3);
            Assert.Contains("Breakpoint 0 hit", Type(scene, "g", 5));
            Assert.Equal(ticks + 1, scene.Global(3));

            scene.Command("bd 0");
            Assert.StartsWith("0 off [Instruction]", Lines(scene.Command("bl"))[0]);
            scene.Command("be 1");
            stop = Type(scene, "g");
            // A kernel stop also prints the callk line that reached it.
            Assert.Contains("Breakpoint 1 hit: on  [Kernel] kernel 69", stop);
            Assert.Contains("callk $0045 $0002 // Wait", stop);

            scene.Command("bd 1");
            scene.Command("be 2");
            Assert.Contains("Breakpoint 2 hit", Type(scene, "g"));
            Assert.Contains(": proc_", Lines(scene.Command("k"))[0]);

            // Writes stop the game after the write; with a value, only a write of that value.
            scene.Command("bd 2");
            scene.Command("be 3");
            // The game pauses with count equal to g3, so tick had already written count when the
            // stop came.
            Type(scene, "g");
            Assert.True(scene.Interpreter.IsPaused);
            int count = scene.Global(3);
            Assert.Contains($"count: {count} ", scene.Command("do box"));
            scene.Command("bd 3");
            // The value is given in hex; with count 5 the line is bpw 3e8:3ee 7, which is listed
            // as 7 ($0007).
            Assert.Equal($"5 on  [Memory, Value] 03e8:03ee = {count + 2} (${count + 2:x4})", Lines(scene.Command($"bpw 3e8:3ee {count + 2:x}"))[0]);
            // Ten frames give g3 time to rise by two; writes of any other value pass without
            // stopping.
            Type(scene, "g", 10);
            Assert.True(scene.Interpreter.IsPaused);
            Assert.Equal(count + 2, scene.Global(3));
            scene.Command("bd 5");
            // Breakpoint 4 watches g3's word with no value, so it stops at the very next write,
            // count + 3.
            scene.Command("be 4");
            Type(scene, "g");
            Assert.True(scene.Interpreter.IsPaused);
            Assert.Equal(count + 3, scene.Global(3));

            // With every breakpoint off, g runs its five frames without pausing.
            scene.Command("bd *");
            Type(scene, "g");
            Assert.False(scene.Interpreter.IsPaused);
            Assert.Empty(scene.Errors);
        }

        [Fact]
        public void ParseShowsTheSaidOrWhatFailed()
        {
            var scene = Paused(Game());

            // A matching known word prints the said, an unknown word is named as the failure, and
            // door is in the vocabulary but fails the syntax check.
            Assert.Equal(new[] { "look" }, Lines(scene.Command("parse look")));
            Assert.Equal(new[] { "Word fail: zzz" }, Lines(scene.Command("parse look zzz")));
            Assert.Equal(new[] { "Syntax failed." }, Lines(scene.Command("parse door")));
            Assert.Empty(scene.Errors);
        }

        [Fact]
        public void BadLinesBecomeErrorLines()
        {
            var scene = Paused(Game());

            // Each bad line prints one error line and changes nothing else: the game stays paused,
            // and neither bd 9 nor bpw Nope:count leaves a breakpoint.
            Assert.Equal(new[] { "Invalid symbol zzz" }, Lines(scene.Command("d zzz")));
            Assert.Equal(new[] { "ds: missing parameter" }, Lines(scene.Command("ds")));
            Assert.Equal(new[] { "Invalid number zz" }, Lines(scene.Command("s zz")));
            Assert.Equal(new[] { "Index out of bounds" }, Lines(scene.Command("global 20")));
            Assert.Equal(new[] { "Invalid breakpoint number" }, Lines(scene.Command("bd 9")));
            Assert.Equal(new[] { "Can't find object Nope" }, Lines(scene.Command("bpw Nope:count")));
            Assert.Equal(new[] { "Unknown command xyz (help lists the commands)" }, Lines(scene.Command("xyz")));
            Assert.True(scene.Interpreter.IsPaused);
            Assert.Empty(scene.Interpreter.Breakpoints);
            Assert.Empty(scene.Errors);
        }
    }
}
