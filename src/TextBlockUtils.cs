using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Interactivity;
using System.Windows.Media;
using System.Windows.Navigation;
using System.Windows.Threading;
using BelsaTra.Utils;

namespace BelsaTra.GarmeRix;

/// <summary>
/// Attached properties and helpers for TextBlocks: an automatic full-text tooltip when text is cut
/// off, an IsTextTrimmed flag kept current by a watcher, inline links parsed from "&lt;a
/// href=...&gt;" markup, and text-change hooks that go through a property descriptor.
/// </summary>
public static class TextBlockUtils
{
#region Auto tooltip

    /// <summary>
    /// Inherits is set, so setting this on a container reaches every TextBlock below it; elements
    /// that are not TextBlocks ignore it in the change handler.
    /// </summary>
    public static readonly DependencyProperty AutoTooltipProperty =
        DependencyProperty.RegisterAttached("AutoTooltip", typeof(bool), typeof(TextBlockUtils), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits, OnAutoTooltipPropertyChanged));

    public static bool GetAutoTooltip(DependencyObject obj)
    {
        return (bool)obj.GetValue(AutoTooltipProperty);
    }

    public static void SetAutoTooltip(DependencyObject obj, bool value)
    {
        obj.SetValue(AutoTooltipProperty, value);
    }

    private static void OnAutoTooltipPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not TextBlock textBlock)
        {
            return;
        }

        // Turning this on forces CharacterEllipsis, because without trimming
        // CalculateIsTextTrimmed never reports true and no tooltip would appear.
        if (e.NewValue.Equals(true))
        {
            textBlock.TextTrimming = TextTrimming.CharacterEllipsis;
            ComputeAutoTooltip(textBlock);
            textBlock.SizeChanged += TextBlock_SizeChanged;
            // The Text property has no changed event, so a descriptor value-changed hook is used
            // instead. It must be removed again, or the TextBlock stays reachable from the static
            // descriptor.
            AddTextChanged(textBlock, AutoTooltipTextBlock_TextChanged);
            textBlock.Unloaded += TextBlock_Unloaded;
        }
        else
        {
            textBlock.SizeChanged -= TextBlock_SizeChanged;
            RemoveTextChanged(textBlock, AutoTooltipTextBlock_TextChanged);
            textBlock.Unloaded -= TextBlock_Unloaded;
        }
    }

    private static void TextBlock_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        ComputeAutoTooltip(sender as TextBlock);
    }

    private static void AutoTooltipTextBlock_TextChanged(object sender, EventArgs e)
    {
        // The new text is not laid out yet, so the check waits until layout has run.
        var textBlock = sender as TextBlock;
        textBlock.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, (Action)(() => ComputeAutoTooltip(textBlock)));
    }

    /// <summary>
    /// Rebuilds the tooltip every time size or text changes. When the text fits, the tooltip is
    /// removed, so hovering shows nothing.
    /// </summary>
    private static void ComputeAutoTooltip(TextBlock textBlock)
    {
        if (CalculateIsTextTrimmed(textBlock))
        {
            ToolTipService.SetInitialShowDelay(textBlock, 0);
            ToolTipService.SetPlacement(textBlock, PlacementMode.Relative);
            ToolTipService.SetPlacementTarget(textBlock, textBlock);
            // The copy of the text carries over the source font settings so it looks the same. The
            // source Style is reused only when it targets TextBlock exactly; any other style would
            // fail when applied to the new TextBlock.
            textBlock.ToolTip = new FullNameInfoTip
            {
                Padding = new Thickness(5),
                HorizontalOffset = -5,
                VerticalOffset = -5,
                BorderThickness = new Thickness(),
                ZoomFactor = GUIUtils.GetDoubleResource("appZoom", 1.0),
                Style = GUIUtils.GetResource("Style_FullNameInfoTip") as Style,
                Content = new TextBlock()
                     {
                          Text = GetFullText(textBlock),
                          FontFamily = textBlock.FontFamily,
                          FontSize = textBlock.FontSize,
                          FontStretch = textBlock.FontStretch,
                          FontWeight = textBlock.FontWeight,
                          FontStyle = textBlock.FontStyle,
                          Style = textBlock.Style is { TargetType: Type } && textBlock.Style.TargetType == typeof(TextBlock) ? textBlock.Style : null
                     }
            };
        }
        else
        {
            textBlock.ToolTip = null;
        }
    }
