using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace BelsaTra.GarmeRix
{
    public partial class WPFUniformGrid
    {
        /// <summary>
        /// Columns 0 with Rows above 0: the vertical twin of MeasureH. Children fill a column top
        /// to bottom, each row height / Rows tall; a column is as wide as its widest child.
        /// </summary>
        private Size MeasureV(Size availableSize)
        {
            var rowHeight = availableSize.Height / this.Rows;
            double widthSoFar = 0.0;
            double columnWidth = 0.0;
            double tallestRow = 0.0;
            var rowSoFar = 0;

            foreach (UIElement child in this.Children)
            {
                if (child.Visibility == Visibility.Collapsed)
                {
                    continue;
                }

                int rowSpan = Math.Max(1, Math.Min(Grid.GetRowSpan(child), this.Rows));
                child.Measure(new Size(Double.PositiveInfinity, rowHeight * rowSpan));
                tallestRow = Math.Max(tallestRow, child.DesiredSize.Height / rowSpan);

                if (rowSoFar + rowSpan > this.Rows)
                {
                    widthSoFar += columnWidth;
                    columnWidth = 0.0;
                    rowSoFar = 0;
                }

                columnWidth = Math.Max(columnWidth, child.DesiredSize.Width);
                rowSoFar += rowSpan;
            }

            // With unlimited height, every row is as tall as the tallest child needs.
            return new Size(widthSoFar + columnWidth, Double.IsPositiveInfinity(availableSize.Height) ? tallestRow * this.Rows : availableSize.Height);
        }

        /// <summary>
        /// Must wrap exactly as MeasureV does, because the column widths come from the DesiredSize
        /// computed there.
        /// </summary>
        private Size ArrangeV(Size finalSize)
        {
            var rowHeight = finalSize.Height / this.Rows;
            double widthSoFar = 0.0;
            var rowSoFar = 0;
            var columnChildren = new List<UIElement>();
            Action changeColumn = () =>
            {
                var w = columnChildren.Max(x => x.DesiredSize.Width);

                rowSoFar = 0;
                foreach (var child in columnChildren)
                {
                    int rowSpan = Math.Max(1, Math.Min(Grid.GetRowSpan(child), this.Rows));
                    child.Arrange(new Rect(widthSoFar, rowSoFar * rowHeight, w, rowSpan * rowHeight));
                    rowSoFar += rowSpan;
                }

                widthSoFar += w;
                rowSoFar = 0;
                columnChildren.Clear();
            };

            foreach (UIElement child in this.Children)
            {
                if (child.Visibility == Visibility.Collapsed)
                {
                    continue;
                }

                var rowSpan = Math.Max(1, Math.Min(Grid.GetRowSpan(child), this.Rows));
                if (rowSoFar + rowSpan > this.Rows)
                {
                    changeColumn();
                }

                rowSoFar += rowSpan;
                columnChildren.Add(child);
            }

            if (columnChildren.Count > 0)
            {
                changeColumn();
            }

            return finalSize;
        }

        /// <summary>
        /// Rows and Columns both above 0: children wrap by ColumnSpan as in MeasureH, but every row
        /// is height / Rows tall, or as tall as the tallest child when the height is unlimited (and
        /// every column as wide as the widest child needs when the width is).
        /// </summary>
        private Size MeasureBoth(Size availableSize)
        {
            var columnWidth = availableSize.Width / this.Columns;
            var rowHeight = availableSize.Height / this.Rows;
            double tallest = 0.0;
            double widestColumn = 0.0;

            foreach (UIElement child in this.Children)
            {
                if (child.Visibility == Visibility.Collapsed)
                {
                    continue;
                }

                int columnSpan = Math.Max(1, Math.Min(Grid.GetColumnSpan(child), this.Columns));
                child.Measure(new Size(columnWidth * columnSpan, rowHeight));
                tallest = Math.Max(tallest, child.DesiredSize.Height);
                widestColumn = Math.Max(widestColumn, child.DesiredSize.Width / columnSpan);
            }

            if (Double.IsPositiveInfinity(rowHeight))
            {
                rowHeight = tallest;
            }

            return new Size(Double.IsPositiveInfinity(availableSize.Width) ? widestColumn * this.Columns : availableSize.Width, this.Rows * rowHeight);
        }

        private Size ArrangeBoth(Size finalSize)
        {
            var columnWidth = finalSize.Width / this.Columns;
            var rowHeight = finalSize.Height / this.Rows;
            var row = 0;
            var colSoFar = 0;

            foreach (UIElement child in this.Children)
            {
                if (child.Visibility == Visibility.Collapsed)
                {
                    continue;
                }

                var columnSpan = Math.Max(1, Math.Min(Grid.GetColumnSpan(child), this.Columns));
                if (colSoFar + columnSpan > this.Columns)
                {
                    row++;
                    colSoFar = 0;
                }

                child.Arrange(new Rect(colSoFar * columnWidth, row * rowHeight, columnSpan * columnWidth, rowHeight));
                colSoFar += columnSpan;
            }

            return finalSize;
        }
    }
}
