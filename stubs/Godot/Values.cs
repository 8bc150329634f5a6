/*
 * Stand-in for the Godot engine: the value types, maths helpers, font and mouse buttons that the
 * client uses. Nothing is rendered, so Color and Font only carry what the client gives them.
 */
using System;
using System.Globalization;

namespace Godot;

public struct Vector2
{
    public float X, Y;

    public Vector2(float x, float y) { X = x; Y = y; }

    public static Vector2 Zero => new(0, 0);
    public static Vector2 One => new(1, 1);

    public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.X + b.X, a.Y + b.Y);
    public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.X - b.X, a.Y - b.Y);
    public static Vector2 operator *(Vector2 a, float s) => new(a.X * s, a.Y * s);

    public float DistanceTo(Vector2 to) => MathF.Sqrt((X - to.X) * (X - to.X) + (Y - to.Y) * (Y - to.Y));
}

public struct Rect2
{
    public Vector2 Position, Size;

    public Rect2(Vector2 position, Vector2 size) { Position = position; Size = size; }

    /// <summary>
    /// The same rectangle with a non-negative size, its position moved to the top-left corner.
    /// </summary>
    public Rect2 Abs() => new(new Vector2(Math.Min(Position.X, Position.X + Size.X), Math.Min(Position.Y, Position.Y + Size.Y)),
        new Vector2(Math.Abs(Size.X), Math.Abs(Size.Y)));
}

public struct Color
{
    public float R, G, B, A;

    public Color(float r, float g, float b, float a = 1) { R = r; G = g; B = b; A = a; }

    public Color(Color c, float a) : this(c.R, c.G, c.B, a) { }

    /// <summary>
    /// Reads "rrggbb" or "rrggbbaa", with or without a leading '#'.
    /// </summary>
    public Color(string hex)
    {
        hex = hex.TrimStart('#');
        float Part(int i) => int.Parse(hex.Substring(i * 2, 2), NumberStyles.HexNumber) / 255f;
        R = Part(0); G = Part(1); B = Part(2); A = hex.Length >= 8 ? Part(3) : 1;
    }
}

public static class Colors
{
    public static Color White => new(1, 1, 1);
}

public static class Mathf
{
    public const float Tau = MathF.PI * 2;

    public static float Min(float a, float b) => MathF.Min(a, b);
    public static float Cos(float s) => MathF.Cos(s);
    public static float Sin(float s) => MathF.Sin(s);
}

public class Font { }

public static class ThemeDB
{
    public static Font FallbackFont { get; } = new();
}

public enum MouseButton { None, Left, Right }