#endregion

#region IsTextTrimmed

    public static readonly DependencyProperty IsTextTrimmedProperty =
        DependencyProperty.RegisterAttached("IsTextTrimmed", typeof(bool), typeof(TextBlockUtils));

    public static bool GetIsTextTrimmed(DependencyObject obj)
    {
        return (bool)obj.GetValue(IsTextTrimmedProperty);
    }

    public static void SetIsTextTrimmed(DependencyObject obj, bool value)
    {
        obj.SetValue(IsTextTrimmedProperty, value);
    }

    /// <summary>
    /// Turning the watcher on keeps IsTextTrimmed updated. Turning it off detaches the handlers and
    /// resets the flag to false.
    /// </summary>
    public static readonly DependencyProperty IsTextTrimmedWatcherEnabledProperty = DependencyProperty.RegisterAttached(
        "IsTextTrimmedWatcherEnabled", typeof(bool), typeof(TextBlockUtils), new PropertyMetadata(false, IsTextTrimmedWatcherEnabledChanged));

    public static bool GetIsTextTrimmedWatcherEnabled(DependencyObject obj)
    {
        return (bool)obj.GetValue(IsTextTrimmedWatcherEnabledProperty);
    }

    public static void SetIsTextTrimmedWatcherEnabled(DependencyObject obj, bool value)
    {
        obj.SetValue(IsTextTrimmedWatcherEnabledProperty, value);
    }

    private static void IsTextTrimmedWatcherEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var textBlock = (TextBlock) d;

        if ((bool) e.NewValue)
        {
            textBlock.SizeChanged += OnTextBlock_SizeChanged;
            textBlock.DataContextChanged += TextBlock_DataContextChanged;
            AddTextChanged(textBlock, TextBlock_TextChanged);
            textBlock.Unloaded += TextBlock_Unloaded;
        }
        else
        {
            textBlock.SizeChanged -= OnTextBlock_SizeChanged;
            textBlock.DataContextChanged -= TextBlock_DataContextChanged;
            RemoveTextChanged(textBlock, TextBlock_TextChanged);
            textBlock.Unloaded -= TextBlock_Unloaded;

            // Clear value when unregister watcher
            SetIsTextTrimmed(d, false);
        }
    }

    /// <summary>
    /// Shared by both features. It removes both text hooks whichever feature attached them, and
    /// removes itself; TextBlock_Loaded adds them again. Size and data-context handlers stay
    /// attached.
    /// </summary>
    private static void TextBlock_Unloaded(object sender, RoutedEventArgs e)
    {
        (sender as TextBlock).Unloaded -= TextBlock_Unloaded;
        RemoveTextChanged(sender as TextBlock, TextBlock_TextChanged);
        RemoveTextChanged(sender as TextBlock, AutoTooltipTextBlock_TextChanged);
        // Both features may have added this handler, so Loaded is hooked once only.
        (sender as TextBlock).Loaded -= TextBlock_Loaded;
        (sender as TextBlock).Loaded += TextBlock_Loaded;
    }

    /// <summary>
    /// Adds the text hooks of the features still on, once each, and checks the text, which may
    /// have changed while unloaded.
    /// </summary>
    private static void TextBlock_Loaded(object sender, RoutedEventArgs e)
    {
        var textBlock = (TextBlock)sender;
        textBlock.Loaded -= TextBlock_Loaded;
        textBlock.Unloaded += TextBlock_Unloaded;
        if (GetIsTextTrimmedWatcherEnabled(textBlock))
        {
            RemoveTextChanged(textBlock, TextBlock_TextChanged);
            AddTextChanged(textBlock, TextBlock_TextChanged);
            TextBlock_TextChanged(textBlock, EventArgs.Empty);
        }
        if (GetAutoTooltip(textBlock))
        {
            RemoveTextChanged(textBlock, AutoTooltipTextBlock_TextChanged);
            AddTextChanged(textBlock, AutoTooltipTextBlock_TextChanged);
            AutoTooltipTextBlock_TextChanged(textBlock, EventArgs.Empty);
        }
    }

    private static void OnTextBlock_SizeChanged(object sender, RoutedEventArgs e)
    {
        TriggerTextRecalculation(sender as TextBlock);
    }

    private static void TextBlock_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        TriggerTextRecalculation(sender as TextBlock);
    }

    private static void TextBlock_TextChanged(object sender, EventArgs e)
    {
        TriggerTextRecalculation(sender as TextBlock);
    }

    private static void TriggerTextRecalculation(TextBlock textBlock)
    {
        if (textBlock == null)
        {
            return;
        }

        // TextTrimming must be CharacterEllipsis or WordEllipsis
        if (textBlock.TextTrimming == TextTrimming.None)
        {
            textBlock.SetValue(IsTextTrimmedProperty, false);
            return;
        }

        // Do not bother with the distractions of OnSizeChanged(), OnTextChanged(),
        //   OnDataContextChanged() - what happens if Text property is bound and
        //   ViewModel's Text value changes? These event handlers will not be called.
        // When the Grid cell is no longer hidden, SizeChanged and DataContextChanged
        //   events are not fired if the text was never changed - the trigger is lost.
        // Avoid the race condition about the correct order of IsTextTrimmed and ActualWidth
        //   and instead ensure that the check occurs after the visual tree is done
        //   updating. Doing it at this very moment may cause the IsTextTrimmed property
        //   to incorrectly tell you that the text is trimmed when it is not (due to
        //   it checking when the visual tree is not yet done computing).
        textBlock.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, (Action)delegate
        {
                                                                                 // Can assume this is not null, otherwise we would have returned already
                                                                                 bool isTextTrimmed = CalculateIsTextTrimmed(textBlock);
                                                                                 textBlock.SetValue(IsTextTrimmedProperty, isTextTrimmed);
                                                                             });
    }

    /// <summary>
    /// Returns the last stored flag while arrange is not valid, and false when the width is zero,
    /// for example while the element is hidden. Otherwise the full text is laid out at the current
    /// width with no trimming; it counts as trimmed when that layout is taller than the box.
    /// </summary>
    public static bool CalculateIsTextTrimmed(TextBlock textBlock)
    {
        if (!textBlock.IsArrangeValid)
        {
            return GetIsTextTrimmed(textBlock);
        }

        if (textBlock.ActualWidth == 0)
        {
            return false;
        }

        var typeface = new Typeface(
            textBlock.FontFamily,
            textBlock.FontStyle,
            textBlock.FontWeight,
            textBlock.FontStretch);

        var formattedText = new FormattedText(
            GetFullText(textBlock),
            Thread.CurrentThread.CurrentCulture,
            textBlock.FlowDirection,
            typeface,
            textBlock.FontSize,
            textBlock.Foreground)
                                {
                                    // Plus 1 because the wrapping width is a bit shorter
                                    //   than the control width in 1080p, 125%. Otherwise
                                    //   TextWrapping="Wrap" will still be wrapped.
                                    MaxTextWidth = textBlock.ActualWidth + 1,
                                    Trimming = TextTrimming.None,
                                    LineHeight = textBlock.LineHeight
                                };

        // Plus 1 because in the case of one line of trimmed text,
        // for example "...", formattedText.Height is a bit greater
        // than the textBlock.ActualHeight in 1080p, 125%
        return formattedText.Height > textBlock.ActualHeight + 1;
    }

    /// <summary>
    /// Bound or plain text sits in Text. Text built from inlines leaves Text empty, so the Run
    /// texts are joined instead. Other inline kinds such as Hyperlink are skipped.
    /// </summary>
    private static string GetFullText(TextBlock textBlock)
    {
        var text = textBlock.Text;
        if (string.IsNullOrEmpty(text))
        {
            return string.Join("", textBlock.Inlines.OfType<Run>().Select(r => r.Text).ToArray());
        }
        return text;
    }
