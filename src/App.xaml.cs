/*
 * Handles start-up and shutdown for a WPF app that can run as several numbered copies, one of
 * which acts as the receiver. On start it prepares folders and settings and installs a last-chance
 * error handler. If the arguments carry a file or /tray and another copy is alive, it forwards
 * them to that copy and quits. Otherwise it claims a number, listens for forwarded arguments,
 * creates the editor window and, once this copy is the receiver, adds the tray icon and spool
 * watching. On exit it saves settings (receiver only), disposes the tray icon and listener, and
 * releases its number.
 */
using System;
using System.Linq;
using System.Windows;
using Forms = System.Windows.Forms;
using Drawing = System.Drawing;
using QuaroLio.App.Models;
using QuaroLio.App.Services;

namespace QuaroLio.App
{
    public partial class App : System.Windows.Application
    {
        /// <summary>
        /// Receives argument arrays sent by other copies and raises MessageReceived; disposed in
        /// OnExit.
        /// </summary>
        SingleInstance? _single;
        /// <summary>
        /// Stays null until this copy first becomes the receiver; Notify and OnExit test it before
        /// use.
        /// </summary>
        Forms.NotifyIcon? _tray;

        /// <summary>
        /// Null until OnStartup creates the window, so the forwarded-message and tray handlers
        /// simply return or fall back to Shutdown before then.
        /// </summary>
        public static MainWindow? Editor { get; private set; }
        /// <summary>トレイに常駐モードで起動したか</summary>
        public static bool TrayMode { get; private set; }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            AppPaths.EnsureAll();
            AppPaths.CleanupStale(TimeSpan.FromDays(3));
            AppSettings.Load();

            // Setting Handled keeps the app running after the error is logged and shown, instead
            // of letting the dispatcher end the process.
            DispatcherUnhandledException += (_, args) =>
            {
                AppPaths.Log("未処理例外: " + args.Exception);
                MessageBox.Show("予期しないエラーが発生しました。\n\n" + args.Exception.Message,
                    "ALL-JOINT-PRINTER", MessageBoxButton.OK, MessageBoxImage.Error);
                args.Handled = true;
            };

            bool tray = e.Args.Any(a => string.Equals(a, "/tray", StringComparison.OrdinalIgnoreCase));
            // True when /new is absent and some argument is not a switch, e.g. {"a.pdf"} gives
            // true but {"/new","a.pdf"} gives false.
            bool isJob = !e.Args.Any(a => string.Equals(a, "/new", StringComparison.OrdinalIgnoreCase))
                         && e.Args.Any(a => !a.StartsWith('/') && !a.StartsWith('-'));

            // 自分以外に起動中のインスタンスがいてファイル起動なら、そちらで表示して自分は終了（高速）
            if (!e.Args.Any(a => string.Equals(a, "/new", StringComparison.OrdinalIgnoreCase))
                && (tray || isJob) && InstanceRegistry.AnyAlive())
            {
                string[] fwd = e.Args.Length > 0 ? e.Args : new[] { "/activate" };
                // If no running copy accepts the arguments within 3000 ms, this copy starts up on its
                // own instead.
                if (SingleInstance.SendToAnyRunning(fwd, 3000))
                {
                    Shutdown();
                    return;
                }
            }

            // 番号付き起動: 起動中のインスタンス数が上限に達していたら起動しない
            if (!InstanceRegistry.TryClaimNumber())
            {
                MessageBox.Show("ALL-JOINT-PRINTER はこれ以上同時に起動できません（上限 16 個）。",
                    "ALL-JOINT-PRINTER", MessageBoxButton.OK, MessageBoxImage.Information);
                Shutdown();
                return;
            }
            // Set before MainWindow is built so document titles carry this copy's number.
            BookDocument.InstanceSuffix = InstanceRegistry.TitleSuffix;

            _single = new SingleInstance();
            // The handler is attached before Start, so every message the listener raises goes
            // through OnInstanceMessage.
            _single.MessageReceived += OnInstanceMessage;
            _single.Start();

            TrayMode = tray;

            // 初回起動時にスタートアップ登録
            if (!AppSettings.Current.AutoStartConfigured)
            {
                try { FileAssociation.SetAutoStart(true); }
                catch (Exception ex) { AppPaths.Log("自動起動の設定に失敗: " + ex.Message); }
                // The flag is saved even when SetAutoStart threw, so the registration is tried
                // only on the first start.
                AppSettings.Current.AutoStartConfigured = true;
                AppSettings.Save();
            }

            LaunchTask.EnsureRegistered();
            ShellPrinter.RestorePendingDefault();
            try { PrintQueue.RemoveFinished(null); } catch (Exception ex) { AppPaths.Log("キューの掃除に失敗: " + ex.Message); }

            var win = new MainWindow();
            MainWindow = win;
            Editor = win;
            // BeginInvoke queues OnBecameReceiver on the UI dispatcher; the direct call below
            // covers the case where this copy is already the receiver when the watch starts.
            InstanceRegistry.ReceiverChanged += (_, _) => Dispatcher.BeginInvoke((Action)OnBecameReceiver);
            InstanceRegistry.StartRoleWatch();
            if (InstanceRegistry.IsReceiver) OnBecameReceiver();

