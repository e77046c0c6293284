/*
 * One line of extracted text placed in page millimetres, with font details and geometry helpers
 * for hit-testing.
 */
using System;
using System.Windows;

namespace QuaroLio.App.Models;

/// <summary>テキストの 1 行ブロック。</summary>
public sealed class TextBlockInfo
{
    public double XMm { get; set; }
    public double YMm { get; set; }
    public double WidthMm { get; set; }
    public double HeightMm { get; set; }
    public string Text { get; set; } = "";
    public double FontSizePt { get; set; } = 12;
    public string FontName { get; set; } = "";
    public string FontFamily { get; set; } = "";
    public double BaselineMm { get; set; }
    public bool Bold { get; set; }
    public bool Italic { get; set; }

    /// <summary>
    /// Each side is at least 0.1 mm so an empty block still has area; Center and HitTest use the
    /// raw sizes.
    /// </summary>
    public Rect Bounds => new(XMm, YMm, Math.Max(0.1, WidthMm), Math.Max(0.1, HeightMm));
    public Point Center => new(XMm + WidthMm / 2, YMm + HeightMm / 2);
    /// <summary>
    /// Example: XMm=10, WidthMm=20 accepts x from 9.4 to 30.6 with the default pad.
    /// </summary>
    public bool HitTest(double xMm, double yMm, double padMm = 0.6)
        => xMm >= XMm - padMm && xMm <= XMm + WidthMm + padMm && yMm >= YMm - padMm && yMm <= YMm + HeightMm + padMm;

    /// <summary>
    /// Shallow copy, but every property is a value type or string.
    /// </summary>
    public TextBlockInfo Clone() => (TextBlockInfo)MemberwiseClone();
}
