/*
 * Defines the annotation, shape, stroke, alignment and fit options, plus the abstract base for
 * anything placed on a page. The base holds a millimetre box and raises PropertyChanged from its
 * setters only when a value actually changes. Subclasses supply Kind and Clone, and use CopyBaseTo
 * to carry over the Id and the box.
 */
namespace QuaroLio.App.Models
{
    public enum AnnotationKind { Text, Image, Shape }
    public enum ShapeKind { Line, Rectangle, Ellipse }
    public enum StrokeStyle { Solid, Dash, Dot }
    public enum TextAlign { Left, Center, Right }
    public enum FitMode { Contain, Cover, Actual }

    /// <summary>
    /// Base of everything placed on a page. Position and size are in millimetres.
    /// </summary>
    public abstract class Annotation : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// These are the backing fields for XMm, YMm, WidthMm and HeightMm.
        /// </summary>
        private double _x, _y, _w, _h;

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

        /// <summary>Clones keep it, so undo snapshots can select by it.</summary>
        public string Id { get; set; } = System.Guid.NewGuid().ToString("N");

        /// <summary>
        /// The inequality check skips notification, so setting XMm from 10 to 10 raises nothing.
        /// </summary>
        public double XMm { get => _x; set { if (_x != value) { _x = value; Raise(nameof(XMm)); } } }
        public double YMm { get => _y; set { if (_y != value) { _y = value; Raise(nameof(YMm)); } } }
        public double WidthMm { get => _w; set { if (_w != value) { _w = value; Raise(nameof(WidthMm)); } } }
        public double HeightMm { get => _h; set { if (_h != value) { _h = value; Raise(nameof(HeightMm)); } } }

        public abstract AnnotationKind Kind { get; }
        /// <summary>Smallest side length the editor keeps.</summary>
        public virtual double MinSizeMm => 3;

        public abstract Annotation Clone();

        protected void CopyBaseTo(Annotation target)
        {
            target.Id = Id;
            // Writing through the setters raises PropertyChanged on the target for every box value
            // that differs.
            target.XMm = XMm;
            target.YMm = YMm;
            target.WidthMm = WidthMm;
            target.HeightMm = HeightMm;
        }

        /// <summary>
        /// With no subscribers PropertyChanged is null, and the call does nothing.
        /// </summary>
        protected void Raise(string name) => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
    }
}
