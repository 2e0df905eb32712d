/*
 * Scroll viewer whose template header shrinks as the content scrolls, plus attached properties
 * that put a spacer item in front of a ListBox's items. OnScrollChanged sets the header height to
 * its MaxHeight minus the vertical offset, never below its MinHeight. For a ListBox,
 * OrigItemsSource holds the real items. While IsHeaderVisible is true, the ListBox shows a
 * placeholder first, sized to MaxHeaderHeight minus MinHeaderHeight, followed by those items.
 */
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Utils;

namespace BelsaTra.GarmeRix {
	/// <summary>
	/// Spacer item whose Height comes from a binding on the Height dependency property it stores.
	/// </summary>
	public class ScrollViewerHeaderPlaceHolder : DependencyObject {
		public double Height => (double) GetValue(FrameworkElement.HeightProperty);
		public bool IsNavigable { get; }
	}

	public class HeaderedScrollViewer : ScrollViewer {
		static HeaderedScrollViewer() {
			DefaultStyleKeyProperty.OverrideMetadata(typeof(HeaderedScrollViewer), new FrameworkPropertyMetadata(typeof(HeaderedScrollViewer)));
		}

		public static readonly DependencyProperty HeaderProperty = DependencyProperty.RegisterAttached("Header", typeof(object),
			typeof(HeaderedScrollViewer), new FrameworkPropertyMetadata(null));

		public static object GetHeader(DependencyObject obj) {
			return obj.GetValue(HeaderProperty);
		}

		public static void SetHeader(DependencyObject obj, object value) {
			obj.SetValue(HeaderProperty, value);
		}

		public static readonly DependencyProperty MaxHeaderHeightProperty = DependencyProperty.RegisterAttached("MaxHeaderHeight", typeof(double),
			typeof(HeaderedScrollViewer), new FrameworkPropertyMetadata(0.0));

		public static object GetMaxHeaderHeight(DependencyObject obj) {
			return obj.GetValue(MaxHeaderHeightProperty);
		}

		public static void SetMaxHeaderHeight(DependencyObject obj, object value) {
			obj.SetValue(MaxHeaderHeightProperty, value);
		}

		public static readonly DependencyProperty MinHeaderHeightProperty = DependencyProperty.RegisterAttached("MinHeaderHeight", typeof(double),
			typeof(HeaderedScrollViewer), new FrameworkPropertyMetadata(0.0));

		public static object GetMinHeaderHeight(DependencyObject obj) {
			return obj.GetValue(MinHeaderHeightProperty);
		}

		public static void SetMinHeaderHeight(DependencyObject obj, object value) {
			obj.SetValue(MinHeaderHeightProperty, value);
		}

		public static readonly DependencyProperty OrigItemsSourceProperty = DependencyProperty.RegisterAttached("OrigItemsSource", typeof(IEnumerable),
			typeof(HeaderedScrollViewer), new PropertyMetadata((d, e) => OnUpdateItemsSource(d)));

		public static IEnumerable GetOrigItemsSource(DependencyObject obj) {
			return (IEnumerable)obj.GetValue(OrigItemsSourceProperty);
		}

		public static void SetOrigItemsSource(DependencyObject obj, IEnumerable value) {
			obj.SetValue(OrigItemsSourceProperty, value);
		}

		public static readonly DependencyProperty IsHeaderVisibleProperty = DependencyProperty.RegisterAttached("IsHeaderVisible", typeof(bool),
			typeof(HeaderedScrollViewer), new PropertyMetadata(true, (d, e) => OnUpdateItemsSource(d)));

		public static bool GetIsHeaderVisible(DependencyObject obj) {
			return (bool)obj.GetValue(IsHeaderVisibleProperty);
		}

		public static void SetIsHeaderVisible(DependencyObject obj, bool value) {
			obj.SetValue(IsHeaderVisibleProperty, value);
		}

		/// <summary>
		/// Rebuilt whenever OrigItemsSource or IsHeaderVisible changes. On anything other than a
		/// ListBox, both properties only store values.
		/// </summary>
		private static void OnUpdateItemsSource(DependencyObject d) {
			if (!(d is ListBox ctrl)) { return; }

			var origItemsSource = GetOrigItemsSource(d);

			if (GetIsHeaderVisible(d)) {
				// The placeholder height is MaxHeaderHeight - MinHeaderHeight, read from the
				// ListBox: 200 and 60 give 140.
				var listboxMultiBind = new MultiBinding() {
					Converter = new BasicMultiConverter((values) => {
						return (double)values[0] - (double)values[1];
					})
				};

				listboxMultiBind.Bindings.Add(new Binding {
					Path = new PropertyPath(MaxHeaderHeightProperty),
					Source = ctrl,
				});

				listboxMultiBind.Bindings.Add(new Binding {
					Path = new PropertyPath(MinHeaderHeightProperty),
					Source = ctrl,
				});

				var scrollViewerHeaderPlaceHolder = new ScrollViewerHeaderPlaceHolder();
				BindingOperations.SetBinding(scrollViewerHeaderPlaceHolder, HeightProperty, listboxMultiBind);

				// A new placeholder and collection are made on each call; the container passes
				// collection changes of the original source through.
				ctrl.ItemsSource = new CompositeCollection { scrollViewerHeaderPlaceHolder, new CollectionContainer { Collection = origItemsSource } };
			} else {
				// Hiding the header restores the original source with no placeholder.
				ctrl.ItemsSource = origItemsSource;
			}
		}

		protected override void OnScrollChanged(ScrollChangedEventArgs e) {
			// The base raises the ScrollChanged event for its subscribers.
			base.OnScrollChanged(e);
			// Looked up on every scroll event. A template without this part leaves the header
			// height untouched and the event unhandled.
			var header = Template.FindName("PART_TheHeader", this) as FrameworkElement;
			if (header == null) {
				return;
			}
 
			double minHeaderHeight = header.MinHeight;
			double maxHeaderHeight = header.MaxHeight;

			// Example with MaxHeight 200 and MinHeight 60: offset 50 gives 150, while offset 170
			// gives 30, which is raised to 60.
			double headerHeight = maxHeaderHeight - e.VerticalOffset;
			if (headerHeight >= minHeaderHeight) {
				header.Height = headerHeight;
			} else {
				header.Height = minHeaderHeight;
			}
			e.Handled = true;
		}
	}
}
