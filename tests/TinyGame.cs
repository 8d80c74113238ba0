using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Jalsanix.Tests
{
    /// <summary>
    /// Builds a tiny SCI0 game from bytes: RESOURCE.MAP and RESOURCE.001, every resource stored
    /// uncompressed. The defaults are vocab 999 (kernel names in SCI0 order), 997 (selector names),
    /// 996 (class table), 0 (words), 901 (suffixes), 900 (grammar) and script 0 with the classes
    /// Obj and Game and the instance theGame (export 0). Tests add code, objects and resources.
    /// </summary>
    internal class TinyGame
    {
        public readonly List<string> Kernels = new List<string>(KernelTable.SCI0Kernels);
        public readonly List<string> Selectors = new List<string> {
            "species", "superClass", "-info-", "name", "x", "y", "view", "loop", "cel", "priority", "signal",
            "lsTop", "lsLeft", "lsBottom", "lsRight", "type", "message", "modifiers", "claimed",
            "play", "replay", "doit", "delete", "wordFail", "syntaxFail", "pragmaFail" };
        /// <summary>
        /// Vocab 900: 20-byte branches (symbol, then (type, value) pairs). Branch 0: the root
        /// meaning and start symbol S (0x12F); S = verb | verb (DirectObject NP); NP = noun.
        /// </summary>
        public byte[] Grammar = Branches(
            new[] { 0x141, 0x13F, 0x12F },
            new[] { 0x12F, 0x146, 0x800 },
            new[] { 0x12F, 0x146, 0x800, 0x142, 0x130 },
            new[] { 0x130, 0x146, 0x100 });
        /// <summary>Vocab 901: no suffixes.</summary>
        public byte[] Suffixes = { 0x2A, 0xFF };
        internal readonly List<ObjDef> Classes = new List<ObjDef>(); // index = species
        readonly SortedDictionary<int, ScriptBuilder> scripts = new SortedDictionary<int, ScriptBuilder>();
        readonly List<(ResourceType Type, int Number, byte[] Data)> added = new List<(ResourceType, int, byte[])>();
        readonly List<byte> words = new List<byte>(new byte[52]);

        public TinyGame()
        {
            Main.Locals.AddRange(new ushort[32]);
            Main.Class("Obj", null).Method("doit", a => a.Ret()).Method("delete", a => a.Ret());
            Main.Class("Game", "Obj").Method("wordFail", a => a.Ret()).Method("syntaxFail", a => a.Ret());
            Main.Instance("theGame", "Game");
            Main.Exports.Add("theGame");
        }

        public ScriptBuilder Main => Script(0);

        public ScriptBuilder Script(int number)
        {
            if (!scripts.TryGetValue(number, out var s))
            {
                scripts[number] = s = new ScriptBuilder(this, number);
            }
            return s;
        }

        /// <summary>Adds a resource; it wins over a default of the same type and number.</summary>
        public TinyGame Add(ResourceType type, int number, byte[] data)
        {
            added.Add((type, number, data));
            return this;
        }

        /// <summary>The body of Game's play method. A top-level ret ends the game.</summary>
        public TinyGame PlayCode(Action<Asm> code)
        {
            Main.Obj("Game").Method("play", code);
            return this;
        }

        public ushort Sel(string name)
        {
            int i = Selectors.IndexOf(name);
            if (i < 0)
            {
                Selectors.Add(name);
                i = Selectors.Count - 1;
            }
            return (ushort)i;
        }

        /// <summary>The callk number of a kernel; a name not in the SCI0 list is appended.</summary>
        public int Kernel(string name)
        {
            if (!Kernels.Contains(name))
            {
                Kernels.Add(name);
            }
            return Kernels.IndexOf(name);
        }

        /// <summary>A vocab 0 entry; class as in WordClass (0x800 imperative verb, 0x100 noun...).</summary>
        public TinyGame Word(string word, int wordClass, int group)
        {
            words.Add(0);
            byte[] chars = Encoding.ASCII.GetBytes(word);
            chars[chars.Length - 1] |= 0x80;
            words.AddRange(chars);
            int v = (wordClass << 12) | group;
            words.AddRange(new[] { (byte)(v >> 16), (byte)(v >> 8), (byte)v });
            return this;
        }

        /// <summary>Writes RESOURCE.MAP and RESOURCE.001 into folder (a new temp folder if null).</summary>
        public string Write(string folder = null)
        {
            folder ??= Directory.CreateTempSubdirectory("tinygame").FullName;
            // Each game keeps its saves beside its folder, where the host would keep them in the working directory.
            UnityEngine.PlayerPrefs.FilePath = folder + ".PlayerPrefs.json";
            // Scripts are built first because building them adds selectors and kernel names.
            var built = scripts.Values.Select(s => (ResourceType.Script, s.Number, s.Build())).ToList();
            var all = new List<(ResourceType Type, int Number, byte[] Data)>(added) {
                (ResourceType.Vocab, 999, Names(Kernels, Kernels.Count)),
                (ResourceType.Vocab, 997, Names(Selectors, Selectors.Count - 1)),
                (ResourceType.Vocab, 996, Classes.SelectMany(c => new byte[] { 0, 0, (byte)c.Script.Number, (byte)(c.Script.Number >> 8) }).ToArray()),
                (ResourceType.Vocab, 0, words.ToArray()),
                (ResourceType.Vocab, 901, Suffixes),
                (ResourceType.Vocab, 900, Grammar),
            };
            all.AddRange(built);
            var map = new List<byte>();
            var vol = new List<byte>();
            foreach (var (type, number, data) in all)
            {
                int id = ((int)type << 11) | number;
                map.AddRange(BitConverter.GetBytes((ushort)id));
                map.AddRange(BitConverter.GetBytes(0x04000000 + vol.Count));
                foreach (int w in new[] { id, data.Length + 4, data.Length, 0 })
                {
                    vol.AddRange(BitConverter.GetBytes((ushort)w));
                }
                vol.AddRange(data);
            }
            map.AddRange(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF });
            File.WriteAllBytes(Path.Combine(folder, "RESOURCE.MAP"), map.ToArray());
            File.WriteAllBytes(Path.Combine(folder, "RESOURCE.001"), vol.ToArray());
            return folder;
        }

        public static byte[] Branches(params int[][] branches)
        {
            return branches.SelectMany(b => b.Concat(new int[10 - b.Length]).SelectMany(w => BitConverter.GetBytes((ushort)w))).ToArray();
        }

        /// <summary>vocab 997/999 layout: first word, offsets, then length-prefixed strings.</summary>
        static byte[] Names(List<string> names, int first)
        {
            var b = new List<byte>(BitConverter.GetBytes((ushort)first));
            int offset = 2 + 2 * names.Count;
            foreach (string n in names)
            {
                b.AddRange(BitConverter.GetBytes((ushort)offset));
                offset += 2 + n.Length;
            }
            foreach (string n in names)
            {
                b.AddRange(BitConverter.GetBytes((ushort)n.Length));
                b.AddRange(Encoding.ASCII.GetBytes(n));
            }
            return b.ToArray();
        }
    }

    /// <summary>A class or an instance. Properties are selector names with initial values.</summary>
    internal class ObjDef
    {
        public string Name;
        public bool IsClass;
        public int Species;
        public int Super = 0xFFFF;
        public ScriptBuilder Script;
        public readonly List<(string Sel, int Value)> Props = new List<(string, int)>();
        public readonly List<(string Sel, Action<Asm> Code)> Methods = new List<(string, Action<Asm>)>();

        public ObjDef Method(string selector, Action<Asm> code)
        {
            Script.Game.Sel(selector);
            Methods.RemoveAll(m => m.Sel == selector);
            Methods.Add((selector, code));
            return this;
        }

        /// <summary>Sets a property; a class gets a new one if it has none of that name.</summary>
        public ObjDef Prop(string selector, int value)
        {
            Script.Game.Sel(selector);
            int i = Props.FindIndex(p => p.Sel == selector);
            if (i < 0 && IsClass)
            {
                Props.Add((selector, value));
            }
            else
            {
                Props[i] = (selector, value);
            }
            return this;
        }
    }

    /// <summary>Lays out one script resource: exports, locals, objects, code, strings, saids, relocations.</summary>
    internal class ScriptBuilder
    {
        public readonly TinyGame Game;
        public readonly int Number;
        /// <summary>Initial values of the locals (script 0: the globals).</summary>
        public readonly List<ushort> Locals = new List<ushort>();
        /// <summary>Export symbols: an object name (gives its D+8) or a procedure name.</summary>
        public readonly List<string> Exports = new List<string>();
        readonly List<ObjDef> objs = new List<ObjDef>();
        readonly List<(string Name, Action<Asm> Code)> procs = new List<(string, Action<Asm>)>();
        readonly List<(string Sym, byte[] Data)> strings = new List<(string, byte[])>();
        readonly List<(string Sym, byte[] Data)> saids = new List<(string, byte[])>();

        public ScriptBuilder(TinyGame game, int number)
        {
            Game = game;
            Number = number;
        }

        public ObjDef Obj(string name) => objs.FirstOrDefault(o => o.Name == name) ?? Game.Classes.First(c => c.Name == name);

        /// <summary>A class; super is a class name (any script) or null; props are new property selectors.</summary>
        public ObjDef Class(string name, string super, params string[] props)
        {
            var o = new ObjDef { Name = name, IsClass = true, Species = Game.Classes.Count, Script = this };
            if (super == null)
            {
                o.Props.AddRange(new[] { ("species", 0), ("superClass", 0), ("-info-", 0), ("name", 0) });
            }
            else
            {
                ObjDef s = Game.Classes.First(c => c.Name == super);
                o.Super = s.Species;
                o.Props.AddRange(s.Props);
            }
            Game.Classes.Add(o);
            objs.Add(o);
            foreach (string p in props)
            {
                o.Prop(p, 0);
            }
            return o;
        }

        public ObjDef Instance(string name, string ofClass)
        {
            ObjDef c = Game.Classes.First(x => x.Name == ofClass);
            var o = new ObjDef { Name = name, Species = c.Species, Super = c.Species, Script = this };
            o.Props.AddRange(c.Props);
            objs.Add(o);
            return o;
        }

        /// <summary>A procedure for call (label name), or for callb/calle once added to Exports.</summary>
        public ScriptBuilder Proc(string name, Action<Asm> code)
        {
            procs.Add((name, code));
            return this;
        }

        /// <summary>A NUL-terminated string in the strings block; returns its symbol for Lofsa/Lofss.</summary>
        public string Str(string text)
        {
            string sym = "\"" + text;
            if (!strings.Any(s => s.Sym == sym))
            {
                strings.Add((sym, Encoding.ASCII.GetBytes(text + "\0")));
            }
            return sym;
        }

        /// <summary>A said spec (0xFF is appended) in the saids block; returns its symbol.</summary>
        public string Said(params byte[] spec)
        {
            string sym = "said#" + saids.Count;
            saids.Add((sym, spec.Concat(new byte[] { 0xFF }).ToArray()));
            return sym;
        }

        public byte[] Build()
        {
            var b = new List<byte>();
            var syms = new Dictionary<string, int>();
            var patches = new List<(int At, string Sym)>();
            var relocs = new List<int>();
            void W(int v) { b.Add((byte)v); b.Add((byte)(v >> 8)); }
            void Block(int type, Action body)
            {
                W(type);
                W(0);
                int start = b.Count;
                body();
                int size = b.Count - start + 4;
                b[start - 2] = (byte)size;
                b[start - 1] = (byte)(size >> 8);
            }
            void Ref(string sym) { patches.Add((b.Count, sym)); W(0); }

            if (Exports.Count > 0)
            {
                Block(7, () => { W(Exports.Count); Exports.ForEach(Ref); });
            }
            if (Locals.Count > 0)
            {
                Block(10, () => Locals.ForEach(v => W(v)));
            }
            foreach (ObjDef o in objs)
            {
                Block(o.IsClass ? 6 : 1, () =>
                {
                    int n = o.Props.Count;
                    syms[o.Name] = b.Count + 8;
                    W(0x1234);
                    W(0);
                    W(o.IsClass ? 4 * n + 2 : 2 * n + 2);
                    W(n);
                    for (int i = 0; i < n; i++)
                    {
                        if (i == 3)
                        {
                            relocs.Add(b.Count);
                            Ref(Str(o.Name));
                        }
                        else
                        {
                            W(i == 0 ? o.Species : i == 1 ? o.Super : i == 2 ? (o.IsClass ? 0x8000 : 0) : o.Props[i].Value);
                        }
                    }
                    if (o.IsClass)
                    {
                        o.Props.ForEach(p => W(Game.Sel(p.Sel)));
                    }
                    W(o.Methods.Count);
                    o.Methods.ForEach(m => W(Game.Sel(m.Sel)));
                    W(0);
                    o.Methods.ForEach(m => Ref(o.Name + "::" + m.Sel));
                });
            }
            var asm = new Asm(this);
            foreach (ObjDef o in objs)
            {
                foreach (var m in o.Methods)
                {
                    asm.Label(o.Name + "::" + m.Sel);
                    m.Code(asm);
                }
            }
            foreach (var p in procs)
            {
                asm.Label(p.Name);
                p.Code(asm);
            }
            int code = b.Count + 4;
            if (asm.Code.Count > 0)
            {
                Block(2, () => b.AddRange(asm.Code));
            }
            foreach (var l in asm.Labels)
            {
                syms[l.Key] = code + l.Value;
            }
            foreach (var (type, list) in new[] { (5, strings), (4, saids) })
            {
                if (list.Count > 0)
                {
                    Block(type, () => list.ForEach(s => { syms[s.Sym] = b.Count; b.AddRange(s.Data); }));
                }
            }
            if (relocs.Count > 0)
            {
                Block(8, () => { W(relocs.Count); relocs.ForEach(W); });
            }
            W(0);
            foreach (var (at, sym) in patches)
            {
                b[at] = (byte)syms[sym];
                b[at + 1] = (byte)(syms[sym] >> 8);
            }
            foreach (var (pos, sym, end) in asm.Fixups)
            {
                int rel = syms[sym] - (code + end);
                b[code + pos] = (byte)rel;
                b[code + pos + 1] = (byte)(rel >> 8);
            }
            return b.ToArray();
        }
    }

    /// <summary>
    /// A small bytecode assembler (formats.md §4). Word-form relative operands are fixed up from
    /// symbols: labels, object names, and the symbols returned by Str and Said.
    /// </summary>
    internal class Asm
    {
        readonly ScriptBuilder script;
        internal readonly List<byte> Code = new List<byte>();
        internal readonly Dictionary<string, int> Labels = new Dictionary<string, int>();
        internal readonly List<(int Pos, string Sym, int End)> Fixups = new List<(int, string, int)>();

        public Asm(ScriptBuilder script)
        {
            this.script = script;
        }

        public Asm Raw(params byte[] bytes) { Code.AddRange(bytes); return this; }
        public Asm Label(string name) { Labels[name] = Code.Count; return this; }
        Asm Imm(int op, int v) => v >= -128 && v < 128 ? Raw((byte)(op | 1), (byte)v) : Raw((byte)op, (byte)v, (byte)(v >> 8));
        public Asm PushI(int v) => Imm(0x38, v);
        public Asm LdI(int v) => Imm(0x34, v);
        public Asm PushSel(string selector) => PushI(script.Game.Sel(selector));
        public Asm Push() => Raw(0x36);
        public Asm Push0() => Raw(0x76);
        public Asm Push1() => Raw(0x78);
        public Asm PushSelf() => Raw(0x7C);
        public Asm Toss() => Raw(0x3A);
        public Asm Dup() => Raw(0x3C);
        public Asm Ret() => Raw(0x48);
        public Asm Link(int temps) => Raw(0x3F, (byte)temps);
        public Asm Add() => Raw(0x02);
        public Asm Sub() => Raw(0x04);
        public Asm Eq() => Raw(0x1A);
        public Asm Ne() => Raw(0x1C);
        public Asm Lt() => Raw(0x22);

        /// <summary>A variable op from 0x80..0xFE (e.g. 0xC0 +ag); byte form for index &lt; 256.</summary>
        public Asm Var(int op, int index) => index < 256 ? Raw((byte)(op | 1), (byte)index) : Raw((byte)op, (byte)index, (byte)(index >> 8));
        /// <summary>lea: acc = address of global i (its byte form takes signed operands).</summary>
        public Asm Lea(int global) => global < 128 ? Raw(0x5B, 0, (byte)global) : Raw(0x5A, 0, 0, (byte)global, (byte)(global >> 8));
        public Asm Lag(int i) => Var(0x80, i);
        public Asm Lal(int i) => Var(0x82, i);
        public Asm Lat(int i) => Var(0x84, i);
        public Asm Lap(int i) => Var(0x86, i);
        public Asm Lsg(int i) => Var(0x88, i);
        public Asm Lsl(int i) => Var(0x8A, i);
        public Asm Lst(int i) => Var(0x8C, i);
        public Asm Lsp(int i) => Var(0x8E, i);
        public Asm Sag(int i) => Var(0xA0, i);
        public Asm Sal(int i) => Var(0xA2, i);
        public Asm Sat(int i) => Var(0xA4, i);

        Asm Rel(int op, string sym, params byte[] after)
        {
            Fixups.Add((Code.Count + 1, sym, Code.Count + 3 + after.Length));
            return Raw((byte)op, 0, 0).Raw(after);
        }
        public Asm Bt(string label) => Rel(0x2E, label);
        public Asm Bnt(string label) => Rel(0x30, label);
        public Asm Jmp(string label) => Rel(0x32, label);
        /// <summary>acc = address of an object (by name), a Str or a Said symbol, or a label.</summary>
        public Asm Lofsa(string sym) => Rel(0x72, sym);
        public Asm Lofss(string sym) => Rel(0x74, sym);
        public string Str(string text) => script.Str(text);

        /// <summary>Calls a procedure of this script; its arguments are already pushed after argc.</summary>
        public Asm Call(string label, int argc) => Rel(0x40, label, (byte)(2 * argc));
        public Asm Callb(int export, int argc) => Raw(0x45, (byte)export, (byte)(2 * argc));
        public Asm Calle(int scriptNumber, int export, int argc) => Raw(0x47, (byte)scriptNumber, (byte)export, (byte)(2 * argc));
        /// <summary>callk by kernel name; argc and the arguments are already pushed.</summary>
        public Asm CallK(string kernel, int argc) => Raw(0x43, (byte)script.Game.Kernel(kernel), (byte)(2 * argc));
        /// <summary>Pushes argc and the immediate arguments, then callk.</summary>
        public Asm K(string kernel, params int[] args)
        {
            PushI(args.Length);
            foreach (int a in args)
            {
                PushI(a);
            }
            return CallK(kernel, args.Length);
        }

        /// <summary>send to acc; words = every word pushed for the messages (selector, argc, args).</summary>
        public Asm Send(int words) => Raw(0x4B, (byte)(2 * words));
        public Asm Self(int words) => Raw(0x55, (byte)(2 * words));
        /// <summary>(receiver selector: args...) with immediate arguments; receiver is an object name.</summary>
        public Asm Send(string receiver, string selector, params int[] args)
        {
            PushSel(selector).PushI(args.Length);
            foreach (int a in args)
            {
                PushI(a);
            }
            return Lofsa(receiver).Send(2 + args.Length);
        }
        /// <summary>acc = the class object of the given class name.</summary>
        public Asm Class(string name) => Raw(0x51, (byte)script.Game.Classes.FindIndex(c => c.Name == name));
    }

    internal static class SceneExtensions
    {
        /// <summary>Global i (script 0's local i) as a signed number.</summary>
        public static int Global(this Host.Scene scene, int index)
        {
            return (short)scene.Interpreter.GetHeapBySegmentId(1000).ReadWord((ushort)(1000 + 2 * index)).Value;
        }

        public static GraphicsSystem Gfx(this Host.Scene scene) => scene.Interpreter.Kernel.Graphics;

        /// <summary>Runs frames until the game stores phase in global 0.</summary>
        public static void RunTo(this Host.Scene scene, int phase, int maxFrames = 10)
        {
            for (int i = 0; i < maxFrames && scene.Global(0) != phase; i++)
            {
                scene.Frame();
            }
            Assert.Equal(phase, scene.Global(0));
        }

        /// <summary>The frame Game.OnPreRender last blitted, read back as Unity would; row y is SCI row y.</summary>
        public static UnityEngine.Color[] Presented(this Host.Scene scene)
        {
            var rt = (UnityEngine.RenderTexture)scene.Game.regularRenderer.material.mainTexture;
            UnityEngine.RenderTexture.active = rt;
            var t = new UnityEngine.Texture2D(rt.width, rt.height);
            t.ReadPixels(new UnityEngine.Rect(0, 0, rt.width, rt.height), 0, 0);
            UnityEngine.RenderTexture.active = null;
            return t.GetPixels();
        }

        /// <summary>The NUL-terminated text held in the globals from index on.</summary>
        public static string GlobalText(this Host.Scene scene, int index)
        {
            var sb = new System.Text.StringBuilder();
            for (int i = index; ; i++)
            {
                int w = scene.Global(i) & 0xFFFF;
                foreach (int c in new[] { w & 0xFF, w >> 8 })
                {
                    if (c == 0)
                    {
                        return sb.ToString();
                    }
                    sb.Append((char)c);
                }
            }
        }

        /// <summary>Pixels of a screen equal to value within [x0, x1] x [y0, y1], and in all the screen.</summary>
        public static (int Inside, int All) Count(Screen screen, byte value, int x0, int y0, int x1, int y1)
        {
            int inside = 0, all = 0;
            for (int y = 0; y < screen.Height; y++)
            {
                for (int x = 0; x < screen.Width; x++)
                {
                    if (screen.Get(x, y) == value)
                    {
                        all++;
                        if (x >= x0 && x <= x1 && y >= y0 && y <= y1)
                        {
                            inside++;
                        }
                    }
                }
            }
            return (inside, all);
        }
    }
}
