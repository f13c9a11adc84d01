/*
 * Plays the dog animation in a borderless, transparent, top-most window that covers the working
 * area. The constructor sets up the window and the canvas. On SourceInitialized, native helpers
 * adjust and position the window, and a message hook makes the mouse pass through it. The first
 * ContentRendered sizes the dog from the canvas, builds the timeline and subscribes to
 * CompositionTarget.Rendering. From then on, each render tick evaluates the timeline against a
 * Stopwatch. Finish ends the run only once, and AnimationClosed is raised exactly once whether or
 * not the window was ever loaded.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using Brushes = System.Windows.Media.Brushes;
using Image = System.Windows.Controls.Image;

namespace QuellenHelfer;

internal sealed class DogEasterEggOverlay : Window
{
    /// <summary>
    /// The rectangle is in physical pixels. It is passed to the native positioning call, and its
    /// size is also used as the window size, with Math.Max keeping at least 1.
    /// </summary>
    private readonly System.Drawing.Rectangle _physicalWorkingArea;
    private readonly bool _reducedMotion;
    private readonly Canvas _canvas = new();
    private readonly Image _dog = new();
    private readonly Stopwatch _clock = new();
    private HwndSource? _source;
    private DogAnimationTimeline? _timeline;
    private double _dogHeight;
    private double _walkWidth;
    private double _lookWidth;
    private double _baselineTop;
    /// <summary>
    /// _started ignores any repeated ContentRendered. _finishing stops render callbacks and makes
    /// Finish run only once.
    /// </summary>
    private bool _started;
    private bool _finishing;

    public event EventHandler? AnimationClosed;

    public DogEasterEggOverlay(System.Drawing.Rectangle physicalWorkingArea, bool reducedMotion)
    {
        _physicalWorkingArea = physicalWorkingArea;
        _reducedMotion = reducedMotion;
        Title = "Merles kleiner Gruß";
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = true;
        ShowActivated = false;
        ShowInTaskbar = false;
        Focusable = false;
        IsHitTestVisible = false;
        WindowStartupLocation = WindowStartupLocation.Manual;
        Left = 0;
        Top = 0;
        Width = Math.Max(1, physicalWorkingArea.Width);
        Height = Math.Max(1, physicalWorkingArea.Height);

        _canvas.Background = Brushes.Transparent;
        _canvas.IsHitTestVisible = false;
        _dog.IsHitTestVisible = false;
        _dog.Stretch = Stretch.Uniform;
        RenderOptions.SetBitmapScalingMode(_dog, BitmapScalingMode.HighQuality);
        _canvas.Children.Add(_dog);
        Content = _canvas;
        SourceInitialized += OnSourceInitialized;
        ContentRendered += OnContentRendered;
        Closed += OnClosed;
    }

    /// <summary>
    /// The owner is set before Show, and a zero handle leaves the window without an owner.
    /// </summary>
    public void ShowWithoutTakingFocus(IntPtr ownerHandle)
    {
        if (ownerHandle != IntPtr.Zero)
        {
            new WindowInteropHelper(this).Owner = ownerHandle;
        }

        Show();
    }

    /// <summary>
    /// After the first call, repeated calls do nothing.
    /// </summary>
    public void Cancel()
    {
        if (!_finishing)
        {
            Finish();
        }
    }

    private void OnSourceInitialized(object? sender, EventArgs e)
    {
        var handle = new WindowInteropHelper(this).Handle;
        NativeMethods.MakeWindowNonActivatingAndClickThrough(handle);
        _source = HwndSource.FromHwnd(handle);
        // FromHwnd can return null, in which case no hook is added and RemoveHook is skipped
        // later.
        _source?.AddHook(WindowHook);
        NativeMethods.PositionTopmostWithoutActivation(handle, _physicalWorkingArea);
    }

    private void OnContentRendered(object? sender, EventArgs e)
    {
        if (_started || _finishing)
        {
            return;
        }

        _started = true;
        var width = Math.Max(1, _canvas.ActualWidth);
        var height = Math.Max(1, _canvas.ActualHeight);
        // The dog is 23% of the canvas height, clamped to 145–250. Example: a height of 1040 gives
        // 239.2, and 500 gives 145.
        _dogHeight = Math.Clamp(height * 0.23, 145, 250);
        var walkFrame = DogChromaKey.WalkFrames[0];
        // The width keeps the bitmap's aspect ratio at the chosen height.
        _walkWidth = _dogHeight * walkFrame.PixelWidth / walkFrame.PixelHeight;
        _lookWidth = _dogHeight * DogChromaKey.Look.PixelWidth / DogChromaKey.Look.PixelHeight;
        // The bottom margin is 2.5% of the height, clamped to 14–30. Example: a height of 1040
        // gives a top of 1040−239.2−26 = 774.8. Max(0) keeps the dog on screen when the canvas is
        // shorter than the dog.
        _baselineTop = Math.Max(0, height - _dogHeight - Math.Clamp(height * 0.025, 14, 30));
        _dog.Height = _dogHeight;
        _dog.Source = _reducedMotion ? DogChromaKey.Look : walkFrame;
        _dog.Width = _reducedMotion ? _lookWidth : _walkWidth;
        _timeline = new DogAnimationTimeline(width, _walkWidth, _lookWidth, _reducedMotion);
        // Restarting the clock just before subscribing makes elapsed time zero match the first
        // applied frame.
        _clock.Restart();
        CompositionTarget.Rendering += OnRendering;
        // The time-zero frame is applied at once, so the dog is placed before the first render
        // tick.
        ApplyFrame(_timeline.Evaluate(TimeSpan.Zero));
    }

    private void OnRendering(object? sender, EventArgs e)
    {
        if (_timeline is null || _finishing)
        {
            return;
        }

        // The frame is chosen from elapsed time, not a tick count, so dropped frames do not slow
        // the walk.
        var frame = _timeline.Evaluate(_clock.Elapsed);
        if (frame.IsCompleted)
        {
            Finish();
            return;
        }

        ApplyFrame(frame);
    }

    private void ApplyFrame(DogAnimationFrame frame)
    {
        var source = frame.UsesLookPose
            ? DogChromaKey.Look
            : DogChromaKey.WalkFrames[frame.WalkFrameIndex];
        // The source is reassigned only when the bitmap actually changes.
        if (!ReferenceEquals(_dog.Source, source))
        {
            _dog.Source = source;
        }

        // The width switches with the pose because the look and walk bitmaps have different aspect
        // ratios.
        _dog.Width = frame.UsesLookPose ? _lookWidth : _walkWidth;
        Canvas.SetLeft(_dog, frame.Left);
        Canvas.SetTop(_dog, _baselineTop);
    }

    private nint WindowHook(nint hWnd, int message, nint wParam, nint lParam, ref bool handled)
    {
        const int WM_NCHITTEST = 0x0084;
        const int WM_MOUSEACTIVATE = 0x0021;
        const int MA_NOACTIVATE = 3;
        const int HTTRANSPARENT = -1;
        // HTTRANSPARENT reports no hit, so clicks reach the windows beneath. MA_NOACTIVATE keeps a
        // click from activating the overlay.
        if (message == WM_NCHITTEST)
        {
            handled = true;
            return new IntPtr(HTTRANSPARENT);
        }

        if (message == WM_MOUSEACTIVATE)
        {
            handled = true;
            return new IntPtr(MA_NOACTIVATE);
        }

        return IntPtr.Zero;
    }

    private void Finish()
    {
        if (_finishing)
        {
            return;
        }

        _finishing = true;
        CompositionTarget.Rendering -= OnRendering;
        _clock.Stop();
        // Close leads to OnClosed, which raises AnimationClosed; a window that was shown but has
        // not loaded yet is closed too. A window that was never shown is notified directly
        // instead, so listeners always hear back.
        if (IsLoaded || new WindowInteropHelper(this).Handle != IntPtr.Zero)
        {
            Close();
        }
        else
        {
            AnimationClosed?.Invoke(this, EventArgs.Empty);
        }
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        // Unsubscribing again covers a window closed from outside, without going through Finish.
        CompositionTarget.Rendering -= OnRendering;
        _source?.RemoveHook(WindowHook);
        _source = null;
        AnimationClosed?.Invoke(this, EventArgs.Empty);
    }
}
