/*
 * Tests for the interpreter core, the resource loader and the support classes. Most build a game
 * with TinyGame and give it play code through the Asm builder. Play serializes the game into a
 * Scene, starts it and runs it for at most five frames, and the test then reads globals, the
 * interpreter's FatalError and the scene's Errors list. The other tests call ResourceLoader,
 * Mersenne, Crc32 and FileSystem directly. Before that they point the static Resources.GameFolder
 * or PlayerPrefs.FilePath at a fresh folder from NewFolder.
 */
using System;
using System.IO;
using System.Text;
using Host;
using UnityEngine;

namespace Jalsanix.Tests
{
    public class CoreTests
    {
        static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "jalsanix-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        // A map entry: the packed id, then a 6-bit file number and a 26-bit offset.
        static byte[] MapEntry(ResourceType type, int number, int file, int offset)
        {
            // The type sits above the low 11 bits that hold the number, so a number of 2048 or
            // more would spill into the type bits.
            int id = ((int)type << 11) | number;
            int packed = (file << 26) | offset;
            // Little-endian: the two id bytes, then the four packed bytes, six in all, matching
            // the six-byte writes in the loader test; file 1 at offset 3 packs to 0x04000003.
            return new byte[] { (byte)id, (byte)(id >> 8), (byte)packed, (byte)(packed >> 8), (byte)(packed >> 16), (byte)(packed >> 24) };
        }

        static Scene Play(TinyGame g)
        {
            var scene = new Scene(g.Write());
            scene.Start();
            scene.Run(maxFrames: 5);
            return scene;
        }

        // (Memory 5 global): the word at the address a global holds.
        static Asm Peek(Asm a, int global) => a.PushI(2).PushI(5).Lsg(global).CallK("Memory", 2);

        /// <summary>
        /// (Memory 3 global) frees the block at the address the global holds; the first push, 2, is
        /// the argument count, as in Peek.
        /// </summary>
        static Asm Free(Asm a, int global) => a.PushI(2).PushI(3).Lsg(global).CallK("Memory", 2);

        [Fact]
        public void DivisionByZeroPopsTheDividendAndDecrementingAParamLoadsIt()
        {
            var g = new TinyGame();
            // dec: -ap 1, so it returns its argument less 1.
            g.Main.Proc("dec", a => a.Raw(0xE7, 1).Ret());
            // 9, then 7 / 0: acc stays 0 and 7 is gone, so the add takes the 9.
            var scene = Play(g.PlayCode(a => a.PushI(9).PushI(7).LdI(0).Raw(0x08).LdI(1).Add().Sag(1)
                .Push1().PushI(5).Call("dec", 1).Sag(2).Ret()));

            // The 9 left under the division plus the 1 loaded after it gives 10; had the 7 stayed
            // on the stack, the add would have taken it and given 8.
            Assert.Equal(10, scene.Global(1));
            Assert.Equal(4, scene.Global(2));
            Assert.Null(scene.Interpreter.FatalError);
        }

        [Fact]
        public void BadPropertyWritesStopTheGameWithTheirOwnError()
        {
            // A property write past theGame's four properties (aTop 20).
            var scene = Play(new TinyGame().PlayCode(a => a.LdI(5).Raw(0x65, 20).Ret()));
            // The operand 20 is reported as property index 10, half of it.
            Assert.Equal("Invalid property index: 10", scene.Interpreter.FatalError);
            Assert.Empty(scene.Errors);

            // A sound object with no state property.
            var g = new TinyGame();
            g.Sel("state");
            g.Main.Instance("noise", "Obj");
            // Argument count 2, command 6, then noise; looking up state on noise is what stops the
            // game.
            scene = Play(g.PlayCode(a => a.PushI(2).PushI(6).Lofss("noise").CallK("DoSound", 2).Ret()));
            Assert.StartsWith("No selector state on ", scene.Interpreter.FatalError);
            Assert.Empty(scene.Errors);
        }

