/*
 * A DockPanel whose layout can be traced. Child desired-size changes and property changes go to
 * TracingHelper before the base panel handles them, and measure and arrange run through
 * ProfileHelper.Profile.
 */
using System.Windows;
using System.Windows.Controls;

namespace BelsaTra.GarmeRix
{
	public class DockPanelEx : DockPanel
	{
		protected override void OnChildDesiredSizeChanged(UIElement child)
		{
			TracingHelper.OnChildDesiredSizeChanged(this, child);
			base.OnChildDesiredSizeChanged(child);
		}

		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			TracingHelper.OnPropertyChanged(this, e);
			base.OnPropertyChanged(e);
		}

		protected override Size MeasureOverride(Size availableSize)
		{
			// The base result is returned unchanged; the available size only labels the most
			// detailed trace scope.
			return ProfileHelper.Profile(nameof(MeasureOverride), this, () => base.MeasureOverride(availableSize), availableSize);
		}

		protected override Size ArrangeOverride(Size arrangeBounds)
		{
			return ProfileHelper.Profile(nameof(ArrangeOverride), this, () => base.ArrangeOverride(arrangeBounds), arrangeBounds);
		}
	}
}
