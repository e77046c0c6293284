using System;
using QuaroLio.App.Models;

namespace QuaroLio.App.Services;

/// <summary>
/// Settings of one image export, as ImageExportWindow sets them.
/// </summary>
public sealed class ImageExportOptions
{
    public ImageFormatKind Format { get; set; }
    public int Dpi { get; set; } = 200;
    /// <summary>JPEG quality, 1–100.</summary>
    public int Quality { get; set; } = 90;
    public bool Grayscale { get; set; }
    public string OutputDirectory { get; set; } = "";
    /// <summary>File name without extension; "page" when blank.</summary>
    public string BaseName { get; set; } = "";

    public string Extension => Format == ImageFormatKind.Png ? ".png" : ".jpg";

    /// <summary>Pixel size of the page at Dpi.</summary>
    public (int Width, int Height) EstimatePixels(PageItem page)
        => ((int)Math.Round(page.PaperWidthMm / 25.4 * Dpi), (int)Math.Round(page.PaperHeightMm / 25.4 * Dpi));

    /// <summary>File name of page <paramref name="index"/> (from 0) of <paramref name="count"/>; "_001"… only for several pages.</summary>
    public string FileName(int index, int count)
    {
        var name = string.IsNullOrWhiteSpace(BaseName) ? "page" : BaseName;
        return count == 1 ? name + Extension : $"{name}_{index + 1:000}{Extension}";
    }
}