        [Fact]
        public void FreedMemoryBlocksGoBackToTheFreeListWithoutCoveringLiveBlocks()
        {
            var scene = Play(new TinyGame().PlayCode(a =>
            {
                // The whole heap (64535 bytes) in one block, then freed with no free block left.
                a.K("Memory", 1, 64530).Sag(1);
                Free(a, 1);
                // A and B, then A freed; C takes all the rest, and B lies between A and C.
                a.K("Memory", 1, 8).Sag(1).K("Memory", 1, 8).Sag(2);
                Free(a, 1);
                // C does not fit in A's 8-byte hole, so it is carved from the space after B.
                a.K("Memory", 1, 64510).Sag(3);
                // (Memory 6 B 0x55) stores the word 0x55 at B's address, for Peek to read back
                // later.
                a.PushI(3).PushI(6).Lsg(2).PushI(0x55).CallK("Memory", 3);
                // Freeing C puts a free block on B's far side, with A's hole on the near side;
                // neither the new entry nor any merge may take in B.
                Free(a, 3);
                Peek(a, 2).Sag(4).Ret();
            }));

            Assert.Null(scene.Interpreter.FatalError);
            Assert.Equal(0x55, scene.Global(4));
        }

        [Fact]
        public void YieldAndRestoreResumeTheRoutineInItsOwnScriptWithAllItsTemps()
        {
            var g = new TinyGame();
            // Yielder::resume restores; Far::go (script 1) yields, then sets g2 when resumed.
            g.Main.Class("Yielder", "Obj", "state").Method("small", a => a.Raw(0x4C)).Method("big", a => a.Link(5).LdI(3).Sat(1).Raw(0x4C))
                .Method("resume", a => a.Raw(0x4E).Ret());
            g.Main.Instance("yo", "Yielder");
            // Far is a subclass of Yielder in script 1, so resuming must return into that script
            // to finish go.
            g.Script(1).Class("Far", "Yielder").Method("go", a => a.Raw(0x4C).LdI(77).Sag(2).Ret());
            var scene = Play(g.PlayCode(a =>
            {
                // yo yields with no temps, B is taken after its state block, then yo yields with 5.
                a.Send("yo", "small").K("Memory", 1, 8).Sag(1);
                a.PushI(3).PushI(6).Lsg(1).PushI(0x55).CallK("Memory", 3);
                // big links five temps and sets temp 1 to 3 before it yields, so its saved state
                // is larger than small's and must be placed without spilling onto B.
                a.Send("yo", "big");
                Peek(a, 1).Sag(3);
                a.PushSel("go").Push0().Class("Far").Send(2);
                // resume, inherited from Yielder, restores the routine that go left, which then
                // stores 77 in g2.
                a.PushSel("resume").Push0().Class("Far").Send(2).Ret();
            }));

            Assert.Equal(0x55, scene.Global(3));
            Assert.Equal(77, scene.Global(2));
            Assert.Null(scene.Interpreter.FatalError);
            Assert.Empty(scene.Errors);
        }

        [Fact]
        public void ResourceLoaderReadsTheMapAndVolumeThroughResources()
        {
            string folder = NewFolder();
            byte[] text = Encoding.ASCII.GetBytes("Hello\0");
            int id = ((int)ResourceType.Text << 11) | 5;
            using (MemoryStream volume = new MemoryStream())
            {
                volume.Write(new byte[] { 1, 2, 3 }, 0, 3);
                // The header: id, packed size (body + 4), unpacked size, method 0.
                volume.Write(new byte[] { (byte)id, (byte)(id >> 8), (byte)(text.Length + 4), 0, (byte)text.Length, 0, 0, 0 }, 0, 8);
                volume.Write(text, 0, text.Length);
                // Volume 1 has a .bytes suffix while volumes 10 and 40 below have plain names, and
                // the loader reads both forms.
                File.WriteAllBytes(Path.Combine(folder, "RESOURCE.001.bytes"), volume.ToArray());
            }
            // Volumes 10 and 40 hold the same bytes; volume 2 is missing.
            File.Copy(Path.Combine(folder, "RESOURCE.001.bytes"), Path.Combine(folder, "RESOURCE.010"));
            File.Copy(Path.Combine(folder, "RESOURCE.001.bytes"), Path.Combine(folder, "RESOURCE.040"));
            using (MemoryStream map = new MemoryStream())
            {
                // Numbers 5, 7, 8 and 9 point at volumes 1, 10, 40 and the missing 2, all at
                // offset 3.
                map.Write(MapEntry(ResourceType.Text, 5, 1, 3), 0, 6);
                map.Write(MapEntry(ResourceType.Text, 7, 10, 3), 0, 6);
                map.Write(MapEntry(ResourceType.Text, 8, 40, 3), 0, 6);
                map.Write(MapEntry(ResourceType.Text, 9, 2, 3), 0, 6);
                map.Write(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF }, 0, 6);
                File.WriteAllBytes(Path.Combine(folder, "RESOURCE.MAP"), map.ToArray());
            }
            Resources.GameFolder = folder;

