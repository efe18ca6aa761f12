/*
 * Supplies the launcher's custom-drawn controls. SplashArt loads embedded images and builds frozen
 * brushes for the other two types. SplashAction is a button with an empty template whose look
 * comes entirely from OnRender: it optionally covers the artwork with new text, then adds state
 * overlays. SplashFireProgress is a progress bar that cuts an atlas into animation frames and
 * tiles them across the filled width. In that control a DispatcherTimer only asks for redraws, and
 * the stopwatch decides which frame is shown.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Forms = System.Windows.Forms;

namespace ObdaVik.Launcher;

internal static class SplashArt
{
    /// <summary>
    /// Throws InvalidOperationException when no manifest resource matches the name under the Assets
    /// prefix.
    /// </summary>
    internal static BitmapSource Load(string name)
    {
        using var stream = typeof(SplashArt).Assembly.GetManifestResourceStream(
            $"ObdaVik.Launcher.Assets.{name}") ?? throw new InvalidOperationException($"Missing launcher artwork: {name}.");
        var image = new BitmapImage();
        image.BeginInit();
        // OnLoad decodes the whole stream during EndInit, so the image stays usable after the
        // using block disposes the stream.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = stream;
        image.EndInit();
        // Freezing makes the bitmap read-only and lets it be shared by the static fields and
        // croppings that use it.
        image.Freeze();
        return image;
    }

    internal static Brush Brush(uint argb)
    {
        // Splits a 0xAARRGGBB value into bytes. For example, 0x80000000 gives alpha 128 with
        // black, a half-transparent shade.
        var brush = new SolidColorBrush(Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb));
        brush.Freeze();
        return brush;
    }
}

internal sealed class SplashAction : Button
{
    private static readonly Brush CaptionBrush = SplashArt.Brush(0xFFF5E6D0);
    private static readonly Brush DisabledShade = SplashArt.Brush(0x80000000);
    private static readonly Brush ActiveShade = SplashArt.Brush(0x38FFDBC1);
    private static readonly Brush RingShade = SplashArt.Brush(0xFF231F1D);
    /// <summary>
    /// Static initializers run in textual order, and MakeFocusPen reads CaptionBrush, so
    /// CaptionBrush must stay declared above this field.
    /// </summary>
    private static readonly Pen FocusPen = MakeFocusPen();
    private static readonly Typeface Typeface = new(new FontFamily("Georgia"), FontStyles.Normal,
        FontWeights.SemiBold, FontStretches.Normal);

    private readonly string _artworkCaption;
    private readonly string? _replacementGlyph;
    private bool _attention;

    internal SplashAction(string artworkCaption, string? replacementGlyph = null)
    {
        _artworkCaption = artworkCaption;
        _replacementGlyph = replacementGlyph;
        Caption = artworkCaption;
        Cursor = Cursors.Hand;
        ToolTip = artworkCaption;
        // The template is a single transparent Border, so the button draws no stock chrome or
        // focus rectangle. Every visual comes from OnRender.
        FocusVisualStyle = null;
        var glyph = new FrameworkElementFactory(typeof(Border));
        // A transparent background keeps the whole button area hit-testable.
        glyph.SetValue(Border.BackgroundProperty, Brushes.Transparent);
        Template = new ControlTemplate(typeof(Button)) { VisualTree = glyph };
        // OnRender reads IsEnabled, keyboard focus and IsMouseOver, so each change has to request
        // a redraw.
        IsEnabledChanged += (_, _) => InvalidateVisual();
        IsKeyboardFocusedChanged += (_, _) => InvalidateVisual();
        MouseEnter += (_, _) => InvalidateVisual();
        MouseLeave += (_, _) => InvalidateVisual();
    }

    internal string Caption
    {
        get => (string)Content;
        set
        {
            // The equality check skips redundant updates. Otherwise the automation name and
            // tooltip stay in step with the visible text.
            if (Equals(Content, value)) return;
            Content = value;
            AutomationProperties.SetName(this, value);
            ToolTip = value;
            InvalidateVisual();
        }
    }

    /// <summary>
    /// Set-only. While true, it draws the same highlight as mouse hover.
    /// </summary>
    internal bool Attention
    {
        set
        {
            if (_attention == value) return;
            _attention = value;
            InvalidateVisual();
        }
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);
        var bounds = new Rect(RenderSize);

        // The replacement glyph takes precedence. The caption is redrawn only when it differs from
        // the caption baked into the artwork.
        if (_replacementGlyph is not null)
        {
            // Cover the glyph in the artwork with a ring and draw the
            // replacement text on top of it.
            var bronzeCenter = new Point(bounds.Width / 2, bounds.Height / 2);
            drawingContext.DrawEllipse(RingShade, null, bronzeCenter, 13, 13);
            DrawCaption(drawingContext, _replacementGlyph, bounds, 23);
        }
        else if (Caption != _artworkCaption)
        {
            // Title-art buttons still sit on their original artwork ribbon.
            // Re-lay that ribbon for the new text.
            var ribbon = new Rect(17, 6, Math.Max(0, bounds.Width - 34), Math.Max(0, bounds.Height - 12));
            // For a 200x48 button the ribbon is (17,6) at 166x36. Math.Max keeps the width and
            // height from going negative on tiny buttons, which a Rect would reject.
            drawingContext.DrawRoundedRectangle(RingShade, null, ribbon, 4, 4);
            DrawCaption(drawingContext, Caption, ribbon, 26);
        }

        // Disabled wins over hover or attention, so only one shade is drawn. The focus outline
        // below is added in every state.
        if (!IsEnabled)
            drawingContext.DrawRoundedRectangle(DisabledShade, null, bounds, 10, 10);
        else if (IsMouseOver || _attention)
            drawingContext.DrawRoundedRectangle(ActiveShade, null, bounds, 10, 10);

        if (IsKeyboardFocused)
            drawingContext.DrawRoundedRectangle(null, FocusPen, bounds, 10, 10);
    }

    private void DrawCaption(DrawingContext drawingContext, string label, Rect bounds, double size)
    {
        var text = new FormattedText(label, CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight, Typeface, size, CaptionBrush, VisualTreeHelper.GetDpi(this).PixelsPerDip);
        // Centres the text in the given rectangle. Text wider than the rectangle gets a negative
        // offset and overflows evenly on both sides.
        drawingContext.DrawText(text, new Point(bounds.X + (bounds.Width - text.Width) / 2,
            bounds.Y + (bounds.Height - text.Height) / 2));
    }

    private static Pen MakeFocusPen()
    {
        var pen = new Pen(CaptionBrush, 2);
        pen.Freeze();
        return pen;
    }
}

/// <summary>The launcher's torch progress bar: a 112x63 animation stored
/// in an eight-column transparent atlas.</summary>
internal sealed class SplashFireProgress : ProgressBar
{
    /// <summary>
    /// Each frame is 112x63 pixels, and the frames fill 8 columns row by row.
    /// </summary>
    private const int FrameWidth = 112;
    private const int FrameHeight = 63;
    private const int FrameCount = 60;
    private const int AtlasColumns = 8;
    private static readonly Brush TrackBrush = SplashArt.Brush(0xFF634732);
    private static readonly Brush LineBrush = SplashArt.Brush(0xFFEE9E53);
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    /// <summary>
    /// 83 ms gives about 12 ticks per second, matching the 12 frames per second used in OnRender.
    /// Ticks only trigger redraws.
    /// </summary>
    private readonly DispatcherTimer _animation = new() { Interval = TimeSpan.FromMilliseconds(83) };
    private readonly BitmapSource[] _frames;
    private bool _playbackEnabled = true;

    internal SplashFireProgress()
    {
        Maximum = 100;
        // An empty template removes the stock bar visuals, so OnRender draws everything.
        Template = new ControlTemplate(typeof(ProgressBar));
        AutomationProperties.SetName(this, "Update progress");
        var atlas = SplashArt.Load("fire-progress-atlas.png");
        _frames = new BitmapSource[FrameCount];
        for (var index = 0; index < _frames.Length; index++)
        {
            // Frame i sits at column i%8 and row i/8. For example, frame 13 starts at (560,63).
            // The 60 frames fill seven full rows plus four frames of the eighth.
            var frame = new CroppedBitmap(atlas, new Int32Rect(
                index % AtlasColumns * FrameWidth, index / AtlasColumns * FrameHeight, FrameWidth, FrameHeight));
            frame.Freeze();
            _frames[index] = frame;
        }

        _animation.Tick += (_, _) => InvalidateVisual();
        IsVisibleChanged += (_, _) => UpdateAnimation();
    }

    internal bool PlaybackEnabled
    {
        set
        {
            _playbackEnabled = value;
            UpdateAnimation();
        }
    }

    /// <summary>
    /// Stops the timer without clearing _playbackEnabled, so a later value or visibility change can
    /// start it again through UpdateAnimation.
    /// </summary>
    internal void Stop() => _animation.Stop();

    protected override void OnValueChanged(double oldValue, double newValue)
    {
        base.OnValueChanged(oldValue, newValue);
        UpdateAnimation();
    }

    private void UpdateAnimation()
    {
        // The timer runs only while playback is enabled, the bar is visible, progress is above
        // zero and the system menu-animation setting is on. Otherwise OnRender shows frame 0.
        _animation.IsEnabled = _playbackEnabled && IsVisible && Value > 0 && Forms.SystemInformation.IsMenuAnimationEnabled;
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);
        var width = ActualWidth;
        var height = ActualHeight;
        // Skips drawing when the control is too small to hold the 2-pixel track.
        if (width < 1 || height < 2) return;
        // Width 300 at Value 40 of Maximum 100 fills 120 pixels.
        var fillWidth = width * Value / Maximum;

        // Keep the meter part of the launcher's premium frame, rather than
        // replacing it with a plain operating-system progress style.
        drawingContext.DrawRectangle(TrackBrush, null, new Rect(0, height - 2, width, 2));
        if (fillWidth <= 0) return;

        // Computing the frame from elapsed time keeps the speed steady even if ticks are late. At
        // 7500 ms, 7500*12/1000 = 90, and 90 % 60 = 30.
        var frame = _animation.IsEnabled ? (int)(_clock.ElapsedMilliseconds * 12 / 1000 % FrameCount) : 0;
        // The height keeps the frame's aspect ratio, so height 63 gives displayWidth 112. The
        // tiles then step 96 pixels apart, each overlapping the next by 16 pixels.
        var displayWidth = height * FrameWidth / FrameHeight;
        var tileWidth = displayWidth * 96.0 / FrameWidth;
        // Clipping to the filled width cuts off the last tile at the progress edge. This Push is
        // matched by the final Pop.
        drawingContext.PushClip(new RectangleGeometry(new Rect(0, 0, fillWidth, height)));
        // The source's stone edge and alpha fade are side-specific; repeat it
        // mirrored instead of exposing a seam between adjacent progress tiles.
        for (var position = 0; position * tileWidth < fillWidth; position++)
        {
            var x = position * tileWidth;
            var mirrored = position % 2 != 0;
            // Flipping around the tile's own centre keeps the mirrored image inside the same
            // rectangle.
            if (mirrored) drawingContext.PushTransform(new ScaleTransform(-1, 1, x + displayWidth / 2, 0));
            // Evenly spaced frames would move together. A small per-tile
            // offset keeps the burning motion while filling a single element.
            drawingContext.DrawImage(_frames[(frame + position * 9) % FrameCount],
                new Rect(x, 0, displayWidth, height));
            if (mirrored) drawingContext.Pop();
        }
        // A 1-pixel bright line covers the lower half of the track under the filled part only.
        drawingContext.DrawRectangle(LineBrush, null, new Rect(0, height - 1, fillWidth, 1));
        drawingContext.Pop();
    }
}
