/*
 * These tests exercise the text-parser kernels (Parse, Said and its one-part variants,
 * SetSynonyms, and autocomplete through DoAvoider) against a tiny vocabulary and grammar. Game
 * builds the shared setup: words with their classes, grammar rules, event instances, and a Game
 * object whose wordFail and syntaxFail methods leave traces in globals. Each test appends its own
 * said specs and play code, which stores kernel results in numbered globals. Run steps the scene,
 * asserts that play returned without errors, and the test then compares those globals.
 */
using System.Linq;
using System.Text;
using Host;

namespace Jalsanix.Tests
{
    public class ParserTests
    {
        // Word groups of the tiny vocabulary.
        const byte Look = 1, Door = 2, Examine = 3, Give = 4, Man = 5, Key = 6;
        // Said spec operators.
        const byte Comma = 0xF0, Slash = 0xF2, Open = 0xF5, Close = 0xF6, More = 0xF9;

        /// <summary>
        /// Verbs look, examine, give; nouns door, man, key. S = verb | verb (DO NP) |
        /// verb (IO NP) (DO NP); NP = noun. Events ev and ev2 (claimed). Game's wordFail copies
        /// the word to g20 on; syntaxFail sets g12.
        /// </summary>
        static TinyGame Game()
        {
            // Class 0x800 marks verbs and 0x100 marks nouns here; the grammar rules below refer to
            // the same two values.
            var g = new TinyGame()
                .Word("look", 0x800, Look).Word("door", 0x100, Door).Word("examine", 0x800, Examine)
                .Word("give", 0x800, Give).Word("man", 0x100, Man).Word("key", 0x100, Key);
            g.Grammar = TinyGame.Branches(
                new[] { 0x141, 0x13F, 0x12F },
                new[] { 0x12F, 0x146, 0x800 },
                new[] { 0x12F, 0x146, 0x800, 0x142, 0x130 },
                new[] { 0x12F, 0x146, 0x800, 0x143, 0x130, 0x142, 0x130 },
                new[] { 0x130, 0x146, 0x100 });
            g.Main.Class("Event", "Obj", "claimed");
            g.Main.Instance("ev", "Event");
            g.Main.Instance("ev2", "Event");
            // wordFail copies its first parameter, the unknown word, into the string at g20.
            // syntaxFail sets g12 to 1, so each test can tell which failure path ran.
            g.Main.Obj("Game")
                .Method("wordFail", a => a.PushI(2).Lea(20).Push().Lsp(1).CallK("StrCpy", 2).Ret())
                .Method("syntaxFail", a => a.LdI(1).Sag(12).Ret());
            return g;
        }

        static Scene Run(TinyGame g)
        {
            var scene = new Scene(g.Write());
            scene.Start();
            // Twenty frames is a ceiling; the Quit assertion fails if play has not returned by
            // then.
            scene.Run(maxFrames: 20);
            Assert.True(scene.Quit);
            Assert.Empty(scene.Errors);
            return scene;
        }


        [Fact]
        public void ASentenceThatParsesAndMatchesASaidSpecClaimsTheEvent()
        {
            var g = Game();
            string lookDoor = g.Main.Said(0, Look, Slash, 0, Door);
            // g1 holds Parse's result, g2 whether the spec matched, and g3 the event's claimed
            // flag after Said.
            g.PlayCode(a => a.Parse("Look door", "ev").Sag(1).Said(lookDoor, 2).Send("ev", "claimed").Sag(3).Ret());

            var scene = Run(g);

            Assert.Equal(new[] { 1, 1, 1 }, new[] { scene.Global(1), scene.Global(2), scene.Global(3) });
            Assert.Equal(0, scene.Global(12));
        }

        [Fact]
        public void AnUnknownWordIsSentToWordFailAndNothingMatches()
        {
            var g = Game();
            string look = g.Main.Said(0, Look);
            g.PlayCode(a => a.Parse("look zorkmid frob", "ev").Sag(1).Said(look, 2).Send("ev", "claimed").Sag(3).Ret());

            var scene = Run(g);

            // The first unknown word reaches wordFail; the event is claimed and no parse is kept.
            Assert.Equal("zorkmid", scene.GlobalText(20));
            // The event is claimed even though parsing failed, so a later Said on it would not
            // match.
            Assert.Equal(new[] { 0, 0, 1 }, new[] { scene.Global(1), scene.Global(2), scene.Global(3) });
            Assert.Equal(0, scene.Global(12));
        }

