/*
 * Holds one node of a binary parse tree and renders a subtree as text. Children print in order:
 * inner children recurse, others print their Value as four hex digits, and a non-inner Right
 * child's own Right chain follows as slash-separated values.
 */
using System;

internal class ParseNode
{
    public ParseNodeType Type;
    public ParseNode Left;
    public ParseNode Right;
    public uint Value;

    public ParseNode(ParseNodeType type)
    {
        this.Type = type;
    }

    public ParseNode(ParseNodeType type, uint value)
    {
        this.Value = value;
        this.Type = type;
    }

    /// <summary>
    /// Puts the node back to Invalid with no children and a zero Value; the dropped children are
    /// not reset themselves.
    /// </summary>
    public void Reset() {
        Type = ParseNodeType.Invalid;
        Left = null;
        Right = null;
        Value = 0;
    }

    /// <summary>
    /// Appends indent pairs of spaces, so a zero or negative indent returns s unchanged.
    /// </summary>
    private string IndentString(string s, int indent)
    {
        for (int i = 0; i < indent; i++)
            s += "  ";
        return s;
    }

    public string ToString(int indent)
    {
        string result = string.Empty;
        // A Leaf prints as an error marker. An inner Left child goes on a new line in parentheses
        // one level deeper, while an inner Right child stays at the same indent.
        if (Type == ParseNodeType.Leaf)
            result += "Error nil\n";
        else {
            if (Left != null) {
                if (Left.Type == ParseNodeType.Inner) {
                    result += "\n";
                    result = IndentString (result, indent);
                    result += "(";
                    result += Left.ToString(indent + 1);
                    result += ")";
                    result = IndentString (result, indent);
                } else {
                    result += string.Format ("{0:x4}", Left.Value);
                }
                result += " ";
            }
            if (Right != null) {
                if (Right.Type == ParseNodeType.Inner) {
                    result += Right.ToString(indent);
                } else {
                    result += string.Format("{0:x4}", Right.Value);
                    ParseNode p = Right;
                    while (p.Right != null) {
                        p = p.Right;
                        result += string.Format("/{0:x4}", p.Value);
                    }
                }
            }
        }
        return result;
    }
}