#endregion

#region HasHyperLink

    /// <summary>
    /// Replaces the Text of the TextBlock with Runs and Hyperlinks parsed from &lt;a
    /// href="uri"&gt;label&lt;/a&gt; markup. Clicks are raised again as HyperlinkClicked on the
    /// TextBlock.
    /// </summary>
    public sealed class HasHyperLinkBehavior : Behavior<TextBlock>
    {
#region overrides

        protected override void OnAttached()
        {
            base.OnAttached();
            AddTextChanged(AssociatedObject, OnTextChanged);
            // The static descriptor holds the TextBlock while hooked, so the hook goes on unload.
            AssociatedObject.Loaded += OnLoaded;
            AssociatedObject.Unloaded += OnUnloaded;
            RefreshHyperlinks();
        }

        protected override void OnDetaching()
        {
            base.OnDetaching();
            RemoveTextChanged(AssociatedObject, OnTextChanged);
            AssociatedObject.Loaded -= OnLoaded;
            AssociatedObject.Unloaded -= OnUnloaded;
        }
#endregion

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            RemoveTextChanged(AssociatedObject, OnTextChanged);
            AddTextChanged(AssociatedObject, OnTextChanged);
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            RemoveTextChanged(AssociatedObject, OnTextChanged);
        }

        private void OnTextChanged(object sender, EventArgs e)
        {
            RefreshHyperlinks();
        }

        private void RefreshHyperlinks()
        {
            // Text is trimmed before parsing. Clearing Inlines does not clear the Text hook, so
            // this runs again on every Text assignment.
            var txt = AssociatedObject.Text.Trim();
            AssociatedObject.Inlines.Clear();
            var regex = new Regex("<a href=\"(.*?)\">(.*?)</a>");
            var match = regex.Match(txt);
            var startIndex = 0;
            while (match.Success)
            {
                // The plain text before the match. Matching resumes at the end of the match, so
                // the text of a link is never parsed twice.
                AssociatedObject.Inlines.Add(new Run(txt.Substring(startIndex, match.Index - startIndex)));
                startIndex = match.Index + match.Length;
                if (match.Groups.Count == 3)
                {
                    var link = match.Groups[1].Value.Trim();
                    var hyperlink = new Hyperlink(new Run(match.Groups[2].Value.Trim()))
                                         {
                                             // RelativeOrAbsolute accepts relative hrefs; an href
                                             // that is not a valid URI throws here.
                                             NavigateUri = new Uri(link, UriKind.RelativeOrAbsolute)
                                         };
                    hyperlink.RequestNavigate += OnHyperlinkClick;
                    AssociatedObject.Inlines.Add(hyperlink);
                }

                match = regex.Match(txt, startIndex);
            }

            // The rest after the last link, or the whole text when there is no link. This may add
            // an empty Run.
            AssociatedObject.Inlines.Add(new Run(txt.Substring(startIndex)));
        }

        private void OnHyperlinkClick(object sender, RequestNavigateEventArgs e)
        {
            AssociatedObject.RaiseEvent(new RequestNavigateEventArgs(e.Uri, e.Target)
                                             {
                                                 RoutedEvent = HyperlinkClickedEvent
                                             });
        }
    }

    public static readonly DependencyProperty HasHyperLinkProperty =
        DependencyProperty.RegisterAttached("HasHyperLink", typeof(bool), typeof(TextBlockUtils), new PropertyMetadata(false, OnHasHyperLinkChanged));

    /// <summary>
    /// Direct routing, so a handler must be attached to the TextBlock itself through
    /// AddHyperlinkClickedHandler.
    /// </summary>
    public static readonly RoutedEvent HyperlinkClickedEvent =
        EventManager.RegisterRoutedEvent("HyperlinkClicked", RoutingStrategy.Direct, typeof(RequestNavigateEventHandler), typeof(TextBlockUtils));

    public static bool GetHasHyperLink(DependencyObject obj)
    {
        return (bool)obj.GetValue(HasHyperLinkProperty);
    }

    public static void SetHasHyperLink(DependencyObject obj, bool value)
    {
        obj.SetValue(HasHyperLinkProperty, value);
    }

    private static void OnHasHyperLinkChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var uiElement = d as UIElement;
        // Some editors that use a TextBlock and a Hyperlink inside (for instance TransitionImageAppendix) are reused
        // in the UI and added several times over time. To prohibit the behavior to be activated several times, we must check, whether
        // this behavior is already applied.
        var alreadyAppliedBehavior = Interaction.GetBehaviors(uiElement).OfType<HasHyperLinkBehavior>().Any();
        var behavior = new HasHyperLinkBehavior();
        // Adds (and so attaches) one only when set to true and no behavior of this type is present
        // yet. Setting it to false does not detach a behavior that is already attached.
        if(!alreadyAppliedBehavior && (bool)e.NewValue)
            Interaction.GetBehaviors(uiElement).Add(behavior);
    }

    public static void AddHyperlinkClickedHandler(DependencyObject d, RequestNavigateEventHandler handler)
    {
        if (d is UIElement uiElement)
            uiElement.AddHandler(HyperlinkClickedEvent, handler);
    }

    public static void RemoveHyperlinkClickedHandler(DependencyObject d, RequestNavigateEventHandler handler)
    {
        if (d is UIElement uiElement)
            uiElement.RemoveHandler(HyperlinkClickedEvent, handler);
    }
