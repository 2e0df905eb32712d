/*
 * Writes layout diagnostics for WPF elements to the "ScopedTrace" logger at Debug level. Elements
 * forward their own OnChildDesiredSizeChanged and OnPropertyChanged overrides here, passing
 * themselves first. A change whose property is on a fixed list is written through Dump with its
 * old and new values. Most output needs DebugUtil.TRACING_LEVEL of at least 2, but Width, Height
 * and WindowState changes of an element named "mWnd" are logged at any level.
 */
using System.Windows;
using System.Windows.Controls;
using log4net;
using BelsaTra.Utils;

namespace BelsaTra.GarmeRix
{
    class TracingHelper
    {
        /// <summary>
        /// Logs the child whose desired size changed, not the parent, and only at tracing level 2
        /// or higher.
        /// </summary>
        internal static void OnChildDesiredSizeChanged(UIElement _this, UIElement child)
        {
            if (DebugUtil.TRACING_LEVEL < 2)
                return;
            Dump("OnChildDesiredSizeChanged", child);
        }

        internal static void OnPropertyChanged(UIElement _this, DependencyPropertyChangedEventArgs e)
        {
            var printed = false;
            var n = WpfDebuggingUtils.GetName(_this);
            if (n == "mWnd")
            {
                // Each check compares against one property, so at most one of these three assigns
                // printed, and it becomes true only on a match.
                if (e.Property == FrameworkElement.WidthProperty)
                {
                    printed = DumpPropertyChange(_this, e, FrameworkElement.WidthProperty);
                }

                if (e.Property == FrameworkElement.HeightProperty)
                {
                    printed = DumpPropertyChange(_this, e, FrameworkElement.HeightProperty);
                }

                if (e.Property == Window.WindowStateProperty)
                {
                    printed = DumpPropertyChange(_this, e, Window.WindowStateProperty);
                }
            }

            if (DebugUtil.TRACING_LEVEL < 2)
                return;

            // A change already logged above is not logged again. Otherwise the non-short-circuit |
            // makes every call run; a change carries one property, so at most one call matches. An
            // unlisted property is still logged when it affects measure and the element's measure
            // is currently valid.
            if (!(
                    printed ||
                    DumpPropertyChange(_this, e, UIElement.VisibilityProperty) |
                    DumpPropertyChange(_this, e, UIElement.IsVisibleProperty) |
                    DumpPropertyChange(_this, e, FrameworkElement.StyleProperty) |
                    DumpPropertyChange(_this, e, FrameworkElement.MarginProperty) |
                    DumpPropertyChange(_this, e, FrameworkElement.DataContextProperty) |
                    DumpPropertyChange(_this, e, FrameworkElement.WidthProperty) |
                    DumpPropertyChange(_this, e, FrameworkElement.HeightProperty) |
                    DumpPropertyChange(_this, e, FrameworkElement.ActualWidthProperty) |
                    DumpPropertyChange(_this, e, FrameworkElement.ActualHeightProperty) |
                    DumpPropertyChange(_this, e, FrameworkElement.MinWidthProperty) |
                    DumpPropertyChange(_this, e, FrameworkElement.MinHeightProperty) |
                    DumpPropertyChange(_this, e, FrameworkElement.MaxWidthProperty) |
                    DumpPropertyChange(_this, e, FrameworkElement.MaxHeightProperty) |
                    DumpPropertyChange(_this, e, Control.TemplateProperty) |
                    DumpPropertyChange(_this, e, TextBlock.FontSizeProperty) |
                    DumpPropertyChange(_this, e, TextBlock.FontFamilyProperty) |
                    DumpPropertyChange(_this, e, TextBlock.FontWeightProperty) |
                    DumpPropertyChange(_this, e, TextBlock.FontStyleProperty) |
                    DumpPropertyChange(_this, e, FrameworkElement.UseLayoutRoundingProperty) |
                    DumpPropertyChange(_this, e, ItemsControl.ItemsSourceProperty)))
            {
                // Metadata that is not framework metadata yields null, and then nothing is logged.
                var fm = e.Property.GetMetadata(_this) as FrameworkPropertyMetadata;
                // A change that arrives while a measure pass is already pending is skipped.
                if (fm != null && fm.AffectsMeasure && _this.IsMeasureValid)
                {
                    DumpPropertyChange(_this, e, e.Property);
                }
            }
        }

        /// <summary>
        /// Logs and returns true only when the change is for prop; any other property returns false
        /// with no output, which lets callers chain checks.
        /// </summary>
        static bool DumpPropertyChange(UIElement obj, DependencyPropertyChangedEventArgs e, DependencyProperty prop)
        {
            if (e.Property == prop)
            {
                Dump($"{prop.Name} changed from {e.OldValue} to {e.NewValue} for ", obj);
                return true;
            };

            return false;
        }

        /// <summary>
        /// Appends the detailed description of e to msg; an element that is not a FrameworkElement
        /// is passed on as null.
        /// </summary>
        static void Dump(string msg, UIElement e)
        {
            PROFILE_LOGGER.Debug($"{msg + ":" + WpfDebuggingUtils.ToStringDetailed(e as FrameworkElement)}");
        }

        /// <summary>
        /// Shared by every call; log4net returns the same logger for a given name.
        /// </summary>
        static ILog PROFILE_LOGGER = LogManager.GetLogger("ScopedTrace");
    }
}
