namespace QuaroLio.App.Models
{
    /// <summary>
    /// Shape annotations use ShapeKind to choose their geometry.
    /// </summary>
    public enum AnnotationKind { Text, Image, Shape }
    public enum ShapeKind { Line, Rectangle, Ellipse }
    public enum StrokeStyle { Solid, Dash, Dot }
    public enum TextAlign { Left, Center, Right }
    public enum FitMode { Contain, Cover, Actual }
}
