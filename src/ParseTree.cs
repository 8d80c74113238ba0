internal enum ParseNodeType { Branch, Leaf, Word, Invalid };

internal enum ParseFailType { None, Word, Pragma, Syntax };
