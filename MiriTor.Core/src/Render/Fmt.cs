using System.Collections.Generic;
using System.Drawing;

namespace MiriTor.Core.Render
{
    /// <summary>A shape's resolved line, as StyleResolver.Line gives it.</summary>
    public sealed class LineFmt
    {
        public bool Visible = true;
        public int Pattern = 1;
        public Color Color = Color.Black;
        /// <summary>Inches; the theme's default line, 1/96 inch, unless a cell or the theme says otherwise.</summary>
        public double Weight = 1.0 / 96.0;
        public int BeginArrow, EndArrow, BeginSize = 2, EndSize = 2;
        public int Cap;
    }

    /// <summary>A shape's resolved fill; Stops is set for a gradient.</summary>
    public sealed class FillFmt
    {
        public bool Visible = true;
        public int Pattern = 1;
        public Color Fore = Color.White, Back = Color.White;
        public List<KeyValuePair<double, Color>> Stops;
        public double AngleDeg;
        public bool Radial;
    }

    /// <summary>A shape's resolved shadow; offsets in inches, y upward.</summary>
    public sealed class ShadowFmt
    {
        public bool Visible;
        public Color Color = Color.Gray;
        public double OffX, OffY;
    }

    /// <summary>Character format of one text run; SizePt in points.</summary>
    public sealed class CharFmt
    {
        public string Font = "Calibri";
        public double SizePt = 12;
        public Color Color = Color.Black;
        public bool Bold, Italic, Underline, Strike, SmallCaps, AllCaps;
        public int Pos = FmtPos.Normal;

        /// <summary>What makes two runs need different fonts: the face and its style.</summary>
        public string Key => Font + "|" + (Bold ? "b" : "") + (Italic ? "i" : "") + (Underline ? "u" : "") + (Strike ? "s" : "");
    }

    /// <summary>Paragraph format; indents and spacing in inches, SpLine negative for a multiple.</summary>
    public sealed class ParaFmt
    {
        public int Align = 1;
        public double IndFirst, IndLeft, IndRight, SpBefore, SpAfter;
        public double SpLine = -1.2;
        public int Bullet = MiriTor.Core.Render.Bullet.None;
        public string BulletStr;
    }

    /// <summary>Values of CharFmt.Pos, as the VSD reader writes the Pos cell.</summary>
    public static class FmtPos
    {
        public const int Normal = 0, Super = 1, Sub = 2;
    }

    /// <summary>Values of ParaFmt.Bullet.</summary>
    public static class Bullet
    {
        public const int None = 0;
    }
}
