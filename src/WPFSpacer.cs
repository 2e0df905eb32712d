using System.Windows;
using System.Windows.Controls;

namespace BelsaTra.GarmeRix
{
    public class WPFSpacer : Control
    {
        #region Definitions

        /// <summary>
        /// Spacing categories chosen by the template; this class only stores the choice and assigns
        /// no sizes.
        /// </summary>
        public enum distanceBetweenContent
        {
            Normal,
            Related,
            // Use condensed spacing when elements need to be associated.
            RelatedNarrow,
            Unrelated,
            // Use for spacing between UI elements that represent content that are not related.
            // This spacing applies hard boundaries between content, and can present differently based on context. 
            BetweenContentGroups,
            GridSpacing4,
            GridSpacing8,
            GridSpacing12,
            GridSpacing16,
            GridSpacing24,
            GridSpacing32,
            GridSpacing48,
        }

        // DependencyProperties
        public static readonly DependencyProperty DistanceBetweenContentProperty =
            DependencyProperty.Register("DistanceBetweenContent", typeof(distanceBetweenContent), typeof(WPFSpacer), new PropertyMetadata(distanceBetweenContent.Normal));
        #endregion // Definitions

        #region Properties
        /// <summary>
        /// Defaults to Normal.
        /// </summary>
        public distanceBetweenContent DistanceBetweenContent { get => (distanceBetweenContent)GetValue(DistanceBetweenContentProperty); set => SetValue(DistanceBetweenContentProperty, value); }
        #endregion // Properties

        #region Methods

        #region Constructors
        static WPFSpacer()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(WPFSpacer), new FrameworkPropertyMetadata(typeof(WPFSpacer)));
        }

        public WPFSpacer()  // constructor
        {
        }
        #endregion

        #endregion // Methods
    }
}
