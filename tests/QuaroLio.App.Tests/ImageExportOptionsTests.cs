/*
 * Checks ImageExportOptions' pixel estimate and its file names: a three-digit, one-based suffix
 * only for several pages, and "page" for a blank base name.
 */
using QuaroLio.App.Models;
using QuaroLio.App.Services;
using Xunit;

namespace QuaroLio.App.Tests;

public class ImageExportOptionsTests
{
    [Fact]
    public void EstimatePixels_of_A4_at_200_dpi()
    {
        var options = new ImageExportOptions { Dpi = 200 };
        // 210 / 25.4 × 200 = 1653.5 rounds to 1654; 297 / 25.4 × 200 = 2338.6 rounds to 2339.
        Assert.Equal((1654, 2339), options.EstimatePixels(new PageItem { PaperWidthMm = 210, PaperHeightMm = 297 }));
    }

    [Fact]
    public void File_names_are_numbered_only_for_several_pages()
    {
        var jpeg = new ImageExportOptions { BaseName = "見積書" };
        Assert.Equal("見積書.jpg", jpeg.FileName(0, 1));
        Assert.Equal("見積書_002.jpg", jpeg.FileName(1, 3));

        var png = new ImageExportOptions { Format = ImageFormatKind.Png, BaseName = "  " };
        Assert.Equal("page.png", png.FileName(0, 1));
        Assert.Equal("page_001.png", png.FileName(0, 2));
    }
}
