/*
 * Shows a tooltip with the full text of its placement target, but only when that TextBlock's text
 * is cut off, and sizes and places the tip over the target. On opening, isTrimmed decides by
 * ResizeMode: the single-line and multi-line modes re-measure the TextBlock with one unbounded
 * dimension, and the other modes read line details through reflection. If the text is trimmed, the
 * tip is scaled by the appZoom resource and its offsets are reset and rebuilt by the mode's sizing
 * method. It then takes the target's font unless UseDefaultFont is set; otherwise it stays
 * collapsed.
 */
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using BelsaTra.Utils;

namespace BelsaTra.GarmeRix;

/// <summary>
/// Selects both the trimming test in isTrimmed and the sizing method in AdjustSizeAndPosition;
/// ResizeModeProperty defaults to ResizeToDataTemplate.
/// </summary>
public enum ResizeModeInfoTip
{
    ResizeToParent = 0,
    ResizeToDataTemplate = 1,
    ResizeToSingleLineTextBlock = 2,
    ResizeToMultiLineTextBlock = 3
}

public class FullNameInfoTip : ToolTip
{
    public FullNameInfoTip()
    {
        using (new HpcHelperNET("FullNameInfoTip.ctor")) {
            // In this mode, offsets set later are measured from the placement target's top-left
            // corner.
            Placement = PlacementMode.RelativePoint;
            // Remove padding for two main cases
            // - RapidAVM prism view is launched in a modal window
            // - RapidAVM usual main view
            Padding = new Thickness(0);
        }
    }

    /// <summary>
    /// The default is 1.0, and the callback runs only on a change, so no scale is set until
    /// ZoomFactor differs from the default.
    /// </summary>
    public static readonly DependencyProperty ZoomFactorProperty = DependencyProperty.Register("ZoomFactor", typeof(double), typeof(FullNameInfoTip),
                                                                                               new UIPropertyMetadata(1.0, OnZoomFactorChanged));
    public double ZoomFactor
    {
        get { return (double)GetValue(ZoomFactorProperty); }
        set { SetValue(ZoomFactorProperty, value); }
    }

    private static void OnZoomFactorChanged(DependencyObject dependencyObj, DependencyPropertyChangedEventArgs dependencyPropChangeArgs)
    {
        if (dependencyObj is FullNameInfoTip control) {
            control.Zoom();
        }
    }

    private void Zoom()
    {
        // AdjustToDPI replaces this transform on every trimmed opening, so the ZoomFactor scale
        // holds only until then.
        LayoutTransform = new ScaleTransform(ZoomFactor, ZoomFactor);
    }

    public static DependencyProperty ResizeModeProperty = DependencyProperty.Register("ResizeMode", typeof(ResizeModeInfoTip), typeof(FullNameInfoTip), new PropertyMetadata(ResizeModeInfoTip.ResizeToDataTemplate));
    public ResizeModeInfoTip ResizeMode
    {
        get { return (ResizeModeInfoTip)GetValue(ResizeModeProperty); }
        set { SetValue(ResizeModeProperty, value); }
    }

    public static DependencyProperty UseDefaultFontProperty = DependencyProperty.Register("UseDefaultFont", typeof(bool), typeof(FullNameInfoTip), new PropertyMetadata(false));
    public bool UseDefaultFont
    {
        get { return (bool)GetValue(UseDefaultFontProperty); }
        set { SetValue(UseDefaultFontProperty, value); }
    }

