/*
 * Draws a thin bar over an adorned element as a drop preview, 2 units high and as wide as the
 * adorning element's rendered width. The bar is the adorner's single visual child. LeftOffset and
 * TopOffset move it through GetDesiredTransform, scaled by the application zoom, and each change
 * to them asks the parent adorner layer to update so that the new transform is taken up.
 */
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using BelsaTra.Utils;

namespace BelsaTra.GarmeRix;

public class DropPreviewAdorner : Adorner
{
    private readonly Rectangle child;
    private double     leftOffset;
    private double     topOffset;
    private readonly double     zoom = 1;

    public DropPreviewAdorner(UIElement adornedElement, UIElement adorningElement)
        : base(adornedElement)
    {
        var brush = (SolidColorBrush) GUIUtils.GetResource("AudialsSkinFGColor");
        child     = new Rectangle();
        child.Width = adorningElement.RenderSize.Width;
        child.Height = 2;
        child.Fill = brush;
        // The bar is not hit-tested, so it does not take mouse input.
        child.IsHitTestVisible = false;
        object res = Application.Current.TryFindResource("appZoom");
        // Falls back to 1 when the appZoom resource is missing or is not a double.
        zoom = res is double d ? d : 1;
    }

    public double LeftOffset
    {
        get { return leftOffset; }
        set
        {
            leftOffset = value;
            UpdatePosition();
        }
    }

    public double TopOffset
    {
        get { return topOffset; }
        set
        {
            topOffset = value;
            UpdatePosition();
        }
    }

    protected override int                    VisualChildrenCount => 1;
    

    public override GeneralTransform GetDesiredTransform(GeneralTransform transform)
    {
        // The offset is applied after the base transform, in zoomed units: LeftOffset 10 with zoom
        // 1.25 moves the bar 12.5 to the right.
        return new GeneralTransformGroup()
               {
                   Children = {
                                  base.GetDesiredTransform(transform),
                                  new TranslateTransform(LeftOffset * zoom, TopOffset * zoom)
                              }
               };
    }

    protected override Size MeasureOverride(Size constraint)
    {
        child.Measure(constraint);
        return child.DesiredSize;
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        child.Arrange(new Rect(finalSize));
        return finalSize;
    }

    protected override Visual GetVisualChild(int index)
    {
        return child;
    }

    private void UpdatePosition()
    {
        // Until the adorner sits in an adorner layer nothing is updated; the stored offsets are
        // used the next time the transform is asked for.
        if (Parent is AdornerLayer adornerLayer)
        {
            adornerLayer.Update(AdornedElement);
        }
            
    }
}
