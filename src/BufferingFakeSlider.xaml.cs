/*
 * Animates a busy indicator: a thumb slides back and forth across a track. A dispatcher timer
 * moves the thumb's left margin by a fixed share of the free track width on each tick, and
 * reverses direction at either end. Visibility changes start and stop the timer, and Stop also
 * hides the thumb.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using DispatcherTimer = System.Windows.Threading.DispatcherTimer;

namespace BelsaTra.GarmeRix {
	/// <summary>
	/// Interaction logic for BufferingFakeSlider.xaml
	/// </summary>
	public partial class BufferingFakeSlider : UserControl {

		/// <summary>
		/// Ticks every 50 ms once Start enables it. It is created disabled, so nothing moves before
		/// the control becomes visible.
		/// </summary>
		private DispatcherTimer slideTimer = new DispatcherTimer() { Interval = new TimeSpan(0, 0, 0, 0, milliseconds), IsEnabled = false };

		public static readonly DependencyProperty IsInDetachedParentProperty = DependencyProperty.RegisterAttached("IsInDetachedParent", typeof(bool),
			typeof(BufferingFakeSlider), new PropertyMetadata(false, OnIsInDetachedParentChanged));

		public static bool GetIsInDetachedParent(DependencyObject obj) {
			return (bool)obj.GetValue(IsInDetachedParentProperty);
		}

		public static void SetIsInDetachedParent(DependencyObject obj, bool value) {
			obj.SetValue(IsInDetachedParentProperty, value);
		}

		/// <summary>
		/// Reapplies the thumb style as a resource reference, so the style follows later resource
		/// changes; objects other than this control are ignored.
		/// </summary>
		private static void OnIsInDetachedParentChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
			if (d is BufferingFakeSlider ctrl && e.NewValue is bool) {
				var styleKey = (bool)e.NewValue ? "Style_SliderThumb" : "Style_SliderThumb";
				ctrl.thumb.SetResourceReference(StyleProperty, styleKey);
			}
		}
		
		public BufferingFakeSlider() {
			InitializeComponent();

			// Hides the thumb and keeps the timer off until the control first becomes visible.
			Stop();
			slideTimer.Tick += slideTimer_Tick;
			IsVisibleChanged += BufferingFakeSlider_IsVisibleChanged;
		}

		private void BufferingFakeSlider_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e) {
			if (IsVisible) {
				Start();
			} else {
				Stop();
			}
		}

		const int milliseconds = 50;
		const double percentsToMove = 2.5;
		/// <summary>
		/// 1 moves right and -1 moves left; 0 while stopped, so a late tick cannot shift the thumb.
		/// </summary>
		private int direction = 0;

		/// <summary>
		/// Start the slider animation
		/// </summary>
		public void Start() {
			// Resets the timer first so repeated calls never stack ticks. The thumb then restarts
			// at the left edge, keeping its other margin sides.
			Stop();

			direction = 1;
			Thickness margin = thumb.Margin;
			thumb.Margin = new Thickness { Left = 0, Top = margin.Top, Right = margin.Right, Bottom = margin.Bottom };

			thumb.Visibility = Visibility.Visible;

			slideTimer.IsEnabled = true;
			slideTimer.Start();
		}

		/// <summary>
		/// Stop the slider animation
		/// </summary>
		public void Stop() {
			slideTimer.IsEnabled = false;
			slideTimer.Stop();
			thumb.Visibility = Visibility.Collapsed;
			direction = 0;
		}

		private void slideTimer_Tick(object sender, EventArgs e) {
			if (!IsVisible) {
				return;
			}

			Thickness margin = thumb.Margin;

			double newPos = margin.Left;
			// Each step is 2.5% of the free track width. A grid of 200 and a thumb of 40 give 160
			// × 2.5 / 100 = 4 px per tick, so one sweep takes 40 ticks, about 2 s.
			newPos += direction * ((gridSlideMargins.ActualWidth - thumb.ActualWidth) * percentsToMove / 100);

			// From 158 the step gives 162, which is clamped to 160 and reverses. If the thumb is
			// wider than the grid, the limit is negative, so both checks fire and the thumb rests
			// at 0 heading right.
			if (newPos >= gridSlideMargins.ActualWidth - thumb.ActualWidth) {
				newPos = gridSlideMargins.ActualWidth - thumb.ActualWidth;
				direction = -1;
			}

			if (newPos <= 0) {
				newPos = 0;
				direction = 1;
			}

			thumb.Margin = new Thickness { Left = newPos, Top = margin.Top, Right = margin.Right, Bottom = margin.Bottom };
		}
	}
}
