/*
 * Opens XPS files, adds each as a source of the book and keeps its package and paginator in a
 * static table by source id. Later calls render a page or read its text from that same open
 * document. Import converts each page's size from DIPs to millimetres before snapping it to a
 * paper size. Render draws white paper, the page visual and, optionally, the annotations into a
 * bitmap. TextBlocks walks the page's visual tree for Glyphs elements and reports each one as a
 * box in millimetres. Render and TextBlocks throw KeyNotFoundException for a page whose source was
 * not imported in this process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Xps.Packaging;
using QuaroLio.App.Models;

namespace QuaroLio.App.Services;

/// <summary>
/// Pages of XPS documents (print jobs or files). Use on the UI thread; documents stay open
/// while the book uses them.
/// </summary>
public static class XpsPages
{
    /// <summary>
    /// A DIP is 1/96 inch, so this is about 0.2646 mm; a page 793.7 DIP wide comes out as 210 mm.
    /// </summary>
    private const double MmPerDip = 25.4 / 96;
    /// <summary>Open documents by SourceDocument.Id; the document is kept so its package stays open.</summary>
    private static readonly Dictionary<string, (XpsDocument Document, DocumentPaginator Pages)> Open = new();

    /// <summary>Opens the document, adds it to book.Sources and returns a page for each of its pages.</summary>
    public static List<PageItem> Import(BookDocument book, string path)
    {
        var xps = new XpsDocument(path, FileAccess.Read);
        DocumentPaginator paginator;
        try
        {
            paginator = xps.GetFixedDocumentSequence()?.DocumentPaginator
                ?? throw new InvalidDataException("XPS 文書にページがありません。");
        }
        catch
        {
            // Closes the package when the document has no page sequence or reading it fails, so a
            // failed import does not leave it open.
            xps.Close();
            throw;
        }
        var source = new SourceDocument { Path = path, DisplayName = Path.GetFileNameWithoutExtension(path) };
        book.Sources.Add(source);
        Open[source.Id] = (xps, paginator);

        var pages = new List<PageItem>();
        for (int i = 0; i < paginator.PageCount; i++)
        {
            var size = paginator.GetPage(i).Size;
            // Snap works in millimetres, so the DIP size is converted first.
            var (w, h) = PaperCatalog.Snap(size.Width * MmPerDip, size.Height * MmPerDip);
            pages.Add(new PageItem { SourceId = source.Id, PageIndex = i, PaperWidthMm = w, PaperHeightMm = h });
        }
        return pages;
    }

    /// <summary>The page on white at <paramref name="dpi"/>, with its annotations when asked.</summary>
    public static BitmapSource Render(BookDocument book, PageItem page, double dpi, bool withAnnotations)
    {
        var docPage = Open[page.SourceId].Pages.GetPage(page.PageIndex);
        // The paper rectangle is in DIPs, the unit of the page visual and of the annotation
        // drawing, so the mm sizes are divided by MmPerDip.
        var paper = new Rect(0, 0, page.PaperWidthMm / MmPerDip, page.PaperHeightMm / MmPerDip);
        // Pixels are inches × dpi: 210 mm at 200 dpi is 8.27 in × 200 = 1653.5, rounded to 1654.
        // With the bitmap's DPI set to dpi, the 96-DPI visuals are scaled to fill it.
        var bitmap = new RenderTargetBitmap((int)Math.Round(page.PaperWidthMm / 25.4 * dpi),
            (int)Math.Round(page.PaperHeightMm / 25.4 * dpi), dpi, dpi, PixelFormats.Pbgra32);

        var white = new DrawingVisual();
        using (var dc = white.RenderOpen()) dc.DrawRectangle(Brushes.White, null, paper);
        // The white sheet goes in first, so areas the page leaves transparent come out white; the
        // annotations are rendered last, on top.
        bitmap.Render(white);
        bitmap.Render(docPage.Visual);
        if (withAnnotations)
        {
            var notes = new DrawingVisual();
            using (var dc = notes.RenderOpen())
                AnnotationRenderer.DrawWpf(dc, page.Annotations, 1 / MmPerDip, AssetImages.Get, dpi / 96);
            bitmap.Render(notes);
        }
        // Freezing makes the bitmap usable from other threads, as ImageExporter needs when it
        // encodes off the UI thread.
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>The page's printed text lines (its Glyphs elements), in mm.</summary>
    public static List<TextBlockInfo> TextBlocks(BookDocument book, PageItem page)
    {
        var root = Open[page.SourceId].Pages.GetPage(page.PageIndex).Visual;
        var blocks = new List<TextBlockInfo>();
        foreach (var glyphs in GlyphsIn(root))
        {
            // Glyphs with no visible text are skipped, so only printed lines become blocks.
            if (string.IsNullOrWhiteSpace(glyphs.UnicodeString)) continue;
            var run = glyphs.ToGlyphRun();
            var face = run.GlyphTypeface;
            double em = glyphs.FontRenderingEmSize;
            // The transform to the page root includes the transforms of every canvas between it
            // and the Glyphs element.
            var toPage = glyphs.TransformToAncestor(root);
            // The line's box: from the ascent above the baseline origin, the advances wide, a line high.
            var box = toPage.TransformBounds(new Rect(glyphs.OriginX, glyphs.OriginY - face.Baseline * em,
                run.AdvanceWidths.Sum(), face.Height * em));
            blocks.Add(new TextBlockInfo
            {
                XMm = box.X * MmPerDip,
                YMm = box.Y * MmPerDip,
                WidthMm = box.Width * MmPerDip,
                HeightMm = box.Height * MmPerDip,
                Text = glyphs.UnicodeString.Trim(),
                FontSizePt = em * 72 / 96,
                FontName = face.Win32FamilyNames.Values.FirstOrDefault() ?? "",
                FontFamily = face.FamilyNames.Values.FirstOrDefault() ?? "",
                BaselineMm = toPage.Transform(new Point(glyphs.OriginX, glyphs.OriginY)).Y * MmPerDip,
                Bold = face.Weight.ToOpenTypeWeight() >= FontWeights.SemiBold.ToOpenTypeWeight()
                       || glyphs.StyleSimulations.HasFlag(StyleSimulations.BoldSimulation),
                Italic = face.Style != FontStyles.Normal
                         || glyphs.StyleSimulations.HasFlag(StyleSimulations.ItalicSimulation),
            });
        }
        return blocks;
    }

    /// <summary>
    /// Walks depth-first, yielding an element before its children, so blocks come in visual-tree
    /// order.
    /// </summary>
    private static IEnumerable<Glyphs> GlyphsIn(DependencyObject element)
    {
        if (element is Glyphs glyphs) yield return glyphs;
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(element); i++)
            foreach (var child in GlyphsIn(VisualTreeHelper.GetChild(element, i)))
                yield return child;
    }
}
