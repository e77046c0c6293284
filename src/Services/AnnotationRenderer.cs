/*
 * Paints annotations into a DrawingContext in collection order, so later ones cover earlier ones.
 * Each millimetre box is scaled by pxPerMm, e.g. 10 mm at 3.78 px/mm is 37.8 px, and the drawing
 * routine is chosen by annotation type. Colours are "#AARRGGBB" strings turned into frozen
 * brushes, and an empty colour draws nothing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using QuaroLio.App.Models;

namespace QuaroLio.App.Services;

/// <summary>
/// Draws annotations with WPF, each at its millimetre box times the scale.
/// </summary>
public static class AnnotationRenderer
{
    public static void DrawWpf(DrawingContext dc, IEnumerable<Annotation> annotations, double pxPerMm,
        Func<string, ImageSource?> assetLookup, double pixelsPerDip)
    {
        foreach (var a in annotations)
        {
            var box = new Rect(a.XMm * pxPerMm, a.YMm * pxPerMm, a.WidthMm * pxPerMm, a.HeightMm * pxPerMm);
            switch (a)
            {
                case TextAnnotation t:
                    DrawText(dc, t, box, pxPerMm, pixelsPerDip);
                    break;
                // An image whose asset lookup returns null is skipped without an error.
                case ImageAnnotation i when assetLookup(i.AssetId) is { } image:
                    // Opacity is pushed only around this one image and popped right after, so it
                    // does not leak into later annotations.
                    dc.PushOpacity(i.Opacity);
                    dc.DrawImage(image, box);
                    dc.Pop();
                    break;
                case ShapeAnnotation s:
                    DrawShape(dc, s, box, pxPerMm);
                    break;
            }
        }
    }

    /// <summary>A brush of a "#AARRGGBB" colour; null when none is set.</summary>
    private static Brush? BrushOf(string? color)
    {
        if (string.IsNullOrEmpty(color)) return null;
        // ColorConverter throws on text it cannot parse.
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
        // Frozen brushes can be shared and drawn more cheaply.
        brush.Freeze();
        return brush;
    }

    private static void DrawText(DrawingContext dc, TextAnnotation t, Rect box, double pxPerMm, double pixelsPerDip)
    {
        var border = BrushOf(t.BorderColor);
        var background = BrushOf(t.Background);
        // A rectangle is drawn only when there is a fill or a border to show.
        if (background != null || border != null)
            dc.DrawRectangle(background, border == null ? null : new Pen(border, t.BorderWidthMm * pxPerMm), box);

        double pad = t.PaddingMm * pxPerMm;
        // Points become millimetres and then pixels, matching how FitText measured the box in
        // millimetres.
        var text = new FormattedText(t.Text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, TypefaceOf(t),
            t.FontSizePt * PaperCatalog.MmPerPoint * pxPerMm, BrushOf(t.Foreground) ?? Brushes.Black, pixelsPerDip)
        {
            MaxTextWidth = Math.Max(1, box.Width - 2 * pad),
            TextAlignment = t.Align switch
            {
                TextAlign.Center => TextAlignment.Center,
                TextAlign.Right => TextAlignment.Right,
                _ => TextAlignment.Left,
            },
        };
        // Starts inside the padding; MaxTextWidth is kept at least 1 so a box narrower than its
        // padding still gives a valid width.
        dc.DrawText(text, new Point(box.X + pad, box.Y + pad));
    }

    /// <summary>The typeface of a text annotation (its family, bold and italic).</summary>
    public static Typeface TypefaceOf(TextAnnotation t)
        => new(new FontFamily(t.FontFamily), t.Italic ? FontStyles.Italic : FontStyles.Normal,
            t.Bold ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal);

    private static void DrawShape(DrawingContext dc, ShapeAnnotation s, Rect box, double pxPerMm)
    {
        var pen = new Pen(BrushOf(s.StrokeColor), s.StrokeWidthMm * pxPerMm)
        {
            DashStyle = s.Dash switch
            {
                StrokeStyle.Dash => DashStyles.Dash,
                StrokeStyle.Dot => DashStyles.Dot,
                _ => DashStyles.Solid,
            },
            // Round caps keep the zero-length dashes of a dotted line visible.
            DashCap = PenLineCap.Round,
        };
        switch (s.Shape)
        {
            case ShapeKind.Line:
                // A line uses its stored endpoints, not its box, since the box only bounds it.
                var (x1, y1, x2, y2) = s.GetLine();
                dc.DrawLine(pen, new Point(x1 * pxPerMm, y1 * pxPerMm), new Point(x2 * pxPerMm, y2 * pxPerMm));
                break;
            case ShapeKind.Rectangle:
                dc.DrawRectangle(BrushOf(s.FillColor), pen, box);
                break;
            case ShapeKind.Ellipse:
                // Centre and radii come from the box, so the ellipse fills it.
                dc.DrawEllipse(BrushOf(s.FillColor), pen, new Point(box.X + box.Width / 2, box.Y + box.Height / 2),
                    box.Width / 2, box.Height / 2);
                break;
        }
    }
}
