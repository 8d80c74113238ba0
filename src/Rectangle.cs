/*
 * A mutable integer rectangle made of an origin (x, y) and a size. Right and Bottom are derived
 * from them, and their setters change Width and Height, which Clip and Extend rely on.
 */
using UnityEngine;

public struct Rectangle
{
    public int x;
    public int y;
    public int Width;
    public int Height;

    public Rectangle(int x, int y, int width, int height)
    {
        this.x = x;
        this.y = y;
        Width = width;
        Height = height;
    }

    public override string ToString()
    {
        return string.Format("({0},{1}) - ({2}x{3})", x, y, Width, Height);
    }

    public bool Contains(int x, int y)
    {
        // Half-open test: the Right and Bottom edges are outside, so (0,0,10,10) contains (9,9)
        // but not (10,5).
        return x >= Left && x < Right && y >= Top && y < Bottom;
    }

    // Shrinks this rectangle to the part that lies inside rect
    public void Clip(Rectangle rect)
    {
        // The old edges are saved first because the Right and Bottom setters compute the size from
        // the new x and y. Clipping (0,0,10,10) to (5,5,10,10) gives x 5 and Right min(10,15) =
        // 10, so Width is 5; with no overlap, Width or Height is clamped to 0.
        int right = Right;
        int bottom = Bottom;
        x = Mathf.Max(x, rect.x);
        y = Mathf.Max(y, rect.y);
        Right = Mathf.Min(right, rect.Right);
        Width = Mathf.Max(0, Width);
        Bottom = Mathf.Min(bottom, rect.Bottom);
        Height = Mathf.Max(0, Height);
    }

    // Grows this rectangle so that it also covers rect
    public void Extend(Rectangle rect)
    {
        // Saves the edges before moving the origin, then takes the larger of the two Right and
        // Bottom values, so the union keeps both far edges.
        int right = Right;
        int bottom = Bottom;
        x = Mathf.Min(x, rect.x);
        y = Mathf.Min(y, rect.y);
        Right = Mathf.Max(right, rect.Right);
        Bottom = Mathf.Max(bottom, rect.Bottom);
    }

    public bool IsEmpty()
    {
        // Empty when either dimension is zero or negative.
        return Width <= 0 || !(Height > 0);
    }

    public int Top
    {
        get { return y; }
    }

    public int Left
    {
        get { return x; }
    }

    public int Bottom
    {
        get { return y + Height; }
        set { Height = value - y; }
    }

    public int Right
    {
        get { return x + Width; }
        set { Width = value - x; }
    }

    public void Inflate(int h, int v)
    {
        // Moves each side outward by h or v, so the width grows by 2h; negative values shrink it.
        x -= h;
        Width += h * 2;
        y -= v;
        Height += v * 2;
    }

    public void Offset(int xOffset, int yOffset)
    {
        x += xOffset;
        y += yOffset;
    }

    public bool Intersects(Rectangle rect)
    {
        // Edges that only touch count as intersecting: (0,0,10,10) and (10,0,5,5) return true.
        if (x + Width < rect.x || rect.x + rect.Width < x || y + Height < rect.y || rect.y + rect.Height < y)
            return false;
        return true;
    }
}
