/*
 * Wraps an inner text box together with a grayed placeholder box, a label that can cover the text,
 * and a clear button, and keeps their visibility in step with focus and content. Typing raises
 * TextChanged, which updates the read-only HasText; its change callback then chooses between
 * placeholder and label while the box is unfocused. When the label covers the text, the text is
 * hidden by painting its foreground with the background, and the real brush is parked in
 * foregroundOfNormalTextBox until focus returns. On one tab, multi-line input is also collapsed
 * into a summary by NormalizeText.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Text.RegularExpressions;
using System.Windows.Media;
using System.Windows.Resources;
using ManagedInterfaces;
using BelsaTra.Utils;
using System.Collections.Generic;

namespace BelsaTra.GarmeRix
{
	public partial class WPFInfoTextBox : UserControl
	{
		/// <summary>
		/// Only AT_MULTIPLE_DOWNLOAD, together with AcceptsReturn, turns on the rewriting in
		/// textBoxNormal_TextChanged; the default AT_MEDIA leaves the text untouched.
		/// </summary>
		public static readonly DependencyProperty TormeraTabOwnerProperty =
				DependencyProperty.Register("TormeraTabOwner",
																		typeof(TormeraTabs),
																		typeof(WPFInfoTextBox),
																		new FrameworkPropertyMetadata(TormeraTabs.AT_MEDIA));

		public TormeraTabs TormeraTabOwner
		{
			get { return (TormeraTabs)GetValue(TormeraTabOwnerProperty); }
			set { SetValue(TormeraTabOwnerProperty, value); }
		}

		#region NormalText
		public static readonly DependencyProperty NormalTextProperty =
				DependencyProperty.Register("NormalText",
																		typeof(string),
																		typeof(WPFInfoTextBox),
																		new FrameworkPropertyMetadata(string.Empty));
		public string NormalText
		{
			get { return (string)GetValue(NormalTextProperty); }
			set { SetValue(NormalTextProperty, value); }
		}
		#endregion NormalText

		#region GrayedText
		/// <summary>
		/// HasText's callback decides on the placeholder by testing textBoxGrayed.Text, not this
		/// property.
		/// </summary>
		public static readonly DependencyProperty GrayedTextProperty =
				DependencyProperty.Register("GrayedText",
																		typeof(string), 
																		typeof(WPFInfoTextBox),
																		new PropertyMetadata(string.Empty));
		public string GrayedText
		{
			get { return (string)GetValue(GrayedTextProperty); }
			set { SetValue(GrayedTextProperty, value); }
		}
		#endregion GrayedText

		#region AcceptsReturn
		public static readonly DependencyProperty AcceptsReturnProperty =
				DependencyProperty.Register("AcceptsReturn",
																		typeof(bool),
																		typeof(WPFInfoTextBox),
																		new FrameworkPropertyMetadata(false));
		public bool AcceptsReturn
		{
			get { return (bool)GetValue(AcceptsReturnProperty); }
			set { SetValue(AcceptsReturnProperty, value); }
		}
		#endregion AcceptsReturn

		#region LinesArray
		/// <summary>
		/// Holds the raw pasted text while the box shows a summary in its place, and null
		/// otherwise; only NormalizeText writes it.
		/// </summary>
		public static readonly DependencyProperty LinesArrayProperty =
				DependencyProperty.Register("LinesArray",
																		typeof(string),
																		typeof(WPFInfoTextBox),
																		new FrameworkPropertyMetadata(null));
		public string LinesArray
		{
			get { return (string)GetValue(LinesArrayProperty); }
			set { SetValue(LinesArrayProperty, value); }
		}
		#endregion LinesArray

		#region MultiLineAllowedPlaylistsPatterns


		/// <summary>
		/// Re-entrancy guard: writing Text inside the TextChanged handler raises TextChanged again,
		/// and this flag makes that nested call return at once.
		/// </summary>
		private bool canUseTextChanged = true;
		/// <summary>
		/// Maps a source name to a pattern matched against the input, and the key fills {1} of
		/// MultiLinesHeaderFormat. The value is used as a regular expression, so each dot matches
		/// any character.
		/// </summary>
		private Dictionary<string, string> playlistsPatterns = new Dictionary<string, string> {
			{"Spotify", "open.spotify.com"}
		};
		#endregion MultiLineAllowedPlaylistsPatterns

		#region MultiLinesHeaderFormat
		/// <summary>
		/// {0} receives the match count and {1} the pattern key, e.g. five links give "5 tracks
		/// from Spotify".
		/// </summary>
		public static readonly DependencyProperty MultiLinesHeaderFormatProperty =
				DependencyProperty.Register("MultiLinesHeaderFormat",
																		typeof(string),
																		typeof(WPFInfoTextBox),
																		new FrameworkPropertyMetadata("{0} tracks from {1}"));
		public string MultiLinesHeaderFormat
		{
			get { return (string)GetValue(MultiLinesHeaderFormatProperty); }
			set { SetValue(MultiLinesHeaderFormatProperty, value); }
		}
		#endregion MultiLinesHeaderFormat

		#region ClearButtonTooltip
		public static readonly DependencyProperty ClearButtonTooltipProperty =
				DependencyProperty.Register("ClearButtonTooltip",
																		typeof(string), 
																		typeof(WPFInfoTextBox),
																		new PropertyMetadata(string.Empty));
		public string ClearButtonTooltip
		{
			get { return (string)GetValue(ClearButtonTooltipProperty); }
			set { SetValue(ClearButtonTooltipProperty, value); }
		}
		#endregion ClearButtonTooltip

		#region GrayedTextBoxStyle
		public static readonly DependencyProperty GrayedTextBoxStyleProperty =
										DependencyProperty.Register("GrayedTextBoxStyle", typeof(Style),
											typeof(WPFInfoTextBox), new FrameworkPropertyMetadata(null, OnGrayedTextBoxStylePropertyChanged));
		public Style GrayedTextBoxStyle
		{
			get { return (Style)GetValue(GrayedTextBoxStyleProperty); }
			set { SetValue(GrayedTextBoxStyleProperty, value); }
		}
		/// <summary>
		/// A null new value is ignored, so clearing this property leaves the last style on
		/// textBoxGrayed.
		/// </summary>
		private static void OnGrayedTextBoxStylePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			WPFInfoTextBox current = d as WPFInfoTextBox;
			Style newStyle = e.NewValue as Style;
			if (newStyle != null)
			{
				current.textBoxGrayed.Style = newStyle;
			}
		}
		#endregion GrayedTextBoxStyle

		#region NormalTextBoxStyle
		public static readonly DependencyProperty NormalTextBoxStyleProperty =
										DependencyProperty.Register("NormalTextBoxStyle", typeof(Style),
											typeof(WPFInfoTextBox), new FrameworkPropertyMetadata(null, OnNormalTextBoxStylePropertyChanged));
		public Style NormalTextBoxStyle
		{
			get { return (Style)GetValue(NormalTextBoxStyleProperty); }
			set { SetValue(NormalTextBoxStyleProperty, value); }
		}
		/// <summary>
		/// Applied at once only while AlarmingState is false; otherwise the value is stored and
		/// picked up when OnAlarmingStatePropertyChanged switches back.
		/// </summary>
		private static void OnNormalTextBoxStylePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			WPFInfoTextBox current = d as WPFInfoTextBox;
			Style newStyle = e.NewValue as Style;
			if (newStyle != null &&
				(current.AlarmingState == false))
			{
				current.textBoxNormal.Style = newStyle;
			}
		}
		#endregion NormalTextBoxStyle

		#region AlarmingStateNormalTextBoxStyle
		public static readonly DependencyProperty AlarmingStateNormalTextBoxStyleProperty =
										DependencyProperty.Register("AlarmingStateNormalTextBoxStyle", typeof(Style),
											typeof(WPFInfoTextBox), new FrameworkPropertyMetadata(null, OnAlarmingStateNormalTextBoxStylePropertyChanged));
		public Style AlarmingStateNormalTextBoxStyle
		{
			get { return (Style)GetValue(AlarmingStateNormalTextBoxStyleProperty); }
			set { SetValue(AlarmingStateNormalTextBoxStyleProperty, value); }
		}
		/// <summary>
		/// Mirror of the normal-style callback: it takes effect at once only while AlarmingState is
		/// true.
		/// </summary>
		private static void OnAlarmingStateNormalTextBoxStylePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			WPFInfoTextBox current = d as WPFInfoTextBox;
			Style newStyle = e.NewValue as Style;
			if (newStyle != null &&
				(current.AlarmingState == true))
			{
				current.textBoxNormal.Style = newStyle;
			}
		}
		#endregion AlarmingStateNormalTextBoxStyle

		#region XButtonStyle
		public static readonly DependencyProperty XButtonStyleProperty =
										DependencyProperty.Register("XButtonStyle", typeof(Style),
											typeof(WPFInfoTextBox), new FrameworkPropertyMetadata(null, OnXButtonStylePropertyChanged));
		public Style XButtonStyle
		{
			get { return (Style)GetValue(XButtonStyleProperty); }
			set { SetValue(XButtonStyleProperty, value); }
		}
		private static void OnXButtonStylePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			WPFInfoTextBox current = d as WPFInfoTextBox;
			Style newStyle = e.NewValue as Style;
			if (newStyle != null)
			{
				current.buttonClear.Style = newStyle;
			}
		}
		#endregion XButtonStyle

		#region HasText
		/// <summary>
		/// Only this class holds the key, so outside code can read HasText but not set it;
		/// textBoxNormal_TextChanged is the only writer.
		/// </summary>
		private static readonly DependencyPropertyKey HasTextPropertyKey =
			DependencyProperty.RegisterReadOnly("HasText", typeof(bool), typeof(WPFInfoTextBox),
			new PropertyMetadata(false, OnHasTextPropertyChanged));

		public static readonly DependencyProperty HasTextProperty =
			HasTextPropertyKey.DependencyProperty;

		public bool HasText
		{
			get { return (bool)GetValue(HasTextProperty); }
		}
		/// <summary>
		/// handle Gray text updating and visibility
		/// </summary>
		/// <param name="d"></param>
		/// <param name="e"></param>
		private static void OnHasTextPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			WPFInfoTextBox current = d as WPFInfoTextBox;
			if ((bool)e.NewValue)
			{
				current.textBoxGrayed.Visibility = Visibility.Hidden;
				// The text is hidden behind the label only when the user isn't editing and there
				// is label content to show; while focused, the text stays visible.
				if (current.textBoxNormal.IsKeyboardFocused == false && current.labelDisplayContent.Content != null)
				{
					// Kept when already hidden, so the brush saved is never the background.
					current.foregroundOfNormalTextBox ??= current.textBoxNormal.Foreground;
					current.textBoxNormal.Foreground = current.textBoxNormal.Background; // hide the text
					current.labelDisplayContent.Visibility = System.Windows.Visibility.Visible;
				}
			}
			else
			{
				// While the box has focus, placeholder and label are left as they are.
				if (current.textBoxNormal.IsKeyboardFocused == false)
				{
					// An empty placeholder hands the space to the label; otherwise the placeholder
					// is shown and the label hidden.
					if (string.IsNullOrEmpty(current.textBoxGrayed.Text) == true)
					{
						current.textBoxGrayed.Visibility = Visibility.Hidden;
						current.labelDisplayContent.Visibility = System.Windows.Visibility.Visible;
					}
					else
					{
						current.textBoxGrayed.Visibility = Visibility.Visible;
						current.labelDisplayContent.Visibility = System.Windows.Visibility.Hidden;
					}
				}
			}
		}
		#endregion HasText

		#region HasXButton
		public static readonly DependencyProperty HasXButtonProperty =
				DependencyProperty.Register("HasXButton",
																		typeof(bool), 
																		typeof(WPFInfoTextBox),
																		new FrameworkPropertyMetadata(false, OnHasXButtonPropertyChanged));
		public bool HasXButton
		{
			get { return (bool)GetValue(HasXButtonProperty); }
			set { SetValue(HasXButtonProperty, value); }
		}
		/// <summary>
		/// Callbacks run only on a change, so with the default false the button's starting
		/// visibility comes from the XAML, not from here.
		/// </summary>
		private static void OnHasXButtonPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			WPFInfoTextBox current = d as WPFInfoTextBox;
			if ((bool)e.NewValue == false)
			{
				current.buttonClear.Visibility = Visibility.Collapsed;
			}
			else
			{
				current.buttonClear.Visibility = Visibility.Visible;
			}
		}
		#endregion HasXButton

		#region AlarmingState
		public static readonly DependencyProperty AlarmingStateProperty =
												DependencyProperty.Register("AlarmingState", typeof(bool), typeof(WPFInfoTextBox),
												new FrameworkPropertyMetadata(false, OnAlarmingStatePropertyChanged));
		public bool AlarmingState
		{
			get { return (bool)GetValue(AlarmingStateProperty); }
			set { SetValue(AlarmingStateProperty, value); }
		}
		private static void OnAlarmingStatePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			WPFInfoTextBox current = d as WPFInfoTextBox;
			// Picks the style matching the new state; if that style property was never set, the
			// inner box's Style becomes null.
			current.textBoxNormal.Style = current.AlarmingState ? current.AlarmingStateNormalTextBoxStyle : current.NormalTextBoxStyle;
		}
		#endregion AlarmingState

		#region FocusTextBoxWhenClear
		public static readonly DependencyProperty FocusTextBoxWhenClearProperty =
				DependencyProperty.Register("FocusTextBoxWhenClear",
																		typeof(bool), typeof(WPFInfoTextBox),
																		new FrameworkPropertyMetadata(false));
		public bool FocusTextBoxWhenClear
		{
			get { return (bool)GetValue(FocusTextBoxWhenClearProperty); }
			set { SetValue(FocusTextBoxWhenClearProperty, value); }
		}
		#endregion FocusTextBoxWhenClear

		public WPFTextBox TextBoxNormal
		{
			get { return textBoxNormal; }
		}

		public WPFTextBox TextBoxGrayed
		{
			get { return textBoxGrayed; }
		}

		public WPFButton ButtonClear
		{
			get { return buttonClear; }
		}

		/// <summary>
		/// Content of the label that covers the text while the box is unfocused; a null value turns
		/// that covering off in the focus and HasText handlers.
		/// </summary>
		public object DisplayContent
		{
			get
			{
				return labelDisplayContent.Content;
			}
			set
			{
				labelDisplayContent.Content = value;
			}
		}

		public WPFInfoTextBox()
		{
			// InitializeComponent builds textBoxNormal, textBoxGrayed, labelDisplayContent and
			// buttonClear, which the callbacks and handlers here use without null checks.
			using (new HpcHelperNET("WPFInfoTextBox.ctor"))
			{
				InitializeComponent();
			}
		}

		/// <summary>
		/// Keeps HasText in step with the inner box; on the multiple download tab with
		/// AcceptsReturn on, the text is first rewritten by NormalizeText.
		/// </summary>
		private void textBoxNormal_TextChanged(object sender, TextChangedEventArgs e)
		{
			if (this.TormeraTabOwner == TormeraTabs.AT_MULTIPLE_DOWNLOAD &&
				this.AcceptsReturn == true)
			{
				// A nested call raised by the assignment below returns here, before the HasText
				// update; the outer call performs that update on the normalized text.
				if (canUseTextChanged == false)
				{
					return;
				}

				try
				{
					canUseTextChanged = false;
					textBoxNormal.Text = NormalizeText(textBoxNormal.Text);
				}
				finally
				{
					canUseTextChanged = true;
				}

			}

			// Only a change is written, so OnHasTextPropertyChanged runs when text appears or
			// disappears, not on every keystroke.
			bool value = textBoxNormal.Text.Length > 0;
			if (value != HasText)
			{
				SetValue(HasTextPropertyKey, value);
			}
		}

		
		/// <summary>
		/// If any pattern occurs more than once, the raw text is kept in LinesArray and a summary
		/// is shown instead, e.g. three matching links give "3 tracks from Spotify". One or zero
		/// matches clear LinesArray and join lines with spaces.
		/// </summary>
		private string NormalizeText(string inputText)
		{
			// Patterns are tried in dictionary order, and the first with more than one match wins.
			// Example: two lines each holding an open.spotify.com link count 2, so LinesArray
			// keeps the raw text and "2 tracks from Spotify" is returned.
			int linesCount = 0;

			foreach (var item in playlistsPatterns)
			{
				linesCount = Regex.Matches(inputText, item.Value).Count;
				if (linesCount > 1)
				{
					this.LinesArray = inputText;
					return string.Format(MultiLinesHeaderFormat, linesCount, item.Key);
				}
			}
			// With the default header the summary holds no match, so editing it later clears
			// LinesArray.
			this.LinesArray = null;
			return ShowLikeNormalSearchString(inputText);
		}
		

		private string ShowLikeNormalSearchString(string inputText)
		{
			// Only exact Environment.NewLine sequences become spaces; a lone line feed or carriage
			// return stays.
			return inputText.Replace(Environment.NewLine, " ");
		}

		private void textBoxNormal_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
		{
			DelayHelper.Delay(10, this.OnGotKeyboardFocus);
		}
		/// <summary>
		/// handle GotKeyboardFocus event
		/// </summary>
		private void OnGotKeyboardFocus()
		{
			// With the left button still down, SelectAll is postponed to PreviewMouseLeftButtonUp
			// through canSelect, unless the user drags out a selection first (see
			// textBoxNormal_SelectionChanged).
			if (textBoxNormal.Text.Length > 0)
			{
				if (Mouse.LeftButton != MouseButtonState.Pressed)
				{
					textBoxNormal.SelectAll();
				}
				else
				{
					this.canSelect = true; 
				}
			}

			// Focus always shows the real text: placeholder and label are hidden, and the saved
			// foreground, if any, is restored and cleared.
			textBoxGrayed.Visibility = Visibility.Hidden;
			labelDisplayContent.Visibility = Visibility.Hidden;
			if (foregroundOfNormalTextBox != null)
			{
				textBoxNormal.Foreground = foregroundOfNormalTextBox;
				foregroundOfNormalTextBox = null;
			}
		}

		/// <summary>
		/// handle LostKeyboardFocus event
		/// </summary>
		private void textBoxNormal_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
		{
			// Without text the placeholder returns; with text and label content, the text is
			// hidden behind the label in the same way as in OnHasTextPropertyChanged.
			if (HasText == false)
			{
				textBoxGrayed.Visibility = Visibility.Visible;
			}
			else
			{
				if (labelDisplayContent.Content != null)
				{
					foregroundOfNormalTextBox ??= textBoxNormal.Foreground;
					textBoxNormal.Foreground = textBoxNormal.Background; // hide the text
					labelDisplayContent.Visibility = System.Windows.Visibility.Visible;
				}
			}
		}

		/// <summary>
		/// Set when focus arrives with the left button down; the next left-button release consumes
		/// it, and a non-empty selection cancels it.
		/// </summary>
		bool canSelect = false;
		private void textBoxNormal_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			if (canSelect)
			{
				DelayHelper.Delay(10, textBoxNormal.SelectAll);
				canSelect = false;
			}
		}

		private void buttonClear_Click(object sender, RoutedEventArgs e)
		{
			// Emptying Text raises TextChanged, which clears HasText and, if the box is unfocused,
			// brings back the placeholder or label; on an already empty box nothing is raised.
			if (textBoxNormal.Text.Length > 0)
			{
				textBoxNormal.Text = string.Empty;
			}

			if (FocusTextBoxWhenClear)
			{
				textBoxNormal.Focus();
			}
		}
		/// <summary>
		/// Holds the real foreground while the text is painted in the background colour; null means
		/// the text is visible. It is set in the hide paths and cleared in OnGotKeyboardFocus.
		/// </summary>
		Brush foregroundOfNormalTextBox;

		private void textBoxNormal_SelectionChanged(object sender, RoutedEventArgs e)
		{
			if (textBoxNormal.SelectionLength != 0)
			{
				canSelect = false;
			}
		}
	}
}
