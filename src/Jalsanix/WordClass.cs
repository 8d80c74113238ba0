/*
 * Word class bits for vocabulary entries. One word can carry several classes, and callers test for
 * overlap with a bitwise AND, as VocabularyAutocomplete does.
 */
using System;

namespace Jalsanix
{
    [Flags]
    enum WordClass
    {
        None = 0x0000,
        Number = 0x0001,

        Special1 = 0x0002,
        Special2 = 0x0004,
        Special3 = 0x0008,

        Preposition = 0x0010,
        Article = 0x0020,
        QualifyingAdjective = 0x0040,
        RelativePronoun = 0x0080,

        Noun = 0x0100,
        IndicativeVerb = 0x0200,
        Adverb = 0x0400,
        ImperativeVerb = 0x0800,
    }
}
