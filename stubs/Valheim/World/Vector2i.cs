// Stand-in for Valheim's Vector2i (integer pair for zones and inventory slots): written from the plug-in's calls.
using System;

/// <summary>
/// Integer pair that compares field by field, hashes by multiply-and-xor, and prints as "(x, y)".
/// </summary>
public struct Vector2i : IEquatable<Vector2i>
{
    public static readonly Vector2i zero = new Vector2i(0, 0);

    public int x;
    public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }

    public bool Equals(Vector2i other)
    {
        return x == other.x && y == other.y;
    }

    public override bool Equals(object other)
    {
        return other is Vector2i v && Equals(v);
    }

    public override int GetHashCode()
    {
        return x * 73856093 ^ y * 19349663;
    }

    public static bool operator ==(Vector2i a, Vector2i b)
    {
        return a.x == b.x && a.y == b.y;
    }

    public static bool operator !=(Vector2i a, Vector2i b)
    {
        return !(a == b);
    }

    public override string ToString()
    {
        return "(" + x + ", " + y + ")";
    }
}
