/*
 * Text box model carrying content, font, colours, alignment, border and padding. Each notifying
 * setter compares with the stored value and calls Raise only on a change, while PaddingMm and
 * AutoSize are plain properties that raise nothing. Colours are kept as strings, and Background
 * and BorderColor may be null. Clone builds a copy through the same setters before CopyBaseTo adds
 * base state.
 */
namespace QuaroLio.App.Models;

/// <summary>
/// A positioned text box.
/// </summary>
public sealed class TextAnnotation : Annotation
{
    private string _text = "";
    private string _fontFamily = "Yu Gothic UI";
    private double _fontSizePt = 12;
    private bool _bold, _italic;
    private string _foreground = "#FF000000";
    private string? _background;
    private TextAlign _align;
    private string? _border;
    private double _borderWidthMm = 0.3;

    public double PaddingMm { get; set; } = 1.0;
    public bool AutoSize { get; set; } = true;

    public override AnnotationKind Kind => AnnotationKind.Text;

    public string Text
    {
        get => _text;
        // Null is stored as an empty string, but assigning null to empty text still raises, since
        // null differs from empty in the comparison.
        set { if (_text != value) { _text = value ?? ""; Raise(nameof(Text)); } }
    }

    public string FontFamily
    {
        get => _fontFamily;
        set { if (_fontFamily != value) { _fontFamily = value; Raise(nameof(FontFamily)); } }
    }

    /// <summary>Point size (1pt = 1/72 inch).</summary>
    public double FontSizePt
    {
        get => _fontSizePt;
        // Clamps to 4–400 points before comparing, so 2 stores 4, and setting 500 twice raises
        // only once.
        set { double v = System.Math.Clamp(value, 4, 400); if (System.Math.Abs(_fontSizePt - v) > 1e-6) { _fontSizePt = v; Raise(nameof(FontSizePt)); } }
    }

    public bool Bold
    {
        get => _bold;
        set { if (_bold != value) { _bold = value; Raise(nameof(Bold)); } }
    }

    public bool Italic
    {
        get => _italic;
        set { if (_italic != value) { _italic = value; Raise(nameof(Italic)); } }
    }

    public string Foreground
    {
        get => _foreground;
        set { if (_foreground != value) { _foreground = value; Raise(nameof(Foreground)); } }
    }

    public string? Background
    {
        get => _background;
        set { if (_background != value) { _background = value; Raise(nameof(Background)); } }
    }

    public TextAlign Align
    {
        get => _align;
        set { if (_align != value) { _align = value; Raise(nameof(Align)); } }
    }

    public string? BorderColor
    {
        get => _border;
        set { if (_border != value) { _border = value; Raise(nameof(BorderColor)); } }
    }

    /// <summary>Border thickness in millimetres.</summary>
    public double BorderWidthMm
    {
        get => _borderWidthMm;
        // Unlike the font size, the width is not clamped; only changes over 1e-6 mm notify.
        set { if (System.Math.Abs(_borderWidthMm - value) > 1e-6) { _borderWidthMm = value; Raise(nameof(BorderWidthMm)); } }
    }

    public override Annotation Clone()
    {
        // Copying through the setters reapplies the font-size clamp, which leaves an already
        // clamped value unchanged.
        var c = new TextAnnotation
        {
            AutoSize = AutoSize, Text = Text, FontFamily = FontFamily, FontSizePt = FontSizePt,
            Bold = Bold, Italic = Italic, Foreground = Foreground, Background = Background,
            Align = Align, BorderColor = BorderColor, BorderWidthMm = BorderWidthMm, PaddingMm = PaddingMm
        };
        CopyBaseTo(c);
        return c;
    }
}
