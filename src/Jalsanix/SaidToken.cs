/// <summary>
/// Token values take the high byte of a 16-bit word, so they stay above any plain word group value
/// below 0xf000.
/// </summary>
enum SaidToken
{
    // Complex matches:

    /// <summary>
    /// Grammar Rule A || B || C || D; this separator allows a match where only one of the individual
    /// matches succeed (OR).
    /// </summary>
    Or = 0xf000,

    /// <summary>
    /// Compound (complex) match. Requires A and B and C and D.
    /// </summary>
    Ampersand = 0xf100,

    /// <summary>
    /// Sequential grammar items A B C D; indicates successive matches are to be resolved in order.
    /// </summary>
    Separator = 0xf200,

    // Grouping:

    /// <summary>
    /// Items in brackets are grouped for matching.
    /// </summary>
    StartGroup = 0xf300,

    /// <summary>
    /// Terminates grouping.
    /// </summary>
    EndGroup = 0xf400,

    /// <summary>
    /// Terminal {} grouping can be used to denote "optional" terms.
    /// </summary>
    StartOptionalGroup = 0xf500,

    /// <summary>
    /// Terminates the optional grouping.
    /// </summary>
    EndOptionalGroup = 0xf600,

    // Pragmas:

    Hash = 0xf700,
    SemanticReference = 0xf800,
    /// <summary>
    /// Engine-internal marker, not a grammar token.
    /// </summary>
    NotDone = 0xf900, // Internal Use Only!
    Terminator = 0xff00,
}

namespace Jalsanix
{
    /// <summary>
    /// Byte forms of the Said tokens: 240 to 248 line up with the high bytes 0xf0 to 0xf8 of
    /// SaidToken.
    /// </summary>
    enum SaidTokenInternal
    {
        // Said Key:
        Or = 240,
        Ampersand = 241,
        Separator = 242,
        StartGroup = 243,
        EndGroup = 244,
        StartOptionalGroup = 245,
        EndOptionalGroup = 246,
        Hash = 247,
        SemanticReference = 248,

        NotDone = 249, // Internal Use Only!

        Terminator = 255, // = last symbol in said grammar
        /// <summary>
        /// Kept apart from the grammar tokens so it can flag an empty entry.
        /// </summary>
        Empty = 250, // magic number for something that is empty (internal only)
    }
}
