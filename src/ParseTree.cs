/// <summary>
/// Parse node kinds, with Inner another name for Branch, and causes of parse failure.
/// </summary>
internal enum ParseNodeType { Branch, Leaf, Word, Invalid, Inner = Branch };

internal enum ParseFailType { None, Word, Pragma, Syntax };
