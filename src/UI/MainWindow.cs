/*
 * Hosts the backup app's management UI: a first-run setup wizard and a four-page shell (home,
 * devices, history, settings), each swapped into one ContentControl. A one-second DispatcherTimer
 * drives TickAsync, which polls BackupStore for the active transfer, paired devices and recent
 * sessions. It keeps the PC awake during transfers, writes into home-page widgets held in fields,
 * and regenerates the pairing QR code through RenderQrAsync. Navigation nulls those widget fields
 * before building a page, so the tick stops writing to controls that are no longer shown. Closing
 * is intercepted to hide into the tray; only after ExitApp sets _exiting does a close go through,
 * and then the timers, tray icon and sleep block are released.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using QRCoder;

namespace PhoneBackup.Windows.UI;

/// <summary>
/// Management window: light page background, white cards, #0066FF as the single accent.
/// The window hides to the tray instead of closing, so phones can keep backing up.
/// </summary>
public sealed class MainWindow : Window
{
    /// <summary>
    /// Backing store read by every page and the tick: active-transfer state, device list, session
    /// history, pairing nonces and device revocation.
    /// </summary>
    private readonly BackupStore _store;
    /// <summary>
    /// Shared mutable configuration; the settings page and wizard change BackupRoot, DeviceName and
    /// AutoSyncEnabled in place and then persist it to _settingsPath.
    /// </summary>
    private readonly AppConfig _config;
    private readonly string _settingsPath;
    private readonly string _dataDir;
    /// <summary>
    /// Supplies the Fingerprint embedded in the Android QR payload.
    /// </summary>
    private readonly ServerIdentity _identity;
    /// <summary>
    /// The only direct content of the window; wizard panels and the Viewbox-wrapped shell replace
    /// each other by setting its Content.
    /// </summary>
    private readonly ContentControl _content = new();
    /// <summary>
    /// Fires TickAsync once a second for the life of the window; the Closed handler stops it.
    /// </summary>
    private readonly DispatcherTimer _tick = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Sliding window of (UTC time, BytesDone) samples spanning about six seconds, used to compute
    /// the current speed; cleared whenever no transfer is active.
    /// </summary>
    private readonly Queue<(DateTime At, long Bytes)> _speedSamples = new();

    // Dashboard widgets updated in place so per-second ticking never rebuilds the page;
    // controls are only re-created on navigation or when there is something to report.
    private Image? _qrImage;
    /// <summary>
    /// Null whenever the home page is not displayed; TickAsync tests _phones to tell whether the
    /// home widgets exist.
    /// </summary>
    private TextBlock? _qrCaption;
    private TextBlock? _freeDisk, _phones, _progress, _speed, _recent;
    /// <summary>
    /// True selects the Android app JSON payload, false the iPhone setup URL; the value outlives
    /// navigation, so the home page reopens with the last choice.
    /// </summary>
    private bool _androidAppQr = true;
    /// <summary>
    /// UTC time the current code was made; DateTime.MinValue makes the next check see more than
    /// four minutes elapsed and regenerate at once.
    /// </summary>
    private DateTime _qrCreated = DateTime.MinValue;
    private TextBlock? _qrUrl;
    /// <summary>
    /// -1 means no device count has been seen yet, so the very first tick is not mistaken for a
    /// change in the number of paired phones.
    /// </summary>
    private int _lastDeviceCount = -1;
    /// <summary>
    /// Reentrancy guard for TickAsync; cleared in its finally block so an exception never leaves
    /// ticking stuck.
    /// </summary>
    private bool _ticking;
    /// <summary>
    /// A forced QR refresh still waiting to be rendered; cleared only just before RenderQrAsync
    /// runs.
    /// </summary>
    private bool _qrForced;
    /// <summary>
    /// Zero-based page index into the five-row device list; clamped on every load so a shrinking
    /// list never leaves it past the end.
    /// </summary>
    private int _devicesPage;
    /// <summary>
    /// Zero-based page index into the five-row history list, clamped the same way as _devicesPage.
    /// </summary>
    private int _historyPage;

    // Tray lifecycle: the app keeps running in the notification area when the window is closed,
    // so the PC appears as a backup destination as soon as it starts (autostart at logon).
    private TrayIcon? _tray;
    /// <summary>
    /// Set only by ExitApp; OnClosing lets the close proceed only when it is true.
    /// </summary>
    private bool _exiting;
    /// <summary>
    /// Ensures the "still running in the background" balloon appears just the first time the window
    /// is hidden in this process.
    /// </summary>
    private bool _balloonShown;
    /// <summary>
    /// Whether the previous tick saw an active session; a change from true to false triggers the
    /// completion balloon.
    /// </summary>
    private bool _wasActive;

    // Setup wizard timer, so it can be stopped on every exit path (finish/back/skip/close).
    private DispatcherTimer? _wizardTimer;

    // The setup wizard has five steps (0..4), shown as "1 / 5".
    private const int WizardSteps = 5;

    /// <summary>
    /// firstRun chooses between the wizard and the shell, and a minimized start is ignored on first
    /// run so the wizard is actually visible.
    /// </summary>
    public MainWindow(BackupStore store, AppConfig config, string settingsPath, bool firstRun, string dataDir,
        ServerIdentity identity, bool startMinimized = false, SingleInstance? single = null)
    {
        _store = store;
        _config = config;
        _settingsPath = settingsPath;
        _dataDir = dataDir;
        _identity = identity;
        Title = "Phone Backup";
        // The window fits the work area with a small margin. The pages are composed at a fixed
        // 1100x800 design and fitted with a Viewbox in ShowShell, so resizing scales the whole
        // interface (layout and text) instead of only rearranging it.
        Width = Math.Min(1140, SystemParameters.WorkArea.Width - 16);
        Height = Math.Min(850, SystemParameters.WorkArea.Height - 16);
        ResizeMode = ResizeMode.CanResize;
        // The static brushes are initialized before any instance constructor runs, so Page is
        // already set here.
        Background = Page;
        FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI, Malgun Gothic");
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // Taskbar, Alt-Tab and window chrome show the application icon instead of the default WPF one.
        var iconPath = Path.Combine(AppContext.BaseDirectory, "Assets", "app.ico");
        if (File.Exists(iconPath))
        {
            // OnLoad is not set, so a decoding failure in the BitmapImage constructor is what the
            // empty catch absorbs.
            try { Icon = new BitmapImage(new Uri(iconPath, UriKind.Absolute)); }
            catch { /* a damaged icon must never keep the dashboard from opening */ }
        }
        Content = _content;

        // The tray icon and Closing handler are attached before the first page is built, so a
        // close during the wizard already hides instead of exiting.
        InitTray(startMinimized && !firstRun, single);

        if (firstRun)
            ShowWizard(0);
        else
            ShowShell("home");

        // The handler is async void, which is why TickAsync catches its own exceptions rather than
        // letting them reach the dispatcher.
        _tick.Tick += async (_, _) => await TickAsync();
        _tick.Start();
        // PreventSleep(false) is repeated here so a transfer still running at exit does not leave
        // sleep blocked.
        Closed += (_, _) => { _tick.Stop(); StopWizardTimer(); _tray?.Dispose(); NativeMethods.PreventSleep(false); };
    }

    // Shared palette: one accent, muted secondary text, danger for errors.
    private static readonly Brush Accent = new SolidColorBrush(Color.FromRgb(0x00, 0x66, 0xFF));
    private static readonly Brush Muted = new SolidColorBrush(Color.FromRgb(0x6B, 0x72, 0x80));
    private static readonly Brush Surface = Brushes.White;
    private static readonly Brush Page = new SolidColorBrush(Color.FromRgb(0xF3, 0xF5, 0xF9));
    private static readonly Brush Danger = new SolidColorBrush(Color.FromRgb(0xD9, 0x30, 0x25));

    /// <summary>
    /// Builds a label with a dark default foreground; text stays on one line unless wrap is
    /// requested.
    /// </summary>
    private static TextBlock Text(string text, double size = 14, FontWeight? weight = null, Brush? brush = null, bool wrap = false) =>
        new() { Text = text, FontSize = size, FontWeight = weight ?? FontWeights.Normal,
            Foreground = brush ?? new SolidColorBrush(Color.FromRgb(0x1A, 0x1F, 0x36)),
            TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap };

    /// <summary>
    /// White rounded card with a light border; the 14 px bottom margin is what spaces stacked cards
    /// apart.
    /// </summary>
    private static Border Card(UIElement child, double padding = 20) =>
        new() { Background = Surface, CornerRadius = new CornerRadius(14), Padding = new Thickness(padding),
            BorderBrush = new SolidColorBrush(Color.FromRgb(0xE5, 0xE7, 0xEB)), BorderThickness = new Thickness(1),
            Margin = new Thickness(0, 0, 0, 14), Child = child };

    /// <summary>
    /// Primary buttons are filled with the accent color, others are white with a grey border; the
    /// right margin of 8 spaces buttons placed in a row.
    /// </summary>
    private static Button Btn(string text, Action onClick, bool primary = false)
    {
        var b = new Button
        {
            Content = text,
            Padding = new Thickness(16, 8, 16, 8),
            FontSize = 14,
            Cursor = System.Windows.Input.Cursors.Hand,
            Background = primary ? Accent : Brushes.White,
            Foreground = primary ? Brushes.White : Brushes.Black,
            BorderBrush = primary ? Accent : new SolidColorBrush(Color.FromRgb(0xD1, 0xD5, 0xDB)),
            Margin = new Thickness(0, 0, 8, 0)
        };
        // Every click calls onClick synchronously; async lambdas passed here become async void, so
        // their errors must be caught inside them.
        b.Click += (_, _) => onClick();
        return b;
    }

    /// <summary>
    /// Stacks a small muted label above a value; it overwrites the value's Margin, so any margin
    /// set earlier on that TextBlock is lost.
    /// </summary>
    private static StackPanel Row(string label, TextBlock value)
    {
        var p = new StackPanel { Margin = new Thickness(0, 0, 0, 12) };
        p.Children.Add(Text(label, 12, brush: Muted));
        value.Margin = new Thickness(0, 2, 0, 0);
        p.Children.Add(value);
        return p;
    }

    /// <summary>
    /// Uses binary units: 1_610_612_736 gives "1.50 GB", 5_242_880 gives "5.0 MB", and 500 gives "0
    /// KB" because 0.49 rounds to zero; negative values fall through to the KB branch.
    /// </summary>
    private static string Bytes(long b) => b switch
    {
        >= 1_073_741_824 => $"{b / 1_073_741_824.0:F2} GB",
        >= 1_048_576 => $"{b / 1_048_576.0:F1} MB",
        _ => $"{b / 1024.0:F0} KB"
    };

    private static string? PickFolder()
    {
        // A real folder picker, no typing required.
        var dlg = new Microsoft.Win32.OpenFolderDialog { Title = "백업을 저장할 폴더 선택" };
        // Returns null when the dialog is cancelled, and callers then leave the current text
        // unchanged.
        return dlg.ShowDialog() == true ? dlg.FolderName : null;
    }

    /// <summary>
    /// Rebuilds the entire shell (sidebar and page) on every navigation rather than swapping only
    /// the body.
    /// </summary>
    private void ShowShell(string page)
    {
        // Leaving the wizard for the shell must stop the connect-step poll, otherwise it would
        // keep running behind the shell.
        StopWizardTimer();
        // The fixed 1100x800 design grid is what the Viewbox below scales to fit the window.
        var root = new Grid { Width = 1100, Height = 800 };
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(230) });
        root.ColumnDefinitions.Add(new ColumnDefinition());

        // Sidebar
        var nav = new StackPanel { Background = Brushes.White, Margin = new Thickness(0) };
        var brand = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(20, 24, 20, 20) };
        // Logo beside the title, vertically centered.
        var logoPath = Path.Combine(AppContext.BaseDirectory, "Assets", "logo.png");
        if (File.Exists(logoPath))
        {
            try
            {
                brand.Children.Add(new Image
                {
                    Source = new BitmapImage(new Uri(logoPath, UriKind.Absolute)),
                    Width = 34, Height = 34, Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center
                });
            }
            catch { /* a damaged PNG must never keep the window from drawing */ }
        }
        brand.Children.Add(new TextBlock { Text = "Phone Backup", FontSize = 18, FontWeight = FontWeights.Bold,
            VerticalAlignment = VerticalAlignment.Center });
        nav.Children.Add(brand);
        // Each entry pairs a page id with its sidebar label; the id passed back to ShowShell
        // selects the page in the switch below.
        foreach (var (id, label) in new[] { ("home", "홈"), ("devices", "연결된 기기"), ("history", "백업 기록"), ("settings", "설정") })
        {
            // Only the button whose id matches the requested page is styled as selected; an
            // unknown id highlights nothing yet still shows the home page.
            bool selected = id == page;
            // The current page gets a light accent background, accent text and semibold weight.
            var b = new Button
            {
                Content = label, HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left,
                Padding = new Thickness(20, 11, 20, 11), FontSize = 14, BorderThickness = new Thickness(0),
                Cursor = System.Windows.Input.Cursors.Hand,
                Background = selected ? new SolidColorBrush(Color.FromRgb(0xEA, 0xF1, 0xFF)) : Brushes.Transparent,
                Foreground = selected ? Accent : Brushes.Black,
                FontWeight = selected ? FontWeights.SemiBold : FontWeights.Normal,
            };
            // Clicking even the current page rebuilds it, which also re-reads its data from the
            // store.
            b.Click += (_, _) => ShowShell(id);
            nav.Children.Add(b);
        }
        Grid.SetColumn(nav, 0);
        root.Children.Add(nav);

        // Clearing the widget fields first means a page other than home leaves them null, which
        // TickAsync uses to skip home updates; HomePage reassigns them below.
        _qrImage = null;
        _qrUrl = null;
        _qrCaption = _freeDisk = _phones = _progress = _speed = _recent = null;
        // The default arm sends any unknown id to the home page.
        UIElement body = page switch
        {
            "devices" => DevicesPage(),
            "history" => HistoryPage(),
            "settings" => SettingsPage(),
            _ => HomePage()
        };
        var main = new Border { Padding = new Thickness(24), Child = body };
        Grid.SetColumn(main, 1);
        root.Children.Add(main);
        // Uniform stretch scales the whole 1100x800 layout, text included, to fit the window while
        // keeping its proportions.
        _content.Content = new Viewbox { Stretch = Stretch.Uniform, Child = root };
        // An immediate tick fills the new page without waiting up to a second; only the home page
        // forces a fresh QR code, and if a tick is still running the request is kept in _qrForced.
        _ = TickAsync(page == "home");
    }

    /// <summary>
    /// Builds the home page: a QR card on the left (300 px, then an 18 px gap) and a status card
    /// filling the rest, whose live values the tick updates.
    /// </summary>
    private UIElement HomePage()
    {
        var wrap = new StackPanel();
        wrap.Children.Add(Text("홈", 26, FontWeights.Bold));
        wrap.Children.Add(new Border { Height = 16 });

        var row = new Grid();
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(300) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(18) });
        row.ColumnDefinitions.Add(new ColumnDefinition());

        var qrBox = new StackPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
        qrBox.Children.Add(Text("스마트폰 연결", 16, FontWeights.SemiBold));
        var platform = new StackPanel { Margin = new Thickness(0, 10, 0, 0), Width = 250 };
        // Both radio buttons share a GroupName, so checking one unchecks the other and only the
        // Checked handler of the newly selected one fires.
        var androidChoice = new RadioButton();
        var iosChoice = new RadioButton();
        ConfigurePlatform(androidChoice, "Android", "휴대폰·태블릿 · 앱으로 연결", true);
        ConfigurePlatform(iosChoice, "iPhone / iPad", "Safari 웹으로 연결", false);
        // ConfigurePlatform has already set IsChecked, so this call styles the initial selection;
        // it runs again on every later change.
        RefreshPlatformChoices();
        platform.Children.Add(androidChoice);
        platform.Children.Add(iosChoice);
        void ConfigurePlatform(RadioButton choice, string title, string description, bool android)
        {
            var content = new StackPanel();
            content.Children.Add(Text(title, 14, FontWeights.SemiBold));
            content.Children.Add(Text(description, 11, brush: Muted));
            choice.Content = content;
            choice.GroupName = "ConnectionPlatform"; choice.Padding = new Thickness(10, 8, 10, 8);
            choice.Margin = new Thickness(0, 0, 0, 6); choice.BorderThickness = new Thickness(1);
            choice.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left;
            choice.Cursor = System.Windows.Input.Cursors.Hand;
            // IsChecked is set before the Checked handler is attached, so building the page does
            // not itself trigger a QR regeneration.
            choice.IsChecked = _androidAppQr == android;
            // Switching platform swaps the payload, so a new code is forced immediately instead of
            // waiting for the four-minute refresh.
            choice.Checked += (_, _) => { _androidAppQr = android; RefreshPlatformChoices(); _ = TickAsync(forceQr: true); };
        }
        void RefreshPlatformChoices()
        {
            foreach (var choice in new[] { androidChoice, iosChoice })
            {
                // A null IsChecked counts as not selected.
                bool selected = choice.IsChecked == true;
                choice.Background = selected ? new SolidColorBrush(Color.FromRgb(0xEF, 0xF6, 0xFF)) : Surface;
                choice.BorderBrush = selected ? Accent : new SolidColorBrush(Color.FromRgb(0xD1, 0xD5, 0xDB));
                choice.Foreground = selected ? Accent : Muted;
            }
        }
        qrBox.Children.Add(platform);
        _qrImage = new Image { Width = 240, Height = 240, Margin = new Thickness(0, 12, 0, 8) };
        _qrImage.SnapsToDevicePixels = true;
        // Nearest-neighbor scaling keeps the QR modules as hard-edged squares when the Viewbox
        // scales the image.
        RenderOptions.SetBitmapScalingMode(_qrImage, BitmapScalingMode.NearestNeighbor);
        qrBox.Children.Add(_qrImage);
        _qrCaption = Text("", 12, brush: Muted, wrap: true);
        qrBox.Children.Add(_qrCaption);
        qrBox.Children.Add(Text("Android: 앱에서 QR 스캔 · 인증서 설치 불필요\niPhone/iPad: 인증서 설치 및 완전 신뢰",
            11, FontWeights.SemiBold, Muted, true));
        // Shown in full so connection problems can be diagnosed without leaving the window.
        _qrUrl = new TextBlock { FontSize = 11, Foreground = Muted, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 4, 0, 0), MaxWidth = 250 };
        qrBox.Children.Add(_qrUrl);
        qrBox.Children.Add(new Border { Height = 10 });
        // Forcing a refresh also asks the store for a new nonce, since RenderQrAsync creates one
        // on every render.
        qrBox.Children.Add(Btn("새 QR코드", () => _ = TickAsync(forceQr: true)));
        var qrCard = Card(qrBox, 20);
        Grid.SetColumn(qrCard, 0);
        row.Children.Add(qrCard);

        var status = new StackPanel();
        status.Children.Add(Text("상태", 16, FontWeights.SemiBold));
        status.Children.Add(new Border { Height = 10 });
        // Only the variable values live in the per-second tick; the widgets are created once
        // per page and updated in place, so nothing flickers and no control is rebuilt.
        status.Children.Add(Row("저장 위치", Text(_config.BackupRoot, 14, brush: null, wrap: true)));
        _freeDisk = Text("-", 14, brush: null);
        status.Children.Add(Row("남은 디스크", _freeDisk));
        _phones = Text("-", 14, brush: null);
        status.Children.Add(Row("연결된 스마트폰", _phones));
        _progress = Text("진행 중인 백업 없음", 14, brush: null);
        status.Children.Add(Row("진행 상황", _progress));
        _speed = Text("-", 14, brush: null);
        status.Children.Add(Row("현재 속도", _speed));
        _recent = Text("-", 14, brush: null, wrap: true);
        status.Children.Add(Row("최근 백업", _recent));
        var controls = new WrapPanel { Margin = new Thickness(0, 14, 0, 0) };
        var controlStatus = Text("Android 앱의 진행 중 작업을 제어합니다.", 12, brush: Muted, wrap: true);
        // Each tuple is (label, command, syncOnly); "stop" appears twice, and the syncOnly flag
        // separates stopping every transfer from stopping only the automatic sync.
        foreach (var (label, command, syncOnly) in new[] { ("일시정지", "pause", false), ("이어서 전송", "resume", false),
            ("전송 중지", "stop", false), ("동기화 중지", "stop", true) })
        {
            var button = Btn(label, () =>
            {
                // The return value is used as the number of Android phones the request reached;
                // zero produces the "nothing to control" message.
                var sent = TransferControl.Send(command, syncOnly);
                controlStatus.Text = sent > 0 ? $"Android {sent}대에 요청했습니다. 앱 응답까지 잠시 기다려 주세요." : "제어할 Android 작업이 없습니다. 앱 연결 상태를 확인하세요.";
            });
            button.Margin = new Thickness(0, 0, 8, 8);
            controls.Children.Add(button);
        }
        status.Children.Add(controls);
        status.Children.Add(controlStatus);
        var statusCard = Card(status, 20);
        Grid.SetColumn(statusCard, 2);
        row.Children.Add(statusCard);

        wrap.Children.Add(row);
        return wrap;
    }

    /// <summary>
    /// Runs every second and after each navigation: it updates the sleep block and the completion
    /// notice on every page, and the QR code, device count, free space, progress, speed and latest
    /// session only while the home page is shown.
    /// </summary>
    private async Task TickAsync(bool forceQr = false)
    {
        // Ticks are fired by a DispatcherTimer on the UI thread, so this plain flag is enough to
        // drop a tick while the previous one is still awaiting the store. A forced QR refresh that
        // arrives during a running tick is kept in _qrForced and rendered by that tick or the next.
        _qrForced |= forceQr;
        if (_ticking) return; // do not let ticks pile up behind a slow disk read
        _ticking = true;
        try
        {
        // The active-transfer query runs before the page check so sleep prevention and the
        // completion balloon keep working when the home page is not shown.
        var active = await _store.ActiveTransferAsync();
        NativeMethods.PreventSleep(active.Sessions > 0);
        // A transfer has just ended: say so.
        if (_wasActive && active.Sessions == 0) _ = NotifyFinishedAsync();
        _wasActive = active.Sessions > 0;
        if (_phones is null) return; // the user has navigated away
        var devices = await _store.ListDevicesAsync();
        // A fresh code every four minutes, and one as soon as the connected-device count
        // changes, so pairing shows up within a second instead of on the next periodic refresh.
        var qrDue = _qrForced || DateTime.UtcNow - _qrCreated > TimeSpan.FromMinutes(4);
        // If the last tick saw 1 device and this one sees 2, countChanged is true and the code is
        // regenerated; on the very first tick _lastDeviceCount is -1 and nothing counts as
        // changed.
        bool countChanged = _lastDeviceCount >= 0 && devices.Count != _lastDeviceCount;
        _lastDeviceCount = devices.Count;
        // The forced flag is cleared before the await, so a force that arrives during rendering
        // sets it again and is handled by a later tick.
        if (qrDue || countChanged) { _qrForced = false; await RenderQrAsync(); }
        _phones.Text = devices.Count == 0 ? "없음" : $"{devices.Count}대 ({string.Join(", ", devices.Select(d => d.Name))})";
        try
        {
            // Free space is measured on the drive holding the backup root, for example D:\ for
            // D:\Backup; an unavailable drive throws and shows the fallback text instead.
            var root = Path.GetPathRoot(Path.GetFullPath(_config.BackupRoot))!;
            _freeDisk!.Text = Bytes(new DriveInfo(root).AvailableFreeSpace);
        }
        catch { _freeDisk!.Text = "확인할 수 없음 (저장 장치 연결을 확인하세요)"; }

        if (active.Sessions > 0)
        {
            _progress!.Text = $"{active.DeviceName}: {active.FilesDone} / {active.FilesTotal}개 · {Bytes(active.BytesDone)} / {Bytes(active.BytesTotal)}";
            var now = DateTime.UtcNow;
            // Speed is computed from the oldest sample still kept: 10 MB at t=0 and 60 MB at t=5
            // give 50 MB / 5 s = 10 MB/s.
            _speedSamples.Enqueue((now, active.BytesDone));
            // The count > 1 condition always keeps at least one sample, so Peek below never runs
            // on an empty queue.
            while (_speedSamples.Count > 1 && (now - _speedSamples.Peek().At).TotalSeconds > 6)
                _speedSamples.Dequeue();
            var oldest = _speedSamples.Peek();
            var seconds = (now - oldest.At).TotalSeconds;
            // Right after a transfer starts the only sample is the one just added, so the elapsed
            // time is under one second and "calculating" is shown instead of dividing by about
            // zero.
            _speed!.Text = seconds < 1 ? "계산 중…"
                : Bytes((long)Math.Max(0, (active.BytesDone - oldest.Bytes) / seconds)) + "/s";
        }
        else
        {
            // Clearing the samples means the next transfer's speed is never measured against bytes
            // from the previous one.
            _speedSamples.Clear();
            _progress!.Text = "진행 중인 백업 없음";
            _speed!.Text = "-";
        }

        // Only the single most recent session is fetched; its local start time is shown as
        // month-day hour:minute.
        var sessions = await _store.RecentSessionsAsync(1);
        _recent!.Text = sessions.FirstOrDefault() is { } s
            ? $"{s.DeviceName} · {s.Started.ToLocalTime():MM-dd HH:mm} · {s.Succeeded}개 완료 ({Bytes(s.Bytes)})"
            : "아직 없음";
        }
        catch (Exception)
        {
            // UI polling is intentionally best-effort; a failed update is simply skipped.
        }
        finally
        {
            // Always cleared, including on early returns and exceptions, so the next tick can run.
            _ticking = false;
        }
    }

    /// <summary>
    /// Builds the pairing code for the current LAN address and platform choice and puts it in
    /// whichever _qrImage is live, the home page's or the wizard's.
    /// </summary>
    private async Task RenderQrAsync()
    {
        // Without a LAN address no reachable URL can be encoded, so the image is cleared and a
        // hint is shown instead.
        var address = LanNetwork.PrimaryAddress();
        if (address is null)
        {
            if (_qrImage != null)
            {
                _qrImage.Source = null;
                _qrCaption!.Text = "네트워크에 연결되어 있지 않습니다. Wi-Fi 또는 유선 연결을 확인해주세요.";
            }
            // Pretending the code is 3.5 minutes old makes the four-minute check come due about 30
            // seconds later, so the address is retried without polling every second.
            _qrCreated = DateTime.UtcNow.AddMinutes(-3.5); // retry once an address exists
            return;
        }
        // Every render asks the store for a new nonce, so each displayed code carries its own
        // nonce.
        var nonce = await _store.CreateNonceAsync();
        // The Android app gets a JSON object (version 1, PC id, host, HTTPS port, nonce,
        // certificate fingerprint, display name); iPhones get an HTTP URL on Port + 1 with the
        // nonce in the fragment, which browsers do not send in the request.
        var payload = _androidAppQr
            ? System.Text.Json.JsonSerializer.Serialize(new
            {
                v = 1, pcId = _config.DeviceId, host = address, port = _config.Port, nonce,
                fingerprint = _identity.Fingerprint, name = _config.DeviceName
            })
            : $"http://{address}:{_config.Port + 1}/setup/#n={nonce}";
        var caption = _androidAppQr
            ? "Android 앱의 PC 연결에서 스캔하세요. 앱 설정에서 자동 사진 동기화를 켜세요."
            : "안내 페이지에서 CA 지문을 확인하고 인증서를 설치한 뒤 HTTPS 페이지를 여세요.";
        using var generator = new QRCodeGenerator();
        // Error correction level M, 10 pixels per module, with the quiet zone drawn so scanners
        // can find the code's edges.
        var png = new PngByteQRCode(generator.CreateQrCode(payload, QRCodeGenerator.ECCLevel.M)).GetGraphic(10, drawQuietZones: true);
        var image = new BitmapImage();
        image.BeginInit();
        // OnLoad decodes the PNG during EndInit, so the stream is not needed afterwards, and
        // Freeze makes the bitmap immutable.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = new MemoryStream(png);
        image.EndInit();
        image.Freeze();
        // The page may have changed while the nonce was awaited; the image is then discarded and
        // _qrCreated is left alone, so a refresh stays due.
        if (_qrImage is null) return;
        _qrImage.Source = image;
        _qrCreated = DateTime.UtcNow;
        _qrCaption!.Text = caption;
        // The Android text is a short instruction; the iPhone text shows the setup URL without the
        // nonce fragment.
        if (_qrUrl is not null)
            _qrUrl.Text = _androidAppQr ? "Phone Backup Android 앱에서 연결하세요." : $"http://{address}:{_config.Port + 1}/setup/";
    }

    /// <summary>
    /// Shows the paired devices five per card page, each with a confirmed disconnect button; the
    /// list is filled after the page is returned.
    /// </summary>
    private UIElement DevicesPage()
    {
        var wrap = new StackPanel();
        wrap.Children.Add(Text("연결된 기기", 26, FontWeights.Bold));
        wrap.Children.Add(new Border { Height = 16 });
        var list = new StackPanel();
        wrap.Children.Add(list);
        // Filling the list in a dispatcher callback lets the heading appear before the store read
        // finishes; the cards are added to the same list object later.
        _ = Dispatcher.InvokeAsync(async () =>
        {
            var devices = await _store.ListDevicesAsync();
            if (devices.Count == 0)
                list.Children.Add(Card(Text("연결된 스마트폰이 없습니다.\n홈 화면의 QR코드를 스마트폰 앱으로 스캔하세요.", 14, brush: Muted, wrap: true)));
            // "연결 해제" is a destructive action, so it is confirmed first: a stray click is
            // cheap to recover from, but silently revoking a paired phone's token is not.
            _devicesPage = Math.Clamp(_devicesPage, 0, Math.Max(0, (devices.Count - 1) / 5));
            foreach (var d in devices.Skip(_devicesPage * 5).Take(5))
            {
                var row = new DockPanel();
                var revoke = Btn("연결 해제", async () =>
                {
                    var answer = MessageBox.Show(this, $"{d.Name} 연결을 해제할까요?\n이미 백업된 파일은 그대로 남습니다.",
                        "연결 해제", MessageBoxButton.OKCancel, MessageBoxImage.Question);
                    if (answer != MessageBoxResult.OK) return;
                    // After a successful revoke the page is rebuilt, which re-reads the device
                    // list and re-clamps the page index.
                    try { await _store.RevokeAsync(d.Id); ShowShell("devices"); }
                    catch (Exception ex)
                    {
                        // The full exception goes to the trace output; the dialog shows only its
                        // message.
                        Trace.WriteLine($"Device revoke failed: {ex}");
                        MessageBox.Show(this, $"연결 해제에 실패했습니다: {ex.Message}", "Phone Backup", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                });
                DockPanel.SetDock(revoke, Dock.Right);
                row.Children.Add(revoke);
                // Docked controls must be added before the last child, which fills the space left
                // of the right-docked button.
                row.Children.Add(Text("📱  " + d.Name, 15, FontWeights.SemiBold));
                list.Children.Add(Card(row, 16));
            }
            // Choosing a page stores the index and rebuilds the whole shell, which re-queries the
            // store.
            AddPager(list, devices.Count, _devicesPage, page => { _devicesPage = page; ShowShell("devices"); });
        });
        return wrap;
    }

    /// <summary>
    /// Shows up to the 100 most recent sessions, five per page, so at most 20 pages; each card
    /// gives counts by type and by outcome.
    /// </summary>
    private UIElement HistoryPage()
    {
        var wrap = new StackPanel();
        wrap.Children.Add(Text("백업 기록", 26, FontWeights.Bold));
        wrap.Children.Add(new Border { Height = 16 });
        var list = new StackPanel();
        wrap.Children.Add(list);
        _ = Dispatcher.InvokeAsync(async () =>
        {
            var sessions = await _store.RecentSessionsAsync(100);
            if (sessions.Count == 0)
                list.Children.Add(Card(Text("아직 백업 기록이 없습니다.", 14, brush: Muted), 20));
            // Clamped like the device list so the page index stays inside the fetched sessions.
            _historyPage = Math.Clamp(_historyPage, 0, Math.Max(0, (sessions.Count - 1) / 5));
            foreach (var s in sessions.Skip(_historyPage * 5).Take(5))
            {
                var panel = new StackPanel();
                panel.Children.Add(Text($"{s.DeviceName}  ·  {s.Started.ToLocalTime():yyyy-MM-dd HH:mm}", 15, FontWeights.SemiBold));
                panel.Children.Add(Text($"파일 {s.Files}개 (사진 {s.Photos} · 영상 {s.Videos})  ·  {Bytes(s.Bytes)}\n" +
                    $"성공 {s.Succeeded}  실패 {s.Failed}  건너뜀 {s.Skipped}", 13, brush: Muted, wrap: true));
                list.Children.Add(Card(panel, 16));
            }
            AddPager(list, sessions.Count, _historyPage, page => { _historyPage = page; ShowShell("history"); });
        });
        return wrap;
    }

    /// <summary>Previous/next controls for the five-row device and history lists.</summary>
    private static void AddPager(StackPanel list, int count, int page, Action<int> select)
    {
        // A list that fits on one page gets no pager at all.
        if (count <= 5) return;
        // Ceiling division: 12 items give (12 + 4) / 5 = 3 pages.
        int pages = (count + 4) / 5;
        var pager = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        var previous = Btn("이전", () => select(page - 1), false); previous.IsEnabled = page > 0;
        // Previous is disabled on the first page and next on the last, so select is never called
        // with an index outside 0..pages-1.
        var next = Btn("다음", () => select(page + 1), false); next.IsEnabled = page + 1 < pages;
        pager.Children.Add(previous);
        pager.Children.Add(new TextBlock { Text = $"{page + 1} / {pages}", Margin = new Thickness(8, 8, 16, 0) });
        pager.Children.Add(next);
        list.Children.Add(pager);
    }

    private UIElement SettingsPage()
    {
        // WrapPanel with explicit widths so the second column never drifts off-screen.
        var root = new WrapPanel { Width = 810, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top };
        // At the full 810 px width the title occupies a wrap line of its own, as does the spacer
        // below it.
        var title = Text("설정", 26, FontWeights.Bold);
        title.Width = 810;
        root.Children.Add(title);
        root.Children.Add(new Border { Height = 16, Width = 810 });

        // Two 395 px cards with a 10 px right margin take exactly 810 px, so the panel holds two
        // cards per row.
        void AddCard(UIElement child)
        {
            var c = Card(child, 20);
            c.Width = 395;
            c.Margin = new Thickness(0, 0, 10, 14);
            root.Children.Add(c);
        }

        // Edits in these boxes take effect only when Apply runs; browsing just fills the text box.
        var folder = new TextBox { Text = _config.BackupRoot, FontSize = 14, Padding = new Thickness(8) };
        var name = new TextBox { Text = _config.DeviceName, FontSize = 14, Padding = new Thickness(8) };
        var msg = Text("", 13, null, Muted, true);

        var folderPanel = new StackPanel();
        folderPanel.Children.Add(Text("백업 폴더", 13, FontWeights.SemiBold));
        var browse = new DockPanel { Margin = new Thickness(0, 6, 0, 14) };
        var browseButton = Btn("찾아보기", () =>
        {
            var chosen = PickFolder();
            if (chosen != null) folder.Text = chosen;
        });
        DockPanel.SetDock(browseButton, Dock.Right);
        browse.Children.Add(browseButton);
        browse.Children.Add(folder);
        folderPanel.Children.Add(browse);
        folderPanel.Children.Add(Text("PC 표시 이름", 13, FontWeights.SemiBold));
        name.Margin = new Thickness(0, 6, 0, 14);
        folderPanel.Children.Add(name);
        // Validates and saves the folder and name together, restoring both in-memory values if
        // anything fails.
        async Task Apply()
        {
            // Snapshot taken before any change so the catch can roll back a partially applied
            // update.
            var (oldRoot, oldName) = (_config.BackupRoot, _config.DeviceName);
            try
            {
                var active = await _store.ActiveTransferAsync();
                // Changing the folder or name during a transfer is refused outright, before
                // anything is touched.
                if (active.Sessions > 0) { msg.Foreground = Danger; msg.Text = "백업이 진행 중입니다. 끝난 뒤에 변경해주세요."; return; }
                // Surrounding spaces are trimmed and relative paths are resolved against the
                // process's current directory; an empty or invalid path throws and reaches the
                // catch.
                var full = Path.GetFullPath(folder.Text.Trim());
                // Creates the folder and any missing parents; an existing folder is accepted
                // unchanged.
                Directory.CreateDirectory(full);
                _config.BackupRoot = full;
                // A blank name falls back to the Windows machine name.
                _config.DeviceName = string.IsNullOrWhiteSpace(name.Text) ? Environment.MachineName : name.Text.Trim();
                await _config.SaveAsync(_settingsPath);
                msg.Foreground = Muted;
                msg.Text = "저장했습니다. 이미 백업된 파일은 이전 폴더에 그대로 있습니다.";
            }
            // Nothing was saved, so the server goes on with the old folder and name.
            catch (Exception ex) { (_config.BackupRoot, _config.DeviceName) = (oldRoot, oldName); msg.Foreground = Danger; msg.Text = "저장하지 못했습니다: " + ex.Message; }
        }
        folderPanel.Children.Add(Btn("저장", async () => await Apply(), true));
        folderPanel.Children.Add(msg);
        AddCard(folderPanel);

        var sync = new StackPanel();
        sync.Children.Add(Text("Android 자동 동기화", 14, FontWeights.SemiBold));

        // Gates whether a reconnecting Android phone may push photos automatically.
        var allowSync = new CheckBox
        {
            Content = "이 PC로 자동 동기화 허용", IsChecked = _config.AutoSyncEnabled,
            FontSize = 14, Margin = new Thickness(0, 10, 0, 8)
        };
        var syncMessage = Text("Android 앱에서도 자동 사진 동기화를 켜야 합니다. 수동 전송과 iPhone 웹 백업은 별도로 사용할 수 있습니다.", 12, brush: Muted, wrap: true);
        // Click, unlike Checked, fires only on user interaction, so resetting IsChecked in the
        // catch does not run this handler again.
        allowSync.Click += async (_, _) =>
        {
            var previous = _config.AutoSyncEnabled;
            try
            {
                _config.AutoSyncEnabled = allowSync.IsChecked == true;
                await _config.SaveAsync(_settingsPath);
                // Turning the permission off also sends the sync-only stop to running Android
                // syncs.
                if (!_config.AutoSyncEnabled) TransferControl.Send("stop", true);
            }
            catch
            {
                // Both the config and the checkbox return to the previous value, so the UI matches
                // what is actually saved.
                _config.AutoSyncEnabled = previous;
                allowSync.IsChecked = previous;
                syncMessage.Text = "설정을 저장하지 못했습니다. 다시 시도하세요.";
            }
        };
        sync.Children.Add(allowSync);
        sync.Children.Add(syncMessage);
        AddCard(sync);

        var run = new StackPanel();
        run.Children.Add(Text("실행", 13, FontWeights.SemiBold));
        var autoStart = new CheckBox
        {
            Content = Text("Windows 시작 시 자동 실행\n(창 없이 트레이에서)", 14, wrap: true), IsChecked = AutoStart.IsEnabled,
            FontSize = 14, Margin = new Thickness(0, 10, 0, 6)
        };
        // If registration fails, the checkbox is reset to the state AutoStart.IsEnabled reports.
        autoStart.Checked += (_, _) => { try { AutoStart.Set(true, Environment.ProcessPath ?? ""); } catch { autoStart.IsChecked = AutoStart.IsEnabled; } };
        autoStart.Unchecked += (_, _) => { try { AutoStart.Set(false, Environment.ProcessPath ?? ""); } catch { autoStart.IsChecked = AutoStart.IsEnabled; } };
        run.Children.Add(autoStart);
        run.Children.Add(Text("창을 닫아도 프로그램은 트레이에서 계속 실행되어 스마트폰이 백업할 수 있습니다. 완전히 끄려면 트레이 아이콘의 '종료'를 사용하세요.", 12, brush: Muted, wrap: true));
        AddCard(run);

        var help = new StackPanel();
        help.Children.Add(Text("도움말", 13, FontWeights.SemiBold));
        help.Children.Add(new Border { Height = 8 });
        help.Children.Add(Text("스마트폰이 PC를 찾지 못하면 Windows 방화벽이 연결을 막고 있을 수 있습니다. 같은 Wi-Fi(개인 네트워크)에서만 허용되도록 규칙 2개(전송, PC 찾기)를 추가합니다. 관리자 권한 확인창이 표시됩니다.",
            13, brush: Muted, wrap: true));
        var fwStatus = Text("방화벽 상태를 확인하는 중…", 13, brush: Muted, wrap: true);
        // The firewall check runs on a thread-pool thread and its description is marshalled back
        // to the UI thread.
        _ = Task.Run(async () =>
        {
            var result = await FirewallStatus.CheckAsync();
            await Dispatcher.InvokeAsync(() => fwStatus.Text = FirewallStatus.Describe(result));
        });
        var helpRow = new WrapPanel { Margin = new Thickness(0, 10, 0, 6) };
        helpRow.Children.Add(Btn("방화벽 규칙 추가", () => AddFirewallRule(fwStatus)));
        // The path is quoted so a data folder with spaces opens as one argument.
        helpRow.Children.Add(Btn("데이터 폴더 열기", () => Process.Start(
            new ProcessStartInfo("explorer.exe", $"\"{_dataDir}\"") { UseShellExecute = true })));
        help.Children.Add(helpRow);
        help.Children.Add(fwStatus);
        AddCard(help);
        return root;
    }

    /// <summary>
    /// Adds inbound rules through an elevated netsh call and reports the outcome in the given
    /// status text; it waits up to 15 seconds for the command.
    /// </summary>
    private void AddFirewallRule(TextBlock status)
    {
        try
        {
            var exe = Environment.ProcessPath ?? "";
            // Both rules are limited to the private profile and to this executable. The TCP rule
            // opens the HTTPS port and the iPhone setup page's port after it; the UDP rule opens
            // 5353 for discovery.
            var tcp = $"netsh advfirewall firewall add rule name=\"Phone Backup\" dir=in action=allow protocol=TCP localport={_config.Port},{_config.Port + 1} profile=private program=\"{exe}\"";
            var udp = $"netsh advfirewall firewall add rule name=\"Phone Backup (discovery)\" dir=in action=allow protocol=UDP localport=5353 profile=private program=\"{exe}\"";
            // The && chain runs the UDP rule only if the TCP rule succeeded; the runas verb raises
            // the UAC prompt, and declining it makes Process.Start throw, which the catch reports.
            var psi = new ProcessStartInfo("cmd.exe", $"/c {tcp} && {udp}")
            { Verb = "runas", UseShellExecute = true, WindowStyle = ProcessWindowStyle.Hidden };
            using var proc = Process.Start(psi);
            proc?.WaitForExit(15000);
            status.Foreground = Muted;
            // An exit code of 0 means both commands succeeded, since cmd reports the code of the
            // last command it ran.
            status.Text = proc != null && proc.ExitCode == 0
                ? "방화벽 규칙을 추가했습니다."
                : "규칙 추가가 완료되지 않았습니다. 관리자 권한을 허용했는지 확인해주세요.";
        }
        catch (Exception)
        {
            status.Foreground = Danger;
            status.Text = "관리자 권한이 거부되어 규칙을 추가하지 못했습니다.";
        }
    }

    /// <summary>
    /// Shows a tray balloon describing the most recent session, with a failure count only when some
    /// files failed.
    /// </summary>
    private async Task NotifyFinishedAsync()
    {
        try
        {
            var last = (await _store.RecentSessionsAsync(1)).FirstOrDefault();
            // Nothing is shown when the store has no sessions yet.
            if (last is null) return;
            var failed = last.Failed > 0 ? $", 실패 {last.Failed}개" : "";
            _tray?.Balloon("백업 완료", $"{last.DeviceName}: {last.Succeeded}개 완료 ({Bytes(last.Bytes)}){failed}");
        }
        catch { }
    }

    private void InitTray(bool startMinimized, SingleInstance? single)
    {
        // The tray menu's open and exit actions call back into this window.
        _tray = new TrayIcon(ShowFromTray, ExitApp);
        Closing += OnClosing;
        // A second launch asks this instance to show itself; BeginInvoke moves that request onto
        // the UI thread.
        single?.ListenForShow(() => Dispatcher.BeginInvoke(ShowFromTray));
        // Launched at logon: stay in the tray so phones can still find this PC.
        if (startMinimized)
        {
            WindowState = WindowState.Minimized;
            ShowInTaskbar = false;
            // Hiding happens on Loaded, once the window has been created, leaving only the tray
            // icon visible.
            Loaded += (_, _) => Hide();
        }
    }

    /// <summary>
    /// Undoes a minimized tray start as well: the window is shown, put back on the taskbar,
    /// restored and brought to the front.
    /// </summary>
    public void ShowFromTray()
    {
        Show();
        ShowInTaskbar = true;
        WindowState = WindowState.Normal;
        Activate();
    }

    private void ExitApp()
    {
        _exiting = true;
        // With _exiting set, OnClosing lets this close proceed and the Closed handler cleans up.
        Close();
    }

    /// <summary>
    /// Every close other than ExitApp is cancelled and turned into a hide, so the app keeps serving
    /// phones in the background.
    /// </summary>
    private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (_exiting) return;
        e.Cancel = true;
        Hide();
        if (!_balloonShown)
        {
            _balloonShown = true;
            _tray?.Balloon("Phone Backup", "백그라운드에서 계속 실행됩니다. 작업 표시줄 오른쪽 아이콘에서 다시 열거나 종료할 수 있습니다.");
        }
    }

    /// <summary>
    /// Setting the field to null makes repeated calls harmless and lets the connect step check
    /// nothing further once it has stopped.
    /// </summary>
    private void StopWizardTimer()
    {
        _wizardTimer?.Stop();
        _wizardTimer = null;
    }

    /// <summary>
    /// Rebuilds the whole wizard panel for the given step; unlike the shell, it is placed directly
    /// in _content without the Viewbox.
    /// </summary>
    private void ShowWizard(int step)
    {
        StopWizardTimer(); // leaving the connect step must also release its poll timer
        var panel = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, MaxWidth = 580 };
        panel.Children.Add(Text($"{step + 1} / {WizardSteps}", 12, brush: Muted));
        panel.Children.Add(new Border { Height = 10 });
        var nav = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 20, 0, 0) };
        var error = Text("", 13, null, Danger, true);

        // A back button exists only after the welcome step; it is added before the step's forward
        // buttons, so it appears on the left.
        void ShowNav()
        {
            if (step > 0) nav.Children.Add(Btn("이전", () => ShowWizard(step - 1)));
        }

        switch (step)
        {
            case 0: // welcome
                var logoPath = Path.Combine(AppContext.BaseDirectory, "Assets", "logo.png");
                if (File.Exists(logoPath))
                {
                    try
                    {
                        panel.Children.Add(new Image { Source = new BitmapImage(new Uri(logoPath, UriKind.Absolute)),
                            Width = 80, Height = 80, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 14) });
                    }
                    catch { }
                }
                panel.Children.Add(Text("환영합니다", 30, FontWeights.Bold));
                panel.Children.Add(Text("스마트폰의 사진·영상·RAW 를 이 PC로 안전하게 백업합니다.", 15, wrap: true));
                panel.Children.Add(new Border { Height = 8 });
                panel.Children.Add(Text("원본 그대로 저장하며(다시 압축하지 않음), 인터넷 서버를 거치지 않고 같은 Wi-Fi 안에서만 전송됩니다. 스마트폰 원본은 지우지 않습니다.", 14, brush: Muted, wrap: true));
                nav.Children.Add(Btn("시작하기", () => ShowWizard(1), true));
                break;
            case 1: // storage
                panel.Children.Add(Text("백업 저장 위치", 26, FontWeights.Bold));
                panel.Children.Add(Text("사진과 영상이 저장될 폴더를 고르세요. 용량이 넉넉한 드라이브를 권장합니다(NTFS 또는 exFAT, FAT32 는 4GB 이상 파일 불가).", 14, brush: Muted, wrap: true));
                var folder = new TextBox { Text = _config.BackupRoot, FontSize = 14, Padding = new Thickness(8), MinWidth = 420 };
                var row = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
                var browse = Btn("찾아보기", () => { var chosen = PickFolder(); if (chosen != null) folder.Text = chosen; });
                DockPanel.SetDock(browse, Dock.Right);
                row.Children.Add(browse);
                row.Children.Add(folder);
                panel.Children.Add(row);
                panel.Children.Add(error);
                ShowNav();
                // The folder is created and saved before moving on; any failure leaves the user on
                // this step with the reason shown.
                nav.Children.Add(Btn("다음", async () =>
                {
                    try
                    {
                        // An existing folder is used as-is.
                        var full = Path.GetFullPath(folder.Text.Trim());
                        Directory.CreateDirectory(full);
                        _config.BackupRoot = full;
                        await _config.SaveAsync(_settingsPath);
                        ShowWizard(2);
                    }
                    catch (Exception ex) { error.Text = "이 위치를 사용할 수 없습니다: " + ex.Message; }
                }, true));
                break;
            case 2: // networking — firewall allowance is optional but strongly recommended
                panel.Children.Add(Text("네트워크 준비", 26, FontWeights.Bold));
                panel.Children.Add(Text("스마트폰이 같은 Wi-Fi 에서 이 PC에 접속하려면 Windows 방화벽에서 두 가지를 허용해야 합니다: 백업 전송 연결, 그리고 스마트폰이 이 PC를 찾는 연결. 같은 집/사무실 네트워크(개인 네트워크)에서만 허용되며 인터넷에는 열리지 않습니다.", 14, brush: Muted, wrap: true));
                var status = Text("방화벽 상태를 확인하는 중…", 13, brush: Muted, wrap: true);
                _ = Task.Run(async () =>
                {
                    var result = await FirewallStatus.CheckAsync();
                    await Dispatcher.InvokeAsync(() => status.Text = FirewallStatus.Describe(result));
                });
                var allow = Btn("방화벽 허용 (관리자 권한 확인창이 나타납니다)", () => AddFirewallRule(status));
                allow.Margin = new Thickness(0, 14, 0, 6);
                panel.Children.Add(allow);
                panel.Children.Add(status);
                panel.Children.Add(Text("나중에 설정 화면에서도 할 수 있습니다. 허용하지 않아도 일부 환경에서는 그대로 연결됩니다.", 12, brush: Muted, wrap: true));
                ShowNav();
                nav.Children.Add(Btn("다음", () => ShowWizard(3), true));
                break;
            case 3: // connect a phone
                panel.Children.Add(Text("스마트폰 연결", 26, FontWeights.Bold));
                // The wizard reuses the home page's QR fields so RenderQrAsync draws here; _phones
                // is null during the wizard, so the per-second tick does not touch this code.
                _qrImage = new Image { Width = 220, Height = 220, Margin = new Thickness(0, 10, 0, 8),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
                _qrImage.SnapsToDevicePixels = true;
                RenderOptions.SetBitmapScalingMode(_qrImage, BitmapScalingMode.NearestNeighbor);
                panel.Children.Add(_qrImage);
                _qrCaption = Text("", 12, brush: Muted, wrap: true);
                panel.Children.Add(_qrCaption);
                _qrUrl = new TextBlock { FontSize = 11, Foreground = Muted, TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 4, 0, 0) };
                panel.Children.Add(_qrUrl);
                var waiting = Text("스마트폰 연결을 기다리는 중…", 14, FontWeights.SemiBold, Accent, false);
                waiting.Margin = new Thickness(0, 10, 0, 0);
                panel.Children.Add(waiting);
                // This step always starts with a freshly generated code.
                _qrCreated = DateTime.MinValue;
                // Not awaited: the step appears immediately and the code fills in when the nonce
                // arrives.
                _ = RenderQrAsync();
                // The first poll records how many devices already exist; pairing is detected only
                // when the count rises above it, for example from 2 to 3.
                int baseline = -1;
                _wizardTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1500) };
                _wizardTimer.Tick += async (_, _) =>
                {
                    try
                    {
                        var devices = await _store.ListDevicesAsync();
                        if (baseline < 0) baseline = devices.Count;
                        if (devices.Count > baseline)
                        {
                            // The timer is stopped before the await below, so no further poll can
                            // start while the success message is shown.
                            StopWizardTimer();
                            // Names the last entry of the device list returned by the store.
                            waiting.Text = "연결되었습니다: " + devices.Last().Name;
                            // A short pause keeps the success message visible before the final
                            // step replaces the panel.
                            await Task.Delay(1200);
                            ShowWizard(4);
                            return;
                        }
                        // During the wizard this timer, not TickAsync, refreshes the code once it
                        // is more than four minutes old.
                        if (DateTime.UtcNow - _qrCreated > TimeSpan.FromMinutes(4)) await RenderQrAsync();
                    }
                    catch { }
                };
                _wizardTimer.Start();
                ShowNav();
                // Skipping goes to the final step; ShowWizard stops this timer first.
                nav.Children.Add(Btn("나중에 연결", () => ShowWizard(4)));
                break;
            default: // done
                panel.Children.Add(Text("준비되었습니다", 30, FontWeights.Bold));
                panel.Children.Add(Text("이제 스마트폰 앱에서 [전체 백업]을 누르거나, 앱의 설정에서 자동 사진 동기화를 켜면 새 사진이 자동으로 이 PC에 저장됩니다.", 14, wrap: true));
                panel.Children.Add(new Border { Height = 8 });
                panel.Children.Add(Text("이 창을 닫아도 프로그램은 작업 표시줄 오른쪽(트레이)에서 계속 실행됩니다. 설정에서 Windows 시작 시 자동 실행을 켤 수 있습니다.", 13, brush: Muted, wrap: true));
                // Entering the shell also stops any wizard timer and builds the home page with a
                // fresh QR code.
                nav.Children.Add(Btn("시작", () => ShowShell("home"), true));
                break;
        }

        panel.Children.Add(nav);
        // Replacing the content discards the previous step's controls.
        _content.Content = panel;
    }
}
