/*
 * Keeps an overlay's drawing in step with the annotations of whichever page it is bound to.
 * Setting Page detaches the handlers from the old page's annotation collection and its items, then
 * attaches them to the new page. Collection changes move the per-item handlers as items come and
 * go. Any collection change or item property change forces a redraw. OnRender turns the millimetre
 * geometry into pixels and hands the drawing to AnnotationRenderer inside a clip.
 */
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using QuaroLio.App.Models;
using QuaroLio.App.Services;

namespace QuaroLio.App.Controls
{
    /// <summary>
    /// Overlay that paints a page's annotations over its preview.
    ///
    /// Geometry: annotations are stored in millimetres and drawn scaled by
    /// ActualWidth/PaperWidthMm.
    /// </summary>
    public sealed class AnnotationLayer : FrameworkElement
    {
        /// <summary>
        /// AffectsRender redraws when Page is replaced, and OnPageChanged also moves the event
        /// handlers to the new page.
        /// </summary>
        public static readonly DependencyProperty PageProperty =
            DependencyProperty.Register(nameof(Page), typeof(PageItem), typeof(AnnotationLayer),
                new FrameworkPropertyMetadata(null,
                    FrameworkPropertyMetadataOptions.AffectsRender,
                    OnPageChanged));

        public PageItem? Page
        {
            get => (PageItem?)GetValue(PageProperty);
            set => SetValue(PageProperty, value);
        }

        /// <summary>
        /// Hit testing is off, so mouse input passes through the overlay to the elements beneath
        /// it.
        /// </summary>
        public AnnotationLayer() { IsHitTestVisible = false; }

        private static void OnPageChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var layer = (AnnotationLayer)d;
            // Detaching first stops the layer from redrawing on edits to a page it no longer
            // shows.
            layer.Detach(e.OldValue as PageItem);
            layer.Attach(e.NewValue as PageItem);
            layer.InvalidateVisual();
        }

        private void Attach(PageItem? p)
        {
            if (p is null) return;
            p.Annotations.CollectionChanged += OnCollectionChanged;
            foreach (var a in p.Annotations) a.PropertyChanged += OnAnnotationChanged;
        }

        private void Detach(PageItem? p)
        {
            if (p is null) return;
            p.Annotations.CollectionChanged -= OnCollectionChanged;
            foreach (var a in p.Annotations) a.PropertyChanged -= OnAnnotationChanged;
        }

        private void OnCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            // A Replace reports both old and new items, so the item leaving is unhooked and the
            // item arriving is hooked.
            if (e.OldItems is not null)
                foreach (Annotation a in e.OldItems) a.PropertyChanged -= OnAnnotationChanged;
            if (e.NewItems is not null)
                foreach (Annotation a in e.NewItems) a.PropertyChanged += OnAnnotationChanged;
            InvalidateVisual();
        }

        private void OnAnnotationChanged(object? sender, PropertyChangedEventArgs e)
        {
            InvalidateVisual();
        }

        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);

            var p = Page;
            if (p is null || p.Annotations.Count == 0) return;
            // These checks prevent a division by zero or a negative scale, for example before the
            // first layout when ActualWidth is still 0.
            if (ActualWidth <= 0 || p.PaperWidthMm <= 0) return;

            // For example, 793.7 px across a 210 mm page gives about 3.78 px per mm.
            double sx = ActualWidth / p.PaperWidthMm;

            // Clip to the page.
            dc.PushClip(new RectangleGeometry(new Rect(0, 0, ActualWidth, ActualHeight)));
            AnnotationRenderer.DrawWpf(dc, p.Annotations, sx, AssetImages.Get, 1.0);
            // Pop removes the clip pushed above; each push needs a matching pop.
            dc.Pop();
        }
    }

    public enum AnnotationTool { Select, Text, Image, Line, Rectangle, Ellipse, Eraser, TextPick }
}
