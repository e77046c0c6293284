/*
 * Runs the editing window for a book of pages. It shows one page at paper size with an annotation
 * layer over it, and lets the chosen tool select, move, add, draw, erase or pick annotations.
 * Every change is one undo step: a snapshot of the book is taken before the change and pushed onto
 * the undo manager, and a drag pushes its snapshot only when released. Print jobs land in the
 * spool folder and are noticed by a file watcher. Each job is waited on until its writer lets go,
 * then either forwarded to another running copy or moved into this copy's work folder and imported
 * as pages.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using QuaroLio.App.Controls;
using QuaroLio.App.Models;
using QuaroLio.App.Services;
using QuaroLio.App.Views;

namespace QuaroLio.App
{
    /// <summary>
    /// 編集画面。本のページを並べ、注釈を書き込み、印刷ジョブを受け取る。
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>Pages are shown at their real size: DIPs per millimetre.</summary>
        private const double PxPerMm = 96 / 25.4;
        /// <summary>Slack around an annotation's box that still counts as a hit, so lines can be picked.</summary>
        private const double HitPadMm = 1.0;

        /// <summary>
        /// Indexed by the tool's integer value in the constructor, so the order must follow
        /// AnnotationTool's values.
        /// </summary>
        private static readonly string[] ToolNames = { "選択", "テキスト", "画像", "線", "矩形", "楕円", "消しゴム", "文字を拾う" };

        /// <summary>
        /// Its Pages collection is the page list's ItemsSource; Restore refills that same
        /// collection, so the binding survives undo.
        /// </summary>
        private readonly BookDocument _book = new();
        /// <summary>
        /// Raises Changed whenever its stacks change, which keeps the undo and redo buttons
        /// current.
        /// </summary>
        private readonly UndoManager _undo = new();
        /// <summary>Spool jobs already taken, so each is handled once.</summary>
        private readonly HashSet<string> _jobs = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Starts as Select, which is why the Select radio is created checked.
        /// </summary>
        private AnnotationTool _tool = AnnotationTool.Select;
        /// <summary>
        /// Null when no page is shown; the mouse handlers then do nothing.
        /// </summary>
        private PageItem? _page;
        /// <summary>
        /// Its Id goes into every snapshot so that undo and redo can select it again.
        /// </summary>
        private Annotation? _selected;
        /// <summary>
        /// Printed text of the current page, fetched on the first TextPick click and dropped by
        /// ShowPage.
        /// </summary>
        private List<TextBlockInfo>? _textBlocks;
        /// <summary>
        /// Non-null once StartSpoolWatch has run, which makes later calls return at once.
        /// </summary>
        private FileSystemWatcher? _watcher;
        /// <summary>
        /// Set only by RequestExit, so that OnClosing lets the window really close.
        /// </summary>
        private bool _exitRequested;

        // The drag under way: the annotation moved or drawn, the book before it, and where it began.
        private Annotation? _dragging;
        /// <summary>
        /// Taken at the press and pushed only on release, so a click that changes nothing adds no
        /// undo step.
        /// </summary>
        private BookSnapshot? _before;
        /// <summary>
        /// The pointer at the press, and the annotation's top-left at the press (set only by the
        /// Select tool).
        /// </summary>
        private Point _pressMm, _startMm;

        public MainWindow()
        {
            InitializeComponent();
            Icon = AppIcon.WindowIcon;
            Title = _book.Title;
            PageList.ItemsSource = _book.Pages;
            foreach (var tool in Enum.GetValues<AnnotationTool>())
            {
                var radio = new RadioButton
                {
                    Content = ToolNames[(int)tool], GroupName = "Tool", Margin = new Thickness(4, 0, 4, 0),
                    VerticalAlignment = VerticalAlignment.Center, IsChecked = tool == _tool,
                };
                // The foreach variable is a fresh one each pass, so each radio sets its own tool.
                radio.Checked += (_, _) => _tool = tool;
                ToolPanel.Children.Add(radio);
            }
            _undo.Changed += (_, _) => RefreshUndo();
            RefreshUndo();
        }

        private void Status(string text) => StatusText.Text = text;

        private void RefreshUndo()
        {
            UndoButton.IsEnabled = _undo.CanUndo;
            RedoButton.IsEnabled = _undo.CanRedo;
            // A null tooltip hides it when there is nothing to undo or redo.
            UndoButton.ToolTip = _undo.UndoLabel is { } u ? "元に戻す: " + u : null;
            RedoButton.ToolTip = _undo.RedoLabel is { } r ? "やり直し: " + r : null;
        }

        /// <summary>
        /// Records the selected annotation's Id, or none, so ApplySnapshot can select it again.
        /// </summary>
        private BookSnapshot Snapshot(string label)
            => _book.Snapshot(label, _selected is null ? Array.Empty<string>() : new[] { _selected.Id });

        /// <summary>Shows a page (or none): its picture without annotations, with the layer over it.</summary>
        private void ShowPage(PageItem? page)
        {
            _page = page;
            // Selection and picked text belong to the previous page, so they are cleared before
            // anything else.
            _selected = null;
            _textBlocks = null;
            Layer.Page = page;
            if (page is null)
            {
                PageImage.Source = null;
                Surface.Width = Surface.Height = 0;
                SizeText.Text = "";
                return;
            }
            // Paper millimetres become DIPs at 96/25.4, e.g. an A4 width of 210 mm gives about
            // 793.7 DIPs.
            Surface.Width = page.PaperWidthMm * PxPerMm;
            Surface.Height = page.PaperHeightMm * PxPerMm;
            PageImage.Source = XpsPages.Render(_book, page, VisualTreeHelper.GetDpi(this).PixelsPerInchX, false);
            SizeText.Text = PaperCatalog.Describe(page.PaperWidthMm, page.PaperHeightMm);
            // Leaves a multi-selection alone when the page is already in it. Setting SelectedItem
            // raises OnPageSelected, but that handler skips the page because it is already _page.
            if (!PageList.SelectedItems.Contains(page)) PageList.SelectedItem = page;
        }

        private void OnPageSelected(object sender, SelectionChangedEventArgs e)
        {
            // Uses the last item added and ignores the page already shown, so re-selecting it does
            // not clear the selection.
            if (e.AddedItems.Count > 0 && e.AddedItems[e.AddedItems.Count - 1] is PageItem page && page != _page)
                ShowPage(page);
        }

        /// <summary>
        /// Hands the undo manager the present state, so the step can be redone.
        /// </summary>
        private void OnUndo(object sender, RoutedEventArgs e) => ApplySnapshot(_undo.Undo(Snapshot("")));

        private void OnRedo(object sender, RoutedEventArgs e) => ApplySnapshot(_undo.Redo(Snapshot("")));

        /// <summary>Puts a snapshot's pages back, shows the same page again and selects SelectedIds.</summary>
        private void ApplySnapshot(BookSnapshot? snapshot)
        {
            // Nothing is on the undo or redo stack.
            if (snapshot is null) return;
            // The Id is kept because Restore replaces the page objects with clones that share the
            // same Ids.
            var pageId = _page?.Id;
            _book.Restore(snapshot);
            // Falls back to the first page when the shown page is gone from the snapshot, or to no
            // page when the book is empty.
            ShowPage(_book.Pages.FirstOrDefault(p => p.Id == pageId) ?? _book.Pages.FirstOrDefault());
            // This must come after ShowPage, because ShowPage clears _selected.
            _selected = _page?.Annotations.FirstOrDefault(a => snapshot.SelectedIds.Contains(a.Id));
            Status(snapshot.Label);
        }

        private Point PointerMm(MouseEventArgs e)
        {
            var p = e.GetPosition(Surface);
            // DIPs to millimetres, e.g. 96 DIPs from the surface edge is 25.4 mm.
            return new Point(p.X / PxPerMm, p.Y / PxPerMm);
        }

        /// <summary>The topmost annotation whose box holds the point.</summary>
        private Annotation? HitAt(Point mm) => _page?.Annotations.LastOrDefault(a =>
            mm.X >= a.XMm - HitPadMm && mm.X <= a.XMm + a.WidthMm + HitPadMm &&
            mm.Y >= a.YMm - HitPadMm && mm.Y <= a.YMm + a.HeightMm + HitPadMm);

        /// <summary>Adds an annotation to the current page as one undo step.</summary>
        private void AddAnnotation(Annotation annotation, string label)
        {
            // The snapshot is pushed before the annotation is added, so undo returns to the page
            // without it.
            _undo.Push(Snapshot(label));
            _page!.Annotations.Add(annotation);
            _selected = annotation;
            Status(label);
        }

        /// <summary>Sizes a text annotation's box to fit its text.</summary>
        private static void FitText(TextAnnotation t)
        {
            // The font size is given in millimetres at 1 pixel per DIP, so the measured width and
            // height come out directly in millimetres. No MaxTextWidth is set, so only explicit
            // line breaks split the text.
            var text = new FormattedText(t.Text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                AnnotationRenderer.TypefaceOf(t), t.FontSizePt * PaperCatalog.MmPerPoint, Brushes.Black, 1.0);
            // A little slack keeps the renderer from wrapping the last word.
            t.WidthMm = text.WidthIncludingTrailingWhitespace + 2 * t.PaddingMm + 0.5;
            t.HeightMm = text.Height + 2 * t.PaddingMm;
        }

        private void OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (_page is null) return;
            var mm = PointerMm(e);
            switch (_tool)
            {
                case AnnotationTool.Select:
                    // Clicking empty paper clears the selection and starts no drag.
                    _selected = HitAt(mm);
                    if (_selected is null) return;
                    _before = Snapshot("移動");
                    _dragging = _selected;
                    _pressMm = mm;
                    _startMm = new Point(_selected.XMm, _selected.YMm);
                    // Capture keeps moves and the release reaching the surface when the pointer
                    // leaves it.
                    Surface.CaptureMouse();
                    break;

                case AnnotationTool.Text:
                    // The Text tool places whatever is typed in the toolbar box, so an empty box
                    // adds nothing.
                    if (string.IsNullOrEmpty(AnnotationText.Text))
                    {
                        Status("置く文字をツールバーの入力欄に書いてください");
                        return;
                    }
                    // The click point becomes the text box's top-left corner.
                    var text = new TextAnnotation { Text = AnnotationText.Text, XMm = mm.X, YMm = mm.Y };
                    FitText(text);
                    AddAnnotation(text, "テキストを追加");
                    break;

                case AnnotationTool.Image:
                    PlaceImage(mm);
                    break;

                case AnnotationTool.Line:
                case AnnotationTool.Rectangle:
                case AnnotationTool.Ellipse:
                    var shape = new ShapeAnnotation
                    {
                        Shape = _tool == AnnotationTool.Line ? ShapeKind.Line
                              : _tool == AnnotationTool.Rectangle ? ShapeKind.Rectangle : ShapeKind.Ellipse,
                    };
                    // Starts with zero length at the press point; OnMouseMove stretches it.
                    shape.SetLine(mm.X, mm.Y, mm.X, mm.Y);
                    // The shape is added right away so it shows while being drawn. The snapshot
                    // taken before that is pushed only if OnMouseUp keeps the shape.
                    _before = Snapshot("図形を描く");
                    _page.Annotations.Add(shape);
                    _dragging = shape;
                    _pressMm = mm;
                    Surface.CaptureMouse();
                    break;

                case AnnotationTool.Eraser:
                    var hit = HitAt(mm);
                    if (hit is null) return;
                    _undo.Push(Snapshot("注釈を消去"));
                    // The topmost annotation under the pointer is removed, the same one HitAt
                    // picks for selection.
                    _page.Annotations.Remove(hit);
                    _selected = null;
                    Status("注釈を消去");
                    break;

                case AnnotationTool.TextPick:
                    // Fetched once per shown page, then reused for every later pick on that page.
                    _textBlocks ??= XpsPages.TextBlocks(_book, _page);
                    var block = _textBlocks.LastOrDefault(b => b.HitTest(mm.X, mm.Y));
                    if (block is null)
                    {
                        Status("ここに印刷された文字はありません");
                        return;
                    }
                    // Zero padding and the block's own position lay the copy over the printed
                    // text.
                    var picked = new TextAnnotation
                    {
                        Text = block.Text, FontSizePt = block.FontSizePt, Bold = block.Bold, Italic = block.Italic,
                        PaddingMm = 0, XMm = block.XMm, YMm = block.YMm,
                    };
                    // An empty family from the block keeps the annotation's default font.
                    if (block.FontFamily.Length > 0) picked.FontFamily = block.FontFamily;
                    FitText(picked);
                    AddAnnotation(picked, "文字を拾う");
                    break;
            }
        }

        private void OnMouseMove(object sender, MouseEventArgs e)
        {
            if (_dragging is null) return;
            var mm = PointerMm(e);
            // A shape is stretched only while a drawing tool is active; under Select it moves like
            // any other annotation.
            if (_dragging is ShapeAnnotation shape && _tool != AnnotationTool.Select)
                shape.SetLine(_pressMm.X, _pressMm.Y, mm.X, mm.Y);
            else
            {
                // The annotation keeps its offset from the pointer, e.g. start 10 mm, pressed at
                // 50 mm and now at 53 mm gives 13 mm.
                _dragging.XMm = _startMm.X + mm.X - _pressMm.X;
                _dragging.YMm = _startMm.Y + mm.Y - _pressMm.Y;
            }
        }

        /// <summary>Ends a drag on release, or when the capture is lost (a dialog coming up mid-drag).</summary>
        private void OnMouseUp(object sender, MouseEventArgs e)
        {
            var done = _dragging;
            if (done is null) return;
            // Cleared before the capture is released, so a re-entry through the lost-capture path
            // stops at the null check.
            _dragging = null;
            Surface.ReleaseMouseCapture();
            if (_tool == AnnotationTool.Select)
            {
                // Exact comparison: any movement at all makes one undo step, and a plain click
                // makes none.
                if (done.XMm != _startMm.X || done.YMm != _startMm.Y) _undo.Push(_before!);
                return;
            }
            // Only the shape tools start a drag when the tool is not Select.
            var shape = (ShapeAnnotation)done;
            // A line needs length; a rectangle or ellipse needs both sides.
            double size = shape.Shape == ShapeKind.Line
                ? Math.Max(shape.WidthMm, shape.HeightMm)
                : Math.Min(shape.WidthMm, shape.HeightMm);
            if (size < shape.MinSizeMm)
            {
                // A stroke too small to keep is dropped with no undo step, and its _before
                // snapshot is discarded.
                _page?.Annotations.Remove(shape);
                return;
            }
            _undo.Push(_before!);
            _selected = shape;
            Status("図形を描く");
        }

        private void PlaceImage(Point mm)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "画像を選んでください",
                Filter = "画像 (*.png;*.jpg;*.jpeg;*.bmp)|*.png;*.jpg;*.jpeg;*.bmp",
            };
            // Cancelling the dialog adds nothing.
            if (dialog.ShowDialog(this) != true) return;
            var asset = new AssetFile { Path = dialog.FileName, DisplayName = Path.GetFileName(dialog.FileName) };
            try
            {
                // Errors from reading the file surface here, and no annotation is added for them.
                AssetImages.Add(asset);
            }
            catch (Exception ex)
            {
                AppPaths.Log("画像を読み込めません: " + ex);
                Status("画像を読み込めません: " + ex.Message);
                return;
            }
            // Add has just stored the image under this id, so the lookup finds it.
            var bitmap = (BitmapSource)AssetImages.Get(asset.Id)!;
            asset.PixelWidth = bitmap.PixelWidth;
            asset.PixelHeight = bitmap.PixelHeight;
            double ratio = (double)asset.PixelWidth / asset.PixelHeight;
            // The picture's size at 96 dpi, at most half the page wide.
            double width = Math.Min(asset.PixelWidth / PxPerMm, _page!.PaperWidthMm / 2);
            AddAnnotation(new ImageAnnotation
            {
                AssetId = asset.Id, AspectRatio = ratio, XMm = mm.X, YMm = mm.Y, WidthMm = width, HeightMm = width / ratio,
            }, "画像を追加");
        }

        private void OnExport(object sender, RoutedEventArgs e)
        {
            if (_book.Pages.Count == 0)
            {
                MessageBox.Show(this, "書き出すページがありません。", "ALL-JOINT-PRINTER", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // Where runs over the book, so the selected pages keep book order whatever order they
            // were clicked in.
            var pages = PageList.SelectedItems.Count > 0
                ? _book.Pages.Where(PageList.SelectedItems.Contains).ToList()
                : _book.Pages.ToList();
            new ImageExportWindow(_book, pages) { Owner = this }.ShowDialog();
        }

        /// <summary>Imports a document's pages at the end of the book as one undo step; returns how many.</summary>
        private int AddPages(string path, string label)
        {
            // Taken before Import, so undo removes all the imported pages at once. If Import
            // throws, nothing is pushed.
            var before = Snapshot(label);
            var pages = XpsPages.Import(_book, path);
            _undo.Push(before);
            foreach (var page in pages) _book.Pages.Add(page);
            // Shows the first new page only when no page was showing.
            if (_page is null) ShowPage(pages.FirstOrDefault());
            Status($"{label}: {pages.Count} ページ");
            return pages.Count;
        }

        /// <summary>Copies the file into the work folder and adds its pages.</summary>
        public async Task OpenPathAsync(string path)
        {
            try
            {
                // A unique name in the work folder keeps the extension. The copy runs off the UI
                // thread, and the code after the await continues on it again.
                var copy = Path.Combine(AppPaths.WorkDir, Guid.NewGuid().ToString("N") + Path.GetExtension(path));
                await Task.Run(() => File.Copy(path, copy));
                // Decided before adding, so only the first file opened into an empty book names
                // it.
                bool first = _book.Pages.Count == 0;
                AddPages(copy, "ファイルを開く");
                if (first)
                {
                    _book.FilePath = path;
                    Title = _book.Title;
                }
            }
            catch (Exception ex)
            {
                AppPaths.Log($"ファイルを開けません ({path}): {ex}");
                MessageBox.Show("ファイルを開けませんでした。\n\n" + path + "\n" + ex.Message,
                    "ALL-JOINT-PRINTER", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>Moves a print job from the spool into the work folder and adds its pages.</summary>
        public void ImportForwardedJob(string path)
        {
            try
            {
                var moved = Path.Combine(AppPaths.WorkDir, Guid.NewGuid().ToString("N") + ".xps");
                // Moved rather than copied, so the job leaves the spool folder.
                File.Move(path, moved);
                int count = AddPages(moved, "印刷ジョブを追加");
                // A notification is shown only while the window is hidden.
                if (!IsVisible)
                    App.Notify("印刷ジョブを受け取りました", $"{Path.GetFileNameWithoutExtension(path)}: {count} ページを追加しました");
            }
            catch (Exception ex)
            {
                AppPaths.Log($"印刷ジョブを取り込めません ({path}): {ex}");
                App.Notify("印刷ジョブを取り込めませんでした", ex.Message);
            }
        }

        /// <summary>Watches the spool folder for print jobs; starts once.</summary>
        public void StartSpoolWatch()
        {
            if (_watcher != null) return;
            _watcher = new FileSystemWatcher(AppPaths.SpoolDir, "*.xps");
            // Watcher events come on worker threads. They are posted to the dispatcher because
            // TakeJob touches the window and the unsynchronised _jobs set.
            _watcher.Created += (_, e) => Dispatcher.BeginInvoke((Action)(() => TakeJob(e.FullPath)));
            _watcher.Renamed += (_, e) => Dispatcher.BeginInvoke((Action)(() => TakeJob(e.FullPath)));
            _watcher.EnableRaisingEvents = true;
            // Files already waiting are taken too; a file reported both here and by the watcher is
            // filtered out by _jobs.
            foreach (var path in Directory.GetFiles(AppPaths.SpoolDir, "*.xps")) TakeJob(path);
        }

        /// <summary>Hands a spool job to this copy or to the one the user picks.</summary>
        private async void TakeJob(string path)
        {
            // A rename away from .xps is reported too.
            if (!string.Equals(Path.GetExtension(path), ".xps", StringComparison.OrdinalIgnoreCase) || !_jobs.Add(path)) return;
            // While it cannot be opened for reading alone, the port monitor is still writing it.
            while (true)
            {
                // Gives up if the file disappears while the code waits.
                if (!File.Exists(path)) return;
                try
                {
                    // An exclusive open succeeds only when no other handle is open; otherwise the
                    // code tries again every 500 ms.
                    using (new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None)) break;
                }
                catch (IOException) { await Task.Delay(500); }
            }

            var alive = InstanceRegistry.Alive();
            // This copy is the target unless more than one copy is running.
            int target = InstanceRegistry.Number;
            if (alive.Count > 1)
            {
                // A remembered target is used only while that copy is running; otherwise the user
                // is asked.
                if (alive.Any(i => i.Number == AppSettings.Current.JobTargetNumber))
                    target = AppSettings.Current.JobTargetNumber;
                else
                {
                    var dialog = new JobTargetWindow(alive, Path.GetFileNameWithoutExtension(path), InstanceRegistry.LastActiveNumber);
                    if (dialog.ShowDialog() != true)
                    {
                        // Declining the dialog discards the job.
                        try { File.Delete(path); }
                        catch (Exception ex) { AppPaths.Log("印刷ジョブを削除できません: " + ex.Message); }
                        return;
                    }
                    target = dialog.SelectedNumber;
                    if (dialog.Remember)
                    {
                        AppSettings.Current.JobTargetNumber = target;
                        AppSettings.Save();
                    }
                }
            }
            // The job is forwarded to another copy; if sending fails, it is imported here instead.
            if (target != InstanceRegistry.Number
                && await Task.Run(() => SingleInstance.SendTo(target, new[] { "/job", path }, 3000))) return;
            ImportForwardedJob(path);
        }

        private void OnActivated(object? sender, EventArgs e) => InstanceRegistry.MarkActive();

        /// <summary>The receiver (it has the tray icon) only hides, unless RequestExit asked.</summary>
        private void OnClosing(object? sender, CancelEventArgs e)
        {
            // Copies that are not the receiver close normally.
            if (_exitRequested || !InstanceRegistry.IsReceiver) return;
            e.Cancel = true;
            Hide();
        }

        /// <summary>Closes the window for real and ends the program.</summary>
        public void RequestExit()
        {
            // Set before Close, so OnClosing does not cancel and hide the window.
            _exitRequested = true;
            Close();
            Application.Current.Shutdown();
        }
    }
}
