using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Jalviren.Connector;

/// <summary>The animated line-art printer.</summary>
public partial class PrinterArt : UserControl
{
    /// <summary>
    /// Only a change of state redraws, so setting the same state again leaves a running paper
    /// animation uninterrupted.
    /// </summary>
    private ArtState _state;

    public PrinterArt()
    {
        InitializeComponent();
        Apply();
    }

    public ArtState State
    {
        get => _state;
        set
        {
            if (_state == value) return;
            _state = value;
            Apply();
        }
    }

    /// <summary>
    /// Runs from the constructor too, so the default state is drawn before any state is assigned.
    /// </summary>
    private void Apply()
    {
        Lamp.Fill = new SolidColorBrush(
            _state switch
            {
                ArtState.Ready or ArtState.Printing => Color.FromRgb(110, 242, 176),
                ArtState.Attention => Color.FromRgb(255, 180, 76),
                _ => Color.FromArgb(0x77, 255, 255, 255),
            });

        // The lid is dimmed until the printer is set up.
        Lid.Opacity = _state == ArtState.Setup ? 0.45 : 1;

        // Paper only moves while printing, and only when the user expects motion.
        if (_state == ArtState.Printing && SystemParameters.ClientAreaAnimation)
        {
            // From hidden, out through the slot, a short hold, then on out of view; repeated.
            var motion = new DoubleAnimationUsingKeyFrames
            {
                RepeatBehavior = RepeatBehavior.Forever,
                Duration = TimeSpan.FromSeconds(2.4),
            };
            // -62 puts the sheet fully behind the body (ZIndex 0), which is the hidden starting
            // point.
            motion.KeyFrames.Add(new DiscreteDoubleKeyFrame(-62, KeyTime.FromPercent(0)));
            motion.KeyFrames.Add(new EasingDoubleKeyFrame(-4, KeyTime.FromPercent(0.70), new SineEase { EasingMode = EasingMode.EaseInOut }));
            // Holding -4 from 70% to 85% pauses the sheet at the slot for about 0.36 s of the 2.4
            // s cycle.
            motion.KeyFrames.Add(new EasingDoubleKeyFrame(-4, KeyTime.FromPercent(0.85)));
            // 70 carries the sheet past the canvas bottom, where ClipToBounds hides it before the
            // loop jumps back.
            motion.KeyFrames.Add(new EasingDoubleKeyFrame(70, KeyTime.FromPercent(1), new CubicEase { EasingMode = EasingMode.EaseIn }));
            Slide.BeginAnimation(TranslateTransform.YProperty, motion);
        }
        else
        {
            // Stop — and release the clock rather than freezing mid-stroke.
            Slide.BeginAnimation(TranslateTransform.YProperty, null);
            // Ready leaves the sheet resting at the slot, matching the pause point of the
            // printing motion.
            Slide.Y = _state is ArtState.Ready or ArtState.Printing ? -4 : -62;
        }
    }
}
