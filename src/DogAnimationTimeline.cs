/*
 * Computes, for any elapsed time, where the dog sprite sits and which frame it shows: it walks in
 * from off-screen left to the centre, holds a centred look pose for 1.2 s, then walks out to the
 * right. Speed is tied to sprite size, so one six-frame cycle of 0.75 s covers 0.68 walk widths.
 * With reduced motion only the look pose shows, for 1.4 s. Evaluate reads only fixed fields, so
 * any elapsed value can be evaluated in any order.
 */
namespace QuellenHelfer;

/// <summary>
/// Every frame built here leaves VerticalOffset and Angle at 0.
/// </summary>
internal readonly record struct DogAnimationFrame(
    DogAnimationPhase Phase,
    double Left,
    double VerticalOffset,
    double Angle,
    int WalkFrameIndex,
    bool UsesLookPose,
    bool IsCompleted);

internal sealed class DogAnimationTimeline
{
    internal const int WalkFrameCount = 6;
    internal const double WalkCycleSeconds = 0.75;
    internal const double CycleTravelWidthFactor = 0.68;
    internal static readonly TimeSpan LookDuration = TimeSpan.FromMilliseconds(1200);
    internal static readonly TimeSpan ReducedMotionDuration = TimeSpan.FromMilliseconds(1400);

    private readonly double _viewportWidth;
    private readonly double _walkWidth;
    private readonly double _lookWidth;
    private readonly bool _reducedMotion;
    private readonly double _runInTravel;
    private readonly double _cycleTravel;

    public TimeSpan RunInDuration { get; }
    public TimeSpan RunOutDuration { get; }
    public TimeSpan TotalDuration { get; }
    internal double DisplayedCycleTravel => _cycleTravel;
    internal double DisplayedSpeedPerSecond => _cycleTravel / WalkCycleSeconds;

    public DogAnimationTimeline(double viewportWidth, double walkWidth, double lookWidth, bool reducedMotion)
    {
        // Widths are clamped to at least 1 so speeds and durations stay finite and positive.
        _viewportWidth = Math.Max(1, viewportWidth);
        _walkWidth = Math.Max(1, walkWidth);
        _lookWidth = Math.Max(1, lookWidth);
        _reducedMotion = reducedMotion;
        _cycleTravel = _walkWidth * CycleTravelWidthFactor;

        if (reducedMotion)
        {
            RunInDuration = TimeSpan.Zero;
            RunOutDuration = TimeSpan.Zero;
            TotalDuration = ReducedMotionDuration;
            return;
        }

        // Example: viewport 800 and walk width 100 give cycle travel 68, speed about 90.7 per
        // second, run-in travel 450 and runs of about 4.96 s each, about 11.13 s in total.
        _runInTravel = _viewportWidth / 2 + _walkWidth / 2;
        var runDuration = _runInTravel / DisplayedSpeedPerSecond;
        RunInDuration = TimeSpan.FromSeconds(runDuration);
        RunOutDuration = TimeSpan.FromSeconds(runDuration);
        TotalDuration = RunInDuration + LookDuration + RunOutDuration;
    }

    public DogAnimationFrame Evaluate(TimeSpan elapsed)
    {
        var centeredWalkLeft = (_viewportWidth - _walkWidth) / 2;
        var centeredLookLeft = (_viewportWidth - _lookWidth) / 2;

        if (_reducedMotion)
        {
            var completed = elapsed >= ReducedMotionDuration;
            return new DogAnimationFrame(
                completed ? DogAnimationPhase.Completed : DogAnimationPhase.Looking,
                centeredLookLeft,
                0,
                0,
                0,
                true,
                completed);
        }

        if (elapsed < RunInDuration)
        {
            var progress = elapsed.TotalMilliseconds / RunInDuration.TotalMilliseconds;
            // Left moves from -walkWidth, fully off-screen, to the centred position; travel is
            // left + walkWidth, rising from 0 to exactly the run-in travel.
            var left = Lerp(-_walkWidth, centeredWalkLeft, progress);
            return CreateRunningFrame(DogAnimationPhase.RunningIn, left, left + _walkWidth);
        }

        var lookElapsed = elapsed - RunInDuration;
        if (lookElapsed < LookDuration)
        {
            // The look pose is centred by its own width and keeps the frame index reached at the
            // end of the run-in.
            return new DogAnimationFrame(
                DogAnimationPhase.Looking,
                centeredLookLeft,
                0,
                0,
                CalculateWalkFrameIndex(_runInTravel, _walkWidth),
                true,
                false);
        }

        var runOutElapsed = lookElapsed - LookDuration;
        if (runOutElapsed < RunOutDuration)
        {
            var progress = runOutElapsed.TotalMilliseconds / RunOutDuration.TotalMilliseconds;
            var left = Lerp(centeredWalkLeft, _viewportWidth, progress);
            // Travel continues from the run-in total so the walk cycle does not restart when the
            // dog leaves.
            return CreateRunningFrame(DogAnimationPhase.RunningOut, left, _runInTravel + left - centeredWalkLeft);
        }

        // Once finished, the sprite sits at left = viewport width, just past the right edge, with
        // the look pose off.
        return new DogAnimationFrame(
            DogAnimationPhase.Completed,
            _viewportWidth,
            0,
            0,
            0,
            false,
            true);
    }

    /// <summary>
    /// Example: travel 100 and width 100 give 100/68 ≈ 1.47, times 6 ≈ 8.8, floor 8, mod 6 = frame
    /// 2. Negative travel counts as 0, and the 0.001 floor avoids dividing by zero.
    /// </summary>
    internal static int CalculateWalkFrameIndex(double travelledDistance, double displayedWalkWidth)
    {
        var cycleDistance = Math.Max(0.001, displayedWalkWidth * CycleTravelWidthFactor);
        var normalizedDistance = Math.Max(0, travelledDistance) / cycleDistance;
        return (int)(Math.Floor(normalizedDistance * WalkFrameCount) % WalkFrameCount);
    }

    private DogAnimationFrame CreateRunningFrame(DogAnimationPhase phase, double left, double cumulativeTravel)
    {
        return new DogAnimationFrame(
            phase,
            left,
            0,
            0,
            CalculateWalkFrameIndex(cumulativeTravel, _walkWidth),
            false,
            false);
    }

    /// <summary>
    /// Progress is clamped to 0..1 so a slight overshoot cannot move the sprite past its endpoints.
    /// </summary>
    private static double Lerp(double start, double end, double progress)
    {
        return start + (end - start) * Math.Clamp(progress, 0, 1);
    }
}
