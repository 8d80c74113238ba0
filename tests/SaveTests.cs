/*
 * Tests the save, restore, restart and file kernels. Each test builds a TinyGame whose play method
 * calls the kernels and stores their results in globals, then writes it to a folder and runs it
 * through Scene. The asserts check those globals, the PlayerPrefs entries and the error list.
 * TinyGame.Write points PlayerPrefs at a file beside the folder, so a second Run of the same
 * folder sees what the first run saved. The helpers push argc and then the arguments before callk,
 * leaving the kernel's result in acc for Sag or Bt.
 */
using System;
using System.IO;
using Host;
using UnityEngine;

namespace Jalsanix.Tests
{
    public class SaveTests
    {
        // 232 globals: room for the GetSaveFiles buffers (9 descriptions of 36 bytes from g40, pointers from g210).
        static TinyGame Game()
        {
            var g = new TinyGame();
            // The constructor already gives 32 locals, so this makes 232. Nine 36-byte
            // descriptions take 162 words, g40 to g201, which stays clear of the pointer buffer
            // from g210.
            g.Main.Locals.AddRange(new ushort[200]);
            return g;
        }

        // (SaveGame "tg" slot "desc")
        static Asm Save(Asm a, int slot, string desc) =>
            a.PushI(3).Lofss(a.Str("tg")).PushI(slot).Lofss(a.Str(desc)).CallK("SaveGame", 3);

        /// <summary>
        /// The result stays in acc, so a caller can chain Sag to store it or Bt to branch on it.
        /// </summary>
        static Asm Slot(Asm a, string kernel, int slot) => a.PushI(2).Lofss(a.Str("tg")).PushI(slot).CallK(kernel, 2);

        /// <summary>
        /// The name string is the first argument, so argc is 1 + args.Length; FOpen "notes.txt" 1
        /// pushes 2, the string address, then 1.
        /// </summary>
        static Asm WithName(Asm a, string kernel, string name, params int[] args)
        {
            a.PushI(1 + args.Length).Lofss(a.Str(name));
            foreach (int v in args)
            {
                a.PushI(v);
            }
            return a.CallK(kernel, 1 + args.Length);
        }

        static Scene Run(string folder)
        {
            var scene = new Scene(folder);
            scene.Start();
            // The 100-frame cap only bounds the run; each play method here ends in a top-level
            // ret, which sets Quit sooner.
            scene.Run(maxFrames: 100);
            return scene;
        }

        [Fact]
        public void SaveGameStoresTheSlotDescriptionAndThumbnailAndGetSaveFilesAndCheckSaveGameSeeIt()
        {
            var g = Game().PlayCode(a =>
            {
                // The thumbnail: (DoAvoider 12 (Graph 7 10 20 30 60)).
                a.K("Graph", 7, 10, 20, 30, 60).Sag(30).PushI(2).PushI(12).Lsg(30).CallK("DoAvoider", 2);
                a.LdI(4321).Sag(10);
                Save(a, 2, "My save").Sag(11);
                a.PushI(3).Lofss(a.Str("tg"));
                // Lea leaves the address of g40 in acc, and Push passes it as the description
                // buffer.
                a.Lea(40).Push();
                // GetSaveFiles puts its count in g12; with one save the count is 1.
                a.Lea(210).Push().CallK("GetSaveFiles", 3).Sag(12);
                // Slot 2 was just saved and slot 3 never was, so g13 gets 1 and g14 gets 0.
                Slot(a, "CheckSaveGame", 2).Sag(13);
                Slot(a, "CheckSaveGame", 3).Sag(14);
                a.Ret();
            });
            var scene = Run(g.Write());

            Assert.True(scene.Quit);
            Assert.Equal(1, scene.Global(11));
            Assert.Equal(1, scene.Global(12));
            Assert.Equal("My save", scene.GlobalText(40));
            // The first pointer entry holds the saved slot's number, 2.
            Assert.Equal(2, scene.Global(210));
            Assert.Equal(1, scene.Global(13));
            Assert.Equal(0, scene.Global(14));
            Assert.True(PlayerPrefs.HasKey("002.save"));
            Assert.Equal(2, PlayerPrefs.GetInt("LastSavedSlot", -1));
            // The .img file: x, y, width, height, flags, length, pixels.
            using (var r = new BinaryReader(new MemoryStream(Convert.FromBase64String(PlayerPrefs.GetString("002.img")))))
            {
                // This skips x and y; the saved rectangle (Graph 7 10 20 30 60) spans 60 - 20 = 40
                // wide and 30 - 10 = 20 high.
                r.ReadInt64();
                Assert.Equal(40, r.ReadInt32());
                Assert.Equal(20, r.ReadInt32());
            }
            Assert.Empty(scene.Errors);
        }

