/*
 * A drawn shape annotation whose setters raise a change notification only when the value really
 * changes. A line is stored as a bounding box plus the Flipped flag. SetLine turns two endpoints
 * into that box and flag, and GetLine rebuilds the endpoints from them. Clone copies the shape
 * settings and then the base-class state.
 */
namespace QuaroLio.App.Models;

/// <summary>図形（線 / 矩形 / 楕円 / 矢印）。位置・寸法はミリ単位。</summary>
public sealed class ShapeAnnotation : Annotation
{
    private ShapeKind _shape = ShapeKind.Rectangle;
    private string _stroke = "#FF000000";
    private double _strokeWidthMm = 0.5;
    private string? _fill;
    private StrokeStyle _dash;
    private bool _flipped;

    public override AnnotationKind Kind => AnnotationKind.Shape;
    public override double MinSizeMm => Shape == ShapeKind.Line ? 0.2 : 3;

    public ShapeKind Shape { get => _shape; set { if (_shape != value) { _shape = value; Raise(nameof(Shape)); } } }
    public string StrokeColor { get => _stroke; set { if (_stroke != value) { _stroke = value; Raise(nameof(StrokeColor)); } } }
    /// <summary>
    /// Values are clamped to 0.05–30 mm before comparing, so setting 50 stores 30. A difference
    /// under 1e-6 is treated as no change and raises nothing.
    /// </summary>
    public double StrokeWidthMm { get => _strokeWidthMm; set { var v = System.Math.Clamp(value, 0.05, 30.0); if (System.Math.Abs(_strokeWidthMm - v) > 1e-6) { _strokeWidthMm = v; Raise(nameof(StrokeWidthMm)); } } }
    /// <summary>塗りつぶし色。</summary>
    public string? FillColor { get => _fill; set { if (_fill != value) { _fill = value; Raise(nameof(FillColor)); } } }
    public StrokeStyle Dash { get => _dash; set { if (_dash != value) { _dash = value; Raise(nameof(Dash)); } } }
    /// <summary>矩形と逆向き（右上がり）の対角線で作った線か。</summary>
    public bool Flipped { get => _flipped; set { if (_flipped != value) { _flipped = value; Raise(nameof(Flipped)); } } }

    /// <summary>線の始点・終点を返す。</summary>
    public (double X1, double Y1, double X2, double Y2) GetLine()
        => Flipped ? (XMm + WidthMm, YMm, XMm, YMm + HeightMm) : (XMm, YMm, XMm + WidthMm, YMm + HeightMm);

    /// <summary>2 点から線の境界ボックスと向きを設定する。</summary>
    public void SetLine(double x1, double y1, double x2, double y2)
    {
        XMm = System.Math.Min(x1, x2);
        YMm = System.Math.Min(y1, y2);
        WidthMm = System.Math.Abs(x2 - x1);
        HeightMm = System.Math.Abs(y2 - y1);
        // A negative product means one axis rises while the other falls. (0,10)→(10,0) gives -100,
        // so Flipped is set and GetLine returns (10,0,0,10). Direction is not kept: (10,10)→(0,0)
        // comes back as (0,0,10,10).
        Flipped = (x2 - x1) * (y2 - y1) < 0;   // 右上がりの対角線
    }

    public override Annotation Clone()
    {
        // The initializer goes through the setters, so the copy gets the same clamping and
        // notifications.
        var c = new ShapeAnnotation
        {
            Shape = Shape,
            StrokeColor = StrokeColor,
            StrokeWidthMm = StrokeWidthMm,
            FillColor = FillColor,
            Dash = Dash,
            Flipped = Flipped,
        };
        // Base-class state is copied after the shape settings.
        CopyBaseTo(c);
        return c;
    }
}
