namespace Jalsanix
{
    // Vehicle for how information should be processed by the vocabulary system.
    internal enum Meaning : ushort
    {
        /// <summary>
        /// Values are grammar anchor symbols, not a dense range; code should use the names.
        /// </summary>
        None = 0,

        // Anchors in the game grammar:
        NLS = 319,
        LastWordStorage = 320,
        Root = 321,
        DirectObject = 322,
        IndirectObject = 323,
        Modifier = 324,
        Ignore = 325,
        /// <summary>
        /// Numbers 327 to 330, 334 and 337 are unused here.
        /// </summary>
        TermMatchClassMask = 326,

        More = 331,

        Unit = 332,
        TermMatchWordGroup = 333,

        Or = 335,
        Or2 = 336,

        Optional = 338,
        Word = 339,

        TermForceStorage = 340
    }

    /// <summary>
    /// Pairs the anchor meaning with its raw symbol number.
    /// </summary>
    internal struct MeaningAndSymbol
    {
        public Meaning Meaning;
        public ushort Symbol;
    }
}
