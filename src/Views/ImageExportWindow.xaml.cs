/*
 * Collects image-export settings for a given set of pages, fills them from the saved AppSettings,
 * and keeps the preview labels in step as the user changes controls. BuildOptions turns the
 * current control values into an ImageExportOptions, and both the preview and the export use it.
 * Export passes those options to ImageExporter.ExportAsync. Settings are written back only after a
 * successful export, which then closes the dialog with DialogResult true. A failure is logged and
 * shown while the window stays open.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using QuaroLio.App.Models;
using QuaroLio.App.Services;

namespace QuaroLio.App.Views
{
    /// <summary>
    /// 画像として書き出す設定画面。
    /// </summary>
    public partial class ImageExportWindow : Window
    {
        private readonly BookDocument _book;
        private readonly List<PageItem> _pages;
        /// <summary>
        /// False until the constructor has set every control, so UpdatePreviewLabels does nothing
        /// while the controls are still being filled.
        /// </summary>
        private bool _ready;

        public ImageExportWindow(BookDocument book, IList<PageItem> pages)
        {
            InitializeComponent();
            _book = book;
            // Copies the caller's list, so later changes to that list do not alter the pages being
            // exported.
            _pages = new List<PageItem>(pages);
            Icon = AppIcon.WindowIcon;

            TargetLabel.Text = $"{_pages.Count} ページを画像として書き出します";

            foreach (int dpi in new[] { 96, 150, 200, 300, 400, 600 })
                DpiCombo.Items.Add(dpi.ToString(CultureInfo.InvariantCulture));

            var s = AppSettings.Current;
            DpiCombo.Text = s.ImageExportDpi.ToString(CultureInfo.InvariantCulture);
            // Keeps the stored quality inside the slider's 30–100 range; a saved 10 shows as 30.
            QualitySlider.Value = Math.Clamp(s.ImageExportQuality, 30, 100);
            GrayCheck.IsChecked = s.ImageExportGrayscale;
            RadioPng.IsChecked = s.ImageExportPng;
            RadioJpeg.IsChecked = !s.ImageExportPng;
            // Uses the last image folder if it still exists, then the last save folder, and
            // otherwise the user's Pictures folder.
            FolderBox.Text = Directory.Exists(s.LastImageDirectory)
                ? s.LastImageDirectory
                : (Directory.Exists(s.LastSaveDirectory) ? s.LastSaveDirectory
                   : Environment.GetFolderPath(Environment.SpecialFolder.MyPictures));
            // The file name of the book without its extension becomes the default base name, or
            // "page" when the book has no file path.
            NameBox.Text = _book.FilePath is null
                ? "page"
                : Path.GetFileNameWithoutExtension(_book.FilePath);

            _ready = true;
            // Runs once by hand because _ready was false for every change made above.
            UpdatePreviewLabels();
        }

        private ImageExportOptions BuildOptions()
        {
            // TryParse gives 0 on failure, so unparsable or non-positive text falls back to 200.
            int.TryParse(DpiCombo.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int dpi);
            if (dpi <= 0) dpi = 200;
            // DPI is clamped to 30–1200, so 2000 becomes 1200 and 10 becomes 30; folder and name
            // are trimmed of surrounding spaces.
            return new ImageExportOptions
            {
                Format = RadioPng.IsChecked == true ? ImageFormatKind.Png : ImageFormatKind.Jpeg,
                Dpi = Math.Clamp(dpi, 30, 1200),
                Quality = (int)QualitySlider.Value,
                Grayscale = GrayCheck.IsChecked == true,
                OutputDirectory = FolderBox.Text.Trim(),
                BaseName = NameBox.Text.Trim(),
            };
        }

        private void UpdatePreviewLabels()
        {
            if (!_ready) return;
            var opt = BuildOptions();

            // The quality row only applies to JPEG, so it is collapsed while PNG is chosen.
            QualityRow.Visibility = opt.Format == ImageFormatKind.Jpeg ? Visibility.Visible : Visibility.Collapsed;
            // 92 and above reads as high quality, 75–91 as standard, and below 75 as light; for
            // example, 80 gives "80  （標準）".
            QualityLabel.Text = $"{opt.Quality}  " + (opt.Quality >= 92 ? "（高画質）" : opt.Quality >= 75 ? "（標準）" : "（軽量）");

            // 1 ページ目のピクセルサイズ
            if (_pages.Count > 0)
            {
                var (w, h) = opt.EstimatePixels(_pages[0]);
                PixelLabel.Text = $"1 ページ目 = 約 {w} × {h} px";
            }

            // The preview shows "page" in place of a blank name.
            var baseName = string.IsNullOrWhiteSpace(opt.BaseName) ? "page" : opt.BaseName;
            // A single page shows one plain name; several pages show the first name with a
            // three-digit suffix, e.g. "scan_001.png …".
            SampleLabel.Text = _pages.Count == 1
                ? "→ " + baseName + opt.Extension
                : $"→ {baseName}_001{opt.Extension} …";
        }

        private void OnFormatChanged(object sender, RoutedEventArgs e) => UpdatePreviewLabels();
        /// <summary>
        /// Listens to the editable combo box's text, so both a picked item and typed DPI text
        /// refresh the preview after the text has changed.
        /// </summary>
        private void OnDpiChanged(object sender, TextChangedEventArgs e) => UpdatePreviewLabels();
        private void OnNameChanged(object sender, TextChangedEventArgs e) => UpdatePreviewLabels();
        private void OnQualityChanged(object sender, RoutedPropertyChangedEventArgs<double> e) => UpdatePreviewLabels();

        private void OnBrowse(object sender, RoutedEventArgs e)
        {
            // The dialog opens at the current folder only if that folder exists.
            using var dlg = new FolderBrowserDialog
            {
                Description = "画像の出力先フォルダを選んでください",
                UseDescriptionForTitle = true,
                SelectedPath = Directory.Exists(FolderBox.Text) ? FolderBox.Text : "",
            };
            if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                FolderBox.Text = dlg.SelectedPath;
                UpdatePreviewLabels();
            }
        }

        private async void OnExport(object sender, RoutedEventArgs e)
        {
            var opt = BuildOptions();
            // Only an empty folder is rejected here; other problems surface as exceptions from the
            // export.
            if (string.IsNullOrWhiteSpace(opt.OutputDirectory))
            {
                System.Windows.MessageBox.Show(this, "出力先フォルダを指定してください。", "ALL-JOINT-PRINTER", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Disabled so a second click cannot start another export while one is running.
            OkButton.IsEnabled = false;
            // Progress<T> is created on the UI thread, so status messages reported during the
            // export are posted back to that thread before they touch StatusLabel.
            var progress = new Progress<string>(m => StatusLabel.Text = m);
            try
            {
                var files = await ImageExporter.ExportAsync(_book, _pages, opt, progress, CancellationToken.None);
                // Settings are saved only after the export returns, so a failed export leaves the
                // previous defaults in place.
                var s = AppSettings.Current;
                s.ImageExportDpi = opt.Dpi;
                s.ImageExportQuality = opt.Quality;
                s.ImageExportGrayscale = opt.Grayscale;
                s.ImageExportPng = opt.Format == ImageFormatKind.Png;
                s.LastImageDirectory = opt.OutputDirectory;
                AppSettings.Save();

                StatusLabel.Text = $"{files.Count} 個のファイルを書き出しました";
                if (OpenAfterCheck.IsChecked == true && files.Count > 0)
                {
                    // Opens Explorer with the first written file selected; any failure to launch
                    // it is ignored so that it cannot turn a finished export into an error.
                    try
                    {
                        Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + files[0] + "\"")
                        { UseShellExecute = true });
                    }
                    catch { }
                }
                // Setting DialogResult closes the modal dialog.
                DialogResult = true;
            }
            catch (Exception ex)
            {
                AppPaths.Log("画像書き出しに失敗: " + ex);
                StatusLabel.Text = "";
                System.Windows.MessageBox.Show(this, "書き出せませんでした。\n\n" + ex.Message,
                    "ALL-JOINT-PRINTER", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Runs on both paths, so the button works again after an error.
                OkButton.IsEnabled = true;
            }
        }

        private void OnCancel(object sender, RoutedEventArgs e) => DialogResult = false;
    }
}
