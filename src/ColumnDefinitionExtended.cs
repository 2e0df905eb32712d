/*
 * Grid column that collapses itself while Visible is false. Coercion forces Width to 0 pixels and
 * MinWidth to 0, and toggling Visible re-runs both coercions, so the width set in markup returns
 * when the column is shown again.
 */
using System.Windows;
using System.Windows.Controls;

namespace BelsaTra.GarmeRix {
    public class ColumnDefinitionExtended : ColumnDefinition
    {
        public static DependencyProperty VisibleProperty;
        public bool Visible
        {
            get => (bool)GetValue(VisibleProperty);
            set => SetValue(VisibleProperty, value);
        }

        static ColumnDefinitionExtended()
        {
            VisibleProperty = DependencyProperty.Register("Visible", typeof(bool), typeof(ColumnDefinitionExtended), new PropertyMetadata(true, OnVisibleChanged));
            // The default width becomes one star, and both overrides attach the coercion callbacks
            // below.
            WidthProperty.OverrideMetadata(typeof(ColumnDefinitionExtended), new FrameworkPropertyMetadata(new GridLength(1, GridUnitType.Star), null, CoerceWidth));
            MinWidthProperty.OverrideMetadata(typeof(ColumnDefinitionExtended), new FrameworkPropertyMetadata(0.0, null, CoerceMinWidth));
        }

        private static void OnVisibleChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            // Coercion works from the stored base value, so re-coercing restores that value once
            // Visible is true.
            obj.CoerceValue(WidthProperty);
            obj.CoerceValue(MinWidthProperty);
        }

        private static object CoerceWidth(DependencyObject obj, object nValue)
        {
            var c = obj as ColumnDefinitionExtended;
            return c.Visible ? nValue : new GridLength(0);
        }

        private static object CoerceMinWidth(DependencyObject obj, object nValue)
        {
            var c = obj as ColumnDefinitionExtended;
            return c.Visible ? nValue : 0.0;
        }
    }
}