#endregion

#region Helper

    private static readonly DependencyPropertyDescriptor textDescriptor = DependencyPropertyDescriptor.FromProperty(TextBlock.TextProperty, typeof(TextBlock));

    public static void AddTextChanged(TextBlock textBlock, EventHandler textChanged)
    {
        textDescriptor.AddValueChanged(textBlock, textChanged);
    }

    public static void RemoveTextChanged(TextBlock textBlock, EventHandler textChanged)
    {
        textDescriptor.RemoveValueChanged(textBlock, textChanged);
    }

    /// <summary>
    /// Splits Text into the lines as laid out, using text pointers and line starts. On any
    /// exception it returns the lines collected so far, and an empty list for null.
    /// </summary>
    public static List<string> GetLines(TextBlock source)
    {
        var result = new List<string>();

        if (source == null) { return result; }

        try {
            string data = source.Text;
            int totalOffset = 0;//running count of the offset in characters to the current start of the current line

            //Get the position of the end of the first line
            TextPointer lineEnd = source.ContentStart.GetPositionAtOffset(1, LogicalDirection.Forward);

            //Loop until we have found all lines in the textblock
            do
            {
                //Find the start of the next line, so we can get the exact length of the current line
                TextPointer nextStart = lineEnd?.GetLineStartPosition(1);
                // The last line has no next line start, so it takes all remaining characters.
                int currentLength = nextStart != null ? lineEnd.GetOffsetToPosition(nextStart) : data.Length - totalOffset;

                //Cut out the substring using the information we've obtained and move to the next line
                result.Add(data.Substring(totalOffset, currentLength));
                totalOffset += currentLength;
                lineEnd = nextStart;
            }
            while (lineEnd != null);
        }
        catch (Exception) {
            return result;
        }
        return result;
    }

#endregion
}
