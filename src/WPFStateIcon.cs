/*
 * Image that picks its Source from an ImageList. A nonzero percentage is mapped onto the list's
 * icons; when the percentage is zero, State is used directly as the icon index. All four
 * properties share one change callback that recomputes the image. The exception is when
 * UseSourceIfPossible is set and Source already has a value.
 */
using System.Windows;
using System.Windows.Controls;
using BelsaTra.Utils;

namespace BelsaTra.GarmeRix
{
    public class WPFStateIcon : Image
    {

        #region Definitions

        // DependencyProperties
        public static readonly DependencyProperty StateProperty =
            DependencyProperty.Register(nameof(State), typeof(int?), typeof(WPFStateIcon), new PropertyMetadata(0, OnPropertyChanged));

        public static readonly DependencyProperty StateAsPercentageProperty =
            DependencyProperty.Register(nameof(StateAsPercentage), typeof(int), typeof(WPFStateIcon), new PropertyMetadata(0, OnPropertyChanged));

        public static readonly DependencyProperty IconImageListProperty =
            DependencyProperty.Register(nameof(IconImageList), typeof(ImageList), typeof(WPFStateIcon), new PropertyMetadata(null, OnPropertyChanged));

        public static readonly DependencyProperty UseSourceIfPossibleProperty =
            DependencyProperty.Register(nameof(UseSourceIfPossible), typeof(bool), typeof(WPFStateIcon), new PropertyMetadata(false, OnPropertyChanged));
        #endregion // Definitions

        #region Properties

        public int? State
        {
            get { return (int?)GetValue(StateProperty); }
            set { SetValue(StateProperty, value); }
        }
        public int StateAsPercentage
        {
            get { return (int)GetValue(StateAsPercentageProperty); }
            set { SetValue(StateAsPercentageProperty, value); }
        }
        public ImageList IconImageList
        {
            get { return (ImageList)GetValue(IconImageListProperty); }
            set { SetValue(IconImageListProperty, value); }
        }
        public bool UseSourceIfPossible
        {
            get { return (bool)GetValue(UseSourceIfPossibleProperty); }
            set { SetValue(UseSourceIfPossibleProperty, value); }
        }
        #endregion // Properties

        #region Methods

        private static void OnPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Ignores notifications in which the value did not actually change.
            if (!object.Equals(e.OldValue, e.NewValue) && d is WPFStateIcon wpfStateIcon)
            {
                wpfStateIcon.UpdateImageSource();
            }
        }

        private void UpdateImageSource()
        {
            // Has Source re-evaluated from its value sources before the check below decides
            // whether to keep it.
            this.InvalidateProperty(SourceProperty);
            if (UseSourceIfPossible && Source != null)
            {// user explicitly asks for setting the image source directly by setting SourceProperty, no need to go further
                return;
            }
            var list = IconImageList;
            // Without a list, Source is left as it is.
            if (list != null)
            {
                int percentage = StateAsPercentage;
                // A nonzero percentage takes priority over State. Values outside 1 to 99 are
                // clamped into 0 to 99, so the computed index stays below IconCount.
                if (percentage != 0)
                {
                    if (percentage < 0)
                    {
                        percentage = 0;
                    }
                    else if (percentage >= 100)
                    {
                        percentage = 99;
                    }
                    // Example: with 10 icons, 75 percent gives 75 * 10 / 100 = 7. 150 percent is
                    // clamped to 99, giving 9, the last icon, because integer division rounds
                    // down.
                    this.SetCurrentValue(SourceProperty, list.GetIcon(percentage * list.IconCount() / 100));
                }
                else
                {
                    // A null State sets Source to null.
                    this.SetCurrentValue(SourceProperty, State is int state ? list.GetIcon(state) : null);
                }
            }
        }

        #endregion // Methods
    }
}