        [Fact]
        public void ASentenceTheGrammarRejectsIsSentToSyntaxFail()
        {
            var g = Game();
            string door = g.Main.Said(0, Door);
            // A noun followed by a verb fits none of the S rules. The parser therefore calls
            // syntaxFail rather than wordFail, and g20 stays empty.
            g.PlayCode(a => a.Parse("door look", "ev").Sag(1).Said(door, 2).Send("ev", "claimed").Sag(3).Ret());

            var scene = Run(g);

            Assert.Equal(1, scene.Global(12));
            Assert.Equal(new[] { 0, 0, 1 }, new[] { scene.Global(1), scene.Global(2), scene.Global(3) });
            Assert.Equal("", scene.GlobalText(20));
        }

        [Fact]
        public void SetSynonymsTakesTheSynonymsOfTheListedLoadedScripts()
        {
            var g = Game();
            // Script 5: a procedure export (for ScriptID) and a synonym block: examine = look.
            var s5 = new ScriptBuilder(g, 5);
            s5.Exports.Add("nop");
            s5.Proc("nop", a => a.Ret());
            byte[] code = s5.Build();
            // The built script loses its final two bytes, and the synonym block is appended
            // together with its own closing bytes, so the block sits inside the resource.
            g.Add(ResourceType.Script, 5, code.Take(code.Length - 2).Concat(new byte[] { 3, 0, 8, 0, Examine, 0, Look, 0, 0, 0 }).ToArray());
            g.Main.Class("Rgn", "Obj", "number", "elements");
            g.Main.Instance("script5", "Rgn").Prop("number", 5);
            g.Main.Instance("regions", "Rgn");
            string lookDoor = g.Main.Said(0, Look, Slash, 0, Door);
            // ScriptID loads script 5 first, because SetSynonyms only takes synonyms from scripts
            // that are loaded and listed in the regions elements.
            g.PlayCode(a => a
                .K("ScriptID", 5)
                // regions elements: a list holding script5.
                .K("NewList").Sag(4)
                .PushI(2).Lsg(4).PushI(2).Lofss("script5").Lofss("script5").CallK("NewNode", 2).Push().CallK("AddToEnd", 2)
                .PushSel("elements").PushI(1).Lsg(4).Lofsa("regions").Send(3)
                .PushI(1).Lofss("regions").CallK("SetSynonyms", 1)
                .Parse("examine door", "ev").Sag(1).Said(lookDoor, 2).Ret());

            var scene = Run(g);

            // With examine mapped to look, "examine door" parses and matches the look/door spec.
            Assert.Equal(new[] { 1, 1 }, new[] { scene.Global(1), scene.Global(2) });
        }

        [Fact]
        public void AutocompleteSuggestsWordsForTheLastTypedPrefix()
        {
            // Both added words start with "man": mantle is a noun and manage is a verb, which
            // exercises the ranking the test expects.
            var g = Game().Word("mantle", 0x100, 7).Word("manage", 0x800, 8);
            g.Add(ResourceType.Font, 0, Res.Font(4, 8));
            g.Main.Class("Ctl", "Obj", "text", "textAC", "max", "cursor", "font", "state", "type", "mode",
                "nsTop", "nsLeft", "nsBottom", "nsRight", "foreground", "hiliteColor", "loliteColor");
            g.Main.Instance("edit", "Ctl");
            g.Main.Instance("suggestions", "Ctl").Prop("max", 40).Prop("nsBottom", 10).Prop("nsRight", 150);
            // The edit control's textAC points at suggestions, and the suggestions control's text
            // is the buffer at g20, so DoAvoider's completions can be read back from g20.
            g.PlayCode(a => a
                .PushSel("text").PushI(1).Lofss(a.Str("give man")).PushSel("textAC").PushI(1).Lofss("suggestions").Lofsa("edit").Send(6)
                .PushSel("text").PushI(1).Lea(20).Push().Lofsa("suggestions").Send(3)
                // DoAvoider 0: the edit control and the room.
                .PushI(3).PushI(0).Lofss("edit").PushI(0).CallK("DoAvoider", 3)
                .Ret());

            var scene = Run(g);

            // "man" itself completes nothing; after the first word a noun outranks a verb.
            Assert.Equal(" mantle manage", scene.GlobalText(20));
        }

