/*
 * Base window that sends its property and child-size changes to TracingHelper, wraps measure and
 * arrange in ProfileHelper.Profile, and scales its content by ZoomFactor. A ZoomFactor change
 * resizes the window and its minimum size in proportion and sets a uniform scale on the first
 * Panel among its visual descendants. The same scale is applied again on Loaded.
 */
using BelsaTra.Utils;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace BelsaTra.GarmeRix
{
    public class WPFWindow : Window
    {
        /// <summary>
        /// Read only in the constructor, so setAppIconUri affects only windows created after the
        /// call.
        /// </summary>
        static Uri appIconUri = null;
        /// <summary>
        /// Called from every instance's PreviewKeyDown, before the focused element gets the key;
        /// when null, no handler runs.
        /// </summary>
        public static Action<System.Windows.Input.KeyEventArgs> MediaKeyHandler;
        public WPFWindow()
        {
            if (null != appIconUri)
            {
                Icon = System.Windows.Media.Imaging.BitmapFrame.Create(appIconUri);
            }

            Loaded += WPFWindow_Loaded;
            PreviewKeyDown += WPFWindow_PreviewKeyDown;
        }

        protected override void OnChildDesiredSizeChanged(System.Windows.UIElement child)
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
            return ProfileHelper.Profile("MeasureOverride", this, () => base.MeasureOverride(availableSize), availableSize);
        }

        protected override Size ArrangeOverride(Size arrangeBounds)
        {
            return ProfileHelper.Profile("ArrangeOverride", this, () => base.ArrangeOverride(arrangeBounds), arrangeBounds);
        }

        public double ZoomFactor
        {
            get { return (double)GetValue(ZoomFactorProperty); }
            set { SetValue(ZoomFactorProperty, value); }
        }

        public static readonly DependencyProperty ZoomFactorProperty = DependencyProperty.Register(
             "ZoomFactor", typeof(double), typeof(WPFWindow),
             new UIPropertyMetadata(1d,
                 (d, e) => (d as WPFWindow)?.Zoom()
                 ));

        double oldZoomFactor = 1.0;
        private void Zoom()
        {
            // Minimum sizes are divided by the previous factor to recover unzoomed values:
            // MinWidth 300 at factor 1.5 gives 200, and a new factor of 2 sets it to 400 while
            // Width is scaled by 2/1.5.
            var oldHeight = this.MinHeight / oldZoomFactor;
            var oldWidth = this.MinWidth / oldZoomFactor;

            // clear min size to allow window scale down
            this.MinHeight = 0.0;
            this.MinWidth = 0.0;

            this.Width = this.Width * ZoomFactor / oldZoomFactor;
            this.Height = this.Height * ZoomFactor / oldZoomFactor;

            this.MinHeight = oldHeight * ZoomFactor;
            this.MinWidth = oldWidth * ZoomFactor;

            // Kept so the next change is scaled relative to this factor.
            oldZoomFactor = ZoomFactor;

            DoScaleTransform();
        }

        public static void setAppIconUri(Uri uri)
        {
            appIconUri = uri;
        }

        /// <summary>
        /// Applies the scale once the visual tree exists, so a ZoomFactor set before loading still
        /// takes effect.
        /// </summary>
        private void WPFWindow_Loaded(object sender, RoutedEventArgs e)
        {
            DoScaleTransform();
        }

        private void WPFWindow_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            MediaKeyHandler?.Invoke(e);
        }

        void DoScaleTransform()
        {
            var panel = this.FindVisualDescendantByType<Panel>(null);
            if (panel != null)
            {
                var scaleTransform = new ScaleTransform();
                scaleTransform.ScaleX = ZoomFactor;
                scaleTransform.ScaleY = ZoomFactor;
                var tGroup = new TransformGroup();
                tGroup.Children.Clear();
                tGroup.Children.Add(scaleTransform);
                // A new transform replaces any earlier one, so the scale equals ZoomFactor and
                // does not build up across calls.
                panel.LayoutTransform = tGroup;
            }
        }
    }
}
