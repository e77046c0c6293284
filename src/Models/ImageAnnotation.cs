/*
 * Holds a page picture's asset reference, opacity and source aspect ratio; AssetId and Opacity
 * call Raise only on a real change, and Clone copies all three plus base state via CopyBaseTo.
 */
namespace QuaroLio.App.Models;

/// <summary>
/// A picture placed on a page.
/// </summary>
public sealed class ImageAnnotation : Annotation
{
    private string _assetId = "";
    private double _opacity = 1.0;

    /// <summary>Width / height of the source picture.</summary>
    public double AspectRatio { get; set; } = 1.0;

    public override AnnotationKind Kind => AnnotationKind.Image;

    public string AssetId
    {
        get => _assetId;
        set { if (_assetId != value) { _assetId = value; Raise(nameof(AssetId)); } }
    }

    public double Opacity
    {
        get => _opacity;
        // Clamps to 0.05–1.0, so 0 stores 0.05; changes under 1e-6 raise nothing.
        set { double v = System.Math.Clamp(value, 0.05, 1.0); if (System.Math.Abs(_opacity - v) > 1e-6) { _opacity = v; Raise(nameof(Opacity)); } }
    }

    public override Annotation Clone()
    {
        var c = new ImageAnnotation { AssetId = AssetId, Opacity = Opacity, AspectRatio = AspectRatio };
        CopyBaseTo(c);
        return c;
    }
}
