/*
 * Keeps a fixed list of standard paper sizes in portrait millimetres and maps arbitrary dimensions
 * onto it. Match puts the shorter side first, then returns the first entry within 2 mm on both
 * sides. Describe and Snap both build on Match. Describe labels a size with its orientation, and
 * Snap returns the catalog dimensions turned back to the input's orientation. Also converts
 * between millimetres and points at 72 per inch.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace QuaroLio.App.Models;

/// <summary>用紙サイズ（mm、縦の標準サイズ）。</summary>
public sealed class PaperSize
{
    public string Name { get; }
    public double WidthMm { get; }
    public double HeightMm { get; }

    public PaperSize(string name, double widthMm, double heightMm)
    {
        Name = name;
        WidthMm = widthMm;
        HeightMm = heightMm;
    }

    /// <summary>
    /// Invariant culture keeps the decimal point a dot in every locale, e.g. "Letter
    /// (215.9×279.4mm)".
    /// </summary>
    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0} ({1:0.#}×{2:0.#}mm)", Name, WidthMm, HeightMm);
}

/// <summary>
/// 定型用紙サイズの目録。
/// </summary>
public static class PaperCatalog
{
    /// <summary>寸法の照合に使う許容差（mm）。</summary>
    private const double Tolerance = 2.0;

    /// <summary>定型サイズの一覧（縦、mm）。</summary>
    public static readonly IReadOnlyList<PaperSize> All = new List<PaperSize>
    {
        new("A3", 297, 420),
        new("A4", 210, 297),
        new("A5", 148, 210),
        new("A6", 105, 148),
        new("B4 (JIS)", 257, 364),
        new("B5 (JIS)", 182, 257),
        new("B6 (JIS)", 128, 182),
        new("B4 (ISO)", 250, 353),
        new("B5 (ISO)", 176, 250),
        new("A3 ノビ", 329, 483),
        new("SRA3", 320, 450),
        new("A2", 420, 594),
        new("はがき", 100, 148),
        new("往復はがき", 148, 200),
        new("長形3号封筒", 120, 235),
        new("長形4号封筒", 90, 205),
        new("洋形長3号", 120, 235),
        new("角形2号封筒", 240, 332),
        new("角形3号封筒", 216, 277),
        new("Letter", 215.9, 279.4),
        new("Legal", 215.9, 355.6),
        new("Tabloid", 279.4, 431.8),
        new("名刺", 55, 91),
    };

    /// <summary>A4。</summary>
    public static PaperSize A4 => All.First(p => p.Name == "A4");
    /// <summary>A3。</summary>
    public static PaperSize A3 => All.First(p => p.Name == "A3");

    /// <summary>単位換算: 1 ポイント = 25.4/72 mm。</summary>
    public const double MmPerPoint = 25.4 / 72.0;
    /// <summary>単位換算: 1 mm = 72/25.4 ポイント。</summary>
    public const double PointPerMm = 72.0 / 25.4;

    /// <summary>寸法から定型サイズを引く。見つからなければ null（縦横は問わない）。</summary>
    public static PaperSize? Match(double widthMm, double heightMm)
    {
        // Sorting the sides lets landscape input match portrait entries; (297, 210) becomes w=210,
        // h=297 and matches A4.
        double w = Math.Min(widthMm, heightMm), h = Math.Max(widthMm, heightMm);
        // List order decides overlaps: 長形3号封筒 and 洋形長3号 are both 120×235, so the earlier one is
        // always returned. Letter (215.9) is 5.9 mm from A4's 210, outside the tolerance, so the
        // two stay distinct.
        return All.FirstOrDefault(p => Math.Abs(p.WidthMm - w) <= Tolerance && Math.Abs(p.HeightMm - h) <= Tolerance);
    }

    /// <summary>用紙サイズの日本語の呼び方（例: "A4 縦"）。</summary>
    public static string Describe(double widthMm, double heightMm)
    {
        // Equal sides count as portrait.
        string orientation = widthMm > heightMm ? "横" : "縦";
        var size = Match(widthMm, heightMm);
        // Unmatched sizes fall back to raw dimensions without orientation, e.g. 150×90 gives
        // "150×90mm".
        return size is null
            ? string.Format(CultureInfo.InvariantCulture, "{0:0.#}×{1:0.#}mm", widthMm, heightMm)
            : size.Name + " " + orientation;
    }

    /// <summary>定型サイズに寄せる（向きから縦横を復元する）。</summary>
    public static (double Width, double Height) Snap(double widthMm, double heightMm)
    {
        var size = Match(widthMm, heightMm);
        if (size is null) return (widthMm, heightMm);
        // Example: (299, 211) is landscape and matches A4, so it snaps to (297, 210).
        return widthMm > heightMm ? (size.HeightMm, size.WidthMm) : (size.WidthMm, size.HeightMm);
    }

    /// <summary>
    /// Example: 210 mm × 72/25.4 ≈ 595.3 pt.
    /// </summary>
    public static double MmToPt(double mm) => mm * PointPerMm;
    public static double PtToMm(double pt) => pt * MmPerPoint;
}
