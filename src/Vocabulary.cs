using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Jalsanix;

/// <summary>
/// The text parser: looks typed words up in the word table (vocab 0) with the suffix table
/// (vocab 901), parses their classes with the grammar branches (vocab 900), and matches said specs
/// against the last successful parse.
/// </summary>
internal class Vocabulary
{
    // Token flags shared with ParseRule.
    internal const uint TerminalClass = 0x00010000;
    internal const uint TerminalGroup = 0x00020000;
    internal const uint StuffingLeaf = 0x00040000;
    internal const uint StuffingWord = 0x00080000;
    internal const uint OpenParen = 0xff000000;
    internal const uint CloseParen = 0xfe000000;

    // Word groups with a fixed meaning: numbers typed by the player, and in said specs "!*"
    // (matches only a missing part) and "*" (matches any word).
    const int NumberGroup = 0xffd;
    const int NothingGroup = 0xffe;
    const int AnyWordGroup = 0xfff;

    /// <summary>
    /// A head word and the words (with their own modifiers) that modify it.
    /// </summary>
    private class Phrase
    {
        public int Head = -1;
        public List<Phrase> Modifiers = new List<Phrase>();

        public void AddWord(int word)
        {
            // The first word of a phrase is its head; any further one counts as a modifier.
            if (Head < 0)
                Head = word;
            else
                Modifiers.Add(new Phrase { Head = word });
        }
    }

    /// <summary>
    /// One term of a said spec: a word or a bracketed group of alternatives, and the terms that
    /// must modify it ('&lt;').
    /// </summary>
    private class SaidTerm
    {
        public int Word = -1;
        public List<SaidTerm> Group;
        public List<SaidTerm> Modifiers = new List<SaidTerm>();
    }

    /// <summary>
    /// The three parts of a said spec (root, direct object, indirect object); Count is how many
    /// were started.
    /// </summary>
    private class SaidParts
    {
        public List<SaidTerm>[] Terms = new List<SaidTerm>[3];
        public bool[] Optional = new bool[3];
        public int Count = 1;
    }

    private List<Suffix> suffixes;
    private Dictionary<ushort, ushort> synonyms = new Dictionary<ushort, ushort>();
    private uint rootSymbol;
    private uint startSymbol;
    private Dictionary<uint, List<ParseRule>> rulesBySymbol = new Dictionary<uint, List<ParseRule>>();

    private ParseRule lastResult;
    private Phrase[] lastParts;

    public WordTable WordTable { get; private set; }
    public string LastUserInput { get; private set; }

    public Vocabulary(ResourceLoader loader)
    {
        bool use900Vocab;
        WordTable = new WordTable(loader, out use900Vocab);
        suffixes = new SuffixTable(loader, use900Vocab).Suffixes;
        LastUserInput = string.Empty;

        // With the words in vocab 900 (not an SCI0 layout), the grammar is taken from vocab 902.
        ResourceData resource = loader.GetResource(ResourceType.Vocab, use900Vocab ? 902 : 900);
        byte[] data = resource.DecompressedData;
        MemoryStream stream = new MemoryStream(data);
        List<ParseRule> rules = new List<ParseRule>();
        // Each branch is 20 bytes: the symbol, then nine words of (type, value) pairs ended by a
        // 0 type. Branch 0 gives the root leaf and, in its second word, the start symbol.
        for (int branch = 0; (branch + 1) * 20 <= data.Length; branch++)
        {
            uint symbol = SCIHelper.ReadWord(stream);
            ushort[] values = new ushort[9];
            for (int i = 0; i < values.Length; i++)
                values[i] = SCIHelper.ReadWord(stream);
            if (branch == 0)
            {
                rootSymbol = symbol;
                startSymbol = values[1];
            }
            else
            {
                rules.Add(BuildRule(symbol, values));
            }
        }
        BuildGreibachRules(rules);
    }

