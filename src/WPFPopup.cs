/*
 * Popup whose child is a WPFPopupChild created with a reference back to this popup, so that
 * control can close it. Whenever Placement becomes Bottom, Top or Right, the popup switches itself
 * to Custom placement with a matching GUIUtils placement callback. That rewrite runs from the
 * Placement change callback. It also runs once at Loaded priority after construction, because the
 * metadata default of Bottom never raises a change. AllowsTransparency and ApplyZoomFactor default
 * to true, ShowCloseButton to false.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using BelsaTra.Utils;

namespace BelsaTra.GarmeRix
{
    /// <summary>
    /// A WPF Popup
    /// </summary>
    /// <remarks>
    /// Supports all parameters known from WPF Popups. Has an option to display a Close button.
    /// </remarks>
    [ContentProperty("Content")]
    [Localizability(LocalizationCategory.None)]
    [DefaultProperty("Content")]
    public class WPFPopup : Popup
    {
        #region Definitions
        /// <summary>
        /// Declared here and registered in the static constructor. It is typed UIElement, so it
        /// holds a visual element rather than arbitrary data.
        /// </summary>
        public static readonly DependencyProperty ContentProperty;

        // DependencyProperties
        public static readonly DependencyProperty PaddingProperty;
        public static readonly DependencyProperty ShowCloseButtonProperty;
        public static readonly DependencyProperty ApplyZoomFactorProperty;
        #endregion // Definitions

        #region Properties
        public UIElement Content
        {
            get
            {
                return (UIElement)GetValue(ContentProperty);
            }
            set
            {
                SetValue(ContentProperty, value);
            }
        }
        public Thickness Padding
        {
            get
            {
                return (Thickness)GetValue(PaddingProperty);
            }
            set
            {
                SetValue(PaddingProperty, value);
            }
        }
        public bool ShowCloseButton
        {
            get
            {
                return (bool)GetValue(ShowCloseButtonProperty);
            }
            set
            {
                SetValue(ShowCloseButtonProperty, value);
            }
        }
        public bool ApplyZoomFactor
        {
            get
            {
                return (bool)GetValue(ApplyZoomFactorProperty);
            }
            set
            {
                SetValue(ApplyZoomFactorProperty, value);
            }
        }
        #endregion // Properties

        #region Methods

        #region Constructors
        static WPFPopup()   // static constructor
        {
            /// initialize dependency properties
            ContentProperty = DependencyProperty.Register("Content", typeof(UIElement), typeof(WPFPopup));
            // The default padding is 20 on the left and right and 0 on the top and bottom.
            PaddingProperty = DependencyProperty.Register("Padding", typeof(Thickness), typeof(WPFPopup), new PropertyMetadata(new Thickness(20, 0, 20, 0)));
            ShowCloseButtonProperty = DependencyProperty.Register("ShowCloseButton", typeof(bool), typeof(WPFPopup));
            ApplyZoomFactorProperty = DependencyProperty.Register("ApplyZoomFactor", typeof(bool), typeof(WPFPopup), new PropertyMetadata(true));

            /// clone Popup's Placement and AllowsTransparency properties
            Popup.PlacementProperty.OverrideMetadata(typeof(WPFPopup), new FrameworkPropertyMetadata(PlacementMode.Bottom, new PropertyChangedCallback((d, e) => (d as WPFPopup).OnPlacementChanged())));
            // Together with the Placement override just above, whose default is Bottom and whose
            // callback calls OnPlacementChanged, this makes the popup transparent-capable by
            // default.
            Popup.AllowsTransparencyProperty.OverrideMetadata(typeof(WPFPopup), new FrameworkPropertyMetadata(true));
        }
        public WPFPopup()   // constructor
        {
            // The child is created once per popup and given this instance, so its close buttons
            // can set IsOpen to false on the right popup.
            Child = new WPFPopupChild(this);
            // The default Placement value fires no change callback, so the rewrite is queued at
            // Loaded priority. It then applies after initial values, including any set in markup,
            // are in place.
            UIDispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, OnPlacementChanged);
        }
        #endregion // Constructors

        /// <summary>
        /// Redefine Placement of Popup, according to the desired placement mode
        /// </summary>
        private void OnPlacementChanged()
        {
            // Stays true only for the three modes that have a callback. Other modes, including
            // Custom itself, are left as they are.
            bool replace = true;

            switch (Placement)
            {
                case PlacementMode.Bottom:
                    // For example, setting Placement to Top installs the above-target callback
                    // here and then switches Placement to Custom below.
                    CustomPopupPlacementCallback = new CustomPopupPlacementCallback(GUIUtils.placePopupBelowTargetWithShadow);
                    break;
                case PlacementMode.Top:
                    CustomPopupPlacementCallback = new CustomPopupPlacementCallback(GUIUtils.placePopupAboveTargetWithShadow);
                    break;
                case PlacementMode.Right:
                    CustomPopupPlacementCallback = new CustomPopupPlacementCallback(GUIUtils.placePopupRightTargetWithShadow);
                    break;
                default:
                    replace = false;
                    break;
            }
            if (replace)
            {// redefine placement
                // This assignment raises the change callback again. With Custom the switch takes
                // the default case, so the re-entry stops after one level.
                Placement = PlacementMode.Custom;
            }
        }
        #endregion // Methods
    }
}
