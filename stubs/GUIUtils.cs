// Stand-in for the maker's BelsaTra.Utils library (not served by any registry): only the members
// that BelsaTra.GarmeRix calls.
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace BelsaTra.Utils
{
    public static class GUIUtils
    {
        /// <summary>
        /// Width of the shadow that the WPFPopupChild template draws around the popup's box
        /// (its Border's Margin); the placement callbacks below shift the popup by it.
        /// </summary>
        public const double PopupShadowSize = 8;

        public static object GetResource(string key)
        {
            return Application.Current?.TryFindResource(key);
        }

        public static double GetDoubleResource(string key, double defaultValue)
        {
            return GetResource(key) is double value ? value : defaultValue;
        }

        public static Binding GetControlBinding(DependencyProperty property, object source, BindingMode mode)
        {
            return new Binding { Path = new PropertyPath(property), Source = source, Mode = mode };
        }

        /// <summary>
        /// The first T, starting with start itself, that passes the predicate; visuals climb to
        /// their visual parent, other elements (such as inlines) to their logical parent.
        /// </summary>
        public static T FindAncestor<T>(DependencyObject start, Func<T, bool> predicate = null) where T : DependencyObject
        {
            for (var current = start; current != null; current = current is Visual || current is Visual3D
                     ? VisualTreeHelper.GetParent(current)
                     : LogicalTreeHelper.GetParent(current))
            {
                if (current is T found && (predicate == null || predicate(found)))
                {
                    return found;
                }
            }
            return null;
        }

        public static T FindVisualAncestorByType<T>(this DependencyObject start) where T : DependencyObject
        {
            return FindAncestor<T>(start);
        }

        /// <summary>
        /// Breadth-first search of the visual children of root for the first T, with that Name
        /// when one is given.
        /// </summary>
        public static T FindVisualDescendantByType<T>(this DependencyObject root, string name = null) where T : DependencyObject
        {
            var queue = new Queue<DependencyObject>();
            queue.Enqueue(root);
            while (queue.Count > 0)
            {
                var parent = queue.Dequeue();
                for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
                {
                    var child = VisualTreeHelper.GetChild(parent, i);
                    if (child is T found && (name == null || (child as FrameworkElement)?.Name == name))
                    {
                        return found;
                    }
                    queue.Enqueue(child);
                }
            }
            return null;
        }

        public static T FindVisualChild<T>(DependencyObject root) where T : DependencyObject
        {
            return FindVisualDescendantByType<T>(root);
        }

        // The popup's visible box lies PopupShadowSize inside its bounds, so each placement moves
        // the popup by that much to line the box up with the target's edge; the second placement
        // is the opposite side, taken when the first does not fit on screen.

        public static CustomPopupPlacement[] placePopupBelowTargetWithShadow(Size popupSize, Size targetSize, Point offset)
        {
            return new[]
            {
                Place(-PopupShadowSize, targetSize.Height - PopupShadowSize, offset, PopupPrimaryAxis.Horizontal),
                Place(-PopupShadowSize, PopupShadowSize - popupSize.Height, offset, PopupPrimaryAxis.Horizontal),
            };
        }

        public static CustomPopupPlacement[] placePopupAboveTargetWithShadow(Size popupSize, Size targetSize, Point offset)
        {
            return new[]
            {
                Place(-PopupShadowSize, PopupShadowSize - popupSize.Height, offset, PopupPrimaryAxis.Horizontal),
                Place(-PopupShadowSize, targetSize.Height - PopupShadowSize, offset, PopupPrimaryAxis.Horizontal),
            };
        }

        public static CustomPopupPlacement[] placePopupRightTargetWithShadow(Size popupSize, Size targetSize, Point offset)
        {
            return new[]
            {
                Place(targetSize.Width - PopupShadowSize, -PopupShadowSize, offset, PopupPrimaryAxis.Vertical),
                Place(PopupShadowSize - popupSize.Width, -PopupShadowSize, offset, PopupPrimaryAxis.Vertical),
            };
        }

        private static CustomPopupPlacement Place(double x, double y, Point offset, PopupPrimaryAxis axis)
        {
            return new CustomPopupPlacement(new Point(x + offset.X, y + offset.Y), axis);
        }
    }
}