    protected bool isTrimmed(TextBlock textBlock)
    {
        // No text and no inlines counts as not trimmed, so the tip collapses.
        if(string.IsNullOrEmpty(textBlock.Text) && textBlock.Inlines.Count == 0) return false;

        bool isTrimmed = false;

        if (ResizeMode == ResizeModeInfoTip.ResizeToSingleLineTextBlock)
        {
            // Single line of text - we need to check width
            textBlock.Measure(new Size(double.PositiveInfinity, textBlock.ActualHeight));
            // Measured with unbounded width, DesiredSize holds the full text width: ActualWidth
            // 100 with margins 2 and 2 against a desired 130 reports trimmed.
            isTrimmed = textBlock.ActualWidth + textBlock.Margin.Left + textBlock.Margin.Right < textBlock.DesiredSize.Width;
        }
        else if (ResizeMode == ResizeModeInfoTip.ResizeToMultiLineTextBlock)
        {
            // Multi-line of text - we need to check height
            textBlock.Measure(new Size(textBlock.ActualWidth, double.PositiveInfinity));
            // Measured at the current width with unbounded height, trimmed text needs more height
            // than it has.
            isTrimmed = textBlock.ActualHeight < textBlock.DesiredSize.Height;
        }
        else if (IsOkToCall_GetLineDetails(textBlock))
        {
            // Check to see if there are multiple lines of text
            var methodInfo = typeof(TextBlock).GetMethod("GetLineDetails", BindingFlags.NonPublic | BindingFlags.Instance);

            // Parameters and Variables to call the method
            object[] parameters = { 0, 0, 0, 0, 0 };

            // Reflection writes the out values back into the parameters array; a fifth value above
            // zero is taken as trimmed.
            methodInfo.Invoke(textBlock, parameters);

            isTrimmed = (int)parameters[4] > 0;
        }
        else
        {
            // Validation in IsOkToCall_GetLineDetails has failed
        }

        return isTrimmed;
    }

    /// <summary>
    /// Returns true only when both non-public properties exist, layout data is valid and the line
    /// count is above zero. A missing property gives false, and isTrimmed then reports not trimmed.
    /// </summary>
    private bool IsOkToCall_GetLineDetails(TextBlock textBlock)
    {
        bool isLayoutDataValid = false;

        // Check properties using Reflection API since they are not public members.
        var propInfo_IsLayoutDataValid = typeof(TextBlock).GetProperty("IsLayoutDataValid", BindingFlags.NonPublic | BindingFlags.Instance);
        if (propInfo_IsLayoutDataValid != null)
        {
            var val = propInfo_IsLayoutDataValid.GetValue(textBlock, null);
            if (val != null && val is bool)
            {
                isLayoutDataValid = (bool)val;
            }
        }

        bool isLineCountValid = false;
        var propInfo_LineCount = typeof(TextBlock).GetProperty("LineCount", BindingFlags.NonPublic | BindingFlags.Instance);
        if (propInfo_LineCount != null)
        {
            var val = propInfo_LineCount.GetValue(textBlock, null);
            if (val != null && (int)val  > 0)
            {
                isLineCountValid = true;
            }
        }

        return isLayoutDataValid && isLineCountValid;
    }

    protected override void OnOpened(RoutedEventArgs e)
    {
        var textBlock = PlacementTarget as TextBlock;

        // Only show if the text is trimmed.
        if (textBlock != null && isTrimmed(textBlock))
        {
            AdjustToDPI();
            AdjustSizeAndPosition();
            Visibility = Visibility.Visible;
        }
        else
        {
            // The tooltip still opens, but collapsed, so nothing shows for untrimmed text or for a
            // target that is not a TextBlock.
            Visibility = Visibility.Collapsed;
        }

        base.OnOpened(e);
    }

    private void AdjustToDPI()
    {
        // FindResource throws if appZoom is missing, and the cast needs a double value.
        double currentZoom = (double) Application.Current.FindResource("appZoom");
        LayoutTransform = new ScaleTransform(currentZoom, currentZoom);
    }

    private void AdjustSizeAndPosition()
    {
        // Offsets are reset on each opening so that the mode's adjustments do not add up across
        // openings. This also drops offsets set from outside, such as the -5 set in
        // ComputeAutoTooltip.
        VerticalOffset = 0;
        HorizontalOffset = 0;

        switch (ResizeMode)
        {
            case ResizeModeInfoTip.ResizeToParent:
                AdjustSizeAndPositionToParent();
                break;

            case ResizeModeInfoTip.ResizeToDataTemplate:
                AdjustSizeAndPositionToDataTemplate();
                break;

            case ResizeModeInfoTip.ResizeToSingleLineTextBlock:
                AdjustSizeAndPositionToSingleLineTextBlock();
                break;

            case ResizeModeInfoTip.ResizeToMultiLineTextBlock:
                AdjustSizeAndPositionToMultiLineTextBlock();
                break;
        }

        // After the mode's adjustment, the tip moves one more unit left in every mode.
        HorizontalOffset -= 1;

        if (!UseDefaultFont)
        {
            BindFontToTooltip();
        }
    }

