/*
 * Shows text across a fixed number of lines, with an optional suffix kept in its own styled block.
 * A hidden template block lays out the full text, and Update reads its wrapped lines. The first
 * LinesCount - 1 lines go into one block and the rest into a second block, with AdditionalText
 * split off the end into a third. Changes to Text or the suffix, text changes on the hidden block,
 * and Loaded all lead to Update. The second block's trimming state is mirrored onto this control.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace BelsaTra.GarmeRix {
	public class ContentTextBlock : ContentControl {
		#region Dependency properties

		public static readonly DependencyProperty TextProperty = DependencyProperty.Register("Text", typeof(string),
			typeof(ContentTextBlock), new PropertyMetadata(null, OnTextChanged));

		/// <summary>
		/// Allow to get Text property.
		/// </summary>
		public string Text {
			get {
				return (string)GetValue(TextProperty);
			}
			set {
				SetValue(TextProperty, value);
			}
		}

		public static readonly DependencyProperty AdditionalTextProperty = DependencyProperty.Register("AdditionalText", typeof(string),
			typeof(ContentTextBlock), new PropertyMetadata(null, OnTextChanged));

		/// <summary>
		/// Allow to get/set AdditionalText Value.
		/// </summary>
		public string AdditionalText {
			get {
				return (string)GetValue(AdditionalTextProperty);
			}
			set {
				SetValue(AdditionalTextProperty, value);
			}
		}

		private static void OnTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
			// Deferred through the dispatcher, so Update runs after the current property change
			// finishes rather than inside the callback.
			d.Dispatcher.BeginInvoke((Action)(d as ContentTextBlock).Update);
		}


		/// <summary>
		/// LinesCount has no change callback, so a new value takes effect on the next Update.
		/// </summary>
		public static readonly DependencyProperty LinesCountProperty = DependencyProperty.Register("LinesCount", typeof(int),
			typeof(ContentTextBlock), new PropertyMetadata(2));

		/// <summary>
		/// Allow to get/set LinesCount Value.
		/// </summary>
		public int LinesCount {
			get {
				return (int)GetValue(LinesCountProperty);
			}
			set {
				SetValue(LinesCountProperty, value);
			}
		}

		public static readonly DependencyProperty TextStyleProperty = DependencyProperty.Register("TextStyle", typeof(Style), typeof(ContentTextBlock));

		/// <summary>
		/// Allow to get/set TextStyle.
		/// </summary>
		public Style TextStyle {
			get {
				return (Style)GetValue(TextStyleProperty);
			}
			set {
				SetValue(TextStyleProperty, value);
			}
		}

		public static readonly DependencyProperty AdditionalTextStyleProperty = DependencyProperty.Register("AdditionalTextStyle", typeof(Style), typeof(ContentTextBlock));

		/// <summary>
		/// Allow to get/set AdditionalTextStyle.
		/// </summary>
		public Style AdditionalTextStyle {
			get {
				return (Style)GetValue(AdditionalTextStyleProperty);
			}
			set {
				SetValue(AdditionalTextStyleProperty, value);
			}
		}

		#endregion
		#region Waring listening

		/// <summary>
		/// Descriptors used to watch properties of template parts that raise no change events of
		/// their own.
		/// </summary>
		private static readonly DependencyPropertyDescriptor textDescriptor = DependencyPropertyDescriptor.FromProperty(TextBlock.TextProperty, typeof(TextBlock));
		private static readonly DependencyPropertyDescriptor isTextTrimmedDescriptor = DependencyPropertyDescriptor.FromProperty(TextBlockUtils.IsTextTrimmedProperty, typeof(TextBlock));

		#endregion

		static ContentTextBlock() {
			DefaultStyleKeyProperty.OverrideMetadata(typeof(ContentTextBlock), new FrameworkPropertyMetadata(typeof(ContentTextBlock)));
		}

		/// <summary>
		/// Template parts found in OnApplyTemplate; any of them is null if the template lacks it.
		/// </summary>
		private TextBlock fakeTextBlock, firstLineTextBlock, secondLineTextBlock, additionalTextBlock;

		public ContentTextBlock() {
			Loaded += ContentTextBlock_Loaded;
			Unloaded += ContentTextBlock_Unloaded;
		}

		public override void OnApplyTemplate() {
			base.OnApplyTemplate();

			fakeTextBlock = Template.FindName("FakeTextBlock", this) as TextBlock;
			firstLineTextBlock = Template.FindName("FirstLineTextBlock", this) as TextBlock;
			secondLineTextBlock = Template.FindName("SecondLineTextBlock", this) as TextBlock;
			additionalTextBlock = Template.FindName("AdditionalTextBlock", this) as TextBlock;
		}

		/// <summary>
		/// Update runs here because calls made before loading return early. Handlers added here are
		/// removed in Unloaded, because a value-changed subscription through a descriptor keeps the
		/// target referenced until it is removed.
		/// </summary>
		private void ContentTextBlock_Loaded(object sender, RoutedEventArgs e) {
			Update();
			if (fakeTextBlock != null) {
				textDescriptor.AddValueChanged(fakeTextBlock, FakeTextBlock_TextChanged);
			}

			if (secondLineTextBlock != null) {
				isTextTrimmedDescriptor.AddValueChanged(secondLineTextBlock, SecondLineTextBlock_IsTextTrimmedChanged);
			}
		}

		private void ContentTextBlock_Unloaded(object sender, RoutedEventArgs e) {
			if (fakeTextBlock != null) {
				textDescriptor.RemoveValueChanged(fakeTextBlock, FakeTextBlock_TextChanged);
			}

			if (secondLineTextBlock != null) {
				isTextTrimmedDescriptor.RemoveValueChanged(secondLineTextBlock, SecondLineTextBlock_IsTextTrimmedChanged);
			}
		}

		private void FakeTextBlock_TextChanged(object sender, EventArgs e) {
			Update();
		}

		private void SecondLineTextBlock_IsTextTrimmedChanged(object sender, EventArgs e) {
			// Copies the second block's trimmed state onto this control, exposing whether the
			// visible text was cut short.
			TextBlockUtils.SetIsTextTrimmed(this, TextBlockUtils.GetIsTextTrimmed(secondLineTextBlock));
		}

		private void Update() {
			// Needs the template applied and the control loaded. Otherwise the call is dropped,
			// and Loaded calls Update again.
			if (fakeTextBlock == null || IsLoaded == false) {
				return;
			}
			List<string> lines = TextBlockUtils.GetLines(fakeTextBlock);

			if (fakeTextBlock == null) {
				return;
			}

			// A suffix made only of whitespace counts as none; the untrimmed text is still what
			// gets cut off and shown.
			var trimmedAdditionalText = AdditionalText?.Trim() ?? "";
			// If everything fits on one line, the first block is hidden and the single line, minus
			// the suffix, goes into the second block.
			// The fake text ends with AdditionalText as given, so that is the length cut off.
			if (lines.Count == 1 && trimmedAdditionalText.Length > 0 && lines[0].Length >= AdditionalText.Length) {
				firstLineTextBlock.Visibility = Visibility.Collapsed;
				secondLineTextBlock.Text = lines[0].Substring(0, lines[0].Length - AdditionalText.Length);
				additionalTextBlock.Text = AdditionalText;
			} else {
				firstLineTextBlock.Visibility = Visibility.Visible;
				// With LinesCount 1 nothing is taken, so this block stays visible but empty and
				// every line goes to the second block.
				firstLineTextBlock.Text = string.Join("", lines.Take(LinesCount - 1));

				// Example with LinesCount 2 and AdditionalText "X": the lines "abc " and "def X"
				// give first block "abc ", second block "def " and suffix "X". Any lines beyond
				// the second are joined into the second block.
				string secondLine = string.Join("", lines.Skip(LinesCount - 1));

				// If the rest is shorter than the suffix, it is shown whole and the suffix block is
				// cleared.
				if (trimmedAdditionalText.Length > 0 && secondLine.Length >= AdditionalText.Length) {
					secondLineTextBlock.Text = secondLine.Substring(0, secondLine.Length - AdditionalText.Length);
					additionalTextBlock.Text = AdditionalText;
				} else {
					secondLineTextBlock.Text = secondLine;
					additionalTextBlock.Text = "";
				}
			}
		}
	}

}
