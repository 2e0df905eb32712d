namespace BelsaTra.GarmeRix
{
	using System;
	using System.Linq;
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Input;
	using System.Windows.Media;
	using System.Windows.Shell;
	using Drawing = System.Drawing;
	using Forms = System.Windows.Forms;

	/// <summary>
	/// Представляет "диалог" (окно специального назначения с типовыми кнопками <see cref="OkButton"/> и <see cref="CancelButton"/>).
	/// </summary>
	public class WPFDialog : WPFWindow
	{
		#region fields
		private Border parentBorder;
		private FrameworkElement titleBar;
		private Point? resizeThumbInitialPoint;
		private Rect resizeInitialRect;
		#endregion

		#region .ctor
		static WPFDialog()
		{
			DefaultStyleKeyProperty.OverrideMetadata(typeof(WPFDialog), new FrameworkPropertyMetadata(typeof(WPFDialog)));
		}

		/// <summary>
		/// Инициализирует новый экземпляр класса <see cref="WPFDialog"/>.
		/// </summary>
		public WPFDialog()
		{
			this.SizeChanged += this.WPFDialog_SizeChanged;
		}
		#endregion

		#region properties
		/// <summary>
		/// Content для кнопки OK в диалоге
		/// </summary>
		public object OkContent
		{
			get { return this.GetValue(OkContentProperty); }
			set { this.SetValue(OkContentProperty, value); }
		}
		/// <summary>
		/// Доступность к клику по кнопке OK в диалоге
		/// </summary>
		public bool IsOkButtonEnabled
		{
			get { return (bool)this.GetValue(IsOkButtonEnabledProperty); }
			set { this.SetValue(IsOkButtonEnabledProperty, value); }
		}
		/// <summary>
		/// Видимость кнопки OK в диалоге
		/// </summary>
		public bool IsOkButtonVisible
		{
			get { return (bool)this.GetValue(IsOkButtonVisibleProperty); }
			set { this.SetValue(IsOkButtonVisibleProperty, value); }
		}
		/// <summary>
		/// Content для кнопки Cancel в диалоге
		/// </summary>
		public object CancelContent
		{
			get { return this.GetValue(CancelContentProperty); }
			set { this.SetValue(CancelContentProperty, value); }
		}
		/// <summary>
		/// Доступность к клику по кнопке Cancel в диалоге
		/// </summary>
		public bool IsCancelButtonEnabled
		{
			get { return (bool)this.GetValue(IsCancelButtonEnabledProperty); }
			set { this.SetValue(IsCancelButtonEnabledProperty, value); }
		}
		/// <summary>
		/// Content для кнопки слева в диалоге
		/// </summary>
		public object LeftButtonContent
		{
			get { return this.GetValue(LeftButtonContentProperty); }
			set { this.SetValue(LeftButtonContentProperty, value); }
		}
		/// <summary>
		/// Доступность к клику по кнопке слева в диалоге
		/// </summary>
		public bool IsLeftButtonEnabled
		{
			get { return (bool)this.GetValue(IsLeftButtonEnabledProperty); }
			set { this.SetValue(IsLeftButtonEnabledProperty, value); }
		}
		/// <summary>
		/// Событие Click кнопки Слева (не вызывает стандартные Cancel/OK).
		/// </summary>
		public event EventHandler LeftButtonClick;

		/// <summary>
		/// Область для CustomTitle
		/// </summary>
		public object AdditionalButtonsArea
		{
			get { return this.GetValue(AdditionalButtonsAreaProperty); }
			set { this.SetValue(AdditionalButtonsAreaProperty, value); }
		}
		/// <summary>
		/// Кастомный заголовок окна
		/// </summary>
		public object CustomTitle
		{
			get { return this.GetValue(CustomTitleProperty); }
			set { this.SetValue(CustomTitleProperty, value); }
		}
		/// <summary>
		/// Область для кнопок
		/// </summary>
		public object Footer
		{
			get { return this.GetValue(FooterProperty); }
			set { this.SetValue(FooterProperty, value); }
		}

		/// <summary>
		/// Отступ контенета окна
		/// </summary>
		public Thickness ContentMargin
		{
			get { return (Thickness)this.GetValue(ContentMarginProperty); }
			set { this.SetValue(ContentMarginProperty, value); }
		}

		/// <summary>
		/// Показывает занятость или загрузку
		/// </summary>
		public bool IsBusy
		{
			get { return (bool)this.GetValue(IsBusyProperty); }
			set { this.SetValue(IsBusyProperty, value); }
		}
		/// <summary>
		/// Получает кнопку "OK".
		/// </summary>
		public Button OkButton { get; private set; }
		/// <summary>
		/// Получает кнопку "Cancel".
		/// </summary>
		public Button CancelButton { get; private set; }
		/// <summary>
		/// Получает кнопку "в нижнем левом углу окна".
		/// </summary>
		public Button LeftButton { get; private set; }
		#endregion

		#region methods
		public override void OnApplyTemplate()
		{
			base.OnApplyTemplate();
			// Template parts are looked up by name; any part missing from the template is skipped,
			// leaving its field or property null.
			if (this.Template.FindName("parentOf_WindowChromeRegular", this) is Border border)
			{
				this.parentBorder = border;
			}
			if (this.Template.FindName("titleBar", this) is FrameworkElement titleBar)
			{
				this.titleBar = titleBar;
			}
			if (this.Template.FindName("OkButton", this) is Button okButton)
			{
				okButton.Click += (s, e) => { this.OnOk(); };
				this.OkButton = okButton;
			}

			if (this.Template.FindName("CancelButton", this) is Button cancelButton)
			{
				cancelButton.Click += (s, e) => { this.OnCancel(); };
				this.CancelButton = cancelButton;
			}

			if (this.Template.FindName("LeftButton", this) is Button leftButton)
			{
				leftButton.Click += (s, e) => { this.OnLeftButtonClick(); };
				this.LeftButton = leftButton;
			}

			// Thumbs stay wired even when hidden, so switching ResizeMode later does not re-enable
			// them until the template is applied again.
			if (this.Template.FindName("parentOfResizeThumbs", this) is Grid thumbsGrid)
			{
				if (this.ResizeMode != ResizeMode.CanResize && this.ResizeMode != ResizeMode.CanResizeWithGrip)
				{
					thumbsGrid.Visibility = Visibility.Collapsed;
				}

				foreach (var thumb in thumbsGrid.Children.OfType<Border>())
				{
					thumb.MouseDown += this.ResizeThumb_MouseDown;
					thumb.MouseMove += this.ResizeThumb_MouseMove;
					thumb.MouseUp += this.ResizeThumb_MouseUp;
					// A capture lost without a mouse up ends the resize too.
					thumb.LostMouseCapture += (s, e) => { this.resizeThumbInitialPoint = null; };
					// A transparent background makes the whole border hit-testable; a null
					// background would let clicks pass through.
					thumb.Background = Brushes.Transparent;
					// Without this flag the chrome treats the thumbs as caption area and they
					// never get mouse events.
					WindowChrome.SetIsHitTestVisibleInChrome(thumb, true);
				}
			}
		}
		/// <summary>
		/// При нажатии на кнопку OkButton данным методом определяется DialogResult = 1 и закрывается данное окно.
		/// </summary>
		protected virtual void OnOk()
		{
			// Setting DialogResult throws when the window was not shown with ShowDialog; the
			// exception is swallowed so Close still runs in the finally block.
			try
			{
				this.DialogResult = true;
			}
			catch (Exception)
			{

			}
			finally
			{
				this.Close();
			}
		}
		/// <summary>
		/// При нажатии на кнопку CancelButton данным методом определяется DialogResult = null и закрывается данное окно.
		/// </summary>
		protected virtual void OnCancel()
		{
			// Same pattern as OnOk: the window closes even if DialogResult cannot be set.
			try
			{
				this.DialogResult = null;
			}
			catch (Exception)
			{
			}
			finally
			{
				this.Close();
			}
		}
		/// <summary>
		/// При нажатии на кнопку <see cref="LeftButton"/> данным методом вызывается событие <see cref="LeftButtonClick"/>.
		/// </summary>
		protected virtual void OnLeftButtonClick()
		{
			this.LeftButtonClick?.Invoke(this, EventArgs.Empty);
		}
		/// <summary>
		/// Runs on every size change. It dereferences parentBorder and titleBar without a null
		/// check, so the template must provide both parts.
		/// </summary>
		private void WPFDialog_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			if (this.WindowState == WindowState.Maximized)
			{
				// The window bounds are truncated to integers to pick the monitor that holds the
				// window.
				Drawing.Rectangle rectangle = new Drawing.Rectangle((int)this.Left, (int)this.Top, (int)this.ActualWidth, (int)this.ActualHeight);
				Forms.Screen screen = Forms.Screen.FromRectangle(rectangle);
				// The limits are the working area plus 7; for a 1920x1040 working area this gives
				// MaxWidth 1927 and MaxHeight 1047, matching the 7-pixel top-left margin below.
				this.SetCurrentValue(MaxHeightProperty, screen.WorkingArea.Height + 7d);
				this.SetCurrentValue(MaxWidthProperty, screen.WorkingArea.Width + 7d);

				// SetCurrentValue keeps any template or style binding in place, so
				// InvalidateProperty in the else branch can restore those values on restore.
				this.parentBorder.SetCurrentValue(MarginProperty, new Thickness(7, 7, 0, 0));
				this.parentBorder.SetCurrentValue(Border.CornerRadiusProperty, new CornerRadius(0));
				this.parentBorder.Child.SetCurrentValue(OpacityMaskProperty, null);
			}
			else
			{
				this.InvalidateProperty(MaxHeightProperty);
				this.InvalidateProperty(MaxWidthProperty);
				this.parentBorder.InvalidateProperty(MarginProperty);
				this.parentBorder.InvalidateProperty(Border.CornerRadiusProperty);
				this.parentBorder.Child.InvalidateProperty(OpacityMaskProperty);
			}

			// The caption height follows the border's top margin plus the scaled title bar, so it
			// is recomputed after the margin changes in either branch.
			WindowChrome windowChrome = WindowChrome.GetWindowChrome(this);
			if (windowChrome != null && windowChrome.IsFrozen)
			{
				// A chrome set by a style is frozen, so the window takes its own copy to adjust.
				windowChrome = (WindowChrome)windowChrome.Clone();
				WindowChrome.SetWindowChrome(this, windowChrome);
			}
			if (windowChrome != null)
			{
				windowChrome.CaptionHeight = this.parentBorder.Margin.Top + (this.ZoomFactor * this.titleBar.ActualHeight);
			}
		}

		/// <summary>
		/// The start point is read in screen pixels through Windows Forms, so movement is tracked
		/// even after the cursor leaves the thumb.
		/// </summary>
		private void ResizeThumb_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
		{
			var thumb = (FrameworkElement)sender;
			Drawing.Point p = Forms.Control.MousePosition;
			this.resizeThumbInitialPoint = new Point(p.X, p.Y);
			// The start rectangle is stored once, and every move is applied to it rather than to
			// the current size, so errors do not add up. The actual size is used, as Width and
			// Height are NaN for a window sized to its content; as a drag of a system frame does,
			// the resize ends sizing to content.
			this.resizeInitialRect = new Rect(this.Left, this.Top, this.ActualWidth, this.ActualHeight);
			this.SetCurrentValue(SizeToContentProperty, SizeToContent.Manual);
			thumb.CaptureMouse();

		}
		private void ResizeThumb_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
		{
			// Moves without a pressed thumb are ignored; the point is cleared on mouse up.
			if (this.resizeThumbInitialPoint.HasValue == false)
			{
				return;
			}

			var thumb = (FrameworkElement)sender;
			Drawing.Point p = Forms.Control.MousePosition;
			// The delta in screen pixels is turned into the device-independent units of the size.
			var deltaPoint = PresentationSource.FromVisual(this).CompositionTarget.TransformFromDevice.Transform(new Point(p.X, p.Y) - this.resizeThumbInitialPoint.Value);

			Rect dest = this.resizeInitialRect;
			// A thumb's alignment decides which edge it moves: Top and Left move the origin and
			// shrink, Bottom and Right only grow or shrink. Stretch changes nothing on that axis.
			switch (thumb.VerticalAlignment)
			{
				case VerticalAlignment.Top:
					// The delta is capped so the height never drops below MinHeight. For a height
					// of 400 and a MinHeight of 150, the top edge can move down at most 250.
					deltaPoint.Y = Math.Min(deltaPoint.Y, dest.Height - this.MinHeight);
					dest = new Rect(dest.X, dest.Y + deltaPoint.Y, dest.Width, dest.Height - deltaPoint.Y);
					break;
				case VerticalAlignment.Bottom:
					deltaPoint.Y = Math.Max(deltaPoint.Y, this.MinHeight - dest.Height);
					dest = new Rect(dest.X, dest.Y, dest.Width, dest.Height + deltaPoint.Y);
					break;
			}

			switch (thumb.HorizontalAlignment)
			{
				case HorizontalAlignment.Left:
					deltaPoint.X = Math.Min(deltaPoint.X, dest.Width - this.MinWidth);
					dest = new Rect(dest.X + deltaPoint.X, dest.Y, dest.Width - deltaPoint.X, dest.Height);
					break;
				case HorizontalAlignment.Right:
					// Clamps the width so it never shrinks below MinWidth; for a width of 500 and
					// a MinWidth of 200 the delta cannot go under -300.
					deltaPoint.X = Math.Max(this.MinWidth - dest.Width, deltaPoint.X);
					dest = new Rect(dest.X, dest.Y, dest.Width + deltaPoint.X, dest.Height);
					break;
			}
			this.Left = dest.Left;
			this.Top = dest.Top;
			this.Width = dest.Width;
			this.Height = dest.Height;
		}
		private void ResizeThumb_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
		{
			var thumb = (FrameworkElement)sender;
			// Clearing the start point before releasing capture stops later MouseMove events from
			// resizing the window.
			this.resizeThumbInitialPoint = null;
			thumb.ReleaseMouseCapture();
		}
		#endregion

		#region fields
		/// <summary>
		/// Содержит значение свойства <see cref="OkContent"/>.
		/// </summary>
		public static readonly DependencyProperty OkContentProperty = DependencyProperty.Register(nameof(OkContent), typeof(object), typeof(WPFDialog));
		/// <summary>
		/// Содержит значение свойства <see cref="IsOkButtonEnabled"/>.
		/// </summary>
		public static readonly DependencyProperty IsOkButtonEnabledProperty = DependencyProperty.Register(nameof(IsOkButtonEnabled), typeof(bool), typeof(WPFDialog), new PropertyMetadata(true));
		/// <summary>
		/// Содержит значение свойства <see cref="IsOkButtonVisible"/>.
		/// </summary>
		public static readonly DependencyProperty IsOkButtonVisibleProperty = DependencyProperty.Register(nameof(IsOkButtonVisible), typeof(bool), typeof(WPFDialog), new PropertyMetadata(true));
		/// <summary>
		/// Содержит значение свойства <see cref="CancelContent"/>.
		/// </summary>
		public static readonly DependencyProperty CancelContentProperty = DependencyProperty.Register(nameof(CancelContent), typeof(object), typeof(WPFDialog));
		/// <summary>
		/// Содержит значение свойства <see cref="IsCancelButtonEnabled"/>.
		/// </summary>
		public static readonly DependencyProperty IsCancelButtonEnabledProperty = DependencyProperty.Register(nameof(IsCancelButtonEnabled), typeof(bool), typeof(WPFDialog), new PropertyMetadata(true));
		/// <summary>
		/// Содержит значение свойства <see cref="LeftButtonContent"/>.
		/// </summary>
		public static readonly DependencyProperty LeftButtonContentProperty = DependencyProperty.Register(nameof(LeftButtonContent), typeof(object), typeof(WPFDialog));
		/// <summary>
		/// Содержит значение свойства <see cref="IsLeftButtonEnabled"/>.
		/// </summary>
		public static readonly DependencyProperty IsLeftButtonEnabledProperty = DependencyProperty.Register(nameof(IsLeftButtonEnabled), typeof(bool), typeof(WPFDialog), new PropertyMetadata(true));

		/// <summary>
		/// Содержит значение свойства <see cref="AdditionalButtonsArea"/>.
		/// </summary>
		public static readonly DependencyProperty AdditionalButtonsAreaProperty = DependencyProperty.Register(nameof(AdditionalButtonsArea), typeof(object), typeof(WPFDialog));

		/// <summary>
		/// Содержит значение свойства <see cref="CustomTitle"/>.
		/// </summary>
		public static readonly DependencyProperty CustomTitleProperty = DependencyProperty.Register(nameof(CustomTitle), typeof(object), typeof(WPFDialog));

		/// <summary>
		/// Содержит значение свойства <see cref="Footer"/>.
		/// </summary>
		public static readonly DependencyProperty FooterProperty = DependencyProperty.Register(nameof(Footer), typeof(object), typeof(WPFDialog));

		/// <summary>
		/// Содержит значение свойства <see cref="ContentMargin"/>.
		/// </summary>
		public static readonly DependencyProperty ContentMarginProperty = DependencyProperty.Register(nameof(ContentMargin), typeof(Thickness), typeof(WPFDialog));

		/// <summary>
		/// Содержит значение свойства <see cref="IsBusy"/>.
		/// </summary>
		public static readonly DependencyProperty IsBusyProperty = DependencyProperty.Register(nameof(IsBusy), typeof(bool), typeof(WPFDialog));
		#endregion
	}
}