        [Fact]
        public void RestoreGameInANewRunBringsBackTheSavedGlobalsAndCallsReplay()
        {
            var g = Game().PlayCode(a =>
            {
                // On the first run slot 1 is empty, so play falls through and saves; on the second
                // run it jumps to the restore.
                Slot(a, "CheckSaveGame", 1).Bt("restore");
                a.LdI(4321).Sag(10);
                Save(a, 1, "one").Ret();
                // g11 is set before the restore; asserting 0 afterwards shows the restore replaced
                // the globals.
                a.Label("restore").LdI(5).Sag(11);
                Slot(a, "RestoreGame", 1);
                // Execution never resumes here after a restore, so g12 stays 0.
                a.LdI(99).Sag(12).Ret();
            });
            // replay runs instead of play after the restore; its 77 in g13 proves it was called.
            g.Main.Obj("Game").Method("replay", a => a.LdI(77).Sag(13).Ret());
            string folder = g.Write();
            var first = Run(folder);
            Assert.Equal(4321, first.Global(10));

            var scene = Run(folder);

            Assert.True(scene.Quit);
            Assert.Equal(4321, scene.Global(10));
            Assert.Equal(0, scene.Global(11));
            Assert.Equal(0, scene.Global(12));
            Assert.Equal(77, scene.Global(13));
            Assert.Empty(first.Errors);
            Assert.Empty(scene.Errors);
        }

        [Fact]
        public void ASaveFromOtherResourcesIsRefusedAndRestoreGameReturnsFalse()
        {
            string folder = Game().PlayCode(a => Save(a, 4, "old").Ret()).Write();
            Run(folder);
            var g = Game().PlayCode(a =>
            {
                Slot(a, "CheckSaveGame", 4).Sag(10);
                Slot(a, "RestoreGame", 4).Sag(11);
                // Because RestoreGame returned false, play goes on and sets g12 to 7.
                a.LdI(7).Sag(12).Ret();
            });
            g.Main.Obj("Game").Method("replay", a => a.LdI(77).Sag(13).Ret());

            // The second game is written into the first game's folder, so it finds the slot 4 save
            // made with different resources.
            var scene = Run(g.Write(folder));

            Assert.True(scene.Quit);
            Assert.Equal(0, scene.Global(10));
            Assert.Equal(0, scene.Global(11));
            Assert.Equal(7, scene.Global(12));
            Assert.Equal(0, scene.Global(13));
            Assert.Empty(scene.Errors);
        }

        [Fact]
        public void RestartGameRunsPlayAgainWithFreshGlobalsAndGameIsRestartingSaysSo()
        {
            var g = Game().PlayCode(a =>
            {
                // On the first pass this returns 0; after RestartGame it is set and play jumps to
                // the again label.
                a.K("GameIsRestarting").Bt("again");
                a.LdI(55).Sag(6).K("RestartGame").LdI(99).Sag(7).Ret();
                // g8 copies g6, which the restart reset from 55 to 0.
                a.Label("again").Lag(6).Sag(8).LdI(1).Sag(5);
                a.K("GameIsRestarting").Sag(9).Ret();
            });
            var scene = Run(g.Write());

            Assert.True(scene.Quit);
            Assert.Equal(1, scene.Global(5));
            Assert.Equal(0, scene.Global(6));
            Assert.Equal(0, scene.Global(7));
            Assert.Equal(0, scene.Global(8));
            // GameIsRestarting with an argument of 0 would clear it; without one it stays set.
            Assert.Equal(1, scene.Global(9));
            Assert.Empty(scene.Errors);
        }

