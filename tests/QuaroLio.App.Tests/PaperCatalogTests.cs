/*
 * Checks PaperCatalog. Match accepts 210.5 × 296.5 as A4, keeps Letter separate and returns null
 * for an uncatalogued size. Describe adds 横 or 縦 for the orientation, or gives plain millimetres.
 * Snap keeps a page's orientation.
 */
using QuaroLio.App.Models;
using Xunit;

namespace QuaroLio.App.Tests;

public class PaperCatalogTests
{
    [Fact]
    public void Match_keeps_Letter_apart_from_A4()
    {
        Assert.Equal("A4", PaperCatalog.Match(210.5, 296.5)?.Name);
        Assert.Equal("Letter", PaperCatalog.Match(215.9, 279.4)?.Name);
        Assert.Null(PaperCatalog.Match(213, 288));
    }

    [Fact]
    public void Describe_names_the_size_and_orientation()
    {
        Assert.Equal("A4 横", PaperCatalog.Describe(297, 210));
        Assert.Equal("A4 縦", PaperCatalog.Describe(210, 297));
        Assert.Equal("100×100mm", PaperCatalog.Describe(100, 100));
    }

    [Fact]
    public void Snap_keeps_a_landscape_page_landscape()
    {
        Assert.Equal((297.0, 210.0), PaperCatalog.Snap(296, 211));
        // 123 × 45 matches no paper and comes back unchanged.
        Assert.Equal((123.0, 45.0), PaperCatalog.Snap(123, 45));
    }
}
