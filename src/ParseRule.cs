/*
 * Models one grammar rule: a Symbol rewritten to a Tokens sequence whose entries carry Vocabulary
 * flag bits above an id in the low 16 bits. Rules compare and hash by value over Symbol,
 * FirstSpecial, NumSpecials and every token. ToString prints the rule in a compact notation,
 * TryToGetSaid rebuilds a slash- and angle-separated phrase from the stuffing tokens, and InsertAt
 * splices in more tokens. GroupAndClass pairs a word group number with a word class.
 */
using System;
using System.Collections.Generic;

internal class ParseRule
{
    public uint Symbol;
    public int NumSpecials;
    public uint[] Tokens;
    /// <summary>
    /// Index into Tokens that ToString wraps in underscores; a value past the end marks nothing.
    /// </summary>
    public uint FirstSpecial;

    public ParseRule ()
    {
    }

    /// <summary>
    /// Copies Tokens into a new array, so later writes to either rule's tokens do not show in the
    /// other; source.Tokens must be non-null.
    /// </summary>
    public ParseRule (ParseRule source)
    {
        Symbol = source.Symbol;
        NumSpecials = source.NumSpecials;
        FirstSpecial = source.FirstSpecial;
        Tokens = new uint[source.Tokens.Length];
        for (int i = 0; i < Tokens.Length; i++)
            Tokens [i] = source.Tokens [i];
    }

    public override string ToString()
    {
        bool doneIndent = false;

        // Parentheses print bare and clear the spacing flag, so the word after one gets no leading
        // space. The flag tests run in a fixed order, so a token with several flags prints by the
        // first one that matches. A rule with no tokens prints as e.
        string s = string.Format("[{0:x3}] -> ", Symbol);
        if (Tokens.Length == 0)
            s += "e";
        for (int i = 0; i < Tokens.Length; i++) {
            uint tok = Tokens [i];
            if (tok == Vocabulary.OpenParen) {
                if (i == FirstSpecial)
                    s += "_";
                s += "(";
                doneIndent = false;
            } else if (tok == Vocabulary.CloseParen) {
                if (i == FirstSpecial)
                    s += "_";
                s += ")";
                doneIndent = false;
            } else {
                if (doneIndent)
                    s += " ";
                if (i == FirstSpecial)
                    s += "_";
                if ((tok & Vocabulary.TerminalClass) != 0)
                    s += string.Format ("C({0:x3})", (tok & 0xffff));
                else if ((tok & Vocabulary.TerminalGroup) != 0)
                    s += string.Format ("G({0:x3})", (tok & 0xffff));
                else if ((tok & Vocabulary.StuffingLeaf) != 0)
                    s += string.Format ("{0:x3}", (tok & 0xffff));
                else if ((tok & Vocabulary.StuffingWord) != 0)
                    s += string.Format ("{{{0:x3}}}", (tok & 0xffff));
                else
                    s += string.Format ("[{0:x3}]", tok);
                doneIndent = true;
            }
            // For a parenthesis the first underscore comes before it and this one after, so the
            // special token is wrapped on both sides.
            if (i == FirstSpecial)
                s += "_";
        }
        s += string.Format (" [{0} specials]", NumSpecials);
        return s;
    }

    /// <summary>
    /// Joins the words from last added to first, with '&lt;' before each word except the newest
    /// when the group had a root: words [a, b] give "b&lt;a" with a root and "&lt;b&lt;a" without.
    /// Clears words so the caller's next group starts empty.
    /// </summary>
    private string ReconstructSaidPart(Vocabulary vocab, List<string> words, bool wasRoot)
    {
        string s = string.Empty;
        int sub = words.Count - 1;
        for (int k = sub; k >= 0; k--) {
            if (k != sub || !wasRoot)
                s += '<';
            s += words [k];
        }
        words.Clear ();
        return s;
    }

