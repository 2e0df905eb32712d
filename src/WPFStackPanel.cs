/*
 * StackPanel whose first child takes whatever length the remaining children leave along the
 * stacking direction. Measure visits children last to first, offering each the room still free
 * after those already measured, minus the minimum sizes of those not yet measured. Arrange places
 * the first child at the origin with the leftover length, lines the others up after it, and clips
 * any that would overlap it. Changing Mode triggers a new measure and arrange pass.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace BelsaTra.GarmeRix
{
    public class WPFStackPanel : StackPanel
    {
        #region Definitions

        /// <summary>
        /// Default defers entirely to StackPanel. FirstChildFill gives the first child all the
        /// leftover length. FirstChildFillWithOverflow caps it at its desired length and is the
        /// registered default.
        /// </summary>
        public enum Modes
        {
            Default,
            FirstChildFill,
            FirstChildFillWithOverflow
        }

        public static readonly DependencyProperty ModeProperty =
            DependencyProperty.Register("Mode", typeof(Modes), typeof(WPFStackPanel),
                                        new FrameworkPropertyMetadata(Modes.FirstChildFillWithOverflow,
                                                                      FrameworkPropertyMetadataOptions.AffectsMeasure |
                                                                      FrameworkPropertyMetadataOptions.AffectsArrange));
        #endregion // Definitions

        #region Properties

        public Modes Mode
        {
            get { return (Modes)GetValue(ModeProperty); }
            set { SetValue(ModeProperty, value); }
        }
        #endregion // Properties

        #region Methods

        protected override Size MeasureOverride(Size constraint)
        {
            // Empty panels also fall back, since the custom arrange reads Children[0].
            if (Children.Count == 0 || Mode == Modes.Default)
                return base.MeasureOverride(constraint);

            double cumulativeWidth = 0;
            double cumulativeHeight = 0;
            bool isHoriz = Orientation == Orientation.Horizontal;

            // Each child's minimum is the larger of its Min size and its explicit size, and only
            // FrameworkElement children count.
            var totalMinWidth = Children.OfType<FrameworkElement>().Sum(c => MinSize(c.MinWidth, c.Width));
            var totalMinHeight = Children.OfType<FrameworkElement>().Sum(c => MinSize(c.MinHeight, c.Height));

            // Example, horizontal, width 300, three children with minimums 0, 50 and 40 (total
            // 90). The last child is offered 300-0-50 = 250 and wants 40. The second is offered
            // 300-40-0 = 260 and wants 60. The first is offered 300-100-0 = 200.
            foreach (FrameworkElement child in Children.OfType<FrameworkElement>().Reverse())
            {
                if (isHoriz)
                {
                    totalMinWidth -= MinSize(child.MinWidth, child.Width);
                    // The offer never goes below zero, even when fixed minimums already exceed the
                    // constraint.
                    child.Measure(new Size(Math.Max(0, constraint.Width - cumulativeWidth - totalMinWidth), constraint.Height));
                    cumulativeWidth += child.DesiredSize.Width;
                    cumulativeHeight = Math.Max(cumulativeHeight, child.DesiredSize.Height);
                }
                else
                {
                    totalMinHeight -= MinSize(child.MinHeight, child.Height);
                    child.Measure(new Size(constraint.Width, Math.Max(0, constraint.Height - cumulativeHeight - totalMinHeight)));
                    cumulativeWidth = Math.Max(cumulativeWidth, child.DesiredSize.Width);
                    cumulativeHeight += child.DesiredSize.Height;
                }
            }
            // Length along the orientation is the sum, and across it the largest child. The result
            // can exceed the constraint when children want more than they were offered.
            return new Size(cumulativeWidth, cumulativeHeight);
        }

        /// <summary>
        /// Example: MinWidth 10 with Width NaN gives 10, and MinWidth 10 with Width 30 gives 30.
        /// </summary>
        private static double MinSize(double minValue, double value)
        {
            // if (value is NaN) is equivalent to (min width/height property is not set)
            return double.IsNaN(value) ? minValue : Math.Max(minValue, value);
        }

        protected override Size ArrangeOverride(Size arrangeSize)
        {
            if (Children.Count == 0 || Mode == Modes.Default)
                return base.ArrangeOverride(arrangeSize);

            return Orientation == Orientation.Horizontal ? ArrangeOverrideH(arrangeSize) : ArrangeOverrideV(arrangeSize);
        }

        /// <summary>
        /// Example: width 300, first child desires 150, others desire 40 and 60. The leftover is
        /// 300-100 = 200, so in overflow mode the first child gets 150 and the others start at 150
        /// and 190. At width 80 the leftover is -20, so the first child gets 0. The next child
        /// starts at -20 and is clipped to x=0 with width 20, and the last child starts at 20.
        /// </summary>
        private Size ArrangeOverrideH(Size arrangeSize)
        {
            double maximal = arrangeSize.Width;
            UIElement firstChild = Children[0];
            double cumulativeSize = 0;
            double firstChildSize;
            double secondChildSize;

            for (int i = 1; i < Children.Count; i++)
            {
                UIElement child = Children[i];
                if (null != child)
                {
                    cumulativeSize += child.DesiredSize.Width;
                }
            }
            // Other children are arranged at their desired widths. The first child's width is the
            // leftover, capped by its desired width in overflow mode, and never negative.
            firstChildSize = Math.Max(0, Math.Min(maximal - cumulativeSize, Mode == Modes.FirstChildFillWithOverflow ? firstChild.DesiredSize.Width : double.MaxValue));
            firstChild.Arrange(new Rect(0, 0, firstChildSize, arrangeSize.Height));

            // The rest start where the first child ends, or earlier when they don't fit, so they
            // shift toward the start rather than past the far edge. Any overlap with the first
            // child is cut away below.
            secondChildSize = Math.Min(firstChildSize, maximal - cumulativeSize);
            for (int i = 1; i < Children.Count; i++)
            {
                UIElement child = Children[i];
                if (null != child)
                {
                    var rect = new Rect(secondChildSize, 0, child.DesiredSize.Width, arrangeSize.Height);
                    if (rect.X < firstChildSize)
                    {
                        rect.Width = Math.Max(0, rect.Width - (firstChildSize - rect.X));
                        rect.X = firstChildSize;
                    }
                    secondChildSize += child.DesiredSize.Width;
                    child.Arrange(rect);
                }
            }
            // Returns the full arrange size, however much the children used.
            return arrangeSize;
        }

        /// <summary>
        /// Vertical counterpart of ArrangeOverrideH, using heights and Y offsets, with each child
        /// spanning the full width.
        /// </summary>
        private Size ArrangeOverrideV(Size arrangeSize)
        {
            double maximal = arrangeSize.Height;
            UIElement firstChild = Children[0];
            double cumulativeSize = 0;
            double firstChildSize;
            double secondChildSize;

            for (int i = 1; i < Children.Count; i++)
            {
                UIElement child = Children[i];
                if (null != child)
                {
                    cumulativeSize += child.DesiredSize.Height;
                }
            }
            firstChildSize = Math.Max(0, Math.Min(maximal - cumulativeSize, Mode == Modes.FirstChildFillWithOverflow ? firstChild.DesiredSize.Height : double.MaxValue));
            firstChild.Arrange(new Rect(0, 0, arrangeSize.Width, firstChildSize));

            secondChildSize = Math.Min(firstChildSize, maximal - cumulativeSize);
            for (int i = 1; i < Children.Count; i++)
            {
                UIElement child = Children[i];
                if (null != child)
                {
                    var rect = new Rect(0, secondChildSize, arrangeSize.Width, child.DesiredSize.Height);
                    if (rect.Y < firstChildSize)
                    {
                        rect.Height = Math.Max(0, rect.Height - (firstChildSize - rect.Y));
                        rect.Y = firstChildSize;
                    }
                    secondChildSize += child.DesiredSize.Height;
                    child.Arrange(rect);
                }
            }
            return arrangeSize;
        }

        #endregion // Methods
    }
}