        [Fact]
        public void SaidSpecPartsOptionalPartsPartialMatchAndAlternatives()
        {
            var g = Game();
            string look = g.Main.Said(0, Look);
            string lookMore = g.Main.Said(0, Look, More);
            string lookOrGiveKey = g.Main.Said(0, Look, Comma, 0, Give, Slash, 0, Key);
            string giveOrLookDoor = g.Main.Said(0, Give, Comma, 0, Look, Slash, 0, Door);
            string lookDoor = g.Main.Said(0, Look, Slash, 0, Door);
            // The two optional forms differ: here the bracket wraps the whole "/door" part, while
            // in the next spec it wraps only the words after the slash.
            string lookMaybeDoor = g.Main.Said(0, Look, Open, Slash, 0, Door, Close);
            string lookSlashMaybeDoor = g.Main.Said(0, Look, Slash, Open, 0, Door, Close);
            g.Main.Instance("ev3", "Event");
            // ev2 and ev3 are separate events, so the claim made when g7 matches does not stop the
            // spec at g8 from matching.
            g.PlayCode(a => a
                .Parse("look door", "ev")
                .Said(look, 1).Said(lookMore, 2).Said(lookOrGiveKey, 3).Said(giveOrLookDoor, 4).Said(lookDoor, 5)
                .Parse("look", "ev2")
                .Said(lookDoor, 6).Said(lookMaybeDoor, 7)
                .Parse("look", "ev3")
                .Said(lookSlashMaybeDoor, 8)
                .Ret());

            var scene = Run(g);

            // A part the spec leaves out must be missing unless '>' ends it; '>' does not claim,
            // so the later full match does, and the claimed event matches nothing more. A part in
            // [ ], or a part's words in [ ], may be missing.
            Assert.Equal(new[] { 0, 1, 0, 1, 0, 0, 1, 1 }, Enumerable.Range(1, 8).Select(scene.Global).ToArray());
        }

        [Fact]
        public void SaidRootObjectAndIndirectMatchOnePartWithoutClaiming()
        {
            var g = Game();
            string give = g.Main.Said(0, Give);
            string man = g.Main.Said(0, Man);
            string key = g.Main.Said(0, Key);
            // Spec parts run root / object / indirect, so key comes before man even though the
            // sentence names man first.
            string giveKeyMan = g.Main.Said(0, Give, Slash, 0, Key, Slash, 0, Man);
            string giveMore = g.Main.Said(0, Give, More);
            g.PlayCode(a => a
                .Parse("give man key", "ev")
                .Said(man, 1, "SaidIndirect").Said(man, 2, "SaidObject").Said(key, 3, "SaidObject").Said(give, 4, "SaidRoot")
                .Said(giveMore, 7, "SaidRoot")
                .Send("ev", "claimed").Sag(5)
                .Said(giveKeyMan, 6)
                .Ret());

            var scene = Run(g);

            // The one-part kernels leave the event unclaimed (g5 is 0), so the full spec at g6 can
            // still match. g2 is 0 because man is the indirect object, not the direct one.
            Assert.Equal(new[] { 1, 0, 1, 1, 0, 1, 1 }, Enumerable.Range(1, 7).Select(scene.Global).ToArray());
        }
    }

    /// <summary>
    /// Each helper pushes the argument count before the arguments, the order the kernel calls in
    /// these tests use.
    /// </summary>
    internal static class ParserAsm
    {
        /// <summary>Parse(text, event) as a game script calls it on Enter; the result in acc.</summary>
        public static Asm Parse(this Asm a, string text, string ev) => a.PushI(2).Lofss(a.Str(text)).Lofss(ev).CallK("Parse", 2);

        /// <summary>g[global] = kernel(said spec).</summary>
        public static Asm Said(this Asm a, string said, int global, string kernel = "Said") => a.PushI(1).Lofss(said).CallK(kernel, 1).Sag(global);
    }
}
