/*
 * Panel that places its visible children in equal-width columns when Columns is positive and Rows
 * is 0. Children flow left to right and wrap into rows as tall as the tallest child in each row.
 * Other Rows and Columns combinations go to the V and Both methods, or to the base Panel when
 * neither count is positive. Measure and arrange repeat the same wrapping, and Grid.ColumnSpan
 * lets a child take several columns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.TextFormatting;

namespace BelsaTra.GarmeRix
{
    public partial class WPFUniformGrid : System.Windows.Controls.Panel
    {
        /// <summary>
        /// Both default to 0, and a change invalidates measure and arrange.
        /// </summary>
        public static readonly DependencyProperty ColumnsProperty = DependencyProperty.Register(
            "Columns", typeof(int), typeof(WPFUniformGrid), new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsArrange));

        public static readonly DependencyProperty RowsProperty = DependencyProperty.Register(
            "Rows", typeof(int), typeof(WPFUniformGrid), new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsArrange));


        public WPFUniformGrid()
        {
   
        }

        public int Columns
        {
            get { return (int)GetValue(ColumnsProperty); }
            set { SetValue(ColumnsProperty, value); }
        }

        public int Rows
        {
            get { return (int)GetValue(RowsProperty); }
            set { SetValue(RowsProperty, value); }
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            // Negative counts match no branch and fall through to the base behaviour, the same as
            // 0 and 0.
            if (this.Rows == 0 && this.Columns > 0)
            {
                return this.MeasureH(availableSize);
            }
            else if (this.Rows > 0 && this.Columns == 0)
            {
                return this.MeasureV(availableSize);
            }
            else if (this.Rows > 0 && this.Columns > 0)
            {
                return this.MeasureBoth(availableSize);
            }

            return base.MeasureOverride(availableSize);
        }

        private Size MeasureH(Size availableSize)
        {
            // An infinite available width gives infinite columns, so children are then measured
            // with no width limit.
            var columnWidth = availableSize.Width / this.Columns;
            double heightSoFar = 0.0;
            double widestColumn = 0.0;
            var colSoFar = 0;
            var rowChildren = new List<UIElement>();
            Action changeRow = () =>
            {
                heightSoFar += rowChildren.Max(x => x.DesiredSize.Height);
                colSoFar = 0;
                rowChildren.Clear();
            };

            foreach (UIElement child in this.Children)
            {
                if (child.Visibility == Visibility.Collapsed)
                {
                    continue;
                }

                // The span is clamped to 1..Columns: with Columns 3, a span of 5 becomes 3 and 0
                // becomes 1, so a child always fits in an empty row.
                int columnSpan = Math.Max(1, Math.Min(Grid.GetColumnSpan(child), this.Columns));
                child.Measure(new Size(columnWidth * columnSpan, Double.PositiveInfinity));
                // The width one column must have for this child: 90 wide over a span of 3 counts
                // as 30.
                widestColumn = Math.Max(widestColumn, child.DesiredSize.Width / columnSpan);

                // A child that does not fit in the remaining columns starts a new row, and since
                // spans never exceed Columns the row being closed always has a child for Max. With
                // Columns 3 and spans 2, 2, 1, the second child wraps and the third fills the
                // second row.
                if (colSoFar + columnSpan > this.Columns)
                {
                    changeRow();
                }

                colSoFar += columnSpan;
                rowChildren.Add(child);
            }

            // Closes the last partial row; with no visible children the height stays 0.
            if (rowChildren.Count > 0)
            {
                changeRow();
            }

            // With unlimited width, every column is as wide as the widest child needs.
            return new Size(Double.IsPositiveInfinity(availableSize.Width) ? widestColumn * this.Columns : availableSize.Width, heightSoFar);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            if (this.Rows == 0 && this.Columns > 0)
            {
                return this.ArrangeH(finalSize);
            }
            else if (this.Rows > 0 && this.Columns == 0)
            {
                return this.ArrangeV(finalSize);
            }
            else if (this.Rows > 0 && this.Columns > 0)
            {
                return this.ArrangeBoth(finalSize);
            }

            return base.ArrangeOverride(finalSize);
        }

        private Size ArrangeH(Size finalSize)
        {
            // Uses finalSize rather than the measured size, so the columns fill the width actually
            // given.
            var columnWidth = finalSize.Width / this.Columns;
            double heightSoFar = 0.0;
            var colSoFar = 0;
            var rowChildren = new List<UIElement>();
            Action changeRow = () =>
            {
                var h = rowChildren.Max(x => x.DesiredSize.Height);

                colSoFar = 0;
                foreach (var child in rowChildren)
                {
                    int columnSpan = Math.Max(1, Math.Min(Grid.GetColumnSpan(child), this.Columns));
                    // Each child gets its spanned columns and the full height of its row, even
                    // when it is shorter than the tallest child in that row.
                    child.Arrange(new Rect(colSoFar * columnWidth, heightSoFar, columnSpan * columnWidth, h));
                    colSoFar += columnSpan;
                }

                heightSoFar += h;
                colSoFar = 0;
                rowChildren.Clear();
            };

            foreach (UIElement child in this.Children)
            {
                if (child.Visibility == Visibility.Collapsed)
                {
                    continue;
                }

                var columnSpan = Math.Max(1, Math.Min(Grid.GetColumnSpan(child), this.Columns));
                if (colSoFar + columnSpan > this.Columns)
                {
                    changeRow();
                }

                colSoFar += columnSpan;
                rowChildren.Add(child);
            }

            if (rowChildren.Count > 0)
            {
                changeRow();
            }

            // Returns the whole size given, not the height the rows use.
            return finalSize;
        }
    }
}
