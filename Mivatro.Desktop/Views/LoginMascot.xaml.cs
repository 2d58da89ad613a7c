/*
 * Drives the login mascot's small animations: a welcome wave, a head tilt on hover, and idle
 * blinks and waves chosen by LoginMascotIdleSchedule. SetMotion turns motion on or off. While
 * motion is active and not reduced, a background DispatcherTimer wakes at the schedule's next due
 * time, plays what is due and rearms itself. Welcome and hover gestures first reserve time with
 * the schedule and are skipped if it is still busy.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace Mivatro.Desktop.Views;

internal partial class LoginMascot : UserControl {
    readonly LoginMascotIdleSchedule _idle = new(Random.Shared);
    readonly DispatcherTimer _idleTimer;
    bool _active;
    bool _reduceMotion;

    public LoginMascot() {
        InitializeComponent();
        _idleTimer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher);
        _idleTimer.Tick += OnIdle;
        // Leaving the visual tree stops the timer and clears every animation.
        Unloaded += (_, _) => SetMotion(false, true);
    }

    internal void SetMotion(bool active, bool reduceMotion) {
        // Records whether motion was running before, so the schedule is reset only on a real
        // off-to-on change and not on repeated calls.
        var wasActive = _active && !_reduceMotion;
        _active = active;
        _reduceMotion = reduceMotion;
        _idleTimer.Stop();
        if (!active || reduceMotion) {
            // Clearing each animation with null returns the transforms and the accent opacity to
            // their base values.
            foreach (Transform transform in new Transform[] {
                ArmWave, BodyLean, HeadTilt, StarTurn, EyeBlink })
                transform.BeginAnimation(
                    transform is ScaleTransform ? ScaleTransform.ScaleYProperty : RotateTransform.AngleProperty,
                    null);
            AccentLines.BeginAnimation(OpacityProperty, null);
            return;
        }
        if (!wasActive) _idle.Reset(Environment.TickCount64);
        ScheduleIdle();
    }

    internal void Welcome() {
        if (!_active || _reduceMotion) return;
        // The 820 ms reservation matches the last welcome keyframe. If another gesture still holds
        // the schedule, the welcome is skipped.
        if (!_idle.TryReserve(Environment.TickCount64, 820)) return;
        LoginMotion.Frames(ArmWave, RotateTransform.AngleProperty,
            (0, 0), (180, -18), (340, 5), (510, -16), (680, 3), (820, 0));
        LoginMotion.Frames(BodyLean, RotateTransform.AngleProperty,
            (0, 0), (210, -2.5), (410, 0), (590, -2), (820, 0));
        var accent = new DoubleAnimationUsingKeyFrames { FillBehavior = FillBehavior.Stop };
        foreach (var (ms, opacity) in new[] {
            (0, 0.0), (150, 1), (340, .35), (500, 1), (820, 1) })
            accent.KeyFrames.Add(new LinearDoubleKeyFrame(opacity,
                KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(ms))));
        AccentLines.BeginAnimation(OpacityProperty, accent);
        // Rearms the timer because the reservation moved back the earliest time an idle action may
        // run.
        ScheduleIdle();
    }

    void OnIllustrationEnter(object sender, System.Windows.Input.MouseEventArgs e) {
        if (!_active || _reduceMotion ||
            !_idle.TryReserve(Environment.TickCount64, 440)) return;
        // Hovering also starts a four-second quiet spell for idle actions.
        DeferIdle();
        LoginMotion.Frames(HeadTilt, RotateTransform.AngleProperty,
            (0, 0), (190, -3.5), (440, 0));
        LoginMotion.Frames(StarTurn, RotateTransform.AngleProperty,
            (0, 0), (190, 12), (440, 0));
    }

    internal void DeferIdle() {
        _idle.Defer(Environment.TickCount64);
        if (_active && !_reduceMotion) ScheduleIdle();
    }

    void OnIdle(object sender, EventArgs e) {
        // Stopped first so the tick is handled once. ScheduleIdle then sets the next interval.
        _idleTimer.Stop();
        if (!_active || _reduceMotion) return;
        PlayIdleAction(_idle.TakeDue(Environment.TickCount64));
        ScheduleIdle();
    }

    internal void PlayIdleAction(LoginIdleAction action) {
        if (!_active || _reduceMotion) return;
        if (action == LoginIdleAction.Blink) {
            LoginMotion.Frames(EyeBlink, ScaleTransform.ScaleYProperty,
                (0, 1), (65, .12), (105, .12), (180, 1));
        } else if (action == LoginIdleAction.Wave) {
            LoginMotion.Frames(ArmWave, RotateTransform.AngleProperty,
                (0, 0), (200, -10), (390, 2), (620, 0));
            LoginMotion.Frames(BodyLean, RotateTransform.AngleProperty,
                (0, 0), (220, -1.2), (620, 0));
        }
    }

    void ScheduleIdle() {
        _idleTimer.Stop();
        // Delay is at least 1 ms, so the timer always gets a positive interval.
        _idleTimer.Interval = _idle.Delay(Environment.TickCount64);
        _idleTimer.Start();
    }
}
