/*
 * Checks annotation models. SetLine and GetLine are tested for how they store a line's two ends
 * and the Flipped flag. The setters clamp font size, opacity and stroke width to fixed ranges.
 * Clone returns a new object that keeps the Id, the geometry and the fields of its kind.
 */
using QuaroLio.App.Models;
using Xunit;

namespace QuaroLio.App.Tests;

public class AnnotationTests
{
    [Fact]
    public void SetLine_keeps_the_direction_through_Flipped()
    {
        var line = new ShapeAnnotation { Shape = ShapeKind.Line };
        line.SetLine(0, 10, 10, 0);
        // From (0,10) to (10,0), GetLine gives (10,0)–(0,10) and Flipped is set.
        Assert.True(line.Flipped);
        Assert.Equal((10.0, 0.0, 0.0, 10.0), line.GetLine());

        // From (12,8) to (2,3), GetLine gives (2,3)–(12,8) and the same call clears Flipped.
        line.SetLine(12, 8, 2, 3);
        Assert.False(line.Flipped);
        Assert.Equal((2.0, 3.0, 12.0, 8.0), line.GetLine());
    }

    [Fact]
    public void Setters_clamp_to_their_ranges()
    {
        // Font size is held to 4–400 pt, opacity to 0.05–1 and stroke width to 0.05–30 mm; values
        // outside a range become its nearest bound.
        var text = new TextAnnotation { FontSizePt = 1000 };
        Assert.Equal(400, text.FontSizePt);
        text.FontSizePt = 2;
        Assert.Equal(4, text.FontSizePt);

        var image = new ImageAnnotation { Opacity = 0 };
        Assert.Equal(0.05, image.Opacity);
        image.Opacity = 1.5;
        Assert.Equal(1.0, image.Opacity);

        var shape = new ShapeAnnotation { StrokeWidthMm = 0.01 };
        Assert.Equal(0.05, shape.StrokeWidthMm);
        shape.StrokeWidthMm = 99;
        Assert.Equal(30, shape.StrokeWidthMm);
    }

    [Fact]
    public void Clone_keeps_id_geometry_and_kind_fields()
    {
        var line = new ShapeAnnotation { Shape = ShapeKind.Line };
        line.SetLine(0, 10, 10, 0);
        var text = new TextAnnotation { Text = "見出し", Bold = true, XMm = 5, YMm = 6, WidthMm = 40, HeightMm = 8 };

        var lineCopy = (ShapeAnnotation)line.Clone();
        var textCopy = (TextAnnotation)text.Clone();

        Assert.Equal(line.Id, lineCopy.Id);
        Assert.Equal(line.GetLine(), lineCopy.GetLine());
        Assert.Equal(text.Id, textCopy.Id);
        Assert.Equal((5.0, 6.0, 40.0, 8.0), (textCopy.XMm, textCopy.YMm, textCopy.WidthMm, textCopy.HeightMm));
        Assert.Equal("見出し", textCopy.Text);
        Assert.True(textCopy.Bold);
        // The Id is equal but the object is new, so editing the copy leaves the original alone.
        Assert.NotSame(text, textCopy);
    }
}