        [Fact]
        public void QuickSaveTablesAndFilesKeepTheirDataIntoANewRun()
        {
            // The first run writes the table (g20, g21) and a file; the second reads both back.
            var g = Game().PlayCode(a =>
            {
                // FOpen in mode 1 returns -1 when the file is missing, so only a run after the
                // first one branches to the read label.
                WithName(a, "FOpen", "notes.txt", 1).Sag(22).Lsg(22).LdI(-1).Ne().Bt("read");
                a.LdI(111).Sag(20).LdI(222).Sag(21);
                // The table is the two words from g20; Lea passes their address and 2 is the word
                // count.
                a.K("SaveGameWriteBegin").PushI(2);
                a.Lea(20).Push().PushI(2).CallK("SaveGameWrite", 2);
                WithName(a, "SaveGameWriteCommit", "quick.tbl");
                // Mode 2 creates the file that mode 1 opens on the next run.
                WithName(a, "FOpen", "notes.txt", 2).Sag(22);
                a.PushI(2).Lsg(22).Lofss(a.Str("hello")).CallK("FPuts", 2);
                a.PushI(2).Lsg(22).Lofss(a.Str("world")).CallK("FPuts", 2);
                a.PushI(1).Lsg(22).CallK("FClose", 1).Ret();
                a.Label("read").PushI(3);
                // Each FGets reads one line, up to 20 bytes, into the globals at g40, then at g60.
                a.Lea(40).Push().PushI(20).Lsg(22).CallK("FGets", 3);
                a.PushI(3);
                a.Lea(60).Push().PushI(20).Lsg(22).CallK("FGets", 3);
                a.PushI(1).Lsg(22).CallK("FClose", 1);
                WithName(a, "SaveGameOpen", "quick.tbl").Sag(23).PushI(2);
                // g20 and g21 are not set on this path, so 111 and 222 can only come from the
                // saved table.
                a.Lea(20).Push().PushI(2).CallK("SaveGameRead", 2).Ret();
            });
            string folder = g.Write();
            var first = Run(folder);
            Assert.Equal(1, PlayerPrefs.GetInt("LastSavedThing", 0));

            var scene = Run(folder);

            Assert.Equal("hello", scene.GlobalText(40));
            Assert.Equal("world", scene.GlobalText(60));
            Assert.Equal(1, scene.Global(23));
            Assert.Equal(111, scene.Global(20));
            Assert.Equal(222, scene.Global(21));
            Assert.Empty(first.Errors);
            Assert.Empty(scene.Errors);
        }

        [Fact]
        public void ClearSavesRemovesSavesAndFilesForTheNextRun()
        {
            var g = Game().PlayCode(a =>
            {
                // This checks before the save below, so only a later run sees slot 0 (g10 = 1).
                Slot(a, "CheckSaveGame", 0).Sag(10);
                WithName(a, "FOpen", "notes.txt", 1).Sag(11);
                Save(a, 0, "zero");
                // Opening in mode 2 and closing at once is enough to create the file.
                WithName(a, "FOpen", "notes.txt", 2).Sag(12).PushI(1).Lsg(12).CallK("FClose", 1).Ret();
            });
            string folder = g.Write();
            Run(folder);
            var scene = Run(folder);
            Assert.Equal(1, scene.Global(10));
            Assert.NotEqual(-1, scene.Global(11));

            // Once saves and files are cleared, the third run finds neither the slot nor the file.
            Assert.True(scene.PressButton("ClearSaves"));
            scene = Run(folder);

            Assert.Equal(0, scene.Global(10));
            Assert.Equal(-1, scene.Global(11));
            Assert.Empty(scene.Errors);
        }
    }
}
