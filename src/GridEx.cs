/*
 * A Grid that passes child desired-size and property changes to TracingHelper before Grid itself
 * reacts to them. Its measure and arrange passes run through ProfileHelper.Profile, which labels
 * them with the pass name, type, element name and size.
 */
using System.Windows;
using System.Windows.Controls;

namespace BelsaTra.GarmeRix
{
	public class GridEx : Grid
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
			return ProfileHelper.Profile(nameof(MeasureOverride), this, () => base.MeasureOverride(availableSize), availableSize);
		}

		protected override Size ArrangeOverride(Size arrangeSize)
		{
			return ProfileHelper.Profile(nameof(ArrangeOverride), this, () => base.ArrangeOverride(arrangeSize), arrangeSize);
		}
	}
}