    private void AdjustSizeAndPositionToParent()
    {
        // Example: a TextBlock with top margin 2 and top padding 3 ends at VerticalOffset 4. A
        // TextBlock is not a Control, so the Control padding step adds nothing for it.
        VerticalOffset -= 1;

        var element = PlacementTarget as FrameworkElement;
        if (element != null)
        {
            VerticalOffset += element.Margin.Top;
            HorizontalOffset += element.Margin.Left;
        }

        var textblock = PlacementTarget as TextBlock;
        if (textblock != null)
        {
            VerticalOffset += textblock.Padding.Top;
            HorizontalOffset += textblock.Padding.Left;
        }

        var control = PlacementTarget as Control;
        if (control != null)
        {
            VerticalOffset += control.Padding.Top;
            HorizontalOffset += control.Padding.Left;
        }
    }

    private void AdjustSizeAndPositionToDataTemplate()
    {
        var headered = this.GetHeaderedControl();
        // Height follows the enclosing TreeViewItem or ListBoxItem; with no such ancestor, nothing
        // here changes.
        if (headered != null)
        {
            Height = headered.ActualHeight;

            var point = this.PlacementTarget.TranslatePoint(new Point(), headered);
            // Moving up by the target's Y within the item lines the tip's top up with the item's
            // top: Y 4 gives VerticalOffset -4 before the final shift.
            this.VerticalOffset -= point.Y;

            var contentFramework = this.Content as FrameworkElement;
            if (contentFramework != null)
            {
                // The content's vertical alignment follows the item's VerticalContentAlignment,
                // one way.
                contentFramework.SetBinding(VerticalAlignmentProperty, GUIUtils.GetControlBinding(Control.VerticalContentAlignmentProperty, headered, BindingMode.OneWay));
            }
        }
    }

    protected void AdjustSizeAndPositionToSingleLineTextBlock()
    {
        var textBlock = PlacementTarget as TextBlock;
        if (textBlock != null)
        {
            // Example: a 20-high TextBlock gives a 26-high tip whose VerticalOffset is lowered by
            // point.Y plus 3.
            Height = textBlock.ActualHeight + 6;

            var point = PlacementTarget.TranslatePoint(new Point(), textBlock);
            this.VerticalOffset -= point.Y + 3;

            var contentFramework = this.Content as FrameworkElement;
            if (contentFramework != null)
            {
                // The content copies the TextBlock's own VerticalAlignment, not its content
                // alignment.
                contentFramework.SetBinding(VerticalAlignmentProperty, GUIUtils.GetControlBinding(VerticalAlignmentProperty, textBlock, BindingMode.OneWay));
            }
        }
    }

    protected void AdjustSizeAndPositionToMultiLineTextBlock()
    {
        var textBlock = PlacementTarget as TextBlock;
        if(textBlock != null)
        {
            // Width starts at the TextBlock's width and gets 7 more after the binding, so 200
            // becomes 207.
            Width = textBlock.ActualWidth;

            var point = PlacementTarget.TranslatePoint(new Point(), textBlock);
            this.VerticalOffset -= 1;
            this.HorizontalOffset -= point.X;

            var contentFramework = this.Content as FrameworkElement;
            if (contentFramework != null)
            {
                contentFramework.SetBinding(HorizontalAlignmentProperty, GUIUtils.GetControlBinding(HorizontalAlignmentProperty, textBlock, BindingMode.OneWay));
            }
            
            this.Width += 7;
        }
    }

    private Control GetHeaderedControl()
    {
        // The ancestor search starts from the placement target; a target that is not a
        // FrameworkElement is passed as null.
        return GUIUtils.FindAncestor<Control>(this.PlacementTarget as FrameworkElement, 
                                              d => d is TreeViewItem || d is ListBoxItem);
    }

    private void BindFontToTooltip()
    {
        var textBlock = PlacementTarget as TextBlock;
        // One-way bindings to the target's font family, size, style and weight; font stretch is
        // not bound.
        this.SetBinding(FontFamilyProperty, GUIUtils.GetControlBinding(FontFamilyProperty, textBlock, BindingMode.OneWay));
        this.SetBinding(FontSizeProperty, GUIUtils.GetControlBinding(FontSizeProperty, textBlock, BindingMode.OneWay));
        this.SetBinding(FontStyleProperty, GUIUtils.GetControlBinding(FontStyleProperty, textBlock, BindingMode.OneWay));
        this.SetBinding(FontWeightProperty, GUIUtils.GetControlBinding(FontWeightProperty, textBlock, BindingMode.OneWay));
    }
}
