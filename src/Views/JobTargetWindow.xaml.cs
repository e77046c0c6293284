/*
 * Asks which numbered instance should receive the pages of an incoming print job. After the window
 * loads, a one-second timer counts down from CountdownSeconds, and any selection, checkbox change
 * or key press stops it. If the count runs out, the dialog closes as TimedOut with the fallback
 * number and Remember false. OK or a double-click commits the selected entry. Cancel returns the
 * fallback number with DialogResult false. Callers read SelectedNumber, Remember and TimedOut
 * after the dialog closes.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using QuaroLio.App.Services;

namespace QuaroLio.App.Views
{
    /// <summary>
    /// 印刷ジョブを受け取ったとき、どの番号にページを追加するか選んでもらう画面。
    /// 一定時間操作がなければ、最後に直接で開いていた番号に自動で追加して閉じる。
    /// </summary>
    public partial class JobTargetWindow : Window
    {
        private const int CountdownSeconds = 10;

        /// <summary>ユーザーが（または自動で）選んだ番号。</summary>
        public int SelectedNumber { get; private set; }

        /// <summary>次から聞かずにこの番号へ入れる設定。</summary>
        public bool Remember { get; private set; }

        /// <summary>カウントダウンで閉じられたかどうか。</summary>
        public bool TimedOut { get; private set; }

        private readonly int _fallback;
        private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
        /// <summary>
        /// Decremented on each tick; with 10 seconds the tenth tick brings it to 0 and triggers the
        /// timeout.
        /// </summary>
        private int _left = CountdownSeconds;

        public JobTargetWindow(IReadOnlyList<InstanceInfo> instances, string documentName, int fallbackNumber)
        {
            InitializeComponent();
            Icon = AppIcon.WindowIcon;
            _fallback = fallbackNumber;
            // Starting at the fallback means a commit with nothing selected still returns a usable
            // number.
            SelectedNumber = fallbackNumber;
            DocText.Text = string.IsNullOrWhiteSpace(documentName)
                ? "印刷ジョブを受け取りました。"
                : "印刷ジョブ: " + documentName;

            foreach (var inst in instances) TargetList.Items.Add(inst);

            // 既定の番号（直接で開いていた番号）を選択
            foreach (var item in TargetList.Items)
            {
                if (item is InstanceInfo ii && ii.Number == fallbackNumber)
                {
                    TargetList.SelectedItem = item;
                    break;
                }
            }
            // If the fallback number is not in the list, the first entry is selected, although the
            // countdown text and the timeout still use the fallback. These selections happen
            // before the SelectionChanged handler below is attached, so they do not stop the
            // countdown.
            if (TargetList.SelectedItem is null && TargetList.Items.Count > 0)
                TargetList.SelectedIndex = 0;

            // ユーザーが何かしたらカウントを止める
            TargetList.SelectionChanged += (_, _) => StopCountdown();
            RememberCheck.Checked += (_, _) => StopCountdown();
            RememberCheck.Unchecked += (_, _) => StopCountdown();
            // PreviewKeyDown sees every key before the child controls do, so any key press in the
            // window stops the countdown.
            PreviewKeyDown += (_, _) => StopCountdown();

            _timer.Tick += OnTick;
            // Closing by the title bar stops the countdown too, so no tick reaches a closed window.
            Closed += (_, _) => _timer.Stop();
            // The timer starts only once the window is shown, so the full countdown is visible to
            // the user.
            Loaded += (_, _) =>
            {
                Activate();
                TargetList.Focus();
                UpdateCountdownText();
                _timer.Start();
            };
        }

        private void OnTick(object? sender, EventArgs e)
        {
            _left--;
            if (_left <= 0)
            {
                StopCountdown();
                TimedOut = true;
                SelectedNumber = _fallback;
                Remember = false;
                // Setting DialogResult closes the window.
                DialogResult = true;
                return;
            }
            UpdateCountdownText();
        }

        private void UpdateCountdownText()
        {
            CountdownText.Text = $"あと {_left} 秒で {_fallback} 番に追加します";
        }

        private void StopCountdown()
        {
            // Returns early once stopped, so later input does not clear the text again.
            if (!_timer.IsEnabled) return;
            _timer.Stop();
            CountdownText.Text = "";
        }

        private void Commit()
        {
            StopCountdown();
            // With no selection, SelectedNumber keeps its earlier value, which is the fallback.
            if (TargetList.SelectedItem is InstanceInfo info) SelectedNumber = info.Number;
            Remember = RememberCheck.IsChecked == true;
            DialogResult = true;
        }

        private void OnOk(object sender, RoutedEventArgs e) => Commit();

        private void OnListDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // A double-click on empty list space with nothing selected does not commit.
            if (TargetList.SelectedItem is not null) Commit();
        }

        private void OnCancel(object sender, RoutedEventArgs e)
        {
            StopCountdown();
            // Cancel also resets the outputs to the fallback so the caller sees consistent values.
            SelectedNumber = _fallback;
            Remember = false;
            DialogResult = false;
        }
    }
}