    /// <summary>
    /// A terminal pair becomes one class or group token; a (meaning, symbol) pair becomes
    /// "( meaning symbol &lt;symbol&gt; )" with the bare symbol left to be expanded.
    /// </summary>
    private ParseRule BuildRule(uint symbol, ushort[] values)
    {
        List<uint> tokens = new List<uint>();
        int specials = 0;
        int firstSpecial = -1;
        for (int i = 0; i + 1 < values.Length && values[i] != 0; i += 2)
        {
            uint type = values[i];
            uint value = values[i + 1];
            if (type == (uint)Meaning.TermMatchClassMask || type == (uint)Meaning.TermMatchWordGroup)
            {
                if (firstSpecial < 0)
                    firstSpecial = tokens.Count;
                tokens.Add(value | (type == (uint)Meaning.TermMatchClassMask ? TerminalClass : TerminalGroup));
                specials++;
            }
            else if (type == (uint)Meaning.TermForceStorage)
            {
                tokens.Add(value | StuffingWord);
            }
            else
            {
                tokens.Add(OpenParen);
                tokens.Add(type | StuffingLeaf);
                tokens.Add(value | StuffingLeaf);
                if (firstSpecial < 0)
                    firstSpecial = tokens.Count;
                tokens.Add(value);
                tokens.Add(CloseParen);
                specials++;
            }
        }

        ParseRule rule = new ParseRule();
        rule.Symbol = symbol;
        rule.Tokens = tokens.ToArray();
        rule.NumSpecials = specials;
        rule.FirstSpecial = (uint)(firstSpecial < 0 ? tokens.Count : firstSpecial);
        return rule;
    }

    private static bool IsNonTerminal(uint token)
    {
        return token < 0x10000;
    }

    private static bool IsSpecial(uint token)
    {
        if (token == OpenParen || token == CloseParen)
            return false;
        return IsNonTerminal(token) || (token & (TerminalClass | TerminalGroup)) != 0;
    }

    /// <summary>
    /// Expands the leading symbol of every rule until each kept rule starts with a terminal, so the
    /// parser can consume one word per step. Rules with no specials (empty branches) are dropped.
    /// </summary>
    private void BuildGreibachRules(List<ParseRule> rules)
    {
        HashSet<ParseRule> known = new HashSet<ParseRule>();
        List<ParseRule> symbolFirst = new List<ParseRule>();
        List<ParseRule> added = new List<ParseRule>();
        foreach (ParseRule rule in rules)
        {
            if (rule.NumSpecials == 0)
                continue;
            if (IsNonTerminal(rule.Tokens[rule.FirstSpecial]))
                symbolFirst.Add(rule);
            else if (known.Add(rule))
                added.Add(rule);
        }

        // Each round only combines the rules the previous round added.
        while (added.Count > 0)
        {
            foreach (ParseRule rule in added)
                AddRule(rule);
            List<ParseRule> newRules = new List<ParseRule>();
            foreach (ParseRule turkey in symbolFirst)
            {
                foreach (ParseRule stuffing in added)
                {
                    if (stuffing.Symbol == turkey.Tokens[turkey.FirstSpecial])
                    {
                        ParseRule rule = Insert(turkey, stuffing);
                        if (known.Add(rule))
                            newRules.Add(rule);
                    }
                }
            }
            added = newRules;
        }
    }

    private void AddRule(ParseRule rule)
    {
        List<ParseRule> list;
        if (!rulesBySymbol.TryGetValue(rule.Symbol, out list))
        {
            list = new List<ParseRule>();
            rulesBySymbol.Add(rule.Symbol, list);
        }
        list.Add(rule);
    }

    /// <summary>
    /// Replaces the symbol at turkey's first special with stuffing's tokens. Stuffing always starts
    /// with a terminal, so it is never empty.
    /// </summary>
    private ParseRule Insert(ParseRule turkey, ParseRule stuffing)
    {
        int at = (int)turkey.FirstSpecial;
        ParseRule rule = new ParseRule(turkey);
        rule.Tokens[at] = stuffing.Tokens[0];
        List<uint> rest = new List<uint>();
        for (int i = 1; i < stuffing.Tokens.Length; i++)
            rest.Add(stuffing.Tokens[i]);
        rule.InsertAt(at + 1, rest);
        rule.NumSpecials = turkey.NumSpecials + stuffing.NumSpecials - 1;
        rule.FirstSpecial = (uint)at + stuffing.FirstSpecial;
        return rule;
    }