            ResourceLoader loader = new ResourceLoader();
            ResourceData data = loader.GetResource(ResourceType.Text, 5);

            Assert.Equal(text, data.DecompressedData);
            Assert.Null(loader.GetResource(ResourceType.Text, 6));
            Assert.Equal(text, loader.GetResource(ResourceType.Text, 7).DecompressedData);
            Assert.Equal(text, loader.GetResource(ResourceType.Text, 8).DecompressedData);
            Assert.Null(loader.GetResource(ResourceType.Text, 9));
            // The first volume read takes the volume's CRC.
            Assert.Equal(Crc32.Compute(File.ReadAllBytes(Path.Combine(folder, "RESOURCE.001.bytes"))), loader.ResourceFileHash);
        }

        [Fact]
        public void GetFarTextReadsATextResourceWhoseLastStringHasNoTerminator()
        {
            // hello is string 0 and world is string 1, which runs to the end of the data with no
            // NUL.
            var g = new TinyGame().Add(ResourceType.Text, 5, Encoding.ASCII.GetBytes("hello\0world"));
            // GetFarText with argument count 3, text resource 5, string 1, then the address of
            // global 20 taken by Lea.
            var scene = Play(g.PlayCode(a => a.PushI(3).PushI(5).PushI(1).Lea(20).Push().CallK("GetFarText", 3).Ret()));

            Assert.Equal("world", scene.GlobalText(20));
            Assert.Empty(scene.Errors);
        }

        [Fact]
        public void MersenneGivesTheStandardTwisterSequence()
        {
            Mersenne mersenne = new Mersenne(5489);
            Assert.Equal(3499211612u, mersenne.ExtractNumber());
            // 5489 is the standard default seed of MT19937; after 9998 more calls the next one is
            // its 10000th output, 4123659995.
            for (int i = 1; i < 9999; i++)
            {
                mersenne.ExtractNumber();
            }
            Assert.Equal(4123659995u, mersenne.ExtractNumber());
        }

        [Fact]
        public void Crc32IsTheStandardCrc()
        {
            // 0xCBF43926 is the standard CRC-32 check value of "123456789".
            Assert.Equal(0xCBF43926u, Crc32.Compute(Encoding.ASCII.GetBytes("123456789")));
            Assert.Equal(0u, Crc32.Compute(new byte[0]));
        }

        [Fact]
        public void CompressedFileGoesIntoPlayerPrefsAndComesBack()
        {
            PlayerPrefs.FilePath = Path.Combine(NewFolder(), "PlayerPrefs.json");
            DebugSettings settings = new GameObject("settings").AddComponent<DebugSettings>();
            FileSystem files = new FileSystem(settings);

            ushort handle = files.FOpen("save.000", 2, true);
            files.FPuts(handle, "first line");
            files.FPuts(handle, new string('x', 500));
            files.FClose(handle);

            // The file is stored under its own name as Base64 text of compressed bytes.
            byte[] stored = Convert.FromBase64String(PlayerPrefs.GetString("save.000"));
            // The 500 repeated x characters compress well, keeping the stored bytes under 100.
            Assert.True(stored.Length < 100);
            Assert.Equal("first line\0", Encoding.ASCII.GetString(CompressionHelper.DecompressBytes(stored), 0, 11));

            // A new run reads the file from disk.
            PlayerPrefs.FilePath = PlayerPrefs.FilePath;
            files = new FileSystem(settings);
            handle = files.FOpen("save.000", 1, true);
            files.FGets(out string line, 100, handle);
            Assert.Equal("first line", line);
            Assert.Equal(0, files.FOpen("missing", 1, true));
        }
    }
}
