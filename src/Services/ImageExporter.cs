/*
 * Renders each page in list order with its annotations at the chosen DPI, then encodes and writes
 * it in a background task, one file per page under the output folder. Before encoding, the frame
 * may be converted to 8-bit gray. It is then saved as PNG or JPEG, with JPEG taking the quality
 * setting. Progress is reported before each page. Cancellation is checked between pages and is
 * also passed to Task.Run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using QuaroLio.App.Models;

namespace QuaroLio.App.Services;

/// <summary>
/// Writes pages, with their annotations, as JPEG or PNG files.
/// </summary>
public static class ImageExporter
{
    /// <summary>Renders on the calling (UI) thread, encodes and writes off it; returns the written paths.</summary>
    public static async Task<List<string>> ExportAsync(BookDocument book, List<PageItem> pages,
        ImageExportOptions options, IProgress<string> progress, CancellationToken token)
    {
        Directory.CreateDirectory(options.OutputDirectory);
        var files = new List<string>();
        for (int i = 0; i < pages.Count; i++)
        {
            token.ThrowIfCancellationRequested();
            progress.Report($"{i + 1} / {pages.Count} ページ目を書き出しています…");
            // Rendered here rather than inside Task.Run; Render returns a frozen bitmap, which the
            // worker lambda can then read.
            var bitmap = XpsPages.Render(book, pages[i], options.Dpi, true);
            var path = Path.Combine(options.OutputDirectory, options.FileName(i, pages.Count));
            await Task.Run(() =>
            {
                BitmapSource frame = options.Grayscale
                    ? new FormatConvertedBitmap(bitmap, PixelFormats.Gray8, null, 0)
                    : bitmap;
                BitmapEncoder encoder = options.Format == ImageFormatKind.Png
                    ? new PngBitmapEncoder()
                    : new JpegBitmapEncoder { QualityLevel = options.Quality };
                encoder.Frames.Add(BitmapFrame.Create(frame));
                using var stream = File.Create(path);
                encoder.Save(stream);
            }, token);
            // Added only after the save has finished, so the list holds only files that were
            // written completely.
            files.Add(path);
        }
        return files;
    }
}
