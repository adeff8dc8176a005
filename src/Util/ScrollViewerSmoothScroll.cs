/*
 * Smoothly scrolls a ScrollViewer by animating an attached double property instead of the offset
 * itself. AnimateTo clamps the target and runs an ease-out animation on that property, and each
 * animated value passes through OnOffsetChanged into ScrollToVerticalOffset.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace obleTor.Util;

/// <summary>
/// Attached property that animates ScrollViewer.VerticalOffset smoothly
/// instead of jumping instantly to the target offset.
/// </summary>
public static class ScrollViewerSmoothScroll
{
    public static readonly DependencyProperty AnimatedVerticalOffsetProperty =
        DependencyProperty.RegisterAttached(
            "AnimatedVerticalOffset",
            typeof(double),
            typeof(ScrollViewerSmoothScroll),
            new PropertyMetadata(0.0, OnOffsetChanged));

    public static double GetAnimatedVerticalOffset(DependencyObject obj)
        => (double)obj.GetValue(AnimatedVerticalOffsetProperty);

    public static void SetAnimatedVerticalOffset(DependencyObject obj, double value)
        => obj.SetValue(AnimatedVerticalOffsetProperty, value);

    private static void OnOffsetChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // On any element other than a ScrollViewer the value is stored but has no effect.
        if (d is ScrollViewer sv)
        {
            sv.ScrollToVerticalOffset((double)e.NewValue);
        }
    }

    /// <summary>
    /// Animates the ScrollViewer's VerticalOffset to the target over the specified duration.
    /// </summary>
    public static void AnimateTo(ScrollViewer viewer, double targetOffset, TimeSpan duration)
    {
        // Clamps to the scrollable range, e.g. a target of 500 with ScrollableHeight 320 becomes
        // 320, and -40 becomes 0.
        targetOffset = System.Math.Max(0, System.Math.Min(targetOffset, viewer.ScrollableHeight));

        // Starts from the live VerticalOffset, not the property's last value, so manual scrolling
        // since the previous animation causes no jump.
        var animation = new DoubleAnimation(viewer.VerticalOffset, targetOffset, duration)
        {
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
        };

        viewer.BeginAnimation(AnimatedVerticalOffsetProperty, animation);
    }
}