            // The window stays hidden only for a tray-mode receiver; a tray-mode copy that is not
            // the receiver has no tray icon, so it shows its window.
            if (!TrayMode || !InstanceRegistry.IsReceiver)
                win.Show();

            // ファイル引数があれば開く
            foreach (var a in e.Args)
            {
                if (a.StartsWith('/') || a.StartsWith('-')) continue;
                // Only the first non-switch argument is opened, and the open is queued so it runs
                // after OnStartup returns.
                win.Dispatcher.BeginInvoke((Action)(async () => await win.OpenPathAsync(a)));
                break;
            }
        }

        void OnBecameReceiver()
        {
            // The null check keeps a single icon if this copy loses and later regains the receiver
            // role.
            if (_tray == null) SetupTrayIcon();
            Editor?.StartSpoolWatch();
        }

        void OnInstanceMessage(object? s, string[] args)
        {
            // 別インスタンスから転送された印刷ジョブ
            Dispatcher.BeginInvoke((Action)(async () =>
            {
                var win = Editor;
                if (win == null) return;
                // Stopping one short of the end guarantees args[i + 1] exists; for {"/job","x"}
                // the job x is imported and the window is not raised, while a trailing "/job" is
                // ignored.
                for (int i = 0; i < args.Length - 1; i++)
                {
                    if (string.Equals(args[i], "/job", StringComparison.OrdinalIgnoreCase))
                    {
                        win.ImportForwardedJob(args[i + 1]);
                        return;
                    }
                }

                // /tray（別インスタンスをトレイで常駐起動する）は自分を前面に出さない
                if (args.All(a => string.Equals(a, "/tray", StringComparison.OrdinalIgnoreCase))) return;
                ShowMainWindow();
                foreach (var a in args)
                {
                    if (a.StartsWith('/') || a.StartsWith('-')) continue;
                    await win.OpenPathAsync(a);
                    break;
                }
            }));
        }

        public static void ShowMainWindow()
        {
            var win = Editor;
            if (win == null) return;
            if (!win.IsVisible) win.Show();
            if (win.WindowState == WindowState.Minimized) win.WindowState = WindowState.Normal;
            win.Activate();
            // Switching Topmost on and straight off lifts the window above others without leaving
            // it pinned on top.
            win.Topmost = true;
            win.Topmost = false;
            win.Focus();
        }

        void SetupTrayIcon()
        {
            try
            {
                var menu = new Forms.ContextMenuStrip();
                var title = new Forms.ToolStripMenuItem("ALL-JOINT-PRINTER" + InstanceRegistry.TitleSuffix)
                { Enabled = false };
                title.Font = new Drawing.Font(title.Font, Drawing.FontStyle.Bold);
                menu.Items.Add(title);
                menu.Items.Add(new Forms.ToolStripSeparator());
                menu.Items.Add("編集画面を開く", null, (_, _) => Dispatcher.BeginInvoke((Action)ShowMainWindow));
                menu.Items.Add(new Forms.ToolStripSeparator());
                string quitText = FileAssociation.PortMonitorAutoLaunchEnabled()
                    ? "終了（次に印刷すると自動で再開します）" : "終了";
                menu.Items.Add(quitText, null, (_, _) => Dispatcher.BeginInvoke((Action)(() =>
                {
                    // Exit goes through the editor's own exit path when the window exists;
                    // Shutdown is used only without one.
                    if (Editor != null) Editor.RequestExit();
                    else Shutdown();
                })));

                _tray = new Forms.NotifyIcon
                {
                    Icon = AppIcon.TrayIcon,
                    Text = "ALL-JOINT-PRINTER" + InstanceRegistry.TitleSuffix,
                    Visible = true,
                    ContextMenuStrip = menu
                };
                _tray.DoubleClick += (_, _) => Dispatcher.BeginInvoke((Action)ShowMainWindow);
            }
            catch (Exception ex)
            {
                // On failure the app keeps running without a tray icon, and Notify then does
                // nothing.
                AppPaths.Log("トレイアイコンの作成に失敗: " + ex.Message);
            }
        }

        public static void Notify(string title, string text)
        {
            try
            {
                // Balloons need the tray icon; without it, or on any error, the call silently does
                // nothing.
                if (Current is App app && app._tray != null)
                {
                    app._tray.BalloonTipTitle = title;
                    app._tray.BalloonTipText = text;
                    app._tray.ShowBalloonTip(3000);
                }
            }
            catch { }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            try
            {
                // Only the receiver writes settings, so other copies do not overwrite them on
                // exit.
                if (InstanceRegistry.IsReceiver) AppSettings.Save();
                if (_tray != null) { _tray.Visible = false; _tray.Dispose(); }
                _single?.Dispose();
                InstanceRegistry.Release();
                AppPaths.CleanupWorkDir();
            }
            catch { }
            // The empty catch ensures base.OnExit runs even if any cleanup step throws.
            base.OnExit(e);
        }
    }
}
