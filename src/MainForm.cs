/*
 * Builds a borderless splash window that checks, downloads and installs the game client and its
 * updates, then starts the game. When the window first renders, CheckAsync asks UpdateService for
 * a full-client plan. If no client files are missing, it asks for an update plan instead. The
 * single update button then goes through CheckOrUpdateAsync to install, recheck or apply,
 * depending on which plan is held. All long operations share the _busy flag, set through SetBusy.
 * Service progress returns through Progress(), whose Spanish status text is turned into English
 * before display.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Application = System.Windows.Application;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using FontFamily = System.Windows.Media.FontFamily;
using Orientation = System.Windows.Controls.Orientation;
using TextBox = System.Windows.Controls.TextBox;
using Button = System.Windows.Controls.Button;
using Image = System.Windows.Controls.Image;
using ComboBox = System.Windows.Controls.ComboBox;
using Label = System.Windows.Controls.Label;
using CheckBox = System.Windows.Controls.CheckBox;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using MessageBox = System.Windows.MessageBox;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using ProgressBar = System.Windows.Controls.ProgressBar;
using SelectionChangedEventArgs = System.Windows.Controls.SelectionChangedEventArgs;

namespace ObdaVik.Launcher;

/// <summary>
/// The whole window is built in code. The constructor fills the controls through InitializeSplash
/// before wiring their handlers, and the first check starts only on ContentRendered.
/// </summary>
internal sealed class MainForm : Window
{
    /// <summary>
    /// Design size of the artwork in pixels. Every coordinate passed to Place is in this space, and
    /// the Viewbox scales the whole canvas to the real window size.
    /// </summary>
    private const int SplashWidth = 1655;
    private const int SplashHeight = 950;

    private static readonly Brush TextBrush = SplashArt.Brush(0xFFEEE2CF);
    private static readonly Brush StatusBrush = SplashArt.Brush(0xFF211B1C);
    /// <summary>
    /// Prefix table for TranslateProgress, which takes the first match. Longer prefixes must stay
    /// above shorter ones that start the same way. For example, "Verificando descarga x" must hit
    /// its own row and become "Verifying downloaded file x" before the bare "Verificando " row can
    /// claim it.
    /// </summary>
    private static readonly (string Spanish, string English)[] ProgressLabels =
    [
        ("Verificando instalacion del cliente...", "Verifying the client installation…"),
        ("Verificando cliente instalado...", "Verifying the installed client…"),
        ("Consultando manifiesto firmado...", "Checking the signed manifest…"),
        ("Cliente completo instalado", "Full client installed"),
        ("Archivo recuperado: ", "Recovered archive: "),
        ("Descargando cliente: ", "Downloading the client: "),
        ("Instalando cliente: ", "Installing the client: "),
        ("Conectando para descargar ", "Connecting to download "),
        ("Verificando descarga ", "Verifying downloaded file "),
        ("Verificando ", "Verifying "),
        ("Descargando ", "Downloading "),
        ("Instalando ", "Installing "),
        ("Preparando reinicio seguro del launcher...", "Preparing to restart the launcher…"),
        ("Cliente actualizado a ", "Client updated to "),
    ];
    /// <summary>
    /// Computed once, when the type is first used, and shared by the title and the details panel.
    /// </summary>
    private static readonly string LauncherVersion = GetLauncherVersion();

    private void InitializeSplash()
    {
        Title = $"ObdaVik Launcher v{LauncherVersion}";
        WindowStyle = WindowStyle.None; ResizeMode = ResizeMode.NoResize;
        AllowsTransparency = true; Background = Brushes.Transparent;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        FontFamily = new FontFamily("Segoe UI"); FontSize = 22d; Foreground = TextBrush;
        var work = SystemParameters.WorkArea;
        // The window never grows past the native scale, about 0.6526 (roughly 1080 by 620), and
        // otherwise shrinks to 94% of the work-area width or 92% of its height. For a 1024 by 600
        // work area the factors are 0.5816 and 0.5811, so the window is about 962 by 552.
        const double NativeScale = 1080d / SplashWidth;
        double scale = Math.Min(NativeScale, Math.Min(work.Width * .94 / SplashWidth, work.Height * .92 / SplashHeight));
        Width = SplashWidth * scale; Height = SplashHeight * scale;
        // The System.Drawing icon is disposed when the using block ends. The frozen BitmapSource
        // created from it is what the window keeps.
        if (Environment.ProcessPath is { } executablePath)
            using (var executableIcon = System.Drawing.Icon.ExtractAssociatedIcon(executablePath))
                if (executableIcon is not null)
                {
                    var icon = Imaging.CreateBitmapSourceFromHIcon(
                        executableIcon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                    icon.Freeze();
                    Icon = icon;
                }

        // The canvas keeps the fixed design size, and the Uniform Viewbox stretches it, so placed
        // controls line up with the artwork at any scale.
        var content = new Canvas { Width = SplashWidth, Height = SplashHeight };
        var scaling = new Viewbox { Stretch = Stretch.Uniform, Child = content };
        Content = scaling;
        var artwork = new Image
        {
            Source = SplashArt.Load("chronicle-splash-en.png"), Stretch = Stretch.Fill,
        };
        Place(content, artwork, 0, 0, SplashWidth, SplashHeight);
        // Dragging starts only when the press lands on the bare artwork. Clicks on controls placed
        // over it have a different source and are left to those controls.
        content.MouseLeftButtonDown += (_, e) =>
        {
            if (e.Source == artwork && e.ButtonState == MouseButtonState.Pressed)
                DragMove();
        };

        _statusLabel.FontFamily = new FontFamily("Georgia");
        _statusLabel.FontSize = 30.0; _statusLabel.VerticalAlignment = VerticalAlignment.Center;
        _statusLabel.TextTrimming = TextTrimming.CharacterEllipsis;
        _statusPanel.Padding = new Thickness(7.0, 0.0, 7.0, 0.0);
        _statusPanel.CornerRadius = new CornerRadius(4.0);
        _statusPanel.Child = _statusLabel;
        // A polite live setting lets screen readers announce status text changes without
        // interrupting.
        AutomationProperties.SetLiveSetting(_statusLabel, AutomationLiveSetting.Polite);
        Place(content, _statusPanel, x: 244, y: 737, width: 657, height: 44);
        SetStatus("Preparing the launcher…");

        Place(content, _progressBar, x: 246, y: 792, width: 655, height: 38);

        Place(content, _updateButton, x: 938, y: 779, width: 183, height: 61);
        Place(content, _playButton, x: 1145, y: 762, width: 289, height: 92);
        var details = BuildDetails();
        // The corner buttons: the gear toggles the details panel, while the other two minimize and
        // close the window.
        var minimize = new SplashAction("Minimize");
        var settings = new SplashAction("Details and settings", "⚙");
        var close = new SplashAction("Close");
        minimize.Click += (_, _) => WindowState = WindowState.Minimized;
        // Focus follows the panel. Opening it moves focus to the speed limit box, and closing it
        // returns focus to the gear, so keyboard focus never stays inside a collapsed panel.
        settings.Click += (_, _) =>
        {
            if (details.Visibility == Visibility.Visible)
            {
                details.Visibility = Visibility.Collapsed;
                settings.Focus();
            }
            else
            {
                details.Visibility = Visibility.Visible;
                _speedLimitBox.Focus();
            }
        };
        close.Click += (_, _) => Close();
        // Escape closes the details panel only while it is open and the speed list is not dropped
        // down. With the list open, the first Escape is left to close the list.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key != Key.Escape || details.Visibility != Visibility.Visible || _speedLimitBox.IsDropDownOpen)
                return;
            details.Visibility = Visibility.Collapsed;
            settings.Focus();
            e.Handled = true;
        };
        // The progress bar's animation is switched off while the window is minimized and back on
        // when it is restored.
        StateChanged += (_, _) => _progressBar.PlaybackEnabled = WindowState != WindowState.Minimized;
        Place(content, minimize, x: 1342, y: 115, width: 44, height: 44);
        Place(content, settings, x: 1393, y: 115, width: 44, height: 44);
        Place(content, close, x: 1445, y: 115, width: 44, height: 44);
        // Added last, so the panel draws above the artwork and buttons it overlaps.
        Place(content, details, x: 318, y: 510, width: 1019, height: 220);
    }

    /// <summary>
    /// Builds the details panel, collapsed at first. A top row holds the speed limit and the
    /// buttons, the version label sits below it, and the log box, added last, fills the rest of the
    /// DockPanel.
    /// </summary>
    private Border BuildDetails()
    {
        var panel = new DockPanel();
        var controls = new StackPanel { Orientation = Orientation.Horizontal };
        DockPanel.SetDock(controls, Dock.Top);
        panel.Children.Add(controls);
        var speedLabel = new Label
        {
            Content = "Download speed limit", Foreground = TextBrush,
            Target = _speedLimitBox, VerticalAlignment = VerticalAlignment.Center,
        };
        controls.Children.Add(speedLabel);
        AutomationProperties.SetLabeledBy(_speedLimitBox, speedLabel);
        _speedLimitBox.Width = 176; _speedLimitBox.Margin = new Thickness(8, 0, 0, 0);
        // The order of these entries is the index used by ApplyDownloadLimit and
        // DescribeDownloadLimit, so all three lists must change together.
        _speedLimitBox.ItemsSource = new[]
        {
            "Unlimited", "1 MB/s", "2 MB/s", "5 MB/s", "10 MB/s", "20 MB/s"
        };
        // The SelectionChanged handler is attached in the constructor after this runs, so this
        // first selection does not call ApplyDownloadLimit.
        _speedLimitBox.SelectedIndex = 0;
        controls.Children.Add(_speedLimitBox);
        var website = new Button { Content = "Official website" };
        website.Click += (_, _) => OpenWebsite();
        var appearances = new Button { Content = "Appearances" };
        appearances.Click += (_, _) => OpenAppearances();
        foreach (var control in new Button[] { _pauseButton, website, appearances })
        {
            control.Padding = new Thickness(14, 4, 14, 4);
            control.Margin = new Thickness(10, 0, 0, 0);
            controls.Children.Add(control);
        }
        // This label is reused later for the published version and for translated progress
        // details.
        _versionLabel.Text = "Launcher v" + LauncherVersion;
        _versionLabel.FontSize = 20.0; _versionLabel.Margin = new Thickness(3, 6, 3, 4);
        _versionLabel.TextTrimming = TextTrimming.CharacterEllipsis;
        DockPanel.SetDock(_versionLabel, Dock.Top); panel.Children.Add(_versionLabel);
        _logBox.IsReadOnly = true; _logBox.TextWrapping = TextWrapping.Wrap;
        _logBox.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        _logBox.Background = SplashArt.Brush(0xFF1D2027);
        _logBox.Foreground = TextBrush; _logBox.FontSize = 18.0;
        AutomationProperties.SetName(_logBox, "Update log");
        panel.Children.Add(_logBox);
        var border = new Border
        {
            Visibility = Visibility.Collapsed, BorderThickness = new Thickness(1),
            BorderBrush = SplashArt.Brush(0xFFA37A58), Background = StatusBrush,
            CornerRadius = new CornerRadius(6), Padding = new Thickness(13), Child = panel,
        };
        AutomationProperties.SetName(border, "Details and settings");
        return border;
    }

    /// <summary>
    /// Positions an element on the design canvas in artwork pixels and adds it there. Elements are
    /// stacked in the order they are placed.
    /// </summary>
    private static void Place(Canvas canvas, FrameworkElement element,
                              double x, double y,
                              double width, double height)
    {
        Canvas.SetLeft(element, x); Canvas.SetTop(element, y);
        element.Width = width; element.Height = height;
        canvas.Children.Add(element);
    }

    /// <summary>
    /// Replaces only the first matching Spanish prefix and keeps the rest of the text as it is.
    /// "Descargando cliente: 40%" becomes "Downloading the client: 40%", and text with no known
    /// prefix comes back unchanged.
    /// </summary>
    private static string TranslateProgress(string value)
    {
        foreach (var (spanish, english) in ProgressLabels)
            if (value.StartsWith(spanish, StringComparison.Ordinal))
                return english + value[spanish.Length..];
        return value;
    }

    /// <summary>
    /// Ordinal, case-sensitive replacements applied in sequence, which is why both "Origen " and
    /// "origen " are listed. Fuller phrases such as "Inventario verificado" must run before their
    /// shorter forms. For example, "Parte 2 de 5" becomes "Part 2 of 5".
    /// </summary>
    private static string TranslateProgressDetail(string value)
    {
        return value.Replace("Origen ", "Source ", StringComparison.Ordinal)
            .Replace("origen ", "source ", StringComparison.Ordinal)
            .Replace("Archivo ", "File ", StringComparison.Ordinal)
            .Replace("Parte ", "Part ", StringComparison.Ordinal)
            .Replace("Inventario verificado", "Inventory verified", StringComparison.Ordinal)
            .Replace("Inventario ", "Inventory ", StringComparison.Ordinal)
            .Replace("espera maxima ", "timeout ", StringComparison.Ordinal)
            .Replace("faltan ", "missing ", StringComparison.Ordinal)
            .Replace("SHA-256 correcto", "SHA-256 verified", StringComparison.Ordinal)
            .Replace("comprobando SHA-256", "checking SHA-256", StringComparison.Ordinal)
            .Replace("reanudando desde ", "resuming from ", StringComparison.Ordinal)
            .Replace("conectando", "connecting", StringComparison.Ordinal)
            .Replace(" de ", " of ", StringComparison.Ordinal)
            .Replace("calculando tiempo restante", "calculating remaining time", StringComparison.Ordinal)
            .Replace(" restantes", " remaining", StringComparison.Ordinal)
            .Replace("completando", "finishing", StringComparison.Ordinal)
            .Replace("aplicando cambios", "applying changes", StringComparison.Ordinal)
            .Replace("Descarga verificada", "Download verified", StringComparison.Ordinal)
            .Replace("reemplazo pendiente", "replacement pending", StringComparison.Ordinal)
            .Replace("Proceso completado", "Complete", StringComparison.Ordinal);
    }

    private readonly string _clientRoot;
    private readonly LauncherConfig _config;
    private readonly UpdateService _updateService;
    private readonly TextBlock _statusLabel = new();
    private readonly Border _statusPanel = new();
    private readonly TextBlock _versionLabel = new();
    private readonly SplashFireProgress _progressBar = new();
    private readonly SplashAction _updateButton = new("Check");
    /// <summary>
    /// Play starts disabled. IsDefault lets Enter press it once a check enables it.
    /// </summary>
    private readonly SplashAction _playButton = new("Play") { IsEnabled = false, IsDefault = true };
    private readonly Button _pauseButton = new() { Content = "Pause", IsEnabled = false };
    private readonly ComboBox _speedLimitBox = new();
    private readonly TextBox _logBox = new();
    /// <summary>
    /// Each tick flips the update button's highlight, giving a blink every 550 ms while attention
    /// is wanted.
    /// </summary>
    private readonly DispatcherTimer _attentionTimer = new()
    {
        Interval = TimeSpan.FromMilliseconds(550)
    };
    /// <summary>
    /// Latest update plan. It is null until an update check succeeds, and it is cleared again
    /// whenever the full client is missing.
    /// </summary>
    private UpdatePlan? _plan;
    /// <summary>
    /// Latest full-client plan. When it reports Required, the update button installs the client
    /// instead of checking or applying updates.
    /// </summary>
    private ClientBootstrapPlan? _clientPlan;
    /// <summary>
    /// Guard shared by every operation so that clicks during work are ignored. It is set only
    /// through SetBusy.
    /// </summary>
    private bool _busy;
    private bool _attentionBright;

    /// <summary>
    /// Handlers are wired after InitializeSplash so that setting up the controls does not trigger
    /// them. The first check waits for the window to render.
    /// </summary>
    public MainForm(string clientRoot, LauncherConfig config)
    {
        _clientRoot = clientRoot;
        _config = config;
        _updateService = new UpdateService(clientRoot);
        InitializeSplash();
        _attentionTimer.Tick += (_, _) => PulseUpdateButton();
        _updateButton.Click += async (_, _) => await CheckOrUpdateAsync();
        _playButton.Click += (_, _) => LaunchGame();
        _pauseButton.Click += (_, _) => TogglePause();
        _speedLimitBox.SelectionChanged += (_, _) => ApplyDownloadLimit();
        ContentRendered += OnContentRendered;
    }

    /// <summary>
    /// Unsubscribes first, so the automatic check runs once for the life of the window. CheckAsync
    /// catches its own errors.
    /// </summary>
    private async void OnContentRendered(object? sender, EventArgs e)
    {
        ContentRendered -= OnContentRendered;
        await CheckAsync();
    }

    /// <summary>
    /// Restores the pipeline files, then checks the full client, then checks for updates. A missing
    /// client stops the flow at a Download prompt. Pending update files mark the plan for automatic
    /// apply.
    /// </summary>
    private async Task CheckAsync()
    {
        if (_busy) return;
        SetBusy(true);
        bool applyAutomatically = false;
        try
        {
            // Runs the two restore steps off the UI thread while holding the maintenance handle,
            // which is disposed before the manifests are fetched.
            await Task.Run(() =>
            {
                using var maintenance = LauncherMaintenance.Acquire(_clientRoot);
                TavernNativeLoad.RestoreForPipeline(_clientRoot);
                TavernWalkingFix.RestoreForPipeline(_clientRoot);
            });
            _clientPlan = await _updateService.CheckClientAsync(_config.ClientManifestUrls(), Progress());
            if (_clientPlan?.Required == true)
            {
                _plan = null;
                SetStatus("The full client is ready to download");
                _versionLabel.Text = $"Missing files: {_clientPlan.MissingFiles.Count} | Select Download";
                _progressBar.Value = 0; _updateButton.Caption = "Download";
                _playButton.IsEnabled = false;
                AppendLog($"The client is missing {_clientPlan.MissingFiles.Count} file(s). " +
                          "Select Download to start installation.");
                // Starts the blinking to point the user at Download, since nothing installs until
                // it is pressed.
                StartUpdateAttention();
                return;
            }
            AppendLog("Checking for updates…");
            _plan = await _updateService.CheckAsync(_config.ManifestUrls(), Progress());
            _versionLabel.Text = "Published version: " + _plan.Manifest.Version;
            // Nothing is left to fetch, so temporary files are cleaned up and the final status is
            // set.
            if (_plan.RequiredFiles.Count == 0)
            {
                _progressBar.Value = 100; _updateButton.Caption = "Check";
                _playButton.IsEnabled = GameExists();
                AppendLog("All managed files are verified.");
                await CleanupVerifiedAsync();
            }
            else
            {
                SetStatus($"Update available: {_plan.RequiredFiles.Count} file(s)");
                _updateButton.Caption = "Updating";
                _playButton.IsEnabled = false;
                AppendLog($"Applying {_plan.RequiredFiles.Count} file(s) automatically.");
                applyAutomatically = true;
            }
        }
        catch (Exception ex)
        {
            SetStatus("Could not verify the update channel");
            _updateButton.Caption = "Retry"; _playButton.IsEnabled = GameExists();
            AppendLog(ex.Message);
        }
        finally { SetBusy(false); }
        // Applying happens only after the finally block clears _busy, because ApplyUpdateAsync
        // returns at once while busy.
        if (applyAutomatically)
            await ApplyUpdateAsync();
    }

    /// <summary>
    /// Routes the one update button. A required client plan installs the client. No plan, or a plan
    /// with nothing to fetch, runs a new check. A plan with pending files, such as one kept after a
    /// failed apply, is applied again.
    /// </summary>
    private async Task CheckOrUpdateAsync()
    {
        if (_busy) return;
        if (_clientPlan?.Required == true)
            await InstallClientAsync();
        else if (_plan is null || _plan.RequiredFiles.Count == 0)
            await CheckAsync();
        else
            await ApplyUpdateAsync();
    }

    /// <summary>
    /// Installs the missing client files. On success it rechecks from the start so that updates on
    /// top of the client are found. On failure it leaves Retry blinking.
    /// </summary>
    private async Task InstallClientAsync()
    {
        if (_busy || _clientPlan?.Required != true) return;
        bool installed = false;
        SetBusy(true); SetDownloadActive(true);
        try
        {
            _updateButton.Caption = "Installing";
            AppendLog("Downloading the signed full client…");
            await _updateService.InstallClientAsync(_clientPlan, Progress());
            // The replacement plan keeps the manifest but lists no missing files.
            _clientPlan = new ClientBootstrapPlan(_clientPlan.Manifest, Array.Empty<ClientFile>());
            installed = true;
            AppendLog("Base client installed and verified. Checking for updates…");
        }
        catch (UnauthorizedAccessException)
        {
            SetStatus("Installation requires permission to write to this folder");
            _updateButton.Caption = "Retry";
            AppendLog("Move the launcher outside Program Files or run it as administrator.");
        }
        catch (Exception ex)
        {
            SetStatus("Could not install the client"); _updateButton.Caption = "Retry";
            AppendLog(ex.Message);
        }
        finally { SetDownloadActive(false); SetBusy(false); }
        // Called after the finally block for the same reason as in CheckAsync: CheckAsync ignores
        // calls while _busy is set.
        if (installed) await CheckAsync(); else StartUpdateAttention();
    }

    /// <summary>
    /// Runs launcher cleanup off the UI thread once everything is verified. Only I/O, access,
    /// cryptographic and JSON errors are logged and skipped here; any other error reaches the
    /// caller's catch.
    /// </summary>
    private async Task CleanupVerifiedAsync()
    {
        if (_plan is null) return;
        SetStatus("Checking launcher temporary files…");
        try
        {
            var result = await Task.Run(() => LauncherCleanup.Run(
                _clientRoot, _plan, _clientPlan, Environment.ProcessPath, false));
            // Bytes are shown in megabytes to one decimal place. For example, 5,242,880 bytes is
            // logged as 5.0 MB.
            if (result.Items.Count > 0)
                AppendLog($"Cleanup complete: {result.Items.Count} file(s), " +
                          $"{result.Bytes / 1024d / 1024d:F1} MB freed.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or
                                       CryptographicException or JsonException)
        {
            AppendLog("Cleanup was skipped. Your files were kept. " + ex.Message);
        }
        finally
        {
            // Runs whether or not cleanup succeeded, leaving the bar full and a final status that
            // depends on the executable being present.
            _progressBar.Value = _progressBar.Maximum;
            SetStatus(GameExists() ? "Client ready" : "Game executable not found");
        }
    }

    /// <summary>
    /// Downloads the planned files and verifies them against the manifest again. A launcher
    /// self-update hands over to SelfUpdater and closes the window. Any error sets Retry and starts
    /// the blinking.
    /// </summary>
    private async Task ApplyUpdateAsync()
    {
        if (_busy || _plan is null || _plan.RequiredFiles.Count == 0) return;
        SetBusy(true); SetDownloadActive(true);
        bool failed = false;
        try
        {
            AppendLog("Downloading the signed update…");
            var result = await _updateService.ApplyAsync(_plan, Progress());
            if (result.RestartRequired)
            {
                SetStatus("Restarting the updated launcher…");
                AppendLog("The launcher will replace itself with the signed version and reopen.");
                SelfUpdater.Start(result, true);
                // Close is queued on the dispatcher, so the finally block below still resets the
                // pause button and the busy state before the window closes.
                Dispatcher.BeginInvoke(Close);
                return;
            }
            SetStatus("Update installed and verified");
            _updateButton.Caption = "Check";
            // Applied files are checked again against the manifest. If anything is still required,
            // this counts as a failure and offers Retry; Play is enabled only once the check passes.
            _plan = await _updateService.CheckAsync(_config.ManifestUrls(), Progress());
            // Throwing here sends a failed final check to the general catch. _plan already holds
            // the fresh plan, so the next click applies the remaining files.
            if (_plan.RequiredFiles.Count != 0)
                throw new InvalidDataException("Final verification requires retrying the update.");
            _playButton.IsEnabled = GameExists();
            await CleanupVerifiedAsync();
            _versionLabel.Text = "Published version: " + _plan.Manifest.Version;
            AppendLog("The client is ready.");
        }
        catch (UnauthorizedAccessException)
        {
            failed = true;
            SetStatus("Updating requires permission to write to this folder");
            _updateButton.Caption = "Retry";
            AppendLog("Move the client outside Program Files or run the launcher as administrator.");
        }
        catch (Exception ex)
        {
            failed = true;
            SetStatus("Could not install the update"); _updateButton.Caption = "Retry";
            AppendLog(ex.Message);
        }
        finally { SetDownloadActive(false); SetBusy(false); }
        if (failed) StartUpdateAttention();
    }

    /// <summary>
    /// Creates a new reporter for each operation. The bar always moves, but while downloading is
    /// paused the status and detail text are left alone, so the paused text from TogglePause stays
    /// on screen.
    /// </summary>
    private IProgress<UpdateProgress> Progress() => new CallbackProgress<UpdateProgress>(value =>
    {
        _progressBar.Value = Math.Clamp(value.Percent, 0, 100);
        if (_updateService.IsPaused) return;
        SetStatus(TranslateProgress(value.Status));
        if (!string.IsNullOrWhiteSpace(value.Detail))
            _versionLabel.Text = TranslateProgressDetail(value.Detail);
    });

    /// <summary>
    /// Identical text is skipped. The exact string "Client ready" makes the label and its panel
    /// transparent so only the artwork shows, so that text must match the one set by
    /// CleanupVerifiedAsync. Any other text restores the visible panel.
    /// </summary>
    private void SetStatus(string value)
    {
        if (_statusLabel.Text == value) return;
        _statusLabel.Text = value; _statusLabel.ToolTip = value;
        bool ready = value == "Client ready";
        _statusLabel.Foreground = ready ? Brushes.Transparent : TextBrush;
        _statusPanel.Background = ready ? Brushes.Transparent : StatusBrush;
    }

    /// <summary>
    /// Clearing the busy state re-enables only the update button. Each caller decides whether Play
    /// becomes usable again.
    /// </summary>
    private void SetBusy(bool busy)
    {
        _busy = busy; _updateButton.IsEnabled = !busy;
        if (busy)
        {
            StopUpdateAttention();
            _playButton.IsEnabled = false;
        }
    }

    /// <summary>
    /// Resets the state to dim and pulses once straight away, so the highlight appears at once
    /// rather than after the first 550 ms tick.
    /// </summary>
    private void StartUpdateAttention()
    {
        _attentionBright = false;
        PulseUpdateButton();
        _attentionTimer.Start();
    }

    private void StopUpdateAttention()
    {
        _attentionTimer.Stop();
        _attentionBright = false;
        _updateButton.Attention = false;
    }

    private void PulseUpdateButton()
    {
        _attentionBright = !_attentionBright;
        _updateButton.Attention = _attentionBright;
    }

    /// <summary>
    /// Ending a download also resumes the service, so a pause left over from one operation cannot
    /// hold up the next one.
    /// </summary>
    private void SetDownloadActive(bool active)
    {
        _pauseButton.IsEnabled = active;
        if (!active) { _updateService.Resume(); _pauseButton.Content = "Pause"; }
    }

    /// <summary>
    /// Switches the service between paused and running, and updates the button caption, status and
    /// detail text to match.
    /// </summary>
    private void TogglePause()
    {
        if (_updateService.IsPaused)
        {
            _updateService.Resume(); _pauseButton.Content = "Pause";
            SetStatus("Resuming the download…");
            _versionLabel.Text = "Limit: " + DescribeDownloadLimit() +
                                 " | Recalculating remaining time";
            AppendLog("Download resumed.");
        }
        else
        {
            _updateService.Pause(); _pauseButton.Content = "Resume";
            SetStatus("Download paused");
            _versionLabel.Text = "Paused | Limit: " + DescribeDownloadLimit();
            AppendLog("Download paused by the user.");
        }
    }

    /// <summary>
    /// Maps the selected index to bytes per second, where 0 means unlimited. For example, index 3
    /// gives 5 × 1024 × 1024 = 5,242,880. The limit is logged only once the window has loaded.
    /// </summary>
    private void ApplyDownloadLimit()
    {
        _updateService.DownloadLimitBytesPerSecond = _speedLimitBox.SelectedIndex switch
        {
            1 => 1L * 1024 * 1024,
            2 => 2L * 1024 * 1024,
            3 => 5L * 1024 * 1024,
            4 => 10L * 1024 * 1024,
            5 => 20L * 1024 * 1024,
            _ => 0L,
        };
        if (IsLoaded) AppendLog("Download limit: " + DescribeDownloadLimit() + ".");
    }

    /// <summary>
    /// Must mirror the items list and the byte mapping above. Any other index reads as unlimited.
    /// </summary>
    private string DescribeDownloadLimit() => _speedLimitBox.SelectedIndex switch
    {
        1 => "1 MB/s", 2 => "2 MB/s", 3 => "5 MB/s", 4 => "10 MB/s", 5 => "20 MB/s",
        _ => "unlimited",
    };

    /// <summary>
    /// Each log line starts with the local time and ends with a newline.
    /// </summary>
    private void AppendLog(string message) =>
        _logBox.AppendText($"[{DateTime.Now:HH:mm:ss}] {message}{Environment.NewLine}");

    /// <summary>
    /// The Play button depends on this file. LaunchGame checks the same path again before starting
    /// it.
    /// </summary>
    private bool GameExists() => File.Exists(Path.Combine(_clientRoot, "system", "l2.exe"));

    /// <summary>
    /// Prepares the client's appearance and pipeline files off the UI thread, then starts the game
    /// with elevation and closes the launcher. Errors from the preparation step reach the general
    /// catch and show a message box.
    /// </summary>
    private async void LaunchGame()
    {
        if (_busy) return;
        string executable = Path.Combine(_clientRoot, "system", "l2.exe");
        if (!File.Exists(executable))
        {
            _playButton.IsEnabled = false;
            MessageBox.Show(this, "Could not find system\\l2.exe.", "ObdaVik",
                            MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        try
        {
            SetBusy(true);
            SetStatus("Checking client appearances…");
            try
            {
                await Task.Run(() =>
                {
                    ProductionAppearance.ApplySelected(_clientRoot);
                    using var maintenance = LauncherMaintenance.Acquire(_clientRoot);
                    TavernNativeLoad.RestoreForPipeline(_clientRoot);
                    TavernWalkingFix.Apply(_clientRoot, null);
                    TavernNativeLoad.Apply(_clientRoot, null);
                });
            }
            finally { SetBusy(false); }

            // The runas verb requires shell execution and brings up an elevation prompt, so
            // launching can fail simply because the user declines.
            Process.Start(new ProcessStartInfo
            {
                FileName = executable,
                Arguments = "-L2Protocol",
                WorkingDirectory = Path.GetDirectoryName(executable)!,
                UseShellExecute = true,
                Verb = "runas",
            });
            Close();
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            _playButton.IsEnabled = GameExists();
            SetStatus("Game launch canceled");
            AppendLog("Game launch canceled by the user.");
        }
        catch (Exception ex)
        {
            _playButton.IsEnabled = GameExists();
            SetStatus("Could not start the game");
            MessageBox.Show(this, ex.Message, "Could not start the game",
                            MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// The configured address is opened with the shell's default handler, and any failure is only
    /// logged.
    /// </summary>
    private void OpenWebsite()
    {
        try { Process.Start(new ProcessStartInfo { FileName = _config.WebsiteUrl, UseShellExecute = true }); }
        catch (Exception ex) { AppendLog(ex.Message); }
    }

    private void OpenAppearances()
    {
        // The dialog is owned by this window through its handle, released once the dialog closes.
        var owner = new System.Windows.Forms.NativeWindow();
        try
        {
            // The handle exists because the window is already shown by the time the Appearances
            // button can be clicked. Dialog errors are logged rather than shown.
            owner.AssignHandle(new WindowInteropHelper(this).Handle);
            ProductionAppearanceForm.ShowDialog(owner, _clientRoot);
        }
        catch (Exception ex) { AppendLog(ex.Message); }
        finally { owner.ReleaseHandle(); }
    }

    private static string GetLauncherVersion()
    {
        var version = Assembly.GetExecutingAssembly().GetName().Version;
        return version is null ? "unknown" : $"{version.Major}.{version.Minor}.{version.Build}";
    }

    /// <summary>
    /// Stops the blink timer and the progress animation and disposes the update service before the
    /// base close logic runs.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        _attentionTimer.Stop();
        _progressBar.Stop();
        _updateService.Dispose();
        base.OnClosed(e);
    }
}