    /// <summary>
    /// Stores the word at the rule's first special if that terminal accepts it, and moves the
    /// first special on. Returns null if the word does not fit.
    /// </summary>
    private ParseRule Satisfy(ParseRule rule, GroupAndClass word)
    {
        uint token = rule.Tokens[rule.FirstSpecial];
        uint value = token & 0xffff;
        bool fits;
        if ((token & TerminalClass) != 0)
            fits = ((uint)word.Class & value) != 0;
        else
            fits = (token & TerminalGroup) != 0 && value == word.Group;
        if (!fits)
            return null;

        ParseRule result = new ParseRule(rule);
        result.Tokens[rule.FirstSpecial] = StuffingWord | ApplySynonym(word.Group);
        result.NumSpecials = rule.NumSpecials - 1;
        uint next = rule.FirstSpecial + 1;
        while (next < result.Tokens.Length && !IsSpecial(result.Tokens[next]))
            next++;
        result.FirstSpecial = next;
        return result;
    }

    private uint ApplySynonym(int group)
    {
        ushort mainWord;
        if (synonyms.TryGetValue((ushort)group, out mainWord))
            return mainWord;
        return (uint)group;
    }

    /// <summary>
    /// Consumes one word per step: every live rule must accept the word at its first special, and
    /// a symbol there afterwards is expanded with the rules for it. A rule with nothing left after
    /// the last word is the result.
    /// </summary>
    private ParseRule ParseWords(List<GroupAndClass> words)
    {
        List<ParseRule> work;
        if (!rulesBySymbol.TryGetValue(startSymbol, out work))
            return null;
        for (int i = 0; i < words.Count; i++)
        {
            List<ParseRule> reduced = new List<ParseRule>();
            foreach (ParseRule rule in work)
            {
                // Every special still needs at least one word.
                if (rule.NumSpecials <= words.Count - i)
                {
                    ParseRule satisfied = Satisfy(rule, words[i]);
                    if (satisfied != null)
                        reduced.Add(satisfied);
                }
            }

            if (i + 1 == words.Count)
            {
                foreach (ParseRule rule in reduced)
                {
                    if (rule.NumSpecials == 0)
                        return rule;
                }
                return null;
            }

            HashSet<ParseRule> seen = new HashSet<ParseRule>();
            work = new List<ParseRule>();
            foreach (ParseRule rule in reduced)
            {
                if (rule.NumSpecials == 0)
                    continue;
                uint token = rule.Tokens[rule.FirstSpecial];
                if (!IsNonTerminal(token))
                {
                    if (seen.Add(rule))
                        work.Add(rule);
                    continue;
                }
                List<ParseRule> expansions;
                if (rulesBySymbol.TryGetValue(token, out expansions))
                {
                    foreach (ParseRule stuffing in expansions)
                    {
                        ParseRule expanded = Insert(rule, stuffing);
                        if (seen.Add(expanded))
                            work.Add(expanded);
                    }
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Builds the parse tree: each bracketed group becomes a list of cells chained through Right,
    /// with the element in Left; the whole is the group (root leaf, start symbol, result tokens).
    /// </summary>
    private ParseNode BuildTree(ParseRule result)
    {
        List<uint> tokens = new List<uint>();
        tokens.Add(rootSymbol | StuffingLeaf);
        tokens.Add(startSymbol | StuffingLeaf);
        tokens.AddRange(result.Tokens);
        int pos = 0;
        return BuildList(tokens, ref pos);
    }

    private ParseNode BuildList(List<uint> tokens, ref int pos)
    {
        ParseNode first = null;
        ParseNode last = null;
        while (pos < tokens.Count)
        {
            uint token = tokens[pos++];
            if (token == CloseParen)
                break;
            ParseNode element;
            if (token == OpenParen)
                element = BuildList(tokens, ref pos);
            else if ((token & StuffingLeaf) != 0)
                element = new ParseNode(ParseNodeType.Leaf, token & 0xffff);
            else
                element = new ParseNode(ParseNodeType.Word, token & 0xffff);

            ParseNode cell = new ParseNode(ParseNodeType.Branch);
            cell.Left = element;
            if (first == null)
                first = cell;
            else
                last.Right = cell;
            last = cell;
        }
        return first;
    }

    /// <summary>
    /// Walks a group of the parse tree. Its leading leaves are the meaning and the symbol: Root,
    /// DirectObject and IndirectObject switch to that part's phrase, Modifier opens a phrase that
    /// modifies the current one, Ignore drops the group, and anything else passes through.
    /// </summary>
    private void CollectPhrases(ParseNode list, Phrase current, Phrase[] parts)
    {
        ParseNode cell = list;
        if (cell != null && cell.Left != null && cell.Left.Type == ParseNodeType.Leaf)
        {
            Meaning meaning = (Meaning)cell.Left.Value;
            cell = cell.Right;
            if (cell != null && cell.Left != null && cell.Left.Type == ParseNodeType.Leaf)
                cell = cell.Right;
            switch (meaning)
            {
                case Meaning.Root:
                case Meaning.DirectObject:
                case Meaning.IndirectObject:
                    int part = meaning - Meaning.Root;
                    if (parts[part] == null)
                        parts[part] = new Phrase();
                    current = parts[part];
                    break;
                case Meaning.Modifier:
                    Phrase modifier = new Phrase();
                    current.Modifiers.Add(modifier);
                    current = modifier;
                    break;
                case Meaning.Ignore:
                    return;
            }
        }

        for (; cell != null; cell = cell.Right)
        {
            ParseNode node = cell.Left;
            if (node == null)
                continue;
            if (node.Type == ParseNodeType.Branch)
                CollectPhrases(node, current, parts);
            else if (node.Type == ParseNodeType.Word)
                current.AddWord((int)node.Value);
        }
    }

    private static List<string> SplitWords(string text)
    {
        List<string> words = new List<string>();
        StringBuilder sb = new StringBuilder();
        foreach (char c in text.ToLowerInvariant())
        {
            if (char.IsLetterOrDigit(c) || c == '-' || c == '\'')
            {
                sb.Append(c);
            }
            else if (sb.Length > 0)
            {
                words.Add(sb.ToString());
                sb.Length = 0;
            }
        }
        if (sb.Length > 0)
            words.Add(sb.ToString());
        return words;
    }

    /// <summary>
    /// Exact match first, then each suffix: an ending equal to AltSuffix is replaced with
    /// WordSuffix, and a found word whose class meets ClassMask takes ResultClass.
    /// </summary>
    private bool LookUp(string word, out GroupAndClass result)
    {
        ushort number;
        if (ushort.TryParse(word, out number))
        {
            result = new GroupAndClass(NumberGroup, WordClass.Number);
            return true;
        }

        int group = WordTable.GetWordGroup(word);
        if (group >= 0)
        {
            result = new GroupAndClass(group, WordTable.GetWordClass(group));
            return true;
        }

        foreach (Suffix suffix in suffixes)
        {
            if (word.Length > suffix.AltSuffix.Length && word.EndsWith(suffix.AltSuffix, StringComparison.Ordinal))
            {
                string stem = word.Substring(0, word.Length - suffix.AltSuffix.Length) + suffix.WordSuffix;
                group = WordTable.GetWordGroup(stem);
                if (group >= 0 && (WordTable.GetWordClass(group) & suffix.ClassMask) != 0)
                {
                    result = new GroupAndClass(group, suffix.ResultClass);
                    return true;
                }
            }
        }

        result = new GroupAndClass(-1, WordClass.None);
        return false;
    }

    /// <summary>
    /// Unknown words (all of them, in order) stop the parse before the grammar runs; otherwise a
    /// failed grammar parse sets syntaxFail. Only a successful parse is kept for Said.
    /// </summary>
    public void Parse(VocabularyAutocomplete autocomplete, string text, out List<string> unmatchedWords, out bool syntaxFail)
    {
        LastUserInput = text;
        lastResult = null;
        lastParts = null;
        unmatchedWords = new List<string>();
        syntaxFail = false;

        List<string> words = SplitWords(text);
        List<GroupAndClass> found = new List<GroupAndClass>();
        foreach (string word in words)
        {
            GroupAndClass groupAndClass;
            if (LookUp(word, out groupAndClass))
                found.Add(groupAndClass);
            else
                unmatchedWords.Add(word);
        }
        if (unmatchedWords.Count > 0)
            return;

        ParseRule result = ParseWords(found);
        if (result == null)
        {
            syntaxFail = true;
            return;
        }

        lastResult = result;
        Phrase[] parts = new Phrase[3];
        parts[0] = new Phrase();
        CollectPhrases(BuildTree(result), parts[0], parts);
        lastParts = parts;

        if (autocomplete != null)
            autocomplete.MostRecentSuccessfulParse(words);
    }

    public string TryToGetSaidFromParseResults()
    {
        return lastResult.TryToGetSaid(this);
    }

    /// <summary>
    /// Said spec: up to three parts (root, direct object, indirect object) split by '/', a part
    /// in '[' ']' being optional, then an optional '>'. An empty part matches anything. A part left
    /// out after the last '/' must be missing from the input too, unless '>' is given, which makes
    /// a match partial.
    /// </summary>
    public SaidMatch Said(Said said)
    {
        if (lastParts == null)
            return SaidMatch.None;

        List<ushort> seq = said.Sequence;
        int pos = 0;
        SaidParts spec = new SaidParts();
        if (!ParsePart(seq, ref pos, spec, 0) || !ParseParts(seq, ref pos, spec, false))
            return SaidMatch.None;
        bool notDone = false;
        // SaidRoot, SaidObject and SaidIndirect add a '>' of their own.
        while (seq[pos] == (ushort)SaidToken.NotDone)
        {
            notDone = true;
            pos++;
        }
        if (seq[pos] != (ushort)SaidToken.Terminator)
            return SaidMatch.None;

        for (int i = 0; i < 3; i++)
        {
            Phrase phrase = lastParts[i];
            if (phrase != null && phrase.Head < 0)
                phrase = null;
            bool matched;
            if (i >= spec.Count)
                matched = notDone || phrase == null;
            else if (spec.Terms[i] == null)
                matched = true;
            else if (phrase == null)
                matched = spec.Optional[i] || MatchesNothing(spec.Terms[i]);
            else
                matched = MatchAny(spec.Terms[i], phrase);
            if (!matched)
                return SaidMatch.None;
        }
        return notDone ? SaidMatch.Partial : SaidMatch.Full;
    }

    private static bool StartsTerm(ushort token)
    {
        return token < (ushort)SaidToken.Or || token == (ushort)SaidToken.StartGroup;
    }

    /// <summary>
    /// Reads "/part" and "[/part ...]" until neither follows.
    /// </summary>
    private bool ParseParts(List<ushort> seq, ref int pos, SaidParts spec, bool optional)
    {
        while (true)
        {
            if (seq[pos] == (ushort)SaidToken.Separator)
            {
                pos++;
                if (spec.Count == 3)
                    return false;
                int part = spec.Count++;
                spec.Optional[part] = optional;
                if (!ParsePart(seq, ref pos, spec, part))
                    return false;
            }
            else if (seq[pos] == (ushort)SaidToken.StartOptionalGroup && seq[pos + 1] == (ushort)SaidToken.Separator)
            {
                pos++;
                if (!ParseParts(seq, ref pos, spec, true) || seq[pos] != (ushort)SaidToken.EndOptionalGroup)
                    return false;
                pos++;
            }
            else
            {
                return true;
            }
        }
    }

    /// <summary>
    /// A part's terms: alternatives, '[' alternatives ']' (which makes the part optional), or
    /// nothing; false on a malformed spec.
    /// </summary>
    private bool ParsePart(List<ushort> seq, ref int pos, SaidParts spec, int part)
    {
        bool bracketed = seq[pos] == (ushort)SaidToken.StartOptionalGroup && StartsTerm(seq[pos + 1]);
        if (bracketed)
            pos++;
        else if (!StartsTerm(seq[pos]))
            return true;
        spec.Terms[part] = ParseAlternatives(seq, ref pos);
        if (spec.Terms[part] == null)
            return false;
        if (bracketed)
        {
            if (seq[pos] != (ushort)SaidToken.EndOptionalGroup)
                return false;
            pos++;
            spec.Optional[part] = true;
        }
        return true;
    }

    /// <summary>
    /// term {',' term}; null on a malformed spec.
    /// </summary>
    private List<SaidTerm> ParseAlternatives(List<ushort> seq, ref int pos)
    {
        List<SaidTerm> alternatives = new List<SaidTerm>();
        while (true)
        {
            SaidTerm term = ParseTerm(seq, ref pos);
            if (term == null)
                return null;
            alternatives.Add(term);
            if (seq[pos] != (ushort)SaidToken.Or)
                return alternatives;
            pos++;
        }
    }

    /// <summary>
    /// atom {'&lt;' atom | '[' '&lt;' alternatives ']'}. Every '&lt;' modifies the first atom;
    /// optional modifiers are read and dropped, since modifiers the spec does not name are
    /// ignored anyway.
    /// </summary>
    private SaidTerm ParseTerm(List<ushort> seq, ref int pos)
    {
        SaidTerm term = ParseAtom(seq, ref pos);
        while (term != null)
        {
            if (seq[pos] == (ushort)SaidToken.SemanticReference)
            {
                pos++;
                SaidTerm modifier = ParseAtom(seq, ref pos);
                if (modifier == null)
                    return null;
                term.Modifiers.Add(modifier);
            }
            else if (seq[pos] == (ushort)SaidToken.StartOptionalGroup && seq[pos + 1] == (ushort)SaidToken.SemanticReference)
            {
                pos += 2;
                if (ParseAlternatives(seq, ref pos) == null || seq[pos] != (ushort)SaidToken.EndOptionalGroup)
                    return null;
                pos++;
            }
            else
            {
                break;
            }
        }
        return term;
    }

    /// <summary>
    /// word | '(' alternatives ')'.
    /// </summary>
    private SaidTerm ParseAtom(List<ushort> seq, ref int pos)
    {
        SaidTerm term = new SaidTerm();
        if (seq[pos] < (ushort)SaidToken.Or)
        {
            term.Word = seq[pos++];
        }
        else if (seq[pos] == (ushort)SaidToken.StartGroup)
        {
            pos++;
            term.Group = ParseAlternatives(seq, ref pos);
            if (term.Group == null || seq[pos] != (ushort)SaidToken.EndGroup)
                return null;
            pos++;
        }
        else
        {
            return null;
        }
        return term;
    }

    private bool MatchAny(List<SaidTerm> alternatives, Phrase phrase)
    {
        foreach (SaidTerm term in alternatives)
        {
            if (MatchTerm(term, phrase))
                return true;
        }
        return false;
    }

    private bool MatchTerm(SaidTerm term, Phrase phrase)
    {
        bool headMatched;
        if (term.Group != null)
            headMatched = MatchAny(term.Group, phrase);
        else
            headMatched = phrase.Head >= 0 && (term.Word == AnyWordGroup || term.Word == phrase.Head);
        if (!headMatched)
            return false;
        foreach (SaidTerm modifier in term.Modifiers)
        {
            if (!MatchModifier(modifier, phrase))
                return false;
        }
        return true;
    }

    /// <summary>
    /// A said modifier may match a modifier of the phrase at any depth.
    /// </summary>
    private bool MatchModifier(SaidTerm modifier, Phrase phrase)
    {
        foreach (Phrase candidate in phrase.Modifiers)
        {
            if (MatchTerm(modifier, candidate) || MatchModifier(modifier, candidate))
                return true;
        }
        return false;
    }

    /// <summary>
    /// True if the alternatives include "!*", which stands for a missing part.
    /// </summary>
    private bool MatchesNothing(List<SaidTerm> alternatives)
    {
        foreach (SaidTerm term in alternatives)
        {
            if (term.Word == NothingGroup || (term.Group != null && MatchesNothing(term.Group)))
                return true;
        }
        return false;
    }

    public void ClearSynonyms()
    {
        synonyms.Clear();
    }

    public void AddSynonym(ushort synonym, ushort mainWord)
    {
        synonyms[synonym] = mainWord;
    }

    /// <summary>
    /// Forgets the last parse and the synonyms of the scripts being unloaded.
    /// </summary>
    public void Reset()
    {
        lastResult = null;
        lastParts = null;
        LastUserInput = string.Empty;
        synonyms.Clear();
    }
}