    /// <summary>
    /// Skips parentheses, collects the group string of each stuffing word, and on a direct- or
    /// indirect-object leaf flushes the collected words into the result followed by '/'. A word
    /// becomes the root unless a Modifier leaf came just before it. An indirect object with no
    /// direct object before it gets an extra leading '/', leaving an empty direct-object slot.
    /// </summary>
    internal string TryToGetSaid(Vocabulary vocab)
    {
        List<string> curGroup = new List<string> ();

        string said = string.Empty;
        bool hadRoot = false;
        bool hadModifiers = false;
        bool hadDO = false;
        for (int i = 0; i < Tokens.Length; i++) {
            uint tok = Tokens [i];
            if (tok == Vocabulary.OpenParen || tok == Vocabulary.CloseParen)
                continue;
            uint val = (tok & 0xffff);
            if ((tok & Vocabulary.StuffingLeaf) != 0) {
                Jalsanix.Meaning meaning = (Jalsanix.Meaning)val;

                switch (meaning) {
                    case Jalsanix.Meaning.IndirectObject:
                        if (!hadDO)
                            said += '/';
                        said += ReconstructSaidPart (vocab, curGroup, hadRoot);
                        said += '/';
                        hadRoot = false;
                        break;
                    case Jalsanix.Meaning.Modifier:
                        hadModifiers = true;
                        break;
                    case Jalsanix.Meaning.DirectObject:
                        said += ReconstructSaidPart (vocab, curGroup, hadRoot);
                        said += '/';
                        hadRoot = false;
                        hadDO = true;
                        break;
                }
            } else if ((tok & Vocabulary.StuffingWord) != 0) {
                string s = vocab.WordTable.GetStringForGroup ((int)val);
                curGroup.Add (s);
                if (!hadModifiers) {
                    // A second root in one group is only logged; the word is still kept in the
                    // group.
                    if (hadRoot)
                        UnityEngine.Debug.Log ("Crap, encountered two root words for a said part");
                    hadRoot = true;
                }
                hadModifiers = false;
            }
        }
        // Words left after the last object marker form the final part, with no trailing slash.
        said += ReconstructSaidPart (vocab, curGroup, hadRoot);

        return said;
    }

    /// <summary>
    /// Builds a new array: tokens before index, then moreTokens, then the rest of the old tokens
    /// shifted right. index must lie between 0 and Tokens.Length. For example, [1,2,3] with index 1
    /// and [9] gives [1,9,2,3].
    /// </summary>
    public void InsertAt(int index, List<uint> moreTokens) {
        uint[] arr = new uint[Tokens.Length + moreTokens.Count];
        for (int i = 0; i < index; i++)
            arr[i] = Tokens[i];
        for (int i = 0; i < moreTokens.Count; i++)
            arr[i + index] = moreTokens[i];
        for (int i = 0; i < arr.Length - index - moreTokens.Count; i++)
            arr[i + index + moreTokens.Count] = Tokens[i + index];
        Tokens = arr;
    }

    public override int GetHashCode() {
        unchecked {
            // The three scalar fields go into different bit positions, then each token is folded
            // in by multiplying by 31. Unchecked lets the arithmetic wrap.
            int hash = (int)Symbol ^ ((int)FirstSpecial << 8) ^ (NumSpecials << 16);
            if (Tokens != null) {
                for (int i = 0; i < Tokens.Length; i++)
                    hash = hash * 31 + (int)Tokens[i];
            }
            return hash;
        }
    }

    public override bool Equals(object obj)
    {
        // Two rules are equal only when they match in the three scalar fields and in every token.
        // For any other object, the comparison falls back to reference equality.
        ParseRule rule = obj as ParseRule;
        if (rule != null) {
            if (rule.Symbol != Symbol ||
                rule.FirstSpecial != FirstSpecial ||
                rule.NumSpecials != NumSpecials)
                return false;
            bool result = (rule.Tokens.Length == Tokens.Length);
            if (result) {
                for (int i = 0; i < Tokens.Length; i++) {
                    if (Tokens[i] != rule.Tokens[i])
                        return false;
                }
            }
            return result;
        } else {
            return base.Equals (obj);
        }
    }
}

struct GroupAndClass
{
    public int Group;
    public Jalsanix.WordClass Class;

    public GroupAndClass(int group, Jalsanix.WordClass theClass)
    {
        Class = theClass;
        Group = group;
    }
}
